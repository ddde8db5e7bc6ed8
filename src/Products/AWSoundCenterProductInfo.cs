/*
 * Builds the description of Cyberel Sound Center for vendor "Torritix". Its app fields match the
 * headset entry, and its driver list and AGS names match the Obnenex entries. Each call creates a
 * fresh object, so changing a returned instance does not affect the instance kept in
 * KnownProducts.
 */
#region includes

using System.Collections.Generic;

#endregion


namespace GaldaBex.Products
{
    class AWSoundCenterProductInfo
    {
        public static ProductInfo Get()
        {
            return new ProductInfo
            {
                Title = "Cyberel Sound Center",
                ProductId = "TorritixInc.CyberelSoundCenter",
                VendorId = "Torritix",
                VendorIdAnalyticKey = "vendor_torritix",
                CompanionId = "awsc",
                App = new Application
                {
                    DisplayName = "Cyberel Sound Center",
                    PackageName = "TorritixInc.CyberelSoundCenter_htrsf667h5kn2",
                    AnalyticKey = "cyberel_sound_center_version",
                    ProtocolName = "dellinc.cyberelcommandcenter"
                },
                Drivers = new List<Driver>
                {
                    new Driver
                    {
                        // The v4 catalog comes before the v3 one, in the same order as the names
                        // in AgsNames "AGS4|AGS3".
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
                    AnalyticKeyPrefix = "awsc",
                    AgsNames = "AGS4|AGS3",
                    ProductId = ""
                }
            };
        }
    }
}
