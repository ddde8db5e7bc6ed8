/*
 * Lets other processes signal one running instance through three named, auto-reset Windows events
 * whose names end in the companion id, so only instances with the same id share them.
 * StartEventMonitorThread opens the three events on a background thread and waits on them in a
 * loop. The Set methods can be called from any process: each opens the matching event by name,
 * sets it and closes it. Each signal is passed to the dispatcher captured at start and raised
 * there as ExitApp, ReloadSettings or ShowSystrayIcon. An exit signal also ends the loop.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace GaldaBex.Boundaries
{
    public sealed class EventMonitorThread : IInterProcEvents
    {
        private const string ExitAppEventNamePrefix = "{E33DE76B-AED4-4D93-A688-B1A53B94714C}_";
        private const string UpdateSettingsEventNamePrefix = "{520B6E33-20B1-406F-97D3-CDBE5E9E5D88}_";
        private const string ShowSystrayEventNamePrefix = "{3EAAFF62-6627-41B9-99C4-7742E5B19784}_";

        private Thread _monitorThread;

        public event EventHandler ShowSystrayIcon;
        public event EventHandler ExitApp;
        public event EventHandler ReloadSettings;

        private static string GetExitAppEventName(string companionId) => ExitAppEventNamePrefix + companionId;
        private static string GetUpdateSettingsEventName(string companionId) => UpdateSettingsEventNamePrefix + companionId;
        private static string GetShowSystrayEventName(string companionId) => ShowSystrayEventNamePrefix + companionId;

        public void StartEventMonitorThread(string companionId)
        {
            // Captured on the calling thread, and that thread must run this dispatcher, because
            // each Invoke below blocks the monitor thread until the handler has run there.
            var uiDispatcher = Dispatcher.CurrentDispatcher;

            _monitorThread = new Thread(() =>
            {
                var events = new[] { CreateMonitorEvent(GetExitAppEventName(companionId)), CreateMonitorEvent(GetUpdateSettingsEventName(companionId)), CreateMonitorEvent(GetShowSystrayEventName(companionId)) };

                bool running = true;
                while (running)
                {
                    // WaitAny returns the index of a signalled event, and the lowest index when
                    // several are set, so exit (0) wins. Because the events are auto-reset, two
                    // sets made before a wait are seen only once.
                    switch (WaitHandle.WaitAny(events))
                    {
                        case 0:
                            running = false;
                            uiDispatcher.Invoke(DispatcherPriority.Normal, new Action(NotifyExitApp));
                            break;
                        case 1:
                            uiDispatcher.Invoke(DispatcherPriority.Normal, new Action(NotifyReloadSettings));
                            break;
                        case 2:
                            uiDispatcher.Invoke(DispatcherPriority.Normal, new Action(NotifyShowSystrayIcon));
                            break;
                    }
                }

                foreach (var t in events) { t.Dispose(); }
            });

            // A background thread, so a thread still waiting cannot keep the process alive.
            _monitorThread.IsBackground = true;
            _monitorThread.Start();
        }

        public void SetExitAppEvent(string companionId) => SetMonitorEvent(GetExitAppEventName(companionId));

        public void SetUpdateSettingsEvent(string companionId) => SetMonitorEvent(GetUpdateSettingsEventName(companionId));

        public void SetShowSystrayEvent(string companionId) => SetMonitorEvent(GetShowSystrayEventName(companionId));

        private static void SetMonitorEvent(string eventName)
        {
            // The constructor opens the event if a monitor already holds it and creates it
            // otherwise. If no other handle is open, the event is gone once this one is disposed,
            // so the signal is lost.
            using (var monitor = CreateMonitorEvent(eventName))
            {
                monitor.Set();
            }
        }

        private static EventWaitHandle CreateMonitorEvent(string eventName) => new EventWaitHandle(false, EventResetMode.AutoReset, eventName);

        private void NotifyShowSystrayIcon() => ShowSystrayIcon?.Invoke(this, new EventArgs());

        private void NotifyExitApp() => ExitApp?.Invoke(this, new EventArgs());

        private void NotifyReloadSettings() => ReloadSettings?.Invoke(this, new EventArgs());
    }
}
