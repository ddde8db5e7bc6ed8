using System;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Cross-process signals keyed by a companion id, so separate instances can be told to exit,
    /// reload or show the tray icon.
    /// </summary>
    public interface IInterProcEvents
    {
        event EventHandler ShowSystrayIcon;

        event EventHandler ExitApp;

        event EventHandler ReloadSettings;

        void SetExitAppEvent(string companionId);

        void SetUpdateSettingsEvent(string companionId);

        void SetShowSystrayEvent(string companionId);

        /// <summary>
        /// The events above are raised only after this monitor thread is started.
        /// </summary>
        void StartEventMonitorThread(string companionId);
    }
}
