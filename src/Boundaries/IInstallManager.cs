/*
 * Per-app-context install bookkeeping: remembering and forgetting uninstalls, checking the install
 * condition, recording install status by package name, and calling companion install or uninstall.
 */
namespace GaldaBex.Boundaries
{
    internal interface IInstallManager
    {
        void RememberUninstall(IAppContext appCtx);

        void ForgetUninstall(IAppContext appCtx);

        bool IsUninstalled(IAppContext appCtx);

        bool IsInstallConditionPassed(IAppContext appCtx);

        void SetAppInstallStatus(IAppContext appCtx, string packageName, bool installed);

        bool IsAppInstalled(IAppContext appCtx, string packageName);

        void CallWaitAndInstallCompanion(IAppContext appCtx);

        void CallUninstallCompanion(IAppContext appCtx);
    }
}
