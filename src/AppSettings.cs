using Microsoft.Win32;

namespace GaldaBex
{
    /// <summary>
    /// The companion's settings, kept beside its install flags under
    /// HKCU\Software\MisaLin\NhNotifSys\&lt;companion id&gt;.
    /// </summary>
    internal class AppSettings
    {
        private const string RegRunAtStartupValueName = "RunAtStartup";

        private readonly IAppContext _appContext;

        public AppSettings(IAppContext appContext)
        {
            _appContext = appContext;
        }

        /// <summary>
        /// Stored as a DWORD; true while the value or the key is absent.
        /// </summary>
        public bool RunAtStartup
        {
            get => (Registry.GetValue(GetHCUCompanionRegistryKeyName(), RegRunAtStartupValueName, 1) as int? ?? 1) != 0;
            set => Registry.SetValue(GetHCUCompanionRegistryKeyName(), RegRunAtStartupValueName, value ? 1 : 0);
        }

        private string GetHCUCompanionRegistryKeyName() => "HKEY_CURRENT_USER\\Software\\MisaLin\\NhNotifSys\\" + _appContext.CompanionId;
    }
}
