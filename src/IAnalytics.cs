/*
 * An analytics sink with a Start/Stop lifecycle that tracks notifications shown, activated with an
 * action id, and dismissed, plus setting changes as old and new values, and uninstall.
 */
namespace GaldaBex
{
    internal interface IAnalytics
    {
        void Start();

        void Stop();

        void TrackNotificationShown(string notificationid);

        void TrackNotificationActivated(string notificationid, string actionId);

        void TrackNotificationDismissed(string notificationid);
        
        void TrackSettingChanged(string analyticKey, string oldValue, string newValue);

        void TrackUninstall();
    }
}
