// Stands in for the Windows Runtime's Windows.System.Launcher: the shell's protocol launcher is a
// host program that isn't here, so each launch is appended as a line to the file "launched" in the
// stand-in folder.
using System;
using System.IO;
using System.Threading.Tasks;
using Stubs;

namespace Windows.System
{
    public sealed class LauncherOptions
    {
        public Uri FallbackUri { get; set; }
    }

    public static class Launcher
    {
        private static readonly object _lock = new object();

        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            return LaunchUriAsync(uri, null);
        }

        /// <summary>
        /// Writes the URI, then the fallback URI (if any) after a space, as one line.
        /// </summary>
        public static Task<bool> LaunchUriAsync(Uri uri, LauncherOptions options)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            var line = uri.AbsoluteUri;
            if (options?.FallbackUri != null)
                line += " " + options.FallbackUri.AbsoluteUri;

            var folder = StandInFolder.Path;
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "launched"), line + "\n");
            }

            return Task.FromResult(true);
        }
    }
}
