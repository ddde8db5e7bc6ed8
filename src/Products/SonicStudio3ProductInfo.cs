using System.Collections.Generic;

namespace GaldaBex.Products
{
    /// <summary>
    /// Product description for Sonic Studio 3 under the Briveria vendor id. Title and
    /// App.DisplayName differ.
    /// </summary>
    internal class SonicStudio3ProductInfo
    {
        /// <summary>
        /// Returns a fresh instance per call. It uses the same two driver catalogs and AGS names as
        /// the Cyberel product.
        /// </summary>
        public static ProductInfo Get() => new ProductInfo
        {
            Title = "Sonic Suite",
            ProductId = "MisaLin.SonicStudio3",
            VendorId = VendorIds.Briveria,
            VendorIdAnalyticKey = "vendor_briveria",
            CompanionId = "sonicstudio",
            App = new Application
            {
                DisplayName = "Sonic Studio",
                PackageName = "MisaLin.SonicStudio3_w2gh52qy24etm",
                AnalyticKey = "sonic_studio_3_version",
                ProtocolName = "misalin.sonicstudio3"
            },
            Drivers = new List<Driver>
            {
                new Driver
                {
                    // The v4 driver comes before v3, the same order as "AGS4|AGS3".
                    AnalyticKey = "apo_swc_v4_version",
                    CatFileName = "MisaLinNhApo4Swc.cat"
                },
                new Driver
                {
                    AnalyticKey = "apo_swc_v3_version",
                    CatFileName = "MisaLinNh3ApoSwc.cat"
                }
            },
            Ags = new AgsSettings
            {
                AnalyticKeyPrefix = "sonic_studio_3",
                AgsNames = "AGS4|AGS3",
                ProductId = ""
            }
        };
    }
}
