namespace GaldaBex
{
    /// <summary>
    /// Analytics sink that sends nothing; registered in place of the native Analytics.
    /// </summary>
    internal sealed class AnalyticsDummy : IAnalytics
    {
        public void Start() { }

        public void Stop() { }

        public void TrackNotificationShown(string notificationid) { }

        public void TrackNotificationActivated(string notificationid, string actionId) { }

        public void TrackNotificationDismissed(string notificationid) { }

        public void TrackSettingChanged(string analyticKey, string oldValue, string newValue) { }

        public void TrackUninstall() { }
    }
}
