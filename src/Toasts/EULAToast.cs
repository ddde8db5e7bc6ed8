/*
 * Queues a one-time notice about the license terms when the app has a UI and no product reports
 * the EULA as accepted. Show runs these checks, builds the toast from localized resources and the
 * app context, and hands it to the scheduler. It then writes an empty marker file to the data
 * folder, and that file's existence alone stops later calls.
 */
using GaldaBex.Boundaries;
using GaldaBex.Products;
using System;
using System.Linq;

namespace GaldaBex.Toasts
{
    class EULAToast
    {
        private IAppContext _appContext;
        private IToastScheduler _toastScheduler;
        private IFilesystem _filesystem;
        public EULAToast(IAppContext appContext, IToastScheduler toastScheduler, IFilesystem filesystem)
        {
            _appContext = appContext;
            _toastScheduler = toastScheduler;
            _filesystem = filesystem;
        }

        public void Show()
        {
            if (!_appContext.SupportUI)
                return;

            // One accepting product is enough to suppress the toast for all of them, while an
            // empty product list does not suppress it.
            if (_appContext.ProductInfoList.Any(pi => pi.VendorSettings.EulaAlreadyAccepted))
                return;

            var toastData = GetToastData(_appContext);
            if (HasShown(_appContext, toastData))
                return;

            // The marker is written as soon as the toast is queued, not when the scheduler
            // actually displays it.
            _toastScheduler.Schedule(toastData);
            RememberAsShown(_appContext, toastData);
        }

        private static ToastData GetToastData(IAppContext appContext)
        {
            var id = "eula_update";
            var launchActionId = "open_eula_page";

            var title = Resources.Resources.EULAToastTitle;
            var message = String.Format(Resources.Resources.EULAToastMessage, appContext.DisplayName);
            var readMoreBtnText = Resources.Resources.EULAToastReadMore;
            var dismissText = Resources.Resources.EULAToastDismiss;

            var eulaUrl = appContext.EulaUrl;

            // IgnoreHistory is true, so the scheduler skips its shared history check for this ID,
            // and the marker file is the only guard against repeats.
            return new ToastData()
            {
                ID = id,
                AnalyticID = id,
                Title = title,
                LogoPath = appContext.LogoPath,
                Message = message,
                ActionButtonText = readMoreBtnText,
                DismissText = dismissText,
                LaunchActionURL = eulaUrl,
                ActionButtonURL = eulaUrl,
                LaunchActionID = launchActionId,
                ActionButtonID = launchActionId,
                IgnoreHistory = true
            };
        }

        private bool HasShown(IAppContext appContext, ToastData toastData)
        {
            return _filesystem.Exists(GetEULACookiePath(appContext, toastData));
        }

        private void RememberAsShown(IAppContext appContext, ToastData toastData)
        {
            _filesystem.WriteAllText(GetEULACookiePath(appContext, toastData), "");
        }

        private static string GetEULACookiePath(IAppContext appContext, ToastData toastData)
        {
            // With ID "eula_update", the marker is DataFolderPath followed by a backslash and
            // "eula_update_cookie".
            return appContext.DataFolderPath + @"\" + toastData.ID + "_cookie";
        }
    }
}
