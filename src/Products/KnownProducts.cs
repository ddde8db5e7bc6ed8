#region includes

using System.Collections.Generic;

#endregion


namespace GaldaBex.Products
{
    class KnownProducts
    {
        /// <summary>
        /// Built once when the type is first used and shared by all callers. The Obnenex entries
        /// differ only in VendorId and its lowercase analytic key, so "HonorGaming" becomes
        /// "vendor_honorgaming".
        /// </summary>
        public static readonly List<ProductInfo> KnownProductList = new List<ProductInfo>() {
            Obnenex3ProductInfo.Get("MSI"),
            Obnenex3ProductInfo.Get("RalviLio"),
            Obnenex3ProductInfo.Get("Gigabyte"),
            Obnenex3ProductInfo.Get("Zenvalio"),
            Obnenex3ProductInfo.Get("Dalravia"),
            Obnenex3ProductInfo.Get("Evritra"),
            Obnenex3ProductInfo.Get("EvritraGeneric"),
            Obnenex3ProductInfo.Get("Honor"),
            Obnenex3ProductInfo.Get("HonorGaming"),
            Obnenex3ProductInfo.Get("Garnelia"),
            Obnenex3ProductInfo.Get("Bratelix"),
            Obnenex3ProductInfo.Get("TelriFen"),
            Obnenex3ProductInfo.Get("Norrevan"),
            Obnenex3ProductInfo.Get("TORRETRO"),
            Obnenex3ProductInfo.Get("TORRETROGaming"),
            Obnenex3ProductInfo.Get("Brabevia"),
            AWSoundCenterProductInfo.Get(),
            SonicStudio3ProductInfo.Get(),
            AWHeadsetProductInfo.Get(),
            ObnenexForHeadsetProductInfo.Get(),
            ObnenexforCyberelProductInfo.Get(VendorIds.Torritix)
        };
    }
}
