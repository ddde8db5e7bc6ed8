/*
 * Calls a native updater through P/Invoke, one app id per call. The constructor creates the native
 * instance from the app context's data folder path and keeps its handle. Each query or action
 * passes that handle back, and Dispose hands it to the destroy call, so no method should run after
 * Dispose. If the loaded library lacks an export, that call returns null or false instead of
 * throwing.
 */
using System;
using System.Runtime.InteropServices;

namespace GaldaBex
{
    /// <summary>
    /// Wraps a native app updater from CyreLin.dll. The handle is created in the constructor and
    /// released in Dispose.
    /// </summary>
    internal sealed class AppUpdater : IAppUpdater
    {
        /// <summary>
        /// Handle returned by the create call. Every method uses it, and Dispose passes it to
        /// destroy.
        /// </summary>
        private IntPtr _inst;

        public AppUpdater(IAppContext appContext)
        {
            _inst = NativeMethods.AppUpdater_Create(appContext.DataFolderPath);
        }

        public void Dispose()
        {
            NativeMethods.AppUpdater_Destroy(_inst);
        }

        public string GetUpdateVersion(string appId)
        {
            // Only EntryPointNotFoundException is caught, so a missing export gives null. Any
            // other failure propagates to the caller.
            try
            {
                return NativeMethods.AppUpdater_GetUpdateVersion(_inst, appId);
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        public bool Download(string appId)
        {
            try
            {
                return NativeMethods.AppUpdater_Download(_inst, appId);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        public bool Update(string appId)
        {
            try
            {
                return NativeMethods.AppUpdater_Update(_inst, appId);
            }
            catch (EntryPointNotFoundException)
            {
                return false;
            }
        }

        private class NativeMethods
        {
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr AppUpdater_Create([MarshalAs(UnmanagedType.LPWStr)] string appDataPath);

            [DllImport("CyreLin.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void AppUpdater_Destroy(IntPtr inst);

            /// <summary>
            /// The marshaler copies the returned wide string into a managed string and frees the
            /// native buffer with CoTaskMemFree.
            /// </summary>
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPWStr)]
            public static extern string AppUpdater_GetUpdateVersion(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string appId);

            /// <summary>
            /// With default marshaling the result is a four-byte Win32 BOOL, so any nonzero value
            /// becomes true.
            /// </summary>
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool AppUpdater_Download(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string appId);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            public static extern bool AppUpdater_Update(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string appId);
        }
    }
}
