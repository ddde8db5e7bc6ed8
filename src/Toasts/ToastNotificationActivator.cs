/*
 * Carries a toast click back into the app. ToastActionArgs packs the toast ID, action ID, URL, app
 * ID and analytics ID into one '|'-separated string and parses it back. The COM-visible activator
 * receives that string when the user acts on a toast. Register must run first so that activations
 * are routed to this instance. Each activation is recorded in analytics and then either starts
 * this app's executable or opens the URL.
 */
using System;
using System.Runtime.InteropServices;
using GaldaBex.Boundaries;
using DesktopNotifications;

namespace GaldaBex.Toasts
{
    public class ToastActionArgs
    {
        public string ToastID { get; }
        public string ActionID { get; }
        public Uri URL { get; }
        public string AppId { get; }
        public string AnalyticsId { get; }

        public ToastActionArgs(string toastId, string actionId, Uri url, string appId, string analyticsId)
        {
            ToastID = toastId;
            ActionID = actionId;
            URL = url;
            AppId = appId;
            AnalyticsId = analyticsId;
        }

        override public string ToString()
        {
            // A null URL yields an empty segment, so there are still five fields, for example
            // "id|act||app|id".
            return
                 ToastID + '|' +
                 ActionID + '|' +
                 URL?.AbsoluteUri + '|' +
                 AppId + '|' +
                 AnalyticsId;
        }

        public static ToastActionArgs Parse(string stringArgs)
        {
            if (string.IsNullOrWhiteSpace(stringArgs))
                return null;

            // Fields are positional, and an empty segment comes back as "" rather than null, so a
            // string is rejected only when trailing fields are missing.
            var parts = stringArgs.Split('|');

            var toastId = GetArg(parts, 0);
            if (toastId == null)
                return null;

            var actionId = GetArg(parts, 1);
            if (actionId == null)
                return null;

            var plainUri = GetArg(parts, 2);
            // The URL is optional. For example, "id|act||app" parses with a null URL because "" is
            // not a well-formed absolute URI, and with no fifth field the analytics ID falls back
            // to "id".
            Uri url = Uri.IsWellFormedUriString(plainUri, UriKind.Absolute) ? new Uri(plainUri) : null;

            var appId = GetArg(parts, 3);
            if (appId == null)
                return null;

            var analyticsId = GetArg(parts, 4) ?? toastId;

            return new ToastActionArgs(toastId, actionId, url, appId, analyticsId);
        }

        private static string GetArg(string[] args, int idx)
        {
            if (args.Length <= idx)
                return null;

            return args[idx];
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(DesktopNotifications.NotificationActivator.INotificationActivationCallback))]
    [Guid("E196FA1B-305B-474A-B5DC-FEAB7B07BF0D")]
    [ComVisible(true)]
    class ToastNotificationActivator : DesktopNotifications.NotificationActivator
    {
        private IAppContext _appContext;
        private IAnalytics _analytics;
        private IProcessManager _procManager;
        private IURLNavigator _urlNavigator;

        public ToastNotificationActivator(  IAppContext appContext,
                                            IAnalytics analytics,
                                            IProcessManager procManager,
                                            IURLNavigator urlNavigator)
        {
            _appContext = appContext;
            _analytics = analytics;
            _procManager = procManager;
            _urlNavigator = urlNavigator;
        }

        public void Register()
        {
            // Registers the app user model ID and activator GUID together with the "/app" plus
            // companion ID argument string. The call below then binds activations for that GUID to
            // this object.
            DesktopNotificationManagerCompat.RegisterAumidAndComServer(
                _appContext.AppUserModelID,
                _appContext.ToastActivatorGuid,
                "/app " + _appContext.CompanionId);
            DesktopNotificationManagerCompat.RegisterActivator<ToastNotificationActivator>(_appContext.ToastActivatorGuid, this);
        }

        public override void OnActivated(string invokedArgs, DesktopNotifications.NotificationUserInput userInput, string appUserModelId)
        {
           // Parse returns null for blank or short arguments, which are ignored.
           var args = ToastActionArgs.Parse(invokedArgs);
            if (args == null)
                return;

            // The action ID is compared, ignoring case, with the name of
            // ToastWellKnownAction.Dismiss. A dismissal is tracked and ends handling, so a
            // dismissed toast never opens its URL.
            if (args.ActionID.Equals(ToastWellKnownAction.Dismiss.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                _analytics?.TrackNotificationDismissed(args.AnalyticsId);
                return;
            }
            else
            {
                _analytics?.TrackNotificationActivated(args.AnalyticsId, args.ActionID);
            }

            if (args.URL != null)
            {
                //Toasts sent from companion do not start the app, we should do that.
                if (args.URL.Scheme == "nhnotif")
                {
                    // The URI's local path carries the arguments for the new process, such as
                    // those UpdaterToast builds, and the returned process ID is brought to the
                    // front.
                    var pid = _procManager.StartMyExe(args.URL.LocalPath);
                    _procManager.BringAppToForeground(pid);
                }
                else
                {
                    _urlNavigator.GoToUrl(args.URL);
                }
            }
        }
    }
}
