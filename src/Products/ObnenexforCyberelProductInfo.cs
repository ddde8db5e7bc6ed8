using System.Collections.Generic;

namespace GaldaBex.Products
{
    /// <summary>
    /// Builds the product description for Obnenex for Cyberel. Unlike the other products, the
    /// vendor id comes from the caller.
    /// </summary>
    internal class ObnenexforCyberelProductInfo
    {
        /// <summary>
        /// vendorId must not be null, because the analytic key lowercases it; "PELRAVEL" gives
        /// "vendor_pelravel".
        /// </summary>
        public static ProductInfo Get(string vendorId) => new ProductInfo
        {
            Title = "Obnenex for Cyberel",
            CompanionId = "obnenexforcyberel",
            ProductId = "MisaLin.ObnenexforCyberel",
            VendorId = vendorId,
            VendorIdAnalyticKey = "vendor_" + vendorId.ToLowerInvariant(),
            App = new Application
            {
                DisplayName = "Obnenex for Cyberel",
                PackageName = "MisaLin.ObnenexforCyberel_w2gh52qy24etm",
                AnalyticKey = "obnenex_for_cyberel_version",
                ProtocolName = "nh3-aw"
            },
            Drivers = new List<Driver>
            {
                new Driver
                {
                   // The v4 driver is listed before v3, the same order as the names in
                   // "AGS4|AGS3".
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
                AnalyticKeyPrefix = "obnenex_for_cyberel",
                AgsNames = "AGS4|AGS3",
                ProductId = "MisaLin.ObnenexforCyberel"
            }
        };
    }
}
