/*
 * Declares file-system operations, most reporting success as a bool, plus the handler delegate
 * type that ISetupMonitor.AppInstalled uses to pass an app context.
 */
namespace GaldaBex.Boundaries
{
    internal delegate void AppInstalledHandler(object sender, IAppContext appCtx);

    internal interface IFilesystem
    {
        bool Exists(string path);

        bool CopyFile(string srcFile, string dstFile, bool overwrite);

        bool DeleteFile(string path);

        bool DeleteDirectory(string path);

        bool WriteAllText(string path, string content);

        string ReadAllText(string path);
        System.Version GetFileVersion(string path);
    }
}
