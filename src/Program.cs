/*
 * Routes one process, by its switches, into either the bootstrapper role or the role of one
 * companion. Bootstrapper switches, or no arguments at all, resolve a Bootstrapper from the shared
 * container and return. Otherwise an /app id must name a known companion; companion services are
 * then registered, the UI culture is set, and the run goes on only if one of the companion's
 * driver catalogs reports a version. /dialog then shows or focuses the dialog, while /systray or
 * toast activation starts the Systray and runs a message loop until its exit callback calls
 * Application.Exit. Systray owns the tray menu, toasts and inter-process events for one companion
 * behind a per-companion named mutex, and DriverInfo reads catalog versions from a native library.
 */
using Microsoft.MinIoC;
using GaldaBex.Boundaries;
using static GaldaBex.Boundaries.SetupMonitor;
using GaldaBex.Toasts;
using GaldaBex.Utils;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Windows.Globalization;
using Windows.System;

namespace GaldaBex
{
    public static class Program
    {
        /// <summary>
        /// Shared by both roles: Main registers the bootstrapper types first and, on the companion
        /// path, registers the companion types into the same container.
        /// </summary>
        internal static Container IoC = new Container();

        /// <summary>
        /// Switches are matched case-insensitively, and a switch's value is the argument right
        /// after it.
        /// </summary>
        public const string AppIdSwitch = "/app";
        public const string BootstrapperStartSwitch = "/start";
        public const string BootstrapperStopSwitch = "/stop";
        public const string BootstrapperWaitInstallSwitch = "/wait-install";
        public const string BootstrapperUninstallSwitch = "/uninstall";
        /// <summary>
        /// HandleSystrayArgs treats this the same as /systray.
        /// </summary>
        public const string ToastActivatedSwitch = "-ToastActivated";
        public const string SystraySwitch = "/systray";
        public const string DialogSwitch = "/dialog";
        public const string ProductIdSwitch = "/product";

        [STAThread]
        public static void Main(string[] args)
        {
            // Attached first so that a crash in any later step is logged.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            ConfigureBootstrapperDependencies();
            // True for every bootstrapper switch and for an empty argument list, so those runs
            // never reach companion code.
            if (HandleBootstrapperArgs(args))
                return;

            var appContext = HandleAppArgs(args);
            // With no /app value, or a value that no known product uses, the process ends quietly.
            if (appContext == null)
                return;

            ConfigureCompanionDependencies(appContext);

            var language = GetTopUserLanguageTag();
            // Only the Chinese variants change the culture; every other language keeps the process
            // default.
            if (language != "en-us")
            {
                var ci = new CultureInfo(language);
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }

            var drvInfo = new DriverInfo();
            if (!appContext.ProductInfoList.Any(p => p.Drivers.Any(d => drvInfo.GetDriverVersion(d.CatFileName) > new Version())))
            {
                if (args.Any(s => s.Equals(DialogSwitch, StringComparison.OrdinalIgnoreCase)))
                    MessageBox.Show(ResourceUtils.GetResourceString("ErrorToRunMessage", null), appContext.CompanionAppName);

                return;
            }

            if (HandleDialogArgs(appContext, args))
                return;

            // False when the tray mutex is already held, so a second tray exits without a loop.
            if (HandleSystrayArgs(appContext, args))
            {
                Application.Run();
            }

            // Reached after the loop ends or when no loop was started.
            IoC.Dispose();
        }


        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception exception)
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                var now = DateTime.Now;

                var crashLog = $"date: {now}\nversion: {version}\nexception: {exception.Message}\nstacktrace: {exception.StackTrace}";
                // Overwrites the same file in the temp folder on every crash, so only the latest
                // crash is kept.
                File.WriteAllText(Path.GetTempPath() + "/cyrelin_crash.log", crashLog);
            }
        }

        private static string GetTopUserLanguageTag()
        {
            // Only the user's first preferred language counts; "zh-Hans-CN" gives zh-hans, "zh-TW"
            // gives zh-hant and anything else gives en-us.
            var language = new Language(Windows.System.UserProfile.GlobalizationPreferences.Languages[0]);
            if (IsSimplifiedChinese(language.LanguageTag))
            {
                return "zh-hans";
            }
            if (IsTraditionalChinese(language.LanguageTag))
            {
                return "zh-hant";
            }
            return "en-us";
        }

        private static bool IsSimplifiedChinese(string langTag)
        {
            // Anchored prefix match on the lowercased tag, so "zh-CN" and "zh-Hans-HK" both match.
            var regex = new Regex("^(zh-cn|zh-hans)");
            return regex.IsMatch(langTag.ToLowerInvariant());
        }

        private static bool IsTraditionalChinese(string langTag)
        {
            var regex = new Regex("^(zh-tw|zh-hant)");
            return regex.IsMatch(langTag.ToLowerInvariant());
        }

        private static bool HandleBootstrapperArgs(string[] args)
        {
            string[] bootstrapSwitches = { BootstrapperStartSwitch, BootstrapperStopSwitch, BootstrapperWaitInstallSwitch, BootstrapperUninstallSwitch };

            // With no arguments the run is treated as /start; otherwise Intersect keeps argument
            // order, so the first bootstrapper switch given wins.
            string switchArg = args.Length == 0 ? BootstrapperStartSwitch : args.Intersect(bootstrapSwitches, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (switchArg != null)
            {
                var bootstrap = IoC.Resolve<Bootstrapper>();
                if (switchArg.Equals(BootstrapperStartSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    bootstrap.Start();
                }
                else if (switchArg.Equals(BootstrapperStopSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    bootstrap.Stop();
                }
                else if (switchArg.Equals(BootstrapperWaitInstallSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    // Takes the argument after /app; it is null when /app is missing or comes
                    // last.
                    var appIdArg = args.SkipWhile(s => !s.Equals(AppIdSwitch, StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
                    if (ValidateAppID(appIdArg) && bootstrap.WaitAndInstallCompanion(appIdArg))
                    {
                        // Keeps the process alive while SetupMonitor waits; its exit callback ends
                        // this loop.
                        Application.Run();
                    }
                }
                else if (switchArg.Equals(BootstrapperUninstallSwitch, StringComparison.OrdinalIgnoreCase))
                {
                    var appIdArg = args.SkipWhile(s => !s.Equals(AppIdSwitch, StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
                    if (ValidateAppID(appIdArg))
                    {
                        bootstrap.UninstallCompanion(appIdArg);
                    }
                }

                // A recognised switch always ends the run here, even when its app id was invalid.
                return true;
            }

            return false;
        }

        private static void ConfigureBootstrapperDependencies()
        {
            IoC.Register<IProcessManager, ProcessManager>();
            IoC.Register<IFilesystem, Filesystem>();
            IoC.Register<IWindowsStartMenu, WindowsStartMenu>();
            IoC.Register<ISystemInfo, SystemInfo>();
            IoC.Register<IInterProcEvents, EventMonitorThread>();
            IoC.Register<IInstallManager, InstallManager>();
            IoC.Register<IAppContextProvider, AppContextProvider>();
            // Gives SetupMonitor a way to end the Application.Run loop that /wait-install starts.
            IoC.Register<OnSetupMonitorExit>(() => new OnSetupMonitorExit(Exit));
            // Marked singleton, unlike the other types registered here.
            IoC.Register<IThemeWatcher, ThemeWatcher>().AsSingleton();
            IoC.Register<Bootstrapper>();
        }

        private static void ConfigureCompanionDependencies(IAppContext appCtx)
        {
            // Called only after an app context exists; it registers several of the bootstrapper
            // interfaces again, this time as singletons.
            IoC.Register<IHttpClient, HttpClient>().AsSingleton();
            IoC.Register<IProcessManager, ProcessManager>().AsSingleton();
            IoC.Register<IURLNavigator, URLNavigator>().AsSingleton();
            IoC.Register<IFilesystem, Filesystem>().AsSingleton();
            IoC.Register<IWindowsStartMenu, WindowsStartMenu>().AsSingleton();
            IoC.Register<IWindowsToasts, WindowsToasts>().AsSingleton();
            IoC.Register<IWindowsNotifyIcon, WindowsNotifyIcon>().AsSingleton();
            IoC.Register<IUserSessionEvents, UserSessionEvents>().AsSingleton();
            IoC.Register<ITimer, Boundaries.Timer>();
            IoC.Register<IInterProcEvents, EventMonitorThread>().AsSingleton();
            IoC.Register<IInstallManager, InstallManager>().AsSingleton();

            // The context built from the command line is handed out as it is to every consumer.
            IoC.Register<IAppContext>(() => appCtx);
            IoC.Register<IAnalytics, AnalyticsDummy>().AsSingleton();

            IoC.Register<AppSettings>().AsSingleton();
            IoC.Register<IPackageInfo, PackageInfo>().AsSingleton();
            IoC.Register<IDriverInfo, DriverInfo>().AsSingleton();

            IoC.Register<IAppUpdater, AppUpdater>().AsSingleton();
            IoC.Register<IDriverUpdater, DriverUpdater>().AsSingleton();
            IoC.Register<UpdateWorkerMonitor>().AsSingleton();

            IoC.Register<ToastNotificationActivator>().AsSingleton();
            IoC.Register<IToastNotificationCreator, ToastNotificationCreator>().AsSingleton();
            IoC.Register<IToastHistory, ToastHistory>().AsSingleton();
            IoC.Register<IToastScheduler, ToastScheduler>().AsSingleton();
            IoC.Register<PushToastProvider>().AsSingleton();

            IoC.Register<UpdaterToast>().AsSingleton();
            IoC.Register<EULAToast>().AsSingleton();

            // Lets Systray end the message loop that Main starts.
            IoC.Register<Systray.OnSystrayExit>(() => new Systray.OnSystrayExit(Exit));

            IoC.Register<Systray>().AsSingleton();
        }

        private static bool HandleSystrayArgs(IAppContext appCtx, string[] args)
        {
            if (appCtx != null)
            {
                // Toast activation starts the tray as well, so clicking a toast while nothing is
                // running brings up the whole companion.
                if (args.Any(s => s.Equals(SystraySwitch, StringComparison.OrdinalIgnoreCase))
                    || args.Any(s => s.Equals(ToastActivatedSwitch, StringComparison.OrdinalIgnoreCase)))
                {
                    var systray = IoC.Resolve<Systray>();
                    return systray.Start();
                }
            }
            return false;
        }

        private static AppContext HandleAppArgs(string[] args)
        {
            var appIdArg = args.SkipWhile(s => !s.Equals(AppIdSwitch, StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
            if (ValidateAppID(appIdArg))
            {
                // Building AppContext reads the vendor ids and picks the resource set straight
                // away.
                return new AppContext(appIdArg, new SystemInfo());
            }
            return null;
        }

        private static bool HandleDialogArgs(IAppContext appCtx, string[] args)
        {
            if (appCtx != null)
            {
                if (args.Any(s => s.Equals(DialogSwitch, StringComparison.OrdinalIgnoreCase)))
                {
                    var procManager = IoC.Resolve<IProcessManager>();
                    // 0 means no instance with a window was found.
                    var instanceId = procManager.GetInstanceWithWindow();
                    if (instanceId != 0)
                    {
                        procManager.BringAppToForeground(instanceId);
                    }
                    else
                    {
                        // This process becomes the dialog: it starts a tray process, signals that
                        // tray to show its icon, then shows the dialog itself.
                        procManager.StartMyExe($"/app {appCtx.CompanionId} /systray");
                        IoC.Resolve<IInterProcEvents>().SetShowSystrayEvent(appCtx.CompanionId);
                        // The /product value, or null when absent, is passed on to the dialog.
                        var productId = args.SkipWhile(s => !s.Equals(ProductIdSwitch, StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
                        ShowDialog(productId);
                    }
                    return true;
                }
            }

            return false;
        }

        private static void ShowDialog(string productId)
        {
            // Registered only on this path, so other runs never build dialog types.
            IoC.Register<DialogViewModel>();
            IoC.Register<Dialog>();
            IoC.Resolve<Dialog>()?.ShowDialogWith(productId);
        }

        private static void Exit()
        {
            Application.Exit();
        }

        private static bool ValidateAppID(string appID)
        {
            // The id is compared case-sensitively with the known products, unlike the switches
            // themselves.
            return Products.KnownProducts.KnownProductList.Any(pi => pi.CompanionId == appID);
        }
    }

    /// <summary>
    /// Runs one companion's tray: menu items, an icon that follows the theme, toasts, analytics,
    /// and the inter-process events that show the icon or end the app.
    /// </summary>
    internal sealed class Systray : IDisposable
    {
        public delegate void OnSystrayExit();

        private readonly IAppContext _appContext;
        private readonly OnSystrayExit _onExit;
        private readonly ToastNotificationActivator _toastActivator;
        private readonly PushToastProvider _pushToastProvider;
        private readonly IToastScheduler _toastScheduler;
        private readonly UpdaterToast _updaterToast;
        private readonly EULAToast _eulaToast;
        private readonly AppSettings _appSettings;
        private readonly IAnalytics _analytics;
        private readonly IProcessManager _procManager;
        private readonly IInterProcEvents _ipcEvents;
        private readonly IWindowsNotifyIcon _notifyIcon;
        private readonly IThemeWatcher _themeWatcher;
        private readonly IWindowsStartMenu _winStartMenu;

        /// <summary>
        /// Static so that Dispose can release whatever Start took; it stays null when Start gave
        /// up.
        /// </summary>
        private static Mutex _mutex = null;

        public void OpenDialog()
        {
            // Reuses an instance that has a window; otherwise it starts a new dialog process and
            // brings it forward by the id returned.
            var instanceId = GetDialogInstance();
            if (GetDialogInstance() == 0)
                instanceId = _procManager.StartMyExe($"/app {_appContext.CompanionId} /dialog");

            _procManager.BringAppToForeground(instanceId);
        }

        public Systray(IAppContext appContext, AppSettings appSettings,
            IAnalytics analytics, IProcessManager procManager, IWindowsNotifyIcon notifyIcon,
            EULAToast eulaToast, IInterProcEvents ipcEvents, ToastNotificationActivator toastActivator,
            PushToastProvider pushToastProvider, IToastScheduler toastScheduler, UpdaterToast updaterToast,
            OnSystrayExit onExit, IThemeWatcher themeWatcher, IWindowsStartMenu winStartMenu)
        {
            _appContext = appContext;
            _appSettings = appSettings;
            _analytics = analytics;
            _procManager = procManager;
            _notifyIcon = notifyIcon;
            _toastActivator = toastActivator;
            _pushToastProvider = pushToastProvider;
            _toastScheduler = toastScheduler;
            _updaterToast = updaterToast;
            _eulaToast = eulaToast;
            _ipcEvents = ipcEvents;
            _onExit = onExit;
            _themeWatcher = themeWatcher;
            _winStartMenu = winStartMenu;
        }

        public bool Start()
        {
            // Named per companion id, so a second tray for the same companion finds it held.
            _mutex = new Mutex(true, "{DE700A81-2B53-410C-9B23-807FFF25527A}_" + _appContext.CompanionId);
            if (!_mutex.WaitOne(TimeSpan.Zero, true)) // if a systray of this companion is already running
            {
                _mutex.Dispose();
                _mutex = null;
                return false;
            }

            // At most two launch items, taken from the first two products in order.
            if (_appContext.ProductInfoList.Count > 0)
            {
                _notifyIcon.AddMenuItem(ResourceUtils.GetResourceString("Open", null) + " " + _appContext.ProductInfoList[0].App.DisplayName, LaunchFirstApplicationAsync);

                if (_appContext.ProductInfoList.Count > 1)
                {
                    _notifyIcon.AddMenuItem(ResourceUtils.GetResourceString("Open", null) + " " + _appContext.ProductInfoList[1].App.DisplayName, LaunchSecondApplicationAsync);
                }
            }
            _notifyIcon.AddMenuItem(ResourceUtils.GetResourceString("CheckForUpdates", null), OnOpen);
            _notifyIcon.AddMenuItem(ResourceUtils.GetResourceString("Exit", null), OnExit);
            _notifyIcon.Text = _appContext.CompanionAppName;
            // Reading IconPath extracts the image to disk; the icon is set only if that file
            // exists.
            if (File.Exists(_appContext.IconPath))
            {
                _notifyIcon.Icon = new Icon(_appContext.IconPath);
            }

            // On a theme change, both the tray icon and the Start menu shortcut icon are
            // refreshed.
            _themeWatcher.ThemeChanged += _themeWatcher_ThemeChanged;

            _notifyIcon.MouseClick += TrayIcon_MouseClick;
            // Hidden unless UI is supported and the run-at-startup setting is on; the
            // ShowSystrayIcon event can show it later.
            _notifyIcon.Visible = _appContext.SupportUI && _appSettings.RunAtStartup;

            _toastActivator.Register();
            _eulaToast.Show();
            _pushToastProvider.Start();
            _toastScheduler.Start();
            if (_appContext.SupportUI)
            {
                _updaterToast.Start();
            }

            _analytics.Start();

            _ipcEvents.ShowSystrayIcon += Systray_ShowSystrayIcon;
            _ipcEvents.ExitApp += Systray_ExitApp;
            // The handlers are attached before the monitor thread starts, so no event arrives
            // without a handler.
            _ipcEvents.StartEventMonitorThread(_appContext.CompanionId);

            return true;
        }

        private void _themeWatcher_ThemeChanged()
        {
            if (File.Exists(_appContext.IconPath))
            {
                _notifyIcon.Icon = new Icon(_appContext.IconPath);
                this.UpdateNewShortcutIcon();
            }
        }

        private void UpdateNewShortcutIcon()
        {
            if (_appContext.SupportUI)
            {
                // Rewrites the whole shortcut with the same target and arguments that Bootstrapper
                // uses, so only the icon changes.
                _winStartMenu.UpdateShortcutIcon(GetDeploymentExePath(_appContext), $"/app {_appContext.CompanionId} /dialog", _appContext.CompanionAppName, _appContext.IconPath, _appContext.AppUserModelID, _appContext.ToastActivatorGuid);
            }
        }

        private static string GetDeploymentExePath(IAppContext appCtx)
        {
            // The same path Bootstrapper deploys the executable to.
            return appCtx.DataFolderPath + "\\" + appCtx.ExeName;
        }

        private void Systray_ShowSystrayIcon(object sender, EventArgs e)
        {
            _notifyIcon.Visible = true;
        }

        private void Systray_ExitApp(object sender, EventArgs e)
        {
            var instanceId = GetDialogInstance();
            if (instanceId != 0)
            {
                // Dialog processes are killed, not signalled, before the tray ends.
                _procManager.Kill(instanceId);
            }
            _notifyIcon.Visible = false;
            _onExit();
        }

        private void TrayIcon_MouseClick(object sender, NotifyIconClickType clickType)
        {
            // Only a left click launches the first product.
            if (clickType == NotifyIconClickType.Left)
            {
                LaunchFirstApplicationAsync();
            }
        }

        public void Dispose()
        {
            _pushToastProvider.Stop();
            _toastScheduler.Stop();
            _updaterToast.Stop();
            // Null when Start never took the mutex, so nothing is released.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
        }

        private void OnOpen()
        {
            OpenDialog();
        }

        private void OnExit()
        {
            var instanceId = GetDialogInstance();
            if (instanceId != 0)
            {
                _procManager.Kill(instanceId);
            }
            _notifyIcon.Visible = false;
        }

        private async void LaunchFirstApplicationAsync()
        {
            try
            {
                // Launches the product's protocol; for example, a ProtocolName "app" gives the URI
                // "app:". If no handler is registered, LauncherOptions opens the Store page for
                // PackageName instead.
                var protocolActivated = new Uri(_appContext.ProductInfoList[0].App.ProtocolName + ":");
                var fallbackUrl = new Uri("ms-windows-store://pdp/?PFN=" + _appContext.ProductInfoList[0].App.PackageName);
                var options = new LauncherOptions()
                {
                    FallbackUri = fallbackUrl
                };
                // async void with an empty catch, so a bad URI or a failed launch never reaches
                // the menu handler.
                await Launcher.LaunchUriAsync(protocolActivated, options);
            }
            catch (Exception)
            {
            }
        }

        private async void LaunchSecondApplicationAsync()
        {
            try
            {
                // Same as the first launcher, but for the second product, which is offered only
                // when there are two.
                var protocolActivated = new Uri(_appContext.ProductInfoList[1].App.ProtocolName + ":");
                var fallbackUrl = new Uri("ms-windows-store://pdp/?PFN=" + _appContext.ProductInfoList[1].App.PackageName);
                var options = new LauncherOptions()
                {
                    FallbackUri = fallbackUrl
                };
                await Launcher.LaunchUriAsync(protocolActivated, options);
            }
            catch (Exception)
            {
            }
        }

        public int GetDialogInstance()
        {
            return _procManager.GetInstanceWithWindow();
        }
    }

    /// <summary>
    /// Reads the version of a driver catalog through a native export; 0.0 stands for no driver.
    /// </summary>
    class DriverInfo : IDriverInfo
    {
        public Version GetDriverVersion(string catFilename)
        {
            // Empty names give 0.0, which Main treats as no driver.
            if (string.IsNullOrEmpty(catFilename))
                return new Version();

            try
            {
                // The native call returns a version string, which VersionEx turns into a Version.
                return VersionEx.ConvertStringToVersion(NativeMethods.Driver_GetVersion(catFilename));
            }
            // to prevent crash if the dll entry point is missing
            catch (EntryPointNotFoundException)
            {
                return new Version();
            }
        }

        // CyreLin.dll exposed functions
        private class NativeMethods
        {
            /// <summary>
            /// The runtime marshals the returned wide native string into a managed string.
            /// </summary>
            [return: MarshalAs(UnmanagedType.LPWStr)]
            [DllImport("CyreLin.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern string Driver_GetVersion([MarshalAs(UnmanagedType.LPWStr)] string catFilename);
        }
    }
}
