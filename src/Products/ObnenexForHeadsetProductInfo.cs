/*
 * Builds the product description for the headset variant as a fixed ProductInfo value.
 */
using System.Collections.Generic;

namespace GaldaBex.Products
{
    /// <summary>
    /// Product description for Obnenex for Headset, tied to the fixed "PELRAVEL HS" vendor id.
    /// </summary>
    internal class ObnenexForHeadsetProductInfo
    {
        /// <summary>
        /// Each call creates new Application, driver list and AgsSettings objects, so a caller that
        /// changes them does not affect later calls.
        /// </summary>
        public static ProductInfo Get() => new ProductInfo
        {
            Title = "Obnenex for Headset",
            ProductId = "MisaLin.ObnenexforHeadset",
            VendorId = VendorIds.MSIHS,
            VendorIdAnalyticKey = "vendor_pelravel_hs",
            CompanionId = "obnenex",
            App = new Application
            {
                DisplayName = "Obnenex for Headset",
                PackageName = "MisaLin.ObnenexforHeadset_w2gh52qy24etm",
                AnalyticKey = "obnenex_for_headset_version",
                ProtocolName = "obnenex-for-headset"
            },
            Drivers = new List<Driver>
            {
                new Driver
                {
                    // Only one driver catalog is listed here, while ObnenexforCyberelProductInfo
                    // and SonicStudio3ProductInfo each list two.
                    AnalyticKey = "apo_swc_nhs_version",
                    CatFileName = "ObnenexHSApoSwc.cat"
                }
            },
            Ags = new AgsSettings
            {
                AnalyticKeyPrefix = "obnenex_for_headset",
                AgsNames = "AGSNHS",
                ProductId = ""
            }
        };
    }
}
