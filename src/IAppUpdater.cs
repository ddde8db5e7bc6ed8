namespace GaldaBex
{
    /// <summary>
    /// Updates apps, keyed by product id.
    /// </summary>
    internal interface IAppUpdater : IUpdater
    {
    }
}
