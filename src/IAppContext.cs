using System;
using System.Collections.Generic;
using System.Drawing;
using GaldaBex.Products;

namespace GaldaBex
{
    /// <summary>
    /// One companion on this machine: its names, folders, art, toast identity and the products it
    /// serves.
    /// </summary>
    public interface IAppContext
    {
        string CompanionId { get; }

        string CompanionAppName { get; }

        string DisplayName { get; }

        string AnalyticsAppName { get; }

        string RunCompanionAtStartup { get; }

        bool SupportUI { get; }

        string ExeName { get; }

        string DataFolderPath { get; }

        /// <summary>
        /// Shared by all companions, unlike DataFolderPath.
        /// </summary>
        string SharedDataFolderPath { get; }

        /// <summary>
        /// Follow the taskbar theme, so each read may give another file.
        /// </summary>
        string IconPath { get; }

        string LogoPath { get; }

        Image Logo { get; }

        Image TitleLogo { get; }

        string AppUserModelID { get; }

        Guid ToastActivatorGuid { get; }

        /// <summary>
        /// Null when the companion has no absolute EULA address.
        /// </summary>
        Uri EulaUrl { get; }

        IEnumerable<string> VendorIds { get; }

        List<ProductInfo> ProductInfoList { get; }
    }
}
