/*
 * Process ids tie the methods together: Start returns one, and BringAppToForeground, Kill and
 * WaitForExit each take one. Exceptions are caught and mapped to -1, 0, false or no action. User32
 * calls handle restoring, raising and measuring windows.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace GaldaBex.Boundaries
{
    public class ProcessManager : IProcessManager
    {
        /// <summary>
        /// Starts this program's own file again with new arguments, using the executing assembly's
        /// location.
        /// </summary>
        public int StartMyExe(string arguments) => Start(Assembly.GetExecutingAssembly().Location, arguments);

        public int Start(string fileName, string arguments = "")
        {
            // The Process object is disposed on return, and only its pid outlives it. Any
            // exception from starting the process or reading Id gives -1.
            using (Process process = new Process() { StartInfo = new ProcessStartInfo(fileName, arguments) })
            {
                try
                {
                    process.Start();
                    return process.Id;
                }
                catch { }
                return -1;
            }
        }

        public int GetInstanceWithWindow()
        {
            Process myProcess = Process.GetCurrentProcess();

            // Gives the pid of another process with this program's name that has a main window,
            // skipping the current process, or 0 when there is none.
            return (from p in Process.GetProcessesByName(myProcess.ProcessName)
                    where p.Id != myProcess.Id && p.MainWindowHandle != IntPtr.Zero
                    select p).FirstOrDefault()?.Id ?? 0;
        }
        
        public void BringAppToForeground(int pid)
        {
            // Find all the processes with the same name and try to show their main window
            try
            {
                Process myProcess = Process.GetProcessById(pid);

                // The pid only supplies a name, so every process with that name that has a main
                // window is raised. An unknown pid such as -1 throws and is swallowed, so nothing
                // happens.
                foreach (Process process in Process.GetProcessesByName(myProcess.ProcessName))
                {
                    IntPtr handle = process.MainWindowHandle;

                    if (handle != IntPtr.Zero)
                    {
                        BringWindowToForeground(handle);
                    }

                    process.Dispose();
                }
            }
            catch { }
        }

        public void Kill(int pid)
        {
            try { Process.GetProcessById(pid)?.Kill(); }
            catch { }
        }

        public bool IsForegroundFullScreen()
        {
            Screen screen = Screen.PrimaryScreen;

            NativeMethods.Rect rect;
            NativeMethods.GetWindowRect(NativeMethods.GetForegroundWindow(), out rect);
            // RECT gives edges, so the width is Right - Left. A window at (0,0,1920,1080) becomes
            // a 1920x1080 rectangle.
            Rectangle foregroundWindow = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);

            // True only when the window covers the whole primary screen. On a 1920x1080 screen,
            // (-8,-8,1928,1088) contains it, but (0,0,1920,1040) does not.
            return foregroundWindow.Contains(screen.Bounds);
        }

        private void BringWindowToForeground(IntPtr handle)
        {
            // A minimized window is restored first, so that it is visible when it comes forward.
            if (NativeMethods.IsIconic(handle))
            {
                NativeMethods.ShowWindow(handle, NativeMethods.SW_RESTORE);
            }

            NativeMethods.SetForegroundWindow(handle);
        }

        public bool WaitForExit(int pid, TimeSpan timeout)
        {
            try
            { 
                // The timeout is cut to whole milliseconds, so 2.5 seconds waits 2500 ms. A pid
                // with no running process throws and gives false, the same result as a timeout.
                return Process.GetProcessById(pid).WaitForExit((int)timeout.TotalMilliseconds);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Processes whose Id cannot be read are mapped to 0 by SafeGetPid and then filtered out.
        /// </summary>
        public IEnumerable<int> GetProcessesByName(string exeName) => from p in Process.GetProcessesByName(exeName)
                                                                      let pid = SafeGetPid(p)
                                                                      where pid != 0
                                                                      select pid;

        private static int SafeGetPid(Process p)
        {
            try { return p.Id; }
            catch { return 0; }
        }

        private class NativeMethods
        {
            public const int SW_RESTORE = 9;

            [DllImport("User32.dll")]
            public static extern bool SetForegroundWindow(IntPtr handle);

            [DllImport("User32.dll")]
            public static extern bool ShowWindow(IntPtr handle, int nCmdShow);

            [DllImport("User32.dll")]
            public static extern bool IsIconic(IntPtr handle);

            [DllImport("User32.dll")]
            public static extern IntPtr GetForegroundWindow();

            [DllImport("User32.dll")]
            public static extern bool GetWindowRect(IntPtr handle, out Rect rect);


            /// <summary>
            /// The field order matches the RECT layout that GetWindowRect fills.
            /// </summary>
            public struct Rect
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
        }
    }
}
