/*
 * Stores flags for each companion as DWORD registry values: one uninstall marker plus one value
 * per package name. Readers count only an int 1 as set, so a missing key, a missing value or 0 all
 * read as false. It also starts the companion executable from the system folder, passing /app, the
 * companion id and a mode switch.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Keeps per-user install and uninstall flags under
    /// HKCU\Software\MisaLin\NhNotifSys\&lt;companion id&gt;.
    /// </summary>
    internal class InstallManager : IInstallManager
    {
        private const string RegUninstallValueName = "uninstall";

        public void RememberUninstall(IAppContext appCtx)
        {
            // Registry.SetValue creates the key path if it does not exist and stores the int as a
            // DWORD.
            Registry.SetValue(GetHCUCompanionRegistryKeyName(appCtx), RegUninstallValueName, 1);
        }

        public void ForgetUninstall(IAppContext appCtx)
        {
            // Opened writable. A missing key leaves nothing to forget, and DeleteValue with false
            // does not throw when the value is absent.
            using (var rootKey = Registry.CurrentUser.OpenSubKey(GetCompanionRegistryKeyName(appCtx), true))
            {
                if (rootKey != null)
                {
                    rootKey.DeleteValue(RegUninstallValueName, false);
                }
            }
        }

        public bool IsUninstalled(IAppContext appCtx)
        {
            // GetValue gives null for a missing key and -1 for a missing value, and both fail the
            // int 1 test.
            object val = Registry.GetValue(GetHCUCompanionRegistryKeyName(appCtx), RegUninstallValueName, -1);
            return (val is int) && ((int)val == 1);
        }

        public bool IsInstallConditionPassed(IAppContext appCtx)
        {
            using (var pkgInfo = new PackageInfo())
            {
                // Version() is 0.0, so any installed version such as 1.0 passes, while an empty
                // product list gives false. The PackageInfo is disposed when the check ends.
                return appCtx.ProductInfoList.Any(p => pkgInfo.GetPackageVersion(p.App.PackageName) > new Version());
            }
        }

        // installed: true -> DWord value 1, false -> DWord value 0
        public void SetAppInstallStatus(IAppContext appCtx, string packageName, bool installed)
        {
            Registry.SetValue(GetHCUCompanionRegistryKeyName(appCtx), packageName, installed ? 1 : 0);
        }

        public bool IsAppInstalled(IAppContext appCtx, string packageName)
        {
            object val = Registry.GetValue(GetHCUCompanionRegistryKeyName(appCtx), packageName, -1);
            return (val is int) && ((int)val == 1);
        }

        // Launch the companion from the system folder in wait-install mode.
        public void CallWaitAndInstallCompanion(IAppContext appCtx)
        {
            var originalCompanionExePath = GetOriginalCompanionExePath();
            // Start returns a pid, or -1 on failure, and neither is checked here.
            var procMgr = new ProcessManager();
            // For companion id "obnenex" the arguments are "/app obnenex /wait-install".
            procMgr.Start(originalCompanionExePath, $"/app {appCtx.CompanionId} /wait-install");
        }

        // Launch the companion from the system folder in uninstall mode.
        public void CallUninstallCompanion(IAppContext appCtx)
        {
            var originalCompanionExePath = GetOriginalCompanionExePath();
            var procMgr = new ProcessManager();
            procMgr.Start(originalCompanionExePath, $"/app {appCtx.CompanionId} /uninstall");
        }

        private string GetHCUCompanionRegistryKeyName(IAppContext appCtx) => "HKEY_CURRENT_USER\\" + GetCompanionRegistryKeyName(appCtx);
        private string GetCompanionRegistryKeyName(IAppContext appCtx) => "Software\\MisaLin\\NhNotifSys\\" + appCtx.CompanionId;
        private string GetOriginalCompanionExePath() => Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\NhNotifSys.exe";
    }
}
