/*
 * Turns failures of the copy, delete, read and write calls into a false result or an empty string
 * instead of exceptions.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Provides a wrapper for various static calls to File, Directory, and FileVersionInfo
    /// </summary>
    internal class Filesystem : IFilesystem
    {
        public bool CopyFile(string srcFile, string dstFile, bool overwrite)
        {
            // A missing source gives false before any directory is created.
            if (!File.Exists(srcFile)) { return false; }

            // need to create destination directory if it doesn't exist
            String dstDirPath = Path.GetDirectoryName(dstFile);
            // This call and the attribute calls sit outside the try, so their exceptions reach the
            // caller. dstFile therefore needs a directory part.
            Directory.CreateDirectory(dstDirPath);

            // if overwrite and read-only, clear backup file read-only
            if (overwrite && File.Exists(dstFile))
            {
                FileAttributes dstAttributes = File.GetAttributes(dstFile);
                if ((dstAttributes & FileAttributes.ReadOnly) != 0)
                {
                    // File.Copy will not overwrite a read-only file, so only that bit is cleared
                    // and the other attributes are kept.
                    File.SetAttributes(dstFile, dstAttributes & ~FileAttributes.ReadOnly);
                }
            }

            try
            {
                File.Copy(srcFile, dstFile, overwrite);
                return true;
            }
            catch{}

            return false;
        }

        public bool Exists(string path) => File.Exists(path);

        public bool DeleteFile(string path)
        {
            // A path that is already gone counts as deleted.
            if (!File.Exists(path)) { return true; }

            try
            {
                File.Delete(path);
            }
            catch { }

            // Success is judged by checking the path again, so a delete that threw or did not take
            // effect gives false.
            return !File.Exists(path);
        }

        public bool DeleteDirectory(string path)
        {
            if (!Directory.Exists(path)) { return true; }

            try
            {
                Directory.Delete(path, true);
            }
            catch { }

            return !Directory.Exists(path);
        }

        public Version GetFileVersion(string path)
        {
            Version version;

            if (Version.TryParse(FileVersionInfo.GetVersionInfo(path).FileVersion, out version))
            {
                return version;
            }

            return new Version();
        }

        public string ReadAllText(string path)
        {
            // Missing and unreadable files both give "", so an empty file cannot be told apart
            // from a failure.
            if (!File.Exists(path)) { return ""; }

            try
            {
                return File.ReadAllText(path);
            }
            catch { }

            return "";
        }

        public bool WriteAllText(string path, string content)
        {
            // This call is outside the try, so a path whose directory cannot be created throws.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); // Make sures that the directory exists

            try
            {
                File.WriteAllText(path, content);
                return true;
            }
            catch { }

            return false;
        }
    }

}
