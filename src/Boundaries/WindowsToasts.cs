/*
 * Shows a toast built from prepared XML through the desktop notification compat helper, and
 * returns false when notifications are turned off.
 */
using System;
using Windows.Data.Xml.Dom;
using DesktopNotifications;
using Windows.UI.Notifications;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Wrapper for ToastNotifier calls
    /// </summary>
    internal class WindowsToasts : IWindowsToasts
    {
        public bool Show(XmlDocument xmlToastData)
        {
            ToastNotifier notifier = DesktopNotificationManagerCompat.CreateToastNotifier();

            // Don't crash if user disables the Toast notification explicly
            if (SafeGetSetting(notifier) != NotificationSetting.Enabled) { return false; }

            ToastNotification toastNotification = new ToastNotification(xmlToastData);
            notifier.Show(toastNotification);

            return true;
        }

        private static NotificationSetting SafeGetSetting(ToastNotifier notifier)
        {
            // If the setting cannot be read, it is treated as Enabled and the toast is still
            // attempted.
            try { return notifier.Setting; }
            catch (Exception) { return NotificationSetting.Enabled; }
        }
    }
}
