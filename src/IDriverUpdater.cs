namespace GaldaBex
{
    /// <summary>
    /// Updates drivers, keyed by cat file name.
    /// </summary>
    internal interface IDriverUpdater : IUpdater
    {
    }
}
