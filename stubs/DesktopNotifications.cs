// Stands in for DesktopNotifications (DesktopNotificationManagerCompat and NotificationActivator,
// the helper that lets a desktop program send toasts and be started by a click on one).
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Windows.UI.Notifications;

namespace DesktopNotifications
{
    /// <summary>
    /// Receives the arguments of a clicked toast.
    /// </summary>
    public abstract class NotificationActivator
    {
        public abstract void OnActivated(string invokedArgs, NotificationUserInput userInput, string appUserModelId);

        /// <summary>
        /// The COM callback through which Windows hands over a click; named by
        /// [ComSourceInterfaces] on the program's activator.
        /// </summary>
        [ComVisible(true)]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface INotificationActivationCallback
        {
        }
    }

    /// <summary>
    /// The values of a toast's input fields; toasts here have none.
    /// </summary>
    public class NotificationUserInput
    {
    }

    public static class DesktopNotificationManagerCompat
    {
        private const string ToastActivatedSwitch = "-ToastActivated";

        private static string _aumid;
        private static int _activationHandedOn;

        /// <summary>
        /// Keeps the AUMID, and registers this executable as the COM server that Windows starts,
        /// with the given arguments and -ToastActivated, when one of its toasts is clicked.
        /// </summary>
        public static void RegisterAumidAndComServer(string aumid, Guid clsid, string arguments)
        {
            if (string.IsNullOrWhiteSpace(aumid))
                throw new ArgumentException("An application user model ID is needed.", nameof(aumid));

            _aumid = aumid;

            var keyPath = @"Software\Classes\CLSID\" + clsid.ToString("B").ToUpperInvariant() + @"\LocalServer32";
            var command = "\"" + GetExePath() + "\" " + arguments + " " + ToastActivatedSwitch;
            using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("", command);
            }
        }

        /// <summary>
        /// When this process was started by a toast click (-ToastActivated, with the toast's
        /// arguments in TOAST_ACTIVATED_ARGS), hands the click to the activator on another thread,
        /// as COM would; once per process.
        /// </summary>
        public static void RegisterActivator<T>(Guid clsid, T activator) where T : NotificationActivator
        {
            if (activator == null)
                throw new ArgumentNullException(nameof(activator));

            var toastActivated = Environment.GetCommandLineArgs()
                .Any(a => a.Equals(ToastActivatedSwitch, StringComparison.OrdinalIgnoreCase));
            var invokedArgs = Environment.GetEnvironmentVariable("TOAST_ACTIVATED_ARGS");
            if (!toastActivated || invokedArgs == null)
                return;

            if (Interlocked.Exchange(ref _activationHandedOn, 1) != 0)
                return;

            var aumid = _aumid;
            var thread = new Thread(() =>
            {
                try
                {
                    activator.OnActivated(invokedArgs, new NotificationUserInput(), aumid);
                }
                catch (Exception ex)
                {
                    // COM returns an activator's failure to Windows as an error code; the program
                    // goes on.
                    Console.Error.WriteLine("Toast activation failed: " + ex);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public static ToastNotifier CreateToastNotifier()
        {
            if (_aumid == null)
                throw new InvalidOperationException("Call RegisterAumidAndComServer before CreateToastNotifier.");

            return ToastNotificationManager.CreateToastNotifier(_aumid);
        }

        private static string GetExePath()
        {
            var location = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(location))
                return location;

            using (var process = Process.GetCurrentProcess())
            {
                return process.MainModule.FileName;
            }
        }
    }
}
