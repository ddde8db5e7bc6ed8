// Stands in for the Windows Runtime's Windows.UI.Notifications (toast notifier): the Windows
// notification center is a host that isn't here, so each shown toast is written as an XML file
// under toasts/<aumid>/ in the stand-in folder, and the file toasts/disabled turns toasts off.
using System;
using System.IO;
using Stubs;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled,
        DisabledForApplication,
        DisabledForUser,
        DisabledByGroupPolicy,
        DisabledByManifest,
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            if (string.IsNullOrEmpty(applicationId))
                throw new ArgumentException("An application user model ID is needed.", nameof(applicationId));

            return new ToastNotifier(applicationId);
        }
    }

    public sealed class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId)
        {
            _applicationId = applicationId;
        }

        /// <summary>
        /// DisabledForUser while the file toasts/disabled exists in the stand-in folder.
        /// </summary>
        public NotificationSetting Setting
        {
            get
            {
                var disabled = Path.Combine(StandInFolder.Path, "toasts", "disabled");
                return File.Exists(disabled) ? NotificationSetting.DisabledForUser : NotificationSetting.Enabled;
            }
        }

        public void Show(ToastNotification notification)
        {
            if (notification == null)
                throw new ArgumentNullException(nameof(notification));

            var folder = Path.Combine(StandInFolder.Path, "toasts", _applicationId);
            Directory.CreateDirectory(folder);

            // Written under another name first, so a reader never sees half a toast.
            var name = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfffffff") + "-" + Guid.NewGuid().ToString("N");
            var partial = Path.Combine(folder, name + ".part");
            File.WriteAllText(partial, notification.Content.GetXml());
            File.Move(partial, Path.Combine(folder, name + ".xml"));
        }
    }
}
