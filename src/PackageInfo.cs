/*
 * Wraps a native package-info instance. The constructor creates it, and GetPackageVersion asks it
 * for the version of the given pfn. MonitorPackageInstallation registers a callback that re-raises
 * native notifications as PackageInstallChanged. Dispose destroys the instance and zeroes the
 * handle, so repeated calls do nothing.
 */
using System;
using System.Runtime.InteropServices;
using GaldaBex.Utils;

namespace GaldaBex
{
    internal sealed class PackageInfo : IPackageInfo, IDisposable
    {
        private IntPtr _inst;
        /// <summary>
        /// Kept in a field so the delegate stays alive while native code holds its function
        /// pointer. A collected delegate would leave that callback dangling.
        /// </summary>
        private NativeMethods.PackageInstallChanged _installChangedHandler;

        public PackageInfo()
        {
            _inst = NativeMethods.PackageInfo_Create();
        }

        public void Dispose()
        {
            if (IntPtr.Zero == _inst)
            {
                return;
            }

            NativeMethods.PackageInfo_Destroy(_inst);
            _inst = IntPtr.Zero;
        }

        public event PackageInstallChangedHandler PackageInstallChanged;

        public void MonitorPackageInstallation()
        {
            // The event is read when the callback fires, so handlers added after monitoring starts
            // are still notified.
            _installChangedHandler = () =>
            {
                PackageInstallChanged?.Invoke();
            };
            NativeMethods.PackageInfo_MonitorPackageInstallation(_inst, _installChangedHandler);
        }

        public Version GetPackageVersion(string pfn)
        {
            // A null or empty pfn skips the native call and returns new Version(), which is 0.0.
            // The same value is returned when the export is missing.
            if (string.IsNullOrEmpty(pfn)) return new Version();
            try
            {
                return VersionEx.ConvertStringToVersion(NativeMethods.PackageInfo_GetPackageVersion(_inst, pfn));
            }
            catch (EntryPointNotFoundException) { }
            return new Version();
        }

        private class NativeMethods
        {
            [DllImport("CyreLin.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr PackageInfo_Create();

            [DllImport("CyreLin.dll", CallingConvention = CallingConvention.Cdecl)]
            internal static extern void PackageInfo_Destroy(IntPtr inst);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPWStr)]
            internal static extern string PackageInfo_GetPackageVersion(IntPtr inst, [MarshalAs(UnmanagedType.LPWStr)] string pfn);

            [DllImport("CyreLin.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void PackageInfo_MonitorPackageInstallation(IntPtr inst, PackageInstallChanged callback);

            public delegate void PackageInstallChanged();
        }
    }
}
