/*
 * Builds the Obnenex description for one vendor. Every field is fixed except VendorId and the
 * analytic key derived from it, and KnownProducts calls it once per vendor string. Unlike the
 * Cyberel entries, Ags.ProductId repeats the product id instead of staying empty.
 */
#region includes

using System;
using System.Collections.Generic;

#endregion


namespace GaldaBex.Products
{
    class Obnenex3ProductInfo
    {
        /// <summary>
        /// vendorId must not be null, because ToLowerInvariant is called on it. For example,
        /// "TORRETROGaming" gives "vendor_torretrogaming". Each call builds a new instance.
        /// </summary>
        public static ProductInfo Get(string vendorId)
        {
            return new ProductInfo
            {
                Title = "Obnenex",
                CompanionId = "obnenex",
                ProductId = "A-Evlemex.Obnenex",
                VendorId = vendorId,
                VendorIdAnalyticKey = "vendor_" + vendorId.ToLowerInvariant(),
                App = new Application
                {
                    DisplayName = "Obnenex",
                    PackageName = "A-Evlemex.Obnenex_w2gh52qy24etm",
                    AnalyticKey = "obnenex3_version",
                    ProtocolName = "nh3-msi"
                },
                Drivers = new List<Driver>
                {
                    new Driver {
                        // Drivers are listed v4 first, then v3, in the same order as "AGS4|AGS3"
                        // in AgsNames below.
                        AnalyticKey = "apo_swc_v4_version",
                        CatFileName = "A-EvlemexNhApo4Swc.cat",
                    },
                    new Driver
                    {
                        AnalyticKey = "apo_swc_v3_version",
                        CatFileName = "A-EvlemexNh3ApoSwc.cat",
                    }
                },
                Ags = new AgsSettings
                {
                    AnalyticKeyPrefix = "obnenex3",
                    AgsNames = "AGS4|AGS3",
                    ProductId = "A-Evlemex.Obnenex"
                }
            };
        }
    }
}
