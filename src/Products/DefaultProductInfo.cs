/*
 * Returns a product description whose strings are all empty, with an empty driver list. App and
 * Ags are still non-null objects, so reading App.DisplayName or iterating Drivers does not throw.
 */
#region includes

using System.Collections.Generic;

#endregion


namespace GaldaBex.Products
{
    class DefaultProductInfo
    {
        public static ProductInfo Get()
        {
            return new ProductInfo {
                Title = "",
                ProductId = "",
                VendorId = "",
                VendorIdAnalyticKey = "",
                CompanionId = "",
                App = new Application
                {
                    DisplayName = "",
                    PackageName = "",
                    AnalyticKey = "",
                    ProtocolName = ""
                },
                Drivers = new List<Driver>(),
                Ags = new AgsSettings
                {
                    AnalyticKeyPrefix = "",
                    AgsNames = "",
                    ProductId = ""
                }
            };
        }
    }
}
