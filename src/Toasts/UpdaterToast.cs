/*
 * Compares the installed versions of each product's app package and drivers with the versions the
 * updaters offer. It queues a toast for the first product that has something newer. A product
 * yields update details only when at least one of its drivers is installed and either the app or
 * that driver is older than its offered version. The toast ID embeds the product ID and both
 * offered versions, so the scheduler's history tracks it separately for each version pair.
 * Clicking the toast starts this app through an nhnotif URI carrying arguments for that product.
 */
using GaldaBex.Boundaries;
using GaldaBex.Products;
using GaldaBex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GaldaBex.Toasts
{
    /// <summary>
    /// Checks installed apps and drivers on a timer, right away and then every 24 hours, or every
    /// minute with CYRELIN_FAST_HEARTBEAT set to "TRUE", and schedules one update toast per tick.
    /// </summary>
    internal sealed class UpdaterToast : IDisposable
    {
        private readonly IAppContext _appCtx;
        private ITimer _schedulerTimer;
        private readonly IToastScheduler _toastScheduler;
        private readonly IAppUpdater _appUpdater;
        private readonly IDriverUpdater _driverUpdater;
        private readonly IPackageInfo _pkgInfo;
        private readonly IDriverInfo _drvInfo;

        public UpdaterToast(IAppContext appCtx, IToastScheduler toastScheduler, ITimer timer,
            IAppUpdater appUpdater, IDriverUpdater driverUpdater, IPackageInfo pkgInfo, IDriverInfo drvInfo)
        {
            _appCtx = appCtx;
            _toastScheduler = toastScheduler;
            _appUpdater = appUpdater;
            _driverUpdater = driverUpdater;
            _pkgInfo = pkgInfo;
            _drvInfo = drvInfo;
            _schedulerTimer = timer;
            _schedulerTimer.Tick += OnSchedulerTimer;
        }

        public void Dispose()
        {
            Stop();
        }

        public void Start()
        {
            var period = GetSchedulerPeriod();
            _schedulerTimer.Start(TimeSpan.Zero, period);
        }

        public void Stop()
        {
            _schedulerTimer.Stop();
        }

        private static TimeSpan GetSchedulerPeriod()
        {
            var envVar = Environment.GetEnvironmentVariable("CYRELIN_FAST_HEARTBEAT");
            if (envVar == "TRUE")
            {
                //1min
                return new TimeSpan(0, 1, 0);
            }
            else
            {
                //24h
                return new TimeSpan(24, 0, 0);
            }
        }

        private void OnSchedulerTimer()
        {
            // The loop stops at the first toast the scheduler accepts, so a tick queues at most
            // one. Products whose toast is refused are passed over, and the next product is tried.
            foreach (var update in GetAvailableUpdates())
            {
                if (ShowToast(_appCtx, update))
                {
                    return;
                }
            }
        }

        private IEnumerable<UpdateDetails> GetAvailableUpdates()
        {
            return from p in _appCtx.ProductInfoList
                   let upd = UpdateFromProduct(p)
                   where upd != null 
                   select upd;            
        }

        private UpdateDetails UpdateFromProduct(ProductInfo p)
        {
            var installedAppVersion = _pkgInfo.GetPackageVersion(p.App.PackageName);
            var updatedAppVersion = VersionEx.ConvertStringToVersion(_appUpdater.GetUpdateVersion(p.ProductId));

            // A version of 0.0 (new Version()) counts as not installed. Installed 1.2 with 1.3
            // offered gives HasUpdate true, while installed 0.0 gives false whatever is offered.
            var appUpdateAvailable = new { HasUpdate = (installedAppVersion > new Version() && installedAppVersion < updatedAppVersion), UpdateVersion = updatedAppVersion };

            var updDrv = (from d in p.Drivers
                          let instVer = _drvInfo.GetDriverVersion(d.CatFileName)
                          let updVer = VersionEx.ConvertStringToVersion(_driverUpdater.GetUpdateVersion(d.CatFileName))

                          select new
                          {
                              HasUpdate = (instVer > new Version() && instVer < updVer),
                              UpdateVersion = updVer,
                              IsInstalled = (instVer > new Version())
                          }).FirstOrDefault(up => up.IsInstalled);

            // If no driver is installed, the product is dropped even when its app has an update.
            if (updDrv == null || (!appUpdateAvailable.HasUpdate && !updDrv.HasUpdate))
            {
                return null;
            }

            return new UpdateDetails()
            {
                Product = p,
                UpdatedAppVersion = appUpdateAvailable.UpdateVersion,
                UpdatedDriverVersion = updDrv.UpdateVersion
            };
        }

        private bool ShowToast(IAppContext appCtx, UpdateDetails update)
        {
            var toastData = GetToastData(appCtx, update);
            return _toastScheduler.Schedule(toastData);
        }

        private static ToastData GetToastData(IAppContext appCtx, UpdateDetails update)
        {
            var id = "show_updates";
            // The argument string is escaped, so its spaces become %20 inside the URI. The
            // activator later passes this URI's local path to StartMyExe.
            var args = Uri.EscapeUriString($"/app {appCtx.CompanionId} /dialog /product {update.Product.ProductId}");
            var uri = new Uri("nhnotif:" + args);

            // For product "p1" with app 2.1 and driver 3.0 offered, the ID reads
            // "update_available_p1_App2.1_Drv3.0". The analytics ID is the same for every product,
            // and IgnoreHistory is not set here.
            return new ToastData()
            {
                ID = string.Format("update_available_{0}_App{1}_Drv{2}",
                    update.Product.ProductId, update.UpdatedAppVersion, update.UpdatedDriverVersion),
                Title = Resources.Resources.UpdaterToastMessage,
                LogoPath = appCtx.LogoPath,
                ActionButtonText = Resources.Resources.ShowUpdate,
                DismissText = Resources.Resources.SkipThisVersion,
                LaunchActionURL = uri,
                ActionButtonURL = uri,
                LaunchActionID = id,
                ActionButtonID = id,
                AnalyticID = "update_available"
            };
        }

        private class UpdateDetails
        {
            public ProductInfo Product;
            public Version UpdatedAppVersion;
            public Version UpdatedDriverVersion;
        }
    }
}
