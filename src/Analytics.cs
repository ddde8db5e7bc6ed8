/*
 * Wraps a native analytics instance behind IAnalytics. The constructor creates the native instance
 * from the app context's data folder and analytics app name. It then registers tracking for each
 * product's app, drivers, AGS settings and vendor id. Start, Stop and the Track methods pass the
 * stored handle to the matching native export. Each of them, and Dispose, swallows
 * EntryPointNotFoundException, so a native library that lacks an export does not make the call
 * throw.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using GaldaBex.Products;

namespace GaldaBex
{
    internal sealed class Analytics : IAnalytics
    {
        /// <summary>
        /// Unlike the other members, creation and registration have no try/catch, so a missing
        /// library or missing export raises out of the constructor and no instance is built.
        /// </summary>
        public Analytics(IAppContext appContext)
        {
            // The handle has to exist before any registration call, because every Register export
            // takes it as its first argument.
            _inst = NativeMethods.Analytics_Create(appContext.DataFolderPath, appContext.AnalyticsAppName);

            // Registrations are grouped by kind rather than by product: for two products with
            // three drivers each, this makes 2 app calls, then 6 driver calls, then 2 AGS calls,
            // then 2 vendor id calls.
            foreach (var app in appContext.ProductInfoList.Select(p => p.App))
            {
                NativeMethods.Analytics_RegisterUWPAppTracking(_inst, app.AnalyticKey, app.PackageName);
            }

            // SelectMany flattens each product's driver list, so a product with an empty Drivers
            // list adds no driver registrations.
            foreach (var driver in appContext.ProductInfoList.SelectMany(p => p.Drivers))
            {
                NativeMethods.Analytics_RegisterDriverTracking(_inst, driver.AnalyticKey, driver.CatFileName);
            }

            foreach (var ags in appContext.ProductInfoList.Select(p => p.Ags))
            {
                // One call per product passes the prefix, the AGS names and the product id
                // together as separate strings.
                NativeMethods.Analytics_RegisterAgsSettingsTracking(_inst, ags.AnalyticKeyPrefix, ags.AgsNames, ags.ProductId);
            }

            foreach (var product in appContext.ProductInfoList)
            {
                NativeMethods.Analytics_RegisterVendorIdTracking(_inst, product.VendorIdAnalyticKey);
            }
        }

        /// <summary>
        /// Stop runs before Destroy, so tracking is halted on the native side before its instance
        /// is released. _inst is not cleared afterwards.
        /// </summary>
        public void Dispose()
        {
            // Stop has its own guard, so a missing Analytics_Stop export does not prevent
            // Analytics_Destroy from running.
            Stop();
            try
            {
                NativeMethods.Analytics_Destroy(_inst);
            }
            catch (EntryPointNotFoundException) { }
        }

        public void Start()
        {
            try
            {
                // The runtime binds a DllImport entry point on its first call, so an absent export
                // appears here as EntryPointNotFoundException rather than at load time.
                NativeMethods.Analytics_Start(_inst);
            }
            catch (EntryPointNotFoundException) { }
        }

        public void Stop()
        {
            try
            {
                NativeMethods.Analytics_Stop(_inst);
            }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// The notification id is forwarded unchanged, as are the arguments of the other Track
        /// methods.
        /// </summary>
        public void TrackNotificationShown(string notificationid)
        {
            try
            {
                NativeMethods.Analytics_TrackNotificationShown(_inst, notificationid);
            }
            catch (EntryPointNotFoundException) { }
        }

        public void TrackNotificationDismissed(string notificationid)
        {
            try
            {
                NativeMethods.Analytics_TrackNotificationDismissed(_inst, notificationid);
            }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// The action id is passed alongside the notification id, so the native side gets both in a
        /// single call.
        /// </summary>
        public void TrackNotificationActivated(string notificationid, string actionId)
        {
            try
            {
                NativeMethods.Analytics_TrackNotificationActivated(_inst, notificationid, actionId);
            }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Old and new values go to the native side as separate strings keyed by analyticKey.
        /// </summary>
        public void TrackSettingChanged(string analyticKey, string oldValue, string newValue)
        {
            try
            {
                NativeMethods.Analytics_TrackSettingChanged(_inst, analyticKey, oldValue, newValue);
            }
            catch (EntryPointNotFoundException) { }
        }

        public void TrackUninstall()
        {
            try
            {
                NativeMethods.Analytics_TrackUninstalled(_inst);
            }
            catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Every import uses the Cdecl calling convention. Each string parameter is marshalled as a
        /// null-terminated UTF-16 pointer (LPWStr), which matches CharSet.Unicode where that is
        /// set.
        /// </summary>
        private class NativeMethods
        {
            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern IntPtr Analytics_Create(
                [MarshalAs(UnmanagedType.LPWStr)] string appDataPath,
                [MarshalAs(UnmanagedType.LPWStr)] string appName);

            /// <summary>
            /// No CharSet is given here, and none is needed, because this export and the other
            /// handle-only exports take no strings.
            /// </summary>
            [DllImport("CyreLin.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_Destroy(IntPtr inst);

            [DllImport("CyreLin.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_Start(IntPtr inst);

            [DllImport("CyreLin.dll",
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_Stop(IntPtr inst);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_RegisterUWPAppTracking(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string analyticKey,
                [MarshalAs(UnmanagedType.LPWStr)] string uwpPackageName);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_RegisterDriverTracking(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string analyticKey,
                [MarshalAs(UnmanagedType.LPWStr)] string catFilename);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_RegisterAgsSettingsTracking(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string analyticKeyPrefix,
                [MarshalAs(UnmanagedType.LPWStr)] string agsNames,
                [MarshalAs(UnmanagedType.LPWStr)] string productId);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            public static extern void Analytics_RegisterVendorIdTracking(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string analyticKey);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void Analytics_TrackNotificationShown(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string notificationId);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void Analytics_TrackNotificationDismissed(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string notificationId);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void Analytics_TrackNotificationActivated(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string notificationId,
                [MarshalAs(UnmanagedType.LPWStr)] string actionId);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void Analytics_TrackSettingChanged(IntPtr inst,
                [MarshalAs(UnmanagedType.LPWStr)] string analyticKey,
                [MarshalAs(UnmanagedType.LPWStr)] string oldValue,
                [MarshalAs(UnmanagedType.LPWStr)] string newValue);

            [DllImport("CyreLin.dll", CharSet = CharSet.Unicode,
                CallingConvention = CallingConvention.Cdecl)]
            internal static extern void Analytics_TrackUninstalled(IntPtr inst);
        }

        /// <summary>
        /// Opaque native pointer returned by Analytics_Create, shared as the first argument of
        /// every native call and released in Dispose.
        /// </summary>
        private IntPtr _inst;
    }
}
