/*
 * Creates one native theme-watcher instance per object, hands it a managed callback, and forwards
 * each callback to the ThemeChanged event; Dispose destroys the native instance.
 */
using System;
using System.Runtime.InteropServices;

namespace GaldaBex
{
    /// <summary>
    /// Wraps a native theme watcher from CyreLin.dll and raises ThemeChanged when it calls back.
    /// </summary>
    internal sealed class ThemeWatcher : IThemeWatcher, IDisposable
    {
        public event Action ThemeChanged;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays reachable for as long as
        /// this object is; a local could be collected while native code still holds its pointer.
        /// </summary>
        private NativeMethods.ThemeChanged _themeChangedHandler = null;
        private IntPtr _inst = IntPtr.Zero;

        // Constructor
        public ThemeWatcher()
        {
            // The handle is zero in every new object, so create and start run once per instance.
            if (_inst == IntPtr.Zero)
            {
                _inst = NativeMethods.ThemeWatcher_Create();
                StartThemeWatcher();
            }
        }

        public void Dispose()
        {
            // Zeroing the handle after destroying it makes later Dispose calls return early.
            if (_inst == IntPtr.Zero)
            {
                return;
            }

            NativeMethods.ThemeWatcher_Destroy(_inst);
            _inst = IntPtr.Zero;
        }

        private void StartThemeWatcher()
        {
            _themeChangedHandler = new NativeMethods.ThemeChanged(() =>
            {
                // Runs on the thread the native callback arrives on and does nothing with no
                // subscribers.
                ThemeChanged?.Invoke();
            });

            // Start Theme watcher
            NativeMethods.ThemeWatcher_StartThemeWatcher(_inst, _themeChangedHandler);
        }

        private class NativeMethods
        {
            // Theme change callback
            public delegate void ThemeChanged();

            //For theme watcher
            [DllImport("CyreLin.dll", EntryPoint = "ThemeWatcher_Create", CallingConvention = CallingConvention.Cdecl)]
            internal static extern IntPtr ThemeWatcher_Create();

            [DllImport("CyreLin.dll", EntryPoint = "ThemeWatcher_Destroy", CallingConvention = CallingConvention.Cdecl)]
            internal static extern void ThemeWatcher_Destroy(IntPtr inst);

            [DllImport("CyreLin.dll", EntryPoint = "ThemeWatcher_StartThemeWatcher", CallingConvention = CallingConvention.Cdecl)]
            internal static extern void ThemeWatcher_StartThemeWatcher(IntPtr inst, ThemeChanged callback);
        }
    }
}
