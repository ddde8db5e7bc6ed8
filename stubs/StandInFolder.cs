// Stand-in folder shared by the stand-ins for Windows hosts (launcher, notification center) and
// the native stand-ins: STANDIN_DIR, or ~/.standin when it is unset.
using System;
using System.IO;

namespace Stubs
{
    internal static class StandInFolder
    {
        /// <summary>
        /// Read at each use, since tests set STANDIN_DIR at run time.
        /// </summary>
        public static string Path
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("STANDIN_DIR");
                if (string.IsNullOrEmpty(dir))
                {
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    dir = System.IO.Path.Combine(home, ".standin");
                }
                return dir;
            }
        }
    }
}
