/*
 * Builds the per-companion view that the rest of the program reads. The constructor fixes the id,
 * this machine's vendor ids, the matching known products and one resource set, and every other
 * property is computed from those each time it is read. Image paths and the data folder touch the
 * disk when read: the folder is created and, through ResourceUtils, the chosen image is written
 * into it. Which icon and logo are chosen follows the current Windows theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Resources;
using Microsoft.Win32;
using GaldaBex.Boundaries;
using GaldaBex.Products;

namespace GaldaBex
{
    /// <summary>
    /// The context of one companion id: its resources under Resources/Apps, its folders under
    /// LocalApplicationData\NhNotifSys and the known products of this machine's vendors.
    /// </summary>
    internal class AppContext : IAppContext
    {
        /// <summary>
        /// Registry.GetValue takes the full key path including the hive name; IsLightTheme reads
        /// the SystemUsesLightTheme value from it.
        /// </summary>
        private const string PersonalizeKeyName = "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";

        /// <summary>
        /// Matched to an id by the last segment of each BaseName, so a new companion needs its
        /// designer class added here; an id with no match makes the constructor's First throw
        /// InvalidOperationException.
        /// </summary>
        private static readonly ResourceManager[] CompanionResources =
        {
            Resources.Apps.AWSC.AWSC.ResourceManager,
            Resources.Apps.Obnenex.Obnenex.ResourceManager,
            Resources.Apps.ObnenexforCyberel.ObnenexforCyberel.ResourceManager,
            Resources.Apps.SonicStudio.SonicStudio.ResourceManager
        };

        private readonly ResourceManager _resources;

        public AppContext(string companionId, ISystemInfo systemInfo)
        {
            CompanionId = companionId;
            VendorIds = systemInfo.GetVendorIds();
            // Keeps only products of this companion whose vendor this machine reports; Distinct
            // drops repeated entries by ProductInfo's own equality, and the order follows
            // KnownProductList, which Systray uses for its first and second menu items.
            ProductInfoList = KnownProducts.KnownProductList
                .Where(p => p.CompanionId == companionId && VendorIds.Contains(p.VendorId))
                .Distinct()
                .ToList();
            // The designer class whose folder is the id, e.g. "awsc" gives Resources/Apps/AWSC.
            _resources = CompanionResources.First(rm => rm.BaseName.Split('.').Last().Equals(companionId, StringComparison.OrdinalIgnoreCase));
        }

        public string CompanionId { get; }

        public string CompanionAppName => DisplayName + " Companion";

        public string DisplayName => _resources.GetString("DisplayName");

        public string AnalyticsAppName => _resources.GetString("AnalyticsAppName");

        public string RunCompanionAtStartup => _resources.GetString("RunCompanionAtStartup");

        /// <summary>
        /// Only the exact string "1" turns UI on; a missing key or any other value gives false.
        /// </summary>
        public bool SupportUI => _resources.GetString("SupportUI") == "1";

        public string ExeName => _resources.GetString("ExeName");

        /// <summary>
        /// Shared by all companions; each one gets its own subfolder through DataFolderPath.
        /// </summary>
        public string SharedDataFolderPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NhNotifSys");

        // Created when missing: images are written into it.
        public string DataFolderPath => Directory.CreateDirectory(Path.Combine(SharedDataFolderPath, CompanionId)).FullName;

        // A light taskbar takes the dark art.
        public string IconPath => ExtractImage(IsLightTheme() ? "DarkIcon" : "LightIcon");

        public string LogoPath => ExtractImage(IsLightTheme() ? "DarkLogo" : "LightLogo");

        /// <summary>
        /// Same theme rule as LogoPath, but the image is loaded straight from resources and not
        /// written to disk.
        /// </summary>
        public Image Logo => (Image)_resources.GetObject(IsLightTheme() ? "DarkLogo" : "LightLogo");

        public Image TitleLogo => (Image)_resources.GetObject("TitleLogo");

        /// <summary>
        /// The Start menu shortcut and the tray both take this id from here, so they always agree.
        /// </summary>
        public string AppUserModelID => "MisaLin.NhNotifSys." + CompanionId;

        /// <summary>
        /// Guid.Parse throws if the resource is missing or is not a GUID.
        /// </summary>
        public Guid ToastActivatorGuid => Guid.Parse(_resources.GetString("ToastActivatorGuid"));

        /// <summary>
        /// Null when the resource is missing or is not an absolute URI.
        /// </summary>
        public Uri EulaUrl => Uri.TryCreate(_resources.GetString("EulaUrl"), UriKind.Absolute, out Uri url) ? url : null;

        public IEnumerable<string> VendorIds { get; }

        public List<ProductInfo> ProductInfoList { get; }

        private string ExtractImage(string resourceId) => ResourceUtils.ExtractImageFromResource(_resources, resourceId, DataFolderPath);

        /// <summary>
        /// A missing value defaults to 0 and a non-int value fails the pattern, so both count as
        /// the dark theme.
        /// </summary>
        private static bool IsLightTheme() => Registry.GetValue(PersonalizeKeyName, "SystemUsesLightTheme", 0) is int light && light == 1;
    }
}
