/*
 * Parses a version string and returns Version 0.0 instead of null for null or invalid text, such
 * as "abc" or "1", which lacks a minor part.
 */
#region includes

using System;

#endregion

namespace GaldaBex.Utils
{
    class VersionEx
    {
        public static Version ConvertStringToVersion(string versionStr)
        {
            Version version;
            if (Version.TryParse(versionStr, out version))
            {
               return version;
            }

            return new Version();
        }
    }
}
