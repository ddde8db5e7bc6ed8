/*
 * Calls a native driver updater through P/Invoke, one driver name per call. The constructor
 * creates the native instance from the app context's data folder path, and every later call passes
 * its handle back. Dispose passes that handle to the destroy call, so the other methods should not
 * be used after Dispose. If an export is missing from the loaded library, the call returns null or
 * false instead of throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace GaldaBex
{
    internal sealed class DriverUpdater : IDriverUpdater
    {
        /// <summary>
        /// Handle from the create call. All methods share it, and Dispose releases it.
        /// </summary>
        private IntPtr _inst;

        public DriverUpdater(IAppContext appContext)
        {
            _inst = NativeMethods.DriverUpdater_Create(appContext.DataFolderPath);
        }

        public void Dispose()
        {
            NativeMethods.DriverUpdater_Destroy(_inst);
        }

        public string GetUpdateVersion(string driverName)
        {
            // Only EntryPointNotFoundException is caught, so a missing export yields null. Any
            // other exception reaches the caller.
            try
            {
                return NativeMethods.DriverUpdater_GetUpdateVersion(_inst, driverName);
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        public bool Download(string driverName)
        {
            try
            {
                return NativeMethods.DriverUpdater_Download(_inst, driverName);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        public bool Update(string driverName)
        {
            try
            {
                return NativeMethods.DriverUpdater_Update(_inst, driverName);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        private class NativeMethods
        {
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr DriverUpdater_Create([MarshalAs(UnmanagedType.LPWStr)] string appDataPath);

            [DllImport("CyreLin.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void DriverUpdater_Destroy(IntPtr inst);

            /// <summary>
            /// The native wide string is copied into a managed string, and the marshaler frees the
            /// native buffer with CoTaskMemFree.
            /// </summary>
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPWStr)]
            public static extern string DriverUpdater_GetUpdateVersion(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string driverName);

            /// <summary>
            /// The bool result is marshaled as a four-byte Win32 BOOL, where any nonzero value is
            /// true.
            /// </summary>
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool DriverUpdater_Download(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string driverName);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool DriverUpdater_Update(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string driverName);
        }
    }
}
