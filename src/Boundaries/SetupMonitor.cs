/*
 * Allows one monitor per companion id through a named mutex, then watches the context's packages
 * and raises AppInstalled when one of them becomes installed. StartMonitoring must run first. It
 * claims the mutex and starts the inter-process event thread, so that an exit signal calls onExit.
 * It then writes each package's current install state through the install manager, and only after
 * that subscribes to package changes. Those stored flags are what let a new install be told apart
 * from a package that was already present.
 */
using System;
using System.Linq;
using GaldaBex.Products;
using System.Threading;

namespace GaldaBex.Boundaries
{
    internal sealed class SetupMonitor : IDisposable, ISetupMonitor
    {
        public delegate void OnSetupMonitorExit();

        private readonly IAppContext _appContext;
        private readonly OnSetupMonitorExit _onExit;
        private readonly IPackageInfo _packageInfo;
        private readonly IInstallManager _installManager;
        private IInterProcEvents _ipcEvents;
        /// <summary>
        /// Static, so it is shared by every SetupMonitor in the process.
        /// </summary>
        private static Mutex _mutex;


        public event AppInstalledHandler AppInstalled;


        public SetupMonitor(IAppContext appCtx, IInstallManager installManager, OnSetupMonitorExit onExit)
        {
            _appContext = appCtx;
            _installManager = installManager;
            _onExit = onExit;
            _packageInfo = new PackageInfo();
        }

        public void Dispose()
        {
            (_packageInfo as PackageInfo)?.Dispose();

            // Releases the mutex and releases all other resources
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }

        public bool StartMonitoring()
        {
            _mutex = new Mutex(true, "{17A7185B-D0C3-42A3-BA77-C7F39F024FA3}_" + _appContext.CompanionId);

            // If another holder has it, another monitor is running for this id, so this one calls
            // onExit and starts nothing else.
            if (!_mutex.WaitOne(TimeSpan.Zero, true))
            {
                //Mutex someone else's kill everything
                _mutex.Dispose();
                _mutex = null;
                _onExit();
                return false;
            }

            _ipcEvents = new EventMonitorThread();
            _ipcEvents.ExitApp += SetupMonitor_ExitApp;
            _ipcEvents.StartEventMonitorThread(_appContext.CompanionId);

            // Initial status
            _appContext.ProductInfoList.ForEach(p => SetPackageInstallStatus(p.App.PackageName));

            _packageInfo.PackageInstallChanged += SetupMonitor_PackageInstallChanged;
            _packageInfo.MonitorPackageInstallation();

            return true;
        }

        private void SetupMonitor_PackageInstallChanged()
        {
            // If any one of the products is installed, we don't need to monitor more
            if (_appContext.ProductInfoList.Any(p => PackageHasBeenInstalled(p.App.PackageName)))
            {
                AppInstalled?.Invoke(this, _appContext);
            }
        }

        private void SetPackageInstallStatus(string packageName)
        {
            _installManager.SetAppInstallStatus(_appContext, packageName, _packageInfo.GetPackageVersion(packageName) > new Version());
        }

        // Call the above function with SetPackageInstallStatus first to ensure correct status
        private bool PackageHasBeenInstalled(string packageName)
        {
            // A stored 0 with version 2.1 writes 1 and gives true. A stored 1 with version 2.1
            // gives false. Version 0.0 writes 0 and gives false.
            if (_packageInfo.GetPackageVersion(packageName) > new Version())
            {
                if (!_installManager.IsAppInstalled(_appContext, packageName))
                {
                    _installManager.SetAppInstallStatus(_appContext, packageName, true);
                    return true;
                }
            }
            else
            {
                _installManager.SetAppInstallStatus(_appContext, packageName, false);
            }

            return false;
        }

        private void SetupMonitor_ExitApp(object sender, EventArgs e) => _onExit();
    }
}
