/*
 * Gives each test a fresh machine to run Program against. The Machine constructor points
 * STANDIN_DIR at a new temp folder, deletes the program's per-user data folder, its Start Menu
 * shortcuts and two registry keys, and installs a new container as Program.IoC. JoinBootstrapper
 * or JoinCompanion then call Program's private configuration methods by reflection and register
 * the fakes below after them, so a test drives processes, timers, session locks and the tray menu
 * itself. Results are read back from the toasts folder, the Start Menu and the fakes' lists.
 * Parallel runs are off for the assembly because Program.IoC, the environment variable, those
 * folders and the registry are shared by the whole process or user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using GaldaBex.Boundaries;
using Microsoft.MinIoC;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaBex.Tests
{
    /// <summary>
    /// A fresh machine for one test: its own stand-in folder (vendors, drivers, packages,
    /// updates), no companion data or registry state, and Program's container joined as Main
    /// joins it, with fakes where a test drives or sees a process, a timer or the tray menu.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        public const string ObnenexPackage = "A-Evlemex.Obnenex_w2gh52qy24etm";
        public const string ObnenexDriver = "A-EvlemexNhApo4Swc.cat";

        /// <summary>
        /// A new folder per Machine, named with a GUID's 32 hex digits, so two machines never share
        /// files under it.
        /// </summary>
        public readonly string StandIn = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly FakeProcesses Processes = new FakeProcesses();
        public readonly List<FakeTimer> Timers = new List<FakeTimer>();
        public readonly FakeSession Session = new FakeSession();

        /// <summary>
        /// DataRoot and StartMenu are the real folders of the user running the tests, not the
        /// StandIn folder, which is why the constructor deletes them.
        /// </summary>
        public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NhNotifSys");
        public static string StartMenu => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");

        public Machine(params string[] vendors)
        {
            Environment.SetEnvironmentVariable("STANDIN_DIR", StandIn);
            // Vendors are joined into one file, for example new Machine("A", "B") writes "A|B" to
            // StandIn\vendors; with no vendors the file is empty.
            Write("vendors", string.Join("|", vendors));
            if (Directory.Exists(DataRoot)) Directory.Delete(DataRoot, true);
            if (Directory.Exists(StartMenu)) Directory.Delete(StartMenu, true);
            // The false argument keeps DeleteSubKeyTree from throwing when the key is absent, as
            // it is on a clean machine.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MisaLin", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Themes", false);
            // Replaces the container so that no registration or singleton from an earlier test
            // survives. The icon list below is found by field name, so renaming that field makes
            // GetField return null and every Machine fail.
            Program.IoC = new Container();
            // ResourceUtils writes each icon once per process; each machine starts afresh.
            ((List<string>)typeof(ResourceUtils).GetField("_savedIconList", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        /// <summary>
        /// The path is relative to StandIn and may name subfolders, which are created first; an
        /// existing file is overwritten.
        /// </summary>
        public void Write(string path, string content)
        {
            var file = Path.Combine(StandIn, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }

        /// <summary>
        /// The bootstrapper's services, as Main registers them for /start, /stop and the rest.
        /// </summary>
        public void JoinBootstrapper(IInstallManager installManager = null, IInterProcEvents ipc = null)
        {
            // Program's own registrations come first, and the ones after it are made later for the
            // same types so the test's objects are what gets resolved. Every IProcessManager
            // resolve returns the same FakeProcesses, so all starts land in one list. Type
            // inference registers installManager and ipc under IInstallManager and
            // IInterProcEvents, not under their concrete classes.
            Invoke("ConfigureBootstrapperDependencies");
            Program.IoC.Register<IProcessManager>(() => Processes);
            if (installManager != null) Program.IoC.Register(() => installManager);
            if (ipc != null) Program.IoC.Register(() => ipc);
        }

        /// <summary>
        /// The companion's services for the given id, as Main registers them for the tray.
        /// </summary>
        public IAppContext JoinCompanion(string companionId, IWindowsNotifyIcon notifyIcon = null)
        {
            // The AppContext made here is passed to ConfigureCompanionDependencies and returned,
            // so the test holds the same context as the companion's services.
            var appCtx = new AppContext(companionId, new SystemInfo());
            Invoke("ConfigureBootstrapperDependencies");
            Invoke("ConfigureCompanionDependencies", appCtx);
            Program.IoC.Register<IProcessManager>(() => Processes);
            Program.IoC.Register<IUserSessionEvents>(() => Session);
            // Each resolve makes a new FakeTimer and appends it to Timers, so a test can pick a
            // timer by the order in which it was asked for.
            Program.IoC.Register<ITimer>(() => { var t = new FakeTimer(); Timers.Add(t); return t; });
            if (notifyIcon != null) Program.IoC.Register(() => notifyIcon);
            // Runs after every registration above, including the optional notifyIcon, so the
            // activator is built with the test's objects in place.
            Program.IoC.Resolve<Toasts.ToastNotificationActivator>().Register();
            return appCtx;
        }

        /// <summary>
        /// Resolves from whichever container the most recent Machine installed.
        /// </summary>
        public static T Resolve<T>() => Program.IoC.Resolve<T>();

        public string[] Toasts(IAppContext appCtx)
        {
            var folder = Path.Combine(StandIn, "toasts", appCtx.AppUserModelID);
            // Files are ordered by full path as strings, so "10.xml" comes before "2.xml"; a
            // missing folder gives an empty array, not null.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        public static string[] Shortcut(string name)
        {
            var lnk = Path.Combine(StartMenu, name + ".lnk");
            // Null when the shortcut is missing, unlike an empty array for an empty file.
            return File.Exists(lnk) ? File.ReadAllLines(lnk) : null;
        }

        /// <summary>
        /// An address on a port of this machine that nothing listens on when it is returned.
        /// </summary>
        public static string FreeLocalUrl(string path)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/{path}";
            probe.Stop();
            return url;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so a condition already true returns at
            // once even with seconds set to 0. Polling every 50 ms gives about 200 checks in the
            // default 10 seconds, and a timeout fails the test through Assert.True.
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting");
                Thread.Sleep(50);
            }
        }

        private static void Invoke(string method, params object[] args) =>
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        public void Dispose()
        {
            // Disposes the container this Machine installed and clears STANDIN_DIR; the StandIn
            // folder itself is left on disk.
            Program.IoC.Dispose();
            Environment.SetEnvironmentVariable("STANDIN_DIR", null);
        }
    }

    /// <summary>
    /// Sees the processes that the program starts, finds and kills, which would be other
    /// processes.
    /// </summary>
    internal sealed class FakeProcesses : IProcessManager
    {
        public readonly List<string> Started = new List<string>();
        public readonly List<int> Killed = new List<int>();
        /// <summary>
        /// Filled by the test with process ids per exe name; GetProcessesByName returns an empty
        /// sequence for any name that is not in it.
        /// </summary>
        public readonly Dictionary<string, int[]> Running = new Dictionary<string, int[]>();
        public bool FullScreen;

        public int StartMyExe(string arguments) => Start("NhNotifSys.exe", arguments);
        /// <summary>
        /// Records the trimmed command line, so Start("a.exe") records "a.exe" with no trailing
        /// space. The returned id is 4000 plus the count, for example 4001 for the first start and
        /// 4002 for the second. Started is locked because starts may come from several threads.
        /// </summary>
        public int Start(string fileName, string arguments = "") { lock (Started) Started.Add((fileName + " " + arguments).Trim()); return 4000 + Started.Count; }
        public int GetInstanceWithWindow() => 0;
        public void BringAppToForeground(int pid) { }
        public bool IsForegroundFullScreen() => FullScreen;
        public void Kill(int pid) => Killed.Add(pid);
        /// <summary>
        /// Always false, so a process started here never reports that it has exited.
        /// </summary>
        public bool WaitForExit(int pid, TimeSpan timeout) => false;
        public IEnumerable<int> GetProcessesByName(string exeName) => Running.TryGetValue(exeName, out var pids) ? pids : new int[0];
    }

    /// <summary>
    /// A timer whose clock the test turns.
    /// </summary>
    internal sealed class FakeTimer : ITimer
    {
        public event TimerTickHandler Tick;
        /// <summary>
        /// Null before Start and after Stop.
        /// </summary>
        public TimeSpan? DueTime;
        /// <summary>
        /// Keeps only the due time and ignores the period.
        /// </summary>
        public void Start(TimeSpan dueTime, TimeSpan period) => DueTime = dueTime;
        public void Stop() => DueTime = null;
        /// <summary>
        /// Raises Tick at once on the calling thread, whatever DueTime is, so a stopped timer can
        /// still be fired.
        /// </summary>
        public void Fire() => Tick?.Invoke();
    }

    /// <summary>
    /// Runs what a worker posts back one at a time and in order, as the dialog's UI thread does.
    /// </summary>
    internal sealed class UiThreadContext : SynchronizationContext
    {
        private Task _last = Task.FromResult(0);

        public override void Post(SendOrPostCallback d, object state)
        {
            // Each callback is chained after the previous one on the thread pool, so callbacks run
            // one at a time in the order they were posted, on a pool thread, while Post returns at
            // once. ContinueWith with no options also runs after a faulted task, so an exception
            // in one callback does not stop the next. Send is not overridden, so it runs on the
            // caller's thread.
            lock (this) _last = _last.ContinueWith(_ => d(state), TaskScheduler.Default);
        }
    }

    internal sealed class FakeSession : IUserSessionEvents
    {
        public event EventHandler OnLock;
        public event EventHandler OnUnlock;
        /// <summary>
        /// Lock and Unlock raise their events synchronously with null event arguments.
        /// </summary>
        public void Lock() => OnLock?.Invoke(this, null);
        public void Unlock() => OnUnlock?.Invoke(this, null);
    }

    /// <summary>
    /// Sees the tray icon and runs its menu items.
    /// </summary>
    internal sealed class FakeNotifyIcon : IWindowsNotifyIcon
    {
        public readonly List<Tuple<string, Action>> Menu = new List<Tuple<string, Action>>();
        public event EventHandler<NotifyIconClickType> MouseClick;
        public string Text { get; set; }
        /// <summary>
        /// IconsSet counts every assignment, including one that sets the same icon again or sets
        /// null.
        /// </summary>
        public Icon Icon { get => _icon; set { _icon = value; IconsSet++; } }
        public int IconsSet;
        private Icon _icon;
        public bool Visible { get; set; }
        /// <summary>
        /// Items are kept in the order they were added; a test runs one by calling its Item2.
        /// </summary>
        public void AddMenuItem(string text, Action action) => Menu.Add(Tuple.Create(text, action));
        public void Click(NotifyIconClickType clickType) => MouseClick?.Invoke(this, clickType);
    }

    /// <summary>
    /// The installer's flags for real; starting the system copy, another process, is only seen.
    /// </summary>
    internal sealed class SeenInstallManager : IInstallManager
    {
        /// <summary>
        /// The flag methods below pass straight to a real InstallManager, so what they set is the
        /// same state the program itself reads.
        /// </summary>
        private readonly InstallManager _real = new InstallManager();
        public readonly List<string> WaitInstallStarted = new List<string>();

        public void RememberUninstall(IAppContext appCtx) => _real.RememberUninstall(appCtx);
        public void ForgetUninstall(IAppContext appCtx) => _real.ForgetUninstall(appCtx);
        public bool IsUninstalled(IAppContext appCtx) => _real.IsUninstalled(appCtx);
        public bool IsInstallConditionPassed(IAppContext appCtx) => _real.IsInstallConditionPassed(appCtx);
        public void SetAppInstallStatus(IAppContext appCtx, string packageName, bool installed) => _real.SetAppInstallStatus(appCtx, packageName, installed);
        public bool IsAppInstalled(IAppContext appCtx, string packageName) => _real.IsAppInstalled(appCtx, packageName);
        /// <summary>
        /// Records the companion id instead of starting another process.
        /// </summary>
        public void CallWaitAndInstallCompanion(IAppContext appCtx) => WaitInstallStarted.Add(appCtx.CompanionId);
        /// <summary>
        /// Throws, so any test path that reaches the companion uninstall fails.
        /// </summary>
        public void CallUninstallCompanion(IAppContext appCtx) => throw new NotSupportedException();
    }

    internal sealed class SeenInterProcEvents : IInterProcEvents
    {
        public readonly List<string> ExitAsked = new List<string>();
        /// <summary>
        /// The add and remove accessors drop every handler, so these three events never reach a
        /// subscriber.
        /// </summary>
        public event EventHandler ShowSystrayIcon { add { } remove { } }
        public event EventHandler ExitApp { add { } remove { } }
        public event EventHandler ReloadSettings { add { } remove { } }
        /// <summary>
        /// Records the companion id that was asked to exit; the other Set and Start methods do
        /// nothing.
        /// </summary>
        public void SetExitAppEvent(string companionId) => ExitAsked.Add(companionId);
        public void SetUpdateSettingsEvent(string companionId) { }
        public void SetShowSystrayEvent(string companionId) { }
        public void StartEventMonitorThread(string companionId) { }
    }
}
