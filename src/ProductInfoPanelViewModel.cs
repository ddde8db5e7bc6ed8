/*
 * Backs one product's panel. It reads the installed app package version and the first installed
 * driver among the product's catalog files, then starts two background threads that fetch the
 * latest available versions and raise change notifications so the bound texts, icons, button
 * styles and command states refresh. App and driver updates run through a worker obtained from the
 * UpdateWorkerMonitor, whose AllowUpdate flag gates both update commands and is relayed back here
 * as CanExecute refreshes. A driver update takes two commands: DoDriverUpdate downloads and
 * cancels its worker at BeforeInstall, leaving the panel ready to install, and DoDriverInstall
 * later runs a fresh worker that installs and re-reads the driver version. Package install events
 * re-read the app version and refresh the app-side bindings.
 */
using Microsoft.Win32;
using GaldaBex.Products;
using GaldaBex.Utils;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace GaldaBex
{
    public sealed class ProductInfoPanelViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _isUpdatingApp = false;
        private bool _isUpdatingDriver = false;
        private bool _isInstallingDriver = false;
        private bool _isDriverReadyToInstall = false;
        private IAppContext _appContext = null;
        private ProductInfo _productInfo;
        private Version _appVersion = null;
        private Version _appLatestVersion = new Version(0, 0, 0, 0);
        private UpdateStatus _appUpdateStatus = UpdateStatus.NoActivity;
        private string _driverCatFilename = null;
        private Version _driverVersion = null;
        private Version _driverLatestVersion = new Version(0, 0, 0, 0);
        private UpdateStatus _driverUpdateStatus = UpdateStatus.NoActivity;
        private IPackageInfo _packageInfo = null;
        private IDriverInfo _drvInfo = null;
        /// <summary>
        /// Captured on the thread that constructs the view model; CheckForUIUpdate marshals back
        /// through it from a thread-pool thread.
        /// </summary>
        private Dispatcher _uiDispatcher = Dispatcher.CurrentDispatcher;
        private UpdateWorkerMonitor _updateWorkerMonitor = null;
        public event PropertyChangedEventHandler PropertyChanged;
        public String Title => _productInfo.Title;
        public String ProductId => _productInfo.ProductId;
        /// <summary>
        /// The comparison is written as new Version() &lt; _appVersion, and Version compares
        /// greater than null, so a null version counts as not installed.
        /// </summary>
        public bool IsAppInstalled => _appVersion > new Version();
        public bool IsDriverInstalled => _driverVersion > new Version();
        public bool IsLatestAppVersionRetrieved { get; private set; } = false; // Flag to hide current icon and text of App when fetch latest version not completed
        public bool IsLatestDriverVersionRetrieved { get; private set; } = false; // Flag to hide current icon and text of SWC when fetch latest version not completed
        public bool IsAppUpdateAvailable => !IsAppInstalled || (_appLatestVersion > _appVersion);
        /// <summary>
        /// Unlike the app case, a missing driver never counts as an available update.
        /// </summary>
        public bool IsDriverUpdateAvailable => IsDriverInstalled && (_driverLatestVersion > _driverVersion);
        public String AppDisplayName => _productInfo.App.DisplayName;
        public String AppVersionText
        {
            get
            {
                try
                {
                    return IsAppInstalled
                        ? AppDisplayName + " " + ResourceUtils.GetResourceString("Version") + " " + _appVersion.ToString(3)
                        : String.Format(ResourceUtils.GetResourceString("AppIsNotInstalled"), AppDisplayName);
                }
                catch (Exception)
                {
                    return AppDisplayName + " " + ResourceUtils.GetResourceString("Version") + " " + new Version(0, 0, 0).ToString();
                }
            }
        }
        public String AccessibleAppVersionText
        {
            get
            {
                // The spoken action follows the visible button: Update when the update/install
                // button shows for an installed app, OpenApp otherwise, and Install when no app is
                // installed.
                String textInformation = IsAppInstalled
                    ? DisplayUpdateInstallButton
                            ? ResourceUtils.GetResourceString("Update")
                            : ResourceUtils.GetResourceString("OpenApp")
                    : ResourceUtils.GetResourceString("Install");
                return $"{AppVersionText},.\n {textInformation}";
            }
        }
        public String DriverVersionText
        {
            get
            {
                return (IsDriverInstalled
                        ? $"{ResourceUtils.GetResourceString("SWCVersion")} {_driverVersion.ToString(3)}"
                        : ResourceUtils.GetResourceString("DriverIsNotInstalled"));
            }
        }
        public String AccessibleDriverVersionText
        {
            get
            {
                string voiceCommand;
                // Three spoken states in priority order: downloading (installing but not yet
                // ready) with a Cancel action, ready to install with the fetched version and an
                // Install action, otherwise the current driver version with an Update action; the
                // null-conditional leaves a version blank while it is null.
                if (IsInstallingDriver && !IsDriverReadyToInstall)
                {
                    voiceCommand = $"{ResourceUtils.GetResourceString("Downloading")} ,.\n{ResourceUtils.GetResourceString("Cancel")}";
                }
                else if (IsDriverReadyToInstall)
                {
                    voiceCommand = $"{ResourceUtils.GetResourceString("ReadyToInstall")} {_driverLatestVersion?.ToString(3)} ,.\n{ResourceUtils.GetResourceString("Install")}";
                }
                else
                {
                    voiceCommand = $"{ResourceUtils.GetResourceString("SWCVersion")} {_driverVersion?.ToString(3)} ,.\n{ResourceUtils.GetResourceString("Update")}";
                }

                return voiceCommand;
            }
        }

        public String LoadingIcon { get; private set; } = null;
        public String WarningIcon { get; private set; } = null;
        public String UpdatedIcon { get; private set; } = null;
        public bool IsLatestAppInstalled => IsAppInstalled && ((_appLatestVersion >= new Version()) && (_appLatestVersion <= _appVersion));
        public bool DisplayOpenAppButton => IsAppInstalled && !DisplayUpdateInstallButton;
        /// <summary>
        /// Before the fetch the button shows only to install a missing app; after it, whenever the
        /// installed app is not the latest, which includes not installed. Example: installed 3.0,
        /// fetched latest 3.1 gives true; installed 3.1 gives false and DisplayOpenAppButton takes
        /// over.
        /// </summary>
        public bool DisplayUpdateInstallButton => (IsLatestAppVersionRetrieved && !IsLatestAppInstalled) || (!IsLatestAppVersionRetrieved && !IsAppInstalled);
        /// <summary>
        /// Loading icon until the latest-version fetch completes, then the updated or warning icon
        /// by the version comparison.
        /// </summary>
        public String AppCurrentIcon => !IsLatestAppVersionRetrieved
            ? LoadingIcon
            : IsLatestAppInstalled
                ? UpdatedIcon
                : WarningIcon;

        public String AppCurrentVersionText
        {
            get
            {
                try
                {
                    return IsLatestAppInstalled
                        ? ResourceUtils.GetResourceString("UpToDate")
                        : ResourceUtils.GetResourceString("Latest") + _appLatestVersion?.ToString(3);
                }
                catch (Exception)
                {
                    return ResourceUtils.GetResourceString("Latest") + new Version(0, 0, 0).ToString();
                }
            }
        }

        public bool IsUpdatingApp
        {
            get { return _isUpdatingApp; }
            private set
            {
                _isUpdatingApp = value;
                NotifyPropertyChanged("IsUpdatingApp");
            }
        }
        public bool IsLatestDriverInstalled => IsDriverInstalled && (_driverLatestVersion <= _driverVersion);
        /// <summary>
        /// Same scheme as the app icon, except that while a driver download or install runs the
        /// warning icon is replaced by the loading icon.
        /// </summary>
        public String DriverCurrentIcon => !IsLatestDriverVersionRetrieved
            ? LoadingIcon
            : IsLatestDriverInstalled
                ? UpdatedIcon
                : IsInstallingDriver
                    ? LoadingIcon
                    : WarningIcon;

        public bool DisplayDefaultDriverIcon => !IsInstallingDriver && IsLatestDriverVersionRetrieved;
        /// <summary>
        /// Shows the fetched latest version when the driver is missing or outdated, and the
        /// up-to-date text otherwise.
        /// </summary>
        public String DriverCurrentVersionText => !IsLatestDriverInstalled
            ? $"{ResourceUtils.GetResourceString("Latest")}{_driverLatestVersion?.ToString(3)}"
            : ResourceUtils.GetResourceString("UpToDate");
        /// <summary>
        /// Texts for the two phases of a driver update: while downloading, and after BeforeInstall
        /// has set IsDriverReadyToInstall.
        /// </summary>
        public String DriverUpdateStatusSecondaryText => !IsDriverReadyToInstall
            ? $"{ResourceUtils.GetResourceString("UpdateTo")} {_driverLatestVersion?.ToString(3)}"
            : ResourceUtils.GetResourceString("AppMessageBeforeDriverInstall");

        public String DriverUpdateStatusMainText => !IsDriverReadyToInstall
            ? ResourceUtils.GetResourceString("Downloading")
            : ResourceUtils.GetResourceString("ReadyToInstall") + " " + _driverLatestVersion?.ToString(3);

        public bool IsUpdatingDriver
        {
            get { return _isUpdatingDriver; }
            private set
            {
                _isUpdatingDriver = value;
                NotifyPropertyChanged("IsUpdatingDriver");
            }
        }
        public bool IsInstallingDriver
        {
            get { return _isInstallingDriver; }
            private set
            {
                _isInstallingDriver = value;
                NotifyPropertyChanged("IsInstallingDriver");
            }
        }
        public bool IsDriverReadyToInstall
        {
            get { return _isDriverReadyToInstall; }
            private set
            {
                _isDriverReadyToInstall = value;
                NotifyPropertyChanged("IsDriverReadyToInstall");
            }
        }
        public RelayCommand DoDriverUpdateCommand { get; internal set; }
        public RelayCommand CancelDriverUpdateCommand { get; internal set; }
        public RelayCommand DoDriverInstallCommand { get; internal set; }
        /// <summary>
        /// Switches to the installing style while _driverUpdateStatus is Downloading or Installing,
        /// which the driver progress handler records.
        /// </summary>
        public Style DriverUpdateButtonStyle
        {
            get
            {
                if (_driverUpdateStatus == UpdateStatus.Downloading || _driverUpdateStatus == UpdateStatus.Installing)
                {
                    return ResourceUtils.GetResourceStyle("InstallingButtonStyle");
                }
                return ResourceUtils.GetResourceStyle("UpdateButtonStyle");
            }
        }
        public Style DriverUpdateTextStyle
        {
            get
            {
                if (IsDriverReadyToInstall)
                {
                    return ResourceUtils.GetResourceStyle("SecondaryWarningTextBlockStyle");
                }
                return ResourceUtils.GetResourceStyle("SecondaryTextBlockStyle");
            }
        }
        public RelayCommand DoAppUpdateCommand { get; internal set; }
        public RelayCommand OpenAppCommand { get; internal set; }
        public Style AppUpdateButtonStyle
        {
            get
            {
                if (!IsAppInstalled)
                {
                    return ResourceUtils.GetResourceStyle("InstallButtonStyle");
                }
                return ResourceUtils.GetResourceStyle("UpdateButtonStyle");
            }
        }

        /// <summary>
        /// If productIndex is past the end of the context's product list, only a default
        /// ProductInfo is set and the constructor returns, leaving the package, driver, monitor,
        /// icons and commands unset; Dispose then skips both unsubscriptions.
        /// </summary>
        internal ProductInfoPanelViewModel(IAppContext appCtx, UpdateWorkerMonitor updateWorkerMonitor, IPackageInfo packageInfo, IDriverInfo drvInfo, int productIndex)
        {
            _appContext = appCtx;
            if (_appContext.ProductInfoList.Count <= productIndex)
            {
                _productInfo = DefaultProductInfo.Get();
                return;
            }

            _productInfo = _appContext.ProductInfoList[productIndex];
            _packageInfo = packageInfo;
            _packageInfo.PackageInstallChanged += new PackageInstallChangedHandler(PackageInfo_PackageInstallChanged);
            // The handler is attached before monitoring starts, so a change reported as soon as
            // monitoring begins reaches it.
            _packageInfo.MonitorPackageInstallation();

            _drvInfo = drvInfo;
            // Must run before CheckForUpdate, which passes on the catalog filename chosen here.
            InitializeProductVersion();

            ResourceManager resourceManager = new ResourceManager("GaldaBex.Resources.Images.Images", Assembly.GetExecutingAssembly());

            // Each icon is extracted from the embedded image resources using the data folder, and
            // the returned string is what the icon properties hand to the view.
            WarningIcon = ResourceUtils.ExtractImageFromResource(resourceManager, "WarningIcon", appCtx.DataFolderPath);
            LoadingIcon = ResourceUtils.ExtractImageFromResource(resourceManager, "LoadingIcon", appCtx.DataFolderPath);
            UpdatedIcon = ResourceUtils.ExtractImageFromResource(resourceManager, "UpdatedIcon", appCtx.DataFolderPath);

            _updateWorkerMonitor = updateWorkerMonitor;
            // Enabled only while the monitor allows updates and the driver is not already latest;
            // a missing driver counts as not latest, so the command stays enabled for it.
            DoDriverUpdateCommand = new RelayCommand(DoDriverUpdate, () => _updateWorkerMonitor.AllowUpdate && !IsLatestDriverInstalled);
            CancelDriverUpdateCommand = new RelayCommand(CancelDriverUpdate);
            DoDriverInstallCommand = new RelayCommand(DoDriverInstall);
            // Also gated on IsUpdatingApp, which a successful app worker sets and a changed
            // package version clears.
            DoAppUpdateCommand = new RelayCommand(DoAppUpdate, () => _updateWorkerMonitor.AllowUpdate && !IsUpdatingApp);
            OpenAppCommand = new RelayCommand(OpenApp);
            // Relays the monitor's AllowUpdate changes into CanExecute refreshes of both update
            // commands.
            _updateWorkerMonitor.PropertyChanged += ProductInfoPanelViewModel_PropertyChanged;
            CheckForUpdate();
        }

        /// <summary>
        /// Detaches from the package info and the monitor so their events no longer call into this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            if (_packageInfo != null)
                _packageInfo.PackageInstallChanged -= PackageInfo_PackageInstallChanged;
            if (_updateWorkerMonitor != null)
                _updateWorkerMonitor.PropertyChanged -= ProductInfoPanelViewModel_PropertyChanged;
        }

        /// <summary>
        /// Re-reads the app version on each reported install change and refreshes the app bindings
        /// only if it differs; Version's != compares by value, so reading the same version again
        /// raises nothing.
        /// </summary>
        private void PackageInfo_PackageInstallChanged()
        {
            Version version = _packageInfo.GetPackageVersion(_productInfo.App.PackageName);
            if (_appVersion != version)
            {
                _appVersion = version;
                NotifyPropertyChanged("IsAppUpdateAvailable");
                NotifyPropertyChanged("AppVersionText");
                NotifyPropertyChanged("AccessibleAppVersionText");
                // A changed version ends the updating state that DoAppUpdate set on success,
                // letting the app update command enable again.
                IsUpdatingApp = false;

                // The CanExecute refresh goes through a thread-pool thread that marshals onto the
                // stored UI dispatcher, not raised here directly.
                ThreadPool.QueueUserWorkItem(new WaitCallback(CheckForUIUpdate));
                NotifyPropertyChanged("AppUpdateButtonStyle");
                NotifyPropertyChanged("IsLatestAppInstalled");
                NotifyPropertyChanged("DisplayUpdateInstallButton");
                NotifyPropertyChanged("DisplayOpenAppButton");
                NotifyPropertyChanged("AppCurrentIcon");
                NotifyPropertyChanged("AppCurrentVersionText");
            }
        }

        /// <summary>
        /// Thread-pool callback; Invoke blocks this pool thread until the UI dispatcher has raised
        /// the app command's CanExecuteChanged.
        /// </summary>
        private void CheckForUIUpdate(Object stateInfo)
        {
            _uiDispatcher.Invoke(() =>
            {
                DoAppUpdateCommand.RaiseCanExecuteChanged();
            });
        }

        /// <summary>
        /// Raises the event synchronously on whichever thread calls it; nothing happens when no
        /// handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void InitializeProductVersion()
        {
            _appVersion = _packageInfo.GetPackageVersion(_productInfo.App.PackageName);

            _driverCatFilename = "";
            for (int i = 0; i < _productInfo.Drivers.Count; ++i)
            {
                // Assume that there is only one driver is installed
                _driverVersion = _drvInfo.GetDriverVersion(_productInfo.Drivers[i].CatFileName);
                if (_driverVersion > new Version())
                {
                    _driverCatFilename = _productInfo.Drivers[i].CatFileName;
                    break;
                }
            }
        }

        /// <summary>
        /// Both checks start their own threads and return at once, so the constructor finishes
        /// before any latest version is known.
        /// </summary>
        private void CheckForUpdate()
        {
            CheckForAppUpdate(_productInfo.ProductId);
            CheckForDriverUpdate(_driverCatFilename);
        }

        /// <summary>
        /// The dispatcher is captured here on the calling thread because
        /// Dispatcher.CurrentDispatcher inside the new thread would yield a separate dispatcher for
        /// that thread. The thread is a background thread, so it does not keep the process alive.
        /// </summary>
        private void CheckForAppUpdate(String appId)
        {
            var uiDispatcher = Dispatcher.CurrentDispatcher;
            Thread checkAppThread = new Thread(new ThreadStart(delegate
            {
                using (var appUpdater = new AppUpdater(_appContext))
                {
                    // The fetched string is converted and stored before the retrieved flag is set,
                    // so the icon and button properties leave their loading state only once the
                    // new value is in place.
                    _appLatestVersion = VersionEx.ConvertStringToVersion(appUpdater.GetUpdateVersion(appId));
                    NotifyPropertyChanged("IsLatestAppInstalled");
                    IsLatestAppVersionRetrieved = true;
                    NotifyPropertyChanged("IsLatestAppVersionRetrieved");

                    NotifyPropertyChanged("DisplayOpenAppButton");
                    NotifyPropertyChanged("DisplayUpdateInstallButton");
                    NotifyPropertyChanged("AccessibleAppVersionText");
                    NotifyPropertyChanged("AppCurrentIcon");
                    NotifyPropertyChanged("AppCurrentVersionText");

                    // IsAppUpdateAvailable and the command's CanExecute are refreshed on the
                    // captured dispatcher; the notifications above are raised on this background
                    // thread.
                    uiDispatcher.Invoke(() =>
                    {
                        NotifyPropertyChanged("IsAppUpdateAvailable");
                        DoAppUpdateCommand.RaiseCanExecuteChanged();
                    });
                }
            }))
            {
                IsBackground = true
            };

            checkAppThread.Start();
        }

        /// <summary>
        /// Same pattern as CheckForAppUpdate, keyed by the catalog filename chosen in
        /// InitializeProductVersion.
        /// </summary>
        private void CheckForDriverUpdate(string catFilename)
        {
            var uiDispatcher = Dispatcher.CurrentDispatcher;
            Thread checkDriverThread = new Thread(new ThreadStart(delegate
            {
                using (var driverUpdater = new DriverUpdater(_appContext))
                {
                    _driverLatestVersion = VersionEx.ConvertStringToVersion(driverUpdater.GetUpdateVersion(catFilename));
                    NotifyPropertyChanged("IsLatestDriverInstalled");
                    IsLatestDriverVersionRetrieved = true;
                    NotifyPropertyChanged("IsLatestDriverVersionRetrieved");
                    NotifyPropertyChanged("DriverCurrentIcon");
                    NotifyPropertyChanged("DisplayDefaultDriverIcon");
                    NotifyPropertyChanged("DriverCurrentVersionText");
                    NotifyPropertyChanged("DriverUpdateStatusSecondaryText");
                    uiDispatcher.Invoke(() =>
                    {
                        NotifyPropertyChanged("IsDriverUpdateAvailable");
                        DoDriverUpdateCommand.RaiseCanExecuteChanged();
                    });
                }
            }))
            {
                IsBackground = true
            };
            checkDriverThread.Start();
        }

        /// <summary>
        /// Getting the worker from the monitor cancels any other worker it holds and clears
        /// AllowUpdate until DisposeUpdateWorker. Progress value 0 means downloading, 1 installing
        /// and 2 install completed; other values leave the status unchanged.
        /// </summary>
        private async void DoAppUpdate()
        {
            UpdateBackgroundWorker worker = _updateWorkerMonitor.CreateUpdateWorker(_appContext, _productInfo.ProductId, isUpdateApp: true);

            // Set out-going event handler
            worker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(
                (Object sender, ProgressChangedEventArgs e) =>
                {
                    switch (e.ProgressPercentage)
                    {
                        case 0:
                            _appUpdateStatus = UpdateStatus.Downloading;
                            break;
                        case 1:
                            _appUpdateStatus = UpdateStatus.Installing;
                            break;
                        case 2:
                            _appUpdateStatus = UpdateStatus.InstallCompleted;
                            break;
                        default:
                            break;
                    }

                    NotifyPropertyChanged("AppUpdateButtonStyle");
                });
            // On a download failure the Windows Store app is opened through its protocol URI.
            worker.DownloadFailure += new System.ComponentModel.CancelEventHandler(
                (Object sender, CancelEventArgs e) =>
                {
                    // Redirect to Windows store
                    Process.Start("ms-windows-store:");
                });
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(
                (Object sender, RunWorkerCompletedEventArgs e) =>
                {
                    // Only a successful, uncancelled run sets IsUpdatingApp, which keeps the app
                    // update command disabled until PackageInfo_PackageInstallChanged sees a new
                    // version and clears it.
                    if (!e.Cancelled && e.Error == null)
                    {
                        IsUpdatingApp = true;
                    }

                    _appUpdateStatus = UpdateStatus.NoActivity;
                    NotifyPropertyChanged("AppUpdateButtonStyle");
                    NotifyPropertyChanged("IsLatestAppInstalled");
                    NotifyPropertyChanged("DisplayUpdateInstallButton");
                    NotifyPropertyChanged("AccessibleAppVersionText");
                    NotifyPropertyChanged("AppCurrentIcon");
                    NotifyPropertyChanged("AppCurrentVersionText");
                    // Releases the worker and sets AllowUpdate back to true, which re-enables both
                    // update commands through the monitor's change notification.
                    _updateWorkerMonitor.DisposeUpdateWorker();
                });
            worker.StartUpdate();
        }

        private void OpenApp()
        {
            LaunchApplicationAsync();
        }

        /// <summary>
        /// First of two driver phases: downloads, then at BeforeInstall switches the panel to
        /// ready-to-install and cancels the worker, so this run ends cancelled without installing;
        /// DoDriverInstall installs later.
        /// </summary>
        private void DoDriverUpdate()
        {
            var uiDispatcher = Dispatcher.CurrentDispatcher;
            UpdateBackgroundWorker driverWorker = _updateWorkerMonitor.CreateUpdateWorker(_appContext, _driverCatFilename, isUpdateApp: false);
            
            driverWorker.BeforeInstall += new CancelEventHandler((object sender, CancelEventArgs e) =>
            {
                uiDispatcher.Invoke(() =>
                {
                    IsInstallingDriver = false;
                    IsDriverReadyToInstall = true;
                    NotifyPropertyChanged("DriverUpdateStatusMainText");
                    NotifyPropertyChanged("DriverUpdateStatusSecondaryText");
                    NotifyPropertyChanged("DriverUpdateTextStyle");
                    NotifyPropertyChanged("DriverCurrentIcon");
                    // The completion handler below treats a cancelled run with
                    // IsDriverReadyToInstall set as a finished download and keeps the ready state
                    // instead of resetting the panel.
                    e.Cancel = true;
                });
            });
            driverWorker.ProgressChanged += new ProgressChangedEventHandler((object sender, ProgressChangedEventArgs e) =>
            {
                switch (e.ProgressPercentage)
                {
                    // Progress 0 marks the start of the download and puts the panel into its
                    // updating and installing states, which the icon and spoken text reflect.
                    case 0:
                        _driverUpdateStatus = UpdateStatus.Downloading;
                        IsUpdatingDriver = true;
                        IsInstallingDriver = true;
                        NotifyPropertyChanged("DriverCurrentIcon");
                        break;
                    case 1:
                        _driverUpdateStatus = UpdateStatus.Installing;
                        break;
                    default:
                        break;
                }

                NotifyPropertyChanged("DriverUpdateButtonStyle");
                NotifyPropertyChanged("AccessibleDriverVersionText");
            });
            driverWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs e) =>
            {
                // A cancel before ready-to-install, from the Cancel command or a newer worker,
                // resets the panel; a cancel after BeforeInstall keeps the ready state. An error
                // also resets, and a normal completion only clears the status.
                if (e.Cancelled)
                {
                    if (!IsDriverReadyToInstall)
                    {
                        _driverUpdateStatus = UpdateStatus.NoActivity;
                        IsUpdatingDriver = false;
                        IsInstallingDriver = false;
                    }
                    else
                    {
                        _driverUpdateStatus = UpdateStatus.InstallCompleted;
                    }
                }
                else if (e.Error != null)
                {
                    _driverUpdateStatus = UpdateStatus.NoActivity;
                    IsUpdatingDriver = false;
                    IsInstallingDriver = false;
                }
                else
                {
                    _driverUpdateStatus = UpdateStatus.NoActivity;
                }

                NotifyPropertyChanged("DriverUpdateButtonStyle");
                NotifyPropertyChanged("DriverCurrentIcon");
                NotifyPropertyChanged("DriverCurrentVersionText");
                NotifyPropertyChanged("AccessibleDriverVersionText");
                _updateWorkerMonitor.DisposeUpdateWorker();
            });
            driverWorker.StartUpdate();
        }

        /// <summary>
        /// Second driver phase: a new worker installs the downloaded driver for the same catalog
        /// file. InstallConfirm tells the monitor the install is starting and leaves the ready
        /// state; completion re-reads the driver version on success only.
        /// </summary>
        private void DoDriverInstall()
        {
            var uiDispatcher = Dispatcher.CurrentDispatcher;
            UpdateBackgroundWorker driverWorker = _updateWorkerMonitor.CreateUpdateWorker(_appContext, _driverCatFilename, isUpdateApp: false);
            driverWorker.InstallConfirm += new CancelEventHandler((object sender, CancelEventArgs e) =>
            {
                uiDispatcher.Invoke(() =>
                {
                    _updateWorkerMonitor.StartToInstallDriver();
                    IsDriverReadyToInstall = false;
                });
            });
            driverWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object sender, RunWorkerCompletedEventArgs e) =>
            {
                _driverUpdateStatus = UpdateStatus.NoActivity;
                if (!e.Cancelled && e.Error == null) HandleDriverUpdateCompleted(_driverCatFilename);
                _updateWorkerMonitor.DisposeUpdateWorker();

                // Raised after every install run, successful or not, once the worker has been
                // released.
                _updateWorkerMonitor.DriverInstallCompleted();
            });
            driverWorker.StartUpdate();
        }

        /// <summary>
        /// Cancels whatever worker the monitor holds at the moment; DoDriverUpdate's completion
        /// handler then resets the panel if the download had not reached ready-to-install.
        /// </summary>
        private void CancelDriverUpdate()
        {
            _updateWorkerMonitor.CancelUpdate();
        }

        /// <summary>
        /// Invoke waits while the work runs on the current thread's dispatcher at background
        /// priority, so the re-read and binding refresh finish before this returns.
        /// </summary>
        private void HandleDriverUpdateCompleted(String catFilename)
        {
            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(() =>
            {
                Thread.Sleep(100); // wait a moment till device driver shows up in driver store.
                _driverVersion = _drvInfo.GetDriverVersion(catFilename);
                NotifyPropertyChanged("IsDriverUpdateAvailable");
                NotifyPropertyChanged("DriverVersionText");
                NotifyPropertyChanged("AccessibleDriverVersionText");
            }));
        }

        /// <summary>
        /// Only the monitor's AllowUpdate change is acted on; the monitor raises it on every create
        /// and release of a worker.
        /// </summary>
        private void ProductInfoPanelViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "AllowUpdate")
            {
                DoAppUpdateCommand.RaiseCanExecuteChanged();
                DoDriverUpdateCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Builds the URI from the app's protocol name plus a colon, so a protocol name of foo
        /// gives foo:; launch exceptions are swallowed, leaving the panel unchanged on failure.
        /// </summary>
        private async void LaunchApplicationAsync()
        {
            try
            {
                await Windows.System.Launcher.LaunchUriAsync(new Uri(_productInfo.App.ProtocolName + ":"));
            }
            catch (Exception)
            {
            }
        }
    }
}
