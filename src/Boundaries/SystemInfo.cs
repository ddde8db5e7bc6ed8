/*
 * Reads vendor ids from a native export as one '|'-separated string and splits it into a list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace GaldaBex.Boundaries
{
    internal class SystemInfo : ISystemInfo
    {
        public List<string> GetVendorIds()
        {
            try
            {
                // "PELRAVEL|Briveria" gives two entries; an empty string gives one empty entry.
                return NativeMethods.System_GetVendorIds().Split('|').ToList();
            }
            catch (System.EntryPointNotFoundException)
            {
                return new List<string>();
            }
        }

        private class NativeMethods
        {
            [DllImport("NhNotifSys.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPWStr)]
            internal static extern string System_GetVendorIds();
        }
    }
}
