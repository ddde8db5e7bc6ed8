/*
 * Runs the machine-wide side of the program. For each companion context it either deploys this
 * same executable into the companion's data folder and starts it with /systray, or hands the
 * companion to the install manager to wait. Stopping and removal reach running companions only
 * through the inter-process exit event, followed by a kill after a timeout.
 * WaitAndInstallCompanion keeps a SetupMonitor in a field and reports back through the injected
 * exit callback, which ends the message loop that Program runs for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using GaldaBex.Boundaries;
using static GaldaBex.Boundaries.SetupMonitor;

namespace GaldaBex
{
    /// <summary>
    /// Deploys each companion of this machine into its data folder and starts its tray, waits for
    /// a missing app to be installed, and stops or removes companions.
    /// </summary>
    internal class Bootstrapper
    {
        /// <summary>
        /// How long StopCompanion waits for each matching process after signalling exit, before it
        /// kills that process.
        /// </summary>
        private static readonly TimeSpan CompanionExitTimeout = TimeSpan.FromSeconds(5);

        private readonly IProcessManager _procManager;
        private readonly IFilesystem _filesystem;
        private readonly IWindowsStartMenu _winStartMenu;
        private readonly IInterProcEvents _ipcEvents;
        private readonly IInstallManager _installManager;
        private readonly IAppContextProvider _appContextProvider;
        private readonly OnSetupMonitorExit _onExit;
        /// <summary>
        /// Held so the monitor and its AppInstalled handler stay referenced while Program runs the
        /// message loop.
        /// </summary>
        private SetupMonitor _setupMonitor;

        public Bootstrapper(IProcessManager procManager, IFilesystem filesystem, IWindowsStartMenu winStartMenu,
            IInterProcEvents ipcEvents, IInstallManager installManager, IAppContextProvider appContextProvider,
            OnSetupMonitorExit onExit)
        {
            _procManager = procManager;
            _filesystem = filesystem;
            _winStartMenu = winStartMenu;
            _ipcEvents = ipcEvents;
            _installManager = installManager;
            _appContextProvider = appContextProvider;
            _onExit = onExit;
        }

        public void Start()
        {
            foreach (var appCtx in _appContextProvider.GetAllAppContexts())
            {
                // A companion the user removed is not deployed again on start, even if its
                // condition now passes; it takes the wait path, like one whose condition fails.
                if (!_installManager.IsUninstalled(appCtx) && _installManager.IsInstallConditionPassed(appCtx))
                {
                    InstallCompanion(appCtx);
                }
                else
                {
                    _installManager.CallWaitAndInstallCompanion(appCtx);
                }
            }
        }

        public void Stop()
        {
            foreach (var appCtx in _appContextProvider.GetAllAppContexts())
            {
                // Only signals; unlike StopCompanion it neither waits nor kills.
                _ipcEvents.SetExitAppEvent(appCtx.CompanionId);
            }
        }

        /// <summary>
        /// False when this machine has no such companion or another process already waits for it.
        /// </summary>
        public bool WaitAndInstallCompanion(string appId)
        {
            var appCtx = GetAppContext(appId);
            if (appCtx == null)
                return false;

            _setupMonitor = new SetupMonitor(appCtx, _installManager, _onExit);
            // The uninstall mark is cleared first so that a later Start deploys the companion
            // again; then it is deployed and the loop is ended.
            _setupMonitor.AppInstalled += (sender, installedCtx) =>
            {
                _installManager.ForgetUninstall(installedCtx);
                InstallCompanion(installedCtx);
                _onExit();
            };
            // Its result decides whether Program enters Application.Run; when it is false, no loop
            // is started.
            return _setupMonitor.StartMonitoring();
        }

        public void UninstallCompanion(string appId)
        {
            var appCtx = GetAppContext(appId);
            if (appCtx == null)
                return;

            // Recorded before stopping so that Start treats the companion as uninstalled from now
            // on.
            _installManager.RememberUninstall(appCtx);
            StopCompanion(appCtx);
            _winStartMenu.DeleteStartMenuShortcut(appCtx.CompanionAppName);
            _filesystem.DeleteDirectory(appCtx.DataFolderPath);
        }

        /// <summary>
        /// Null for an id this machine has no context for; the public methods then return without
        /// doing anything.
        /// </summary>
        private IAppContext GetAppContext(string appId) => _appContextProvider.GetAllAppContexts().FirstOrDefault(ctx => ctx.CompanionId == appId);

        /// <summary>
        /// Copies this executable over an older or missing deployed copy, then starts its tray.
        /// </summary>
        private void InstallCompanion(IAppContext appCtx)
        {
            var myExePath = Assembly.GetExecutingAssembly().Location;
            var exePath = Path.Combine(appCtx.DataFolderPath, appCtx.ExeName);
            // Copies only when the file is missing or its version is lower. For example, deployed
            // 1.2 with running 1.3 is copied, while equal versions leave the file alone and only
            // start the tray.
            if (!_filesystem.Exists(exePath) || _filesystem.GetFileVersion(exePath) < _filesystem.GetFileVersion(myExePath))
            {
                // The deployed copy is stopped first so that the overwrite does not hit a file in
                // use.
                StopCompanion(appCtx);
                _filesystem.CopyFile(myExePath, exePath, true);
            }

            if (appCtx.SupportUI)
            {
                _winStartMenu.CreateStartMenuShortcut(exePath, $"/app {appCtx.CompanionId} /dialog", appCtx.CompanionAppName, appCtx.IconPath, appCtx.AppUserModelID, appCtx.ToastActivatorGuid);
            }

            // Started even when nothing was copied; a second tray for the same id is turned away
            // by Systray's mutex.
            _procManager.Start(exePath, $"/app {appCtx.CompanionId} /systray");
        }

        /// <summary>
        /// Asks a running companion to exit and kills its processes that are still there after a
        /// few seconds.
        /// </summary>
        private void StopCompanion(IAppContext appCtx)
        {
            _ipcEvents.SetExitAppEvent(appCtx.CompanionId);
            // Matches processes by executable name alone, so every process with that name is
            // waited for.
            foreach (var pid in _procManager.GetProcessesByName(Path.GetFileNameWithoutExtension(appCtx.ExeName)))
            {
                if (!_procManager.WaitForExit(pid, CompanionExitTimeout))
                {
                    _procManager.Kill(pid);
                }
            }
        }
    }
}
