using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using GaldaBex.Boundaries;
using GaldaBex.Toasts;
using Xunit;
using static GaldaBex.Boundaries.SetupMonitor;

namespace GaldaBex.Tests
{
    /// <summary>
    /// One test for each of the program's jobs, through its classes as Program joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Shortcut name passed to Machine.Shortcut: the start test reads its fields, and the
        /// uninstall test expects it gone.
        /// </summary>
        private const string ObnenexShortcut = "Obnenex Companion";

        private static Machine ObnenexMachine(params string[] vendors)
        {
            var machine = new Machine(vendors.Length == 0 ? new[] { "RalviLio" } : vendors);
            machine.Write("drivers/" + Machine.ObnenexDriver, "4.0.0.0");
            machine.Write("packages/" + Machine.ObnenexPackage, "3.1.0.0");
            return machine;
        }

        /// <summary>
        /// Path where a deployed companion is expected: DataRoot, then the companion id, then
        /// %CompanionName taken literally; the uninstall test uses the same literal as a process
        /// name.
        /// </summary>
        private static string Deployed(string companionId) => Path.Combine(Machine.DataRoot, companionId, "%CompanionName");

        [Fact]
        public void StartDeploysEachCompanionWhoseAppIsThereAndWaitsForTheOthers()
        {
            // With two vendors, the obnenex app is present and its companion is deployed and
            // started, while awsc is only waited for, as the last assertion shows.
            using (var machine = ObnenexMachine("RalviLio", "Torritix HS"))
            {
                var installManager = new SeenInstallManager();
                machine.JoinBootstrapper(installManager);

                Machine.Resolve<Bootstrapper>().Start();

                Assert.True(File.Exists(Deployed("obnenex")));
                // Shortcut fields are checked by position: target, arguments, icon, AUMID and
                // toast activator GUID, as the expected values show.
                var shortcut = Machine.Shortcut(ObnenexShortcut);
                Assert.Equal(Deployed("obnenex"), shortcut[0]);
                Assert.Equal("/app obnenex /dialog", shortcut[1]);
                Assert.EndsWith("LightIcon.ico", shortcut[2]);
                Assert.Equal("MisaLin.NhNotifSys.obnenex", shortcut[3]);
                Assert.Equal("{744810D8-9229-4D68-A8F6-36EA88F1E0D5}", shortcut[4]);
                // Only obnenex is started, and the deployed copy is run with /systray rather than
                // /dialog.
                Assert.Equal(new[] { Deployed("obnenex") + " /app obnenex /systray" }, machine.Processes.Started);
                Assert.Equal(new[] { "awsc" }, installManager.WaitInstallStarted);
            }
        }

        [Fact]
        public void StopAsksEveryCompanionToExit()
        {
            using (var machine = ObnenexMachine("RalviLio", "Torritix HS"))
            {
                var ipc = new SeenInterProcEvents();
                machine.JoinBootstrapper(ipc: ipc);

                Machine.Resolve<Bootstrapper>().Stop();

                // Both companions of the two vendors are asked to exit, obnenex first, although
                // this test started neither.
                Assert.Equal(new[] { "obnenex", "awsc" }, ipc.ExitAsked);
            }
        }

        [Fact]
        public void WaitInstallDeploysTheCompanionWhenItsAppAppears()
        {
            using (var machine = ObnenexMachine())
            {
                // Removing the package makes the obnenex app absent until the package is written
                // back below.
                File.Delete(Path.Combine(machine.StandIn, "packages", Machine.ObnenexPackage));
                var exited = new ManualResetEventSlim();
                machine.JoinBootstrapper();
                // The container keeps the last registration of a type, so registering after
                // JoinBootstrapper makes the setup monitor's exit set the event the test waits on.
                Program.IoC.Register(() => new OnSetupMonitorExit(exited.Set));
                var bootstrapper = Machine.Resolve<Bootstrapper>();
                // The companion is marked as uninstalled first, so the last assertion shows the
                // install clearing the mark.
                new InstallManager().RememberUninstall(new AppContext("obnenex", new SystemInfo()));

                // An id with no known companion gives false. Obnenex gives true but starts nothing
                // while its package is missing.
                Assert.False(bootstrapper.WaitAndInstallCompanion("sonicstudio"));
                Assert.True(bootstrapper.WaitAndInstallCompanion("obnenex"));
                Assert.Empty(machine.Processes.Started);

                // Writing the package back is the install being waited for; the test allows ten
                // seconds for it.
                machine.Write("packages/" + Machine.ObnenexPackage, "3.1.0.0");

                Assert.True(exited.Wait(TimeSpan.FromSeconds(10)), "no install seen");
                Assert.Equal(new[] { Deployed("obnenex") + " /app obnenex /systray" }, machine.Processes.Started);
                Assert.False(new InstallManager().IsUninstalled(new AppContext("obnenex", new SystemInfo())));
            }
        }

        [Fact]
        public void UninstallStopsTheCompanionAndRemovesItsShortcutAndData()
        {
            using (var machine = ObnenexMachine())
            {
                var installManager = new SeenInstallManager();
                machine.JoinBootstrapper(installManager);
                var bootstrapper = Machine.Resolve<Bootstrapper>();
                bootstrapper.Start();
                // A process named %CompanionName with id 77 is faked, so the uninstall has
                // something to kill.
                machine.Processes.Running["%CompanionName"] = new[] { 77 };

                bootstrapper.UninstallCompanion("obnenex");

                Assert.Equal(new[] { 77 }, machine.Processes.Killed);
                Assert.Null(Machine.Shortcut(ObnenexShortcut));
                Assert.False(Directory.Exists(Path.Combine(Machine.DataRoot, "obnenex")));

                // An uninstalled companion is not deployed again: it waits for a new install.
                bootstrapper.Start();
                Assert.False(File.Exists(Deployed("obnenex")));
                Assert.Equal(new[] { "obnenex" }, installManager.WaitInstallStarted);
            }
        }

        [Fact]
        public void TrayShowsItsMenuTextAndIconAsSet()
        {
            using (var machine = ObnenexMachine())
            {
                var icon = new FakeNotifyIcon();
                var appCtx = machine.JoinCompanion("obnenex", icon);
                // RunAtStartup is turned off before the tray starts; Start must still succeed, and
                // the icon must then not be visible.
                Machine.Resolve<AppSettings>().RunAtStartup = false;

                Assert.True(Machine.Resolve<Systray>().Start());

                Assert.Equal(new[] { "Open Obnenex", "Check for updates", "Exit" }, icon.Menu.Select(m => m.Item1));
                Assert.Equal("Obnenex Companion", icon.Text);
                Assert.NotNull(icon.Icon);
                Assert.False(icon.Visible);

                icon.Click(NotifyIconClickType.Left);
                Machine.WaitFor(() => File.Exists(Path.Combine(machine.StandIn, "launched")));
                Assert.Equal("nh3-msi: ms-windows-store://pdp/?PFN=" + Machine.ObnenexPackage, File.ReadAllText(Path.Combine(machine.StandIn, "launched")).Trim());
            }
        }

        [Fact]
        public void EulaNoticeIsShownOnceWithItsTitleAndMessage()
        {
            using (var machine = ObnenexMachine())
            {
                var appCtx = machine.JoinCompanion("obnenex");
                var scheduler = Machine.Resolve<IToastScheduler>();
                var eula = Machine.Resolve<EULAToast>();

                // Show is called twice, with timer 0 fired after each call; a single toast shows
                // that the second Show adds nothing.
                eula.Show();
                machine.Timers[0].Fire();
                eula.Show();
                machine.Timers[0].Fire();

                var toast = Assert.Single(machine.Toasts(appCtx));
                Assert.Contains("<text>" + Resources.Resources.EULAToastTitle + "</text>", toast);
                Assert.Contains("<text>" + string.Format(Resources.Resources.EULAToastMessage, "Obnenex") + "</text>", toast);
            }
        }

        [Fact]
        public void PushedNotificationsForThisVendorAndDayBecomeToasts()
        {
            var today = DateTime.Today;
            // Six entries, of which only the first must become a toast. Each of the others differs
            // from it: another vendor, an end date before today, a start date after today with a
            // lowercase vendor, a uuid that is not a GUID, and a blank title.
            var served = "[" +
                Push("11111111-1111-1111-1111-111111111111", "For us", today.AddDays(-1), today, "RalviLio") + "," +
                Push("22222222-2222-2222-2222-222222222222", "Other vendor", today, today, "Torritix") + "," +
                Push("33333333-3333-3333-3333-333333333333", "Expired", today.AddDays(-3), today.AddDays(-1), "RalviLio") + "," +
                Push("44444444-4444-4444-4444-444444444444", "Later", today.AddDays(1), today.AddDays(2), "ralvilio") + "," +
                Push("not a uuid", "No id", today, today, "RalviLio") + "," +
                Push("55555555-5555-5555-5555-555555555555", " ", today, today, "RalviLio") + "]";
            using (var server = new JsonServer(served))
            using (var machine = ObnenexMachine())
            {
                // The notification source is pointed at the local server before the companion is
                // joined.
                Environment.SetEnvironmentVariable("CYRELIN_NOTIFICATION_SOURCE_URL", server.Url);
                var appCtx = machine.JoinCompanion("obnenex");
                var scheduler = Machine.Resolve<IToastScheduler>();
                var provider = Machine.Resolve<PushToastProvider>();

                provider.Start();
                // Timer 1 is fired once. Timer 0 is then fired on each poll until a toast appears,
                // and once more afterwards, so a second toast would show up in the count.
                machine.Timers[1].Fire();
                Machine.WaitFor(() => { machine.Timers[0].Fire(); return machine.Toasts(appCtx).Length > 0; }, 20);
                machine.Timers[0].Fire();

                var toast = Assert.Single(machine.Toasts(appCtx));
                Assert.Contains("<text>For us</text>", toast);
                // The uuid is expected in the toast without its hyphens.
                Assert.Contains("11111111111111111111111111111111", toast);
                Environment.SetEnvironmentVariable("CYRELIN_NOTIFICATION_SOURCE_URL", null);
            }
        }

        /// <summary>
        /// Builds one notification by string interpolation, with dates as yyyy-MM-dd and the same
        /// news URL for every entry. Title and uuid are not escaped, so they must hold no quote or
        /// backslash.
        /// </summary>
        private static string Push(string uuid, string title, DateTime start, DateTime end, string vendor) =>
            $"{{\"uuid\":\"{uuid}\",\"title\":\"{title}\",\"start_date\":\"{start:yyyy-MM-dd}\",\"end_date\":\"{end:yyyy-MM-dd}\",\"vendors\":[\"{vendor}\"],\"url\":\"https://example.org/news\"}}";

        [Fact]
        public void UpdateToastOpensTheDialogOnTheProduct()
        {
            using (var machine = ObnenexMachine())
            {
                // The update file holds the offered version on its first line and the package name
                // on its second.
                machine.Write("updates/A-Evlemex.Obnenex", "3.2.0.0\n" + Machine.ObnenexPackage);
                var appCtx = machine.JoinCompanion("obnenex");
                var scheduler = Machine.Resolve<IToastScheduler>();
                Machine.Resolve<UpdaterToast>().Start();

                machine.Timers[1].Fire();
                machine.Timers[0].Fire();

                var toast = Assert.Single(machine.Toasts(appCtx));
                Assert.Contains("<text>" + Resources.Resources.UpdaterToastMessage + "</text>", toast);
                Assert.Contains("launch=\"update_available_A-Evlemex.Obnenex_App3.2.0.0_Drv0.0|show_updates|nhnotif:/app%20obnenex%20/dialog%20/product%20A-Evlemex.Obnenex|obnenex|update_available\"", toast);
            }
        }

        [Fact]
        public void ToastClickDismissesOpensTheDialogOrGoesToTheWeb()
        {
            using (var machine = ObnenexMachine())
            {
                machine.JoinCompanion("obnenex");
                var activator = Machine.Resolve<ToastNotificationActivator>();

                // A Dismiss with two fields and one with five both start nothing. Show_updates
                // turns the nhnotif: URI into NhNotifSys.exe with the %20 decoded to spaces, and
                // open_eula_page starts the web address itself.
                activator.OnActivated("eula_update|Dismiss", null, "MisaLin.NhNotifSys.obnenex");
                activator.OnActivated("eula_update|Dismiss|https://example.org/eula|obnenex|eula_update", null, "MisaLin.NhNotifSys.obnenex");
                Assert.Empty(machine.Processes.Started);

                activator.OnActivated("u|show_updates|nhnotif:/app%20obnenex%20/dialog%20/product%20A-Evlemex.Obnenex|obnenex|u", null, "MisaLin.NhNotifSys.obnenex");
                activator.OnActivated("eula_update|open_eula_page|https://example.org/eula|obnenex|eula_update", null, "MisaLin.NhNotifSys.obnenex");

                Assert.Equal(new[] { "NhNotifSys.exe /app obnenex /dialog /product A-Evlemex.Obnenex", "https://example.org/eula" }, machine.Processes.Started);
            }
        }

        /// <summary>
        /// Mono's WindowsBase has no Dispatcher.Invoke(Action), which the panel's update checks and
        /// the driver's ready and install steps call: those threads die here (Tests.dll.config
        /// lets the run go on), so this follows the panel as far as the host lets it.
        /// </summary>
        [Fact]
        public void ProductPanelShowsVersionsAndDownloadsTheDriverUpdate()
        {
            using (var machine = ObnenexMachine())
            {
                machine.Write("updates/" + Machine.ObnenexDriver, "4.1.0.0");
                var appCtx = machine.JoinCompanion("obnenex");
                var monitor = Machine.Resolve<UpdateWorkerMonitor>();
                var panel = new ProductInfoPanelViewModel(appCtx, monitor, Machine.Resolve<IPackageInfo>(), Machine.Resolve<IDriverInfo>(), 0);
                SynchronizationContext.SetSynchronizationContext(new UiThreadContext());

                Assert.Equal("Obnenex " + Resources.Resources.Version + " 3.1.0", panel.AppVersionText);
                Assert.Equal(Resources.Resources.SWCVersion + " 4.0.0", panel.DriverVersionText);

                // With no update file, the first command must end with the panel neither updating
                // nor installing once the monitor allows updates again.
                File.Delete(Path.Combine(machine.StandIn, "updates", Machine.ObnenexDriver));
                panel.DoDriverUpdateCommand.Execute(null);
                Machine.WaitFor(() => monitor.AllowUpdate);
                Assert.False(panel.IsUpdatingDriver || panel.IsInstallingDriver);

                machine.Write("updates/" + Machine.ObnenexDriver, "4.1.0.0");
                panel.DoDriverUpdateCommand.Execute(null);

                Machine.WaitFor(() => File.Exists(Path.Combine(appCtx.DataFolderPath, "downloads", Machine.ObnenexDriver)));
                Machine.WaitFor(() => monitor.AllowUpdate);

                // A worker whose install confirmation is cancelled must leave the installed driver
                // at 4.0.0.0.
                var declined = monitor.CreateUpdateWorker(appCtx, Machine.ObnenexDriver, isUpdateApp: false);
                declined.InstallConfirm += (sender, e) => e.Cancel = true;
                declined.StartUpdate();
                Machine.WaitFor(() => !declined.IsBusy);
                Assert.Equal("4.0.0.0", File.ReadAllText(Path.Combine(machine.StandIn, "drivers", Machine.ObnenexDriver)).Trim());
            }
        }

        /// <summary>
        /// Serves one JSON body on a free port of this machine.
        /// </summary>
        private sealed class JsonServer : IDisposable
        {
            /// <summary>
            /// Serves the same body to every request until Dispose closes the listener. After that,
            /// GetContext throws, and the empty catch ends the background thread.
            /// </summary>
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;

            public JsonServer(string body)
            {
                // The URL serves both as the listener prefix and as the address given to the
                // program; HttpListener accepts a prefix only if it ends with a slash.
                Url = Machine.FreeLocalUrl("notifications/");
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            var ctx = _listener.GetContext();
                            var bytes = Encoding.UTF8.GetBytes(body);
                            ctx.Response.ContentType = "application/json";
                            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() => _listener.Close();
        }
    }
}
