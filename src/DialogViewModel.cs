/*
 * Backs the companion dialog by exposing app-context data, settings and two product panels for
 * binding, and by turning window, EULA and uninstall actions into commands. The constructor stores
 * its collaborators and builds panels for product indexes 0 and 1 over the same monitor, package
 * info and driver info. It also subscribes to the theme watcher and re-raises its events as
 * ThemeChanged. Among the properties only IsUninstallConfirmationDisplayed raises PropertyChanged.
 * The uninstall command reads that flag to choose between hiding the confirmation on a timer and
 * starting the uninstall.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows;
using System.Reflection;
using GaldaBex.Utils;
using GaldaBex.Boundaries;
using System.Threading;

namespace GaldaBex
{
    public class DialogViewModel : INotifyPropertyChanged
    {
        private bool _isUninstallConfirmationDisplayed = false;
        private IAppContext _appContext;
        private AppSettings _appSettings;
        private IURLNavigator _urlNavigator = null;
        private IAnalytics _analytics;
        private IInstallManager _installManager;
        /// <summary>
        /// Created here rather than injected, and used only to clear the uninstall confirmation.
        /// </summary>
        private ITimer _timer = new Boundaries.Timer();
        private IThemeWatcher _themeWatcher;

        public string DisplayName { get { return _appContext.DisplayName; } }
        public string CompanionAppName { get { return _appContext.CompanionAppName; } }
        public string RunCompanionAtStartup { get { return _appContext.RunCompanionAtStartup; } }
        public Image Logo { get { return _appContext.Logo; } }
        public Image TitleLogo { get { return _appContext.TitleLogo; } }
        public string IconPath { get { return _appContext.IconPath; } }
        public static string CompanionAppVersionText { get { return "Companion " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3); } }
        /// <summary>
        /// True only with two or more product entries: a count of 2 gives true and a count of 1
        /// gives false.
        /// </summary>
        public bool SupportMultipleProduct { get { return _appContext.ProductInfoList.Count > 1; } }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsUninstallConfirmationDisplayed
        {
            get
            {
                return _isUninstallConfirmationDisplayed;
            }
            set
            {
                _isUninstallConfirmationDisplayed = value;
                // Raised on every set, even when the value does not change.
                NotifyPropertyChanged("IsUninstallConfirmationDisplayed");
            }
        }

        public Boolean RunAtStartup
        {
            get
            { 
                return _appSettings.RunAtStartup;
            }

            set
            {
                // Writes straight to the settings object and raises no PropertyChanged, so
                // bindings are not told about changes made from code.
                _appSettings.RunAtStartup = value;
            }
        }

        internal UpdateWorkerMonitor UpdateWorkerMonitor { get; }

        /// <summary>
        /// For a companion id of "abc" this yields the relative path
        /// "Resources/Apps/abc/Theme.xaml".
        /// </summary>
        public string CompanionThemeXaml { get { return "Resources/Apps/" + _appContext.CompanionId + "/Theme.xaml"; } }

        public Uri EulaUrl { get { return _appContext.EulaUrl; } }

        public ProductInfoPanelViewModel ProductInfo1ViewModel { get; internal set; }

        public ProductInfoPanelViewModel ProductInfo2ViewModel { get; internal set; }

        public RelayCommand<Window> CloseWindowCommand { get; private set; }

        public RelayCommand<Window> MinimizeWindowCommand { get; private set; }

        public RelayCommand<Uri> OpenEULACommand { get; private set; }

        public RelayCommand UninstallCompanionCommand { get; private set; }

        public event Action ThemeChanged;

        internal DialogViewModel(IAppContext appCtx, AppSettings appSettings, IPackageInfo packageInfo, IDriverInfo driverInfo, UpdateWorkerMonitor updateWorkerMonitor, IURLNavigator urlNavigator, IAnalytics analytics, IInstallManager installManager, IThemeWatcher themeWatcher)
        {
            _appContext = appCtx;
            _appSettings = appSettings;
            _urlNavigator = urlNavigator;
            _installManager = installManager;
            _analytics = analytics;
            _themeWatcher = themeWatcher;

            UpdateWorkerMonitor = updateWorkerMonitor;

            // Both panels share one monitor, package info and driver info; only the product index
            // differs.
            ProductInfo1ViewModel = new ProductInfoPanelViewModel(_appContext, UpdateWorkerMonitor, packageInfo, driverInfo, 0);
            ProductInfo2ViewModel = new ProductInfoPanelViewModel(_appContext, UpdateWorkerMonitor, packageInfo, driverInfo, 1);

            CloseWindowCommand = new RelayCommand<Window>((win) => 
            {
                win.Close();
            });

            MinimizeWindowCommand = new RelayCommand<Window>((win) =>
            {
                win.WindowState = WindowState.Minimized;
            });

            OpenEULACommand = new RelayCommand<Uri>((uri) =>
            {
                // The URL is opened only when the absolute form of the URI is well formed.
                // Otherwise the command does nothing.
                if (Uri.IsWellFormedUriString(uri.AbsoluteUri, UriKind.Absolute))
                {
                    var url = new Uri(uri.AbsoluteUri);
                    _urlNavigator.GoToUrl(url);
                }
            });

            UninstallCompanionCommand = new RelayCommand(UninstallCompanion);

            // Through this handler the watcher keeps this view model reachable for as long as the
            // subscription stands.
            _themeWatcher.ThemeChanged += _themeWatcher_ThemeChanged;
        }

        private void _themeWatcher_ThemeChanged()
        {
            ThemeChanged?.Invoke();
        }

        private void UninstallCompanion()
        {
            // While the confirmation is shown, the command schedules HideUninstallConfirmation for
            // five seconds later and does not uninstall. Otherwise it records the uninstall in
            // analytics and then asks the install manager to uninstall the companion.
            if (IsUninstallConfirmationDisplayed)
            {
                _timer.Tick += HideUninstallConfirmation;
                _timer.Start(new TimeSpan(0, 0, 5), Timeout.InfiniteTimeSpan);
            } 
            else
            {
                _analytics.TrackUninstall();
                _installManager.CallUninstallCompanion(_appContext);
            }
        }

        private void HideUninstallConfirmation()
        {
            IsUninstallConfirmationDisplayed = false;
            // Detaching the handler and stopping the timer keep later ticks from running this
            // again until the command subscribes it anew.
            _timer.Tick -= HideUninstallConfirmation;
            _timer.Stop();
        }

        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
