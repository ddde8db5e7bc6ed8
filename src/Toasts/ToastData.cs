/*
 * Carries one toast: its id and texts, logo and image paths, a launch action and one optional
 * button (each an id plus a URL), dismiss text, an IgnoreHistory flag, and an analytics id.
 */
using System;

namespace GaldaBex.Toasts
{

    internal struct ToastData
    {
        public string ID;

        public string Title;

        public string Message;

        public string LogoPath;

        public string ImagePath;

        public string LaunchActionID;

        public Uri LaunchActionURL;

        public string ActionButtonID;

        public string ActionButtonText;

        public Uri ActionButtonURL;

        public string DismissText;

        public bool IgnoreHistory;

        public string AnalyticID;
    }

    internal enum ToastWellKnownAction
    {
        Dismiss
    }
}
