/*
 * Returns an anonymous user identifier from a native library, or an empty string when that library
 * lacks the export.
 */
using System;
using System.Runtime.InteropServices;

namespace GaldaBex
{
    class UserInfo
    {
        public static string GetAnonymousId()
        {
            try
            {
                return NativeMethods.User_GetAnonymousId();
            }
            catch (EntryPointNotFoundException)
            {
                return "";
            }
        }

        private class NativeMethods
        {
            /// <summary>
            /// The returned native string is marshaled as a UTF-16 wide string.
            /// </summary>
            [DllImport("CyreLin.dll", EntryPoint = "User_GetAnonymousId", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPWStr)]
            internal static extern string User_GetAnonymousId();
        }
    }
}
