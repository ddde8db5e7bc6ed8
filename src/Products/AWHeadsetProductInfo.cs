/*
 * Builds the description of the headset variant of Cyberel Sound Center. It shares the title,
 * product id, package name and protocol with the sound center entry, but has its own vendor id
 * "Torritix HS", one headset driver catalog and a single AGS name. Each call returns a new
 * instance.
 */
#region includes

using System.Collections.Generic;

#endregion


namespace GaldaBex.Products
{
    class AWHeadsetProductInfo
    {
        public static ProductInfo Get()
        {
            return new ProductInfo
            {
                Title = "Cyberel Sound Center",
                ProductId = "TorritixInc.CyberelSoundCenter",
                VendorId = "Torritix HS",
                VendorIdAnalyticKey = "vendor_torritix_hs",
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
                        // There is only one driver, so AgsNames holds one name with no '|'
                        // separator.
                        AnalyticKey = "apo_swc_awhs_version",
                        CatFileName = "AWHeadsetApoSwc.cat",
                    }
                },

                Ags = new AgsSettings
                {
                    AnalyticKeyPrefix = "awsc",
                    AgsNames = "AGSAWHS",
                    ProductId = ""
                }
            };
        }
    }
}
