/*
 * Shows a Windows toast for one ToastData. It first recreates a Start menu shortcut that carries
 * the app user model ID and the toast activator GUID, then waits. Next it builds the toast XML by
 * string concatenation with every inserted value escaped, loads it into a WinRT XmlDocument and
 * passes it to the injected toast service. Finally it records an analytics event. In a finally
 * block the shortcut is removed whenever the context reports no UI support.
 */
#region includes

using GaldaBex.Boundaries;
using GaldaBex.Utils;
using System.Diagnostics;
using System.Threading;

#endregion

namespace GaldaBex.Toasts
{
    class ToastNotificationCreator : IToastNotificationCreator
    {
        private IAnalytics _analytics;
        private IAppContext _appContext;

        private IWindowsToasts _winToast;
        private IWindowsStartMenu _winStartMenu;

        /// <summary>
        /// Stores the dependencies without null checks, so a null one only fails when ShowToast
        /// uses it.
        /// </summary>
        public ToastNotificationCreator(IAppContext appContext, IAnalytics analytics, IWindowsToasts winToast, IWindowsStartMenu winStartMenu)
        {
            _analytics = analytics;
            _appContext = appContext;
            _winToast = winToast;
            _winStartMenu = winStartMenu;
        }

        /// <summary>
        /// Returns false only when creating the shortcut fails. Exceptions from building, loading
        /// or showing the toast reach the caller after the finally block runs, and any other
        /// outcome returns true.
        /// </summary>
        public bool ShowToast(ToastData toastData)
        {
            // The shortcut targets the running executable with the arguments "/app " + CompanionId
            // + " /dialog". For example, CompanionId "awsc" gives "/app awsc /dialog".
            try
            {
                // We need to recreate the shortcut everytime, so that if there are different versions
                // running, we can enforce that the last activated process will be listening for toasts.
                if (!_winStartMenu.CreateStartMenuShortcut(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, "/app " + _appContext.CompanionId + " /dialog", _appContext.CompanionAppName, _appContext.IconPath, _appContext.AppUserModelID, _appContext.ToastActivatorGuid))
                {
                    // Returning here still runs the finally block, so in non-UI mode the delete is
                    // attempted even though the create failed.
                    return false;
                }

                // Blocks the calling thread for four seconds on every toast, after the shortcut
                // exists and before the XML is built.
                Thread.Sleep(4000);

                // Dismiss button activation args
                ToastActionArgs pDismissActionArgs = new ToastActionArgs(toastData.ID, ToastWellKnownAction.Dismiss.ToString(), null, _appContext.CompanionId, toastData.AnalyticID);
                // Launch activation args
                ToastActionArgs pLaunchActionArgs = new ToastActionArgs(toastData.ID, toastData.LaunchActionID, toastData.LaunchActionURL, _appContext.CompanionId, toastData.AnalyticID);
                // User-defined action button activation args
                ToastActionArgs actionButtonActionArgs = new ToastActionArgs(toastData.ID, toastData.ActionButtonID, toastData.ActionButtonURL, _appContext.CompanionId, toastData.AnalyticID);

                // Generate action
                string sAction = "" +
                    (string.IsNullOrEmpty(toastData.ActionButtonText) ? "" :
                    "<action\r\n\t\t\t\t\t            content='" + XMLUtils.Escape(toastData.ActionButtonText) + "'\r\n" +
                        "                                arguments='" + XMLUtils.Escape(actionButtonActionArgs.ToString()) + "'\r\n" +
                        "                                activationType='foreground'/>");

                // Generate the dismiss button
                string sDismiss = string.IsNullOrWhiteSpace(toastData.DismissText) ? "" :
                            "<action\r\n" +
                                "                                content='" + XMLUtils.Escape(toastData.DismissText) + "'\r\n" +
                                "                                arguments='" + XMLUtils.Escape(pDismissActionArgs.ToString()) + "'\r\n" +
                                "                                activationType='background'/>";

                // Generate the banner image (optional)
                string imageXml = string.IsNullOrWhiteSpace(toastData.ImagePath) ? "" : "<image src='" + XMLUtils.Escape(toastData.ImagePath) + "'/>";

                // Assemble the xml
                string xml =
                    "<toast scenario='reminder' activationType='foreground' launch='" + XMLUtils.Escape(pLaunchActionArgs.ToString()) + "'>\r\n" +
                    "                        <visual>\r\n" +
                    "                            <binding template='ToastGeneric'>\r\n" +
                    "                                <text>" + XMLUtils.Escape(toastData.Title) + "</text>\r\n" +
                    "                                <text>" + XMLUtils.Escape(toastData.Message) + "</text>\r\n" +
                    "                                <image placement='appLogoOverride' src='" + XMLUtils.Escape(toastData.LogoPath) + "'/>\r\n" +
                    "                                " + imageXml + "\r\n" +
                    "\r\n" +
                    "                            </binding>\r\n" +
                    "                        </visual>\r\n" +
                    "                        <actions>\r\n" +
                    "\r\n" +
                    "\t\t\t\t            " + sAction + "\r\n" +
                    "\r\n" +
                    "                            " + sDismiss + "\r\n" +
                    "\r\n" +
                    "                        </actions>\r\n" +
                    "                    </toast>";

                // The action button is left out when ActionButtonText is null or empty. The
                // dismiss button is left out when DismissText is null, empty or whitespace, and
                // the banner image when ImagePath is blank. Title, Message and LogoPath are always
                // inserted.
                Windows.Data.Xml.Dom.XmlDocument document = new Windows.Data.Xml.Dom.XmlDocument();
                // Every attribute is single-quoted, and SecurityElement.Escape turns an apostrophe
                // into &apos;, so text such as "Don't" cannot end an attribute early. If parsing
                // still fails, the exception skips showing and tracking.
                document.LoadXml(xml);
                // Create and show the toast
                _winToast.Show(document);
                // The event is recorded only after Show returns without throwing, and it is keyed
                // by the toast's AnalyticID.
                _analytics.TrackNotificationShown(toastData.AnalyticID);
            }
            finally
            {
                // With UI support the shortcut stays. Without it, the shortcut is deleted whether
                // the toast was shown, threw an exception or the shortcut was never created.
                if (!_appContext.SupportUI)
                {
                    _winStartMenu.DeleteStartMenuShortcut(_appContext.CompanionAppName);
                }
            }

            return true;
        }
    }
}
