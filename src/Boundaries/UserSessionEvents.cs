/*
 * Turns session lock and unlock notifications from SystemEvents.SessionSwitch into the OnLock and
 * OnUnlock events. The system subscription is made by the first handler added to either event, and
 * Dispose removes it.
 */
using System;
using Microsoft.Win32;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Using SystemEvent class to react to session change events: https://docs.microsoft.com/en-gb/dotnet/framework/winforms/system-events-and-windows-forms
    /// </summary>
    internal sealed class UserSessionEvents : IUserSessionEvents, IDisposable
    {
        private bool _registered;

        public event EventHandler OnLock
        {
            add
            {
                // The shared flag keeps a single SessionSwitch subscription even when both events
                // have handlers, so each switch is handled once.
                if (!_registered)
                {
                    SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                    _registered = true;
                }
                _onLock += value;
            }
            remove
            {
                _onLock -= value;
            }
        }
        private event EventHandler _onLock;

        public event EventHandler OnUnlock
        {
            add
            {
                if (!_registered)
                {
                    SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
                    _registered = true;
                }
                _onUnlock += value;
            }
            remove
            {
                _onUnlock -= value;
            }
        }
        private event EventHandler _onUnlock;

        public UserSessionEvents()
        {
        }

        public void Dispose()
        {
            // Must dispose properly
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        /// <summary>
        /// Other reasons, such as remote connect or logoff, are ignored. Handlers receive null
        /// EventArgs.
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                _onLock?.Invoke(this, null);
            }
            if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                _onUnlock?.Invoke(this, null);
            }
        }
    }
}
