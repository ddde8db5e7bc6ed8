/*
 * Plain data structs for product parts: applications with display, package and protocol names,
 * drivers by cat file name, and AgsSettings. Each carries an analytic key or a key prefix.
 */
namespace GaldaBex.Products
{
    internal struct Application
    {
        public string DisplayName;
        public string PackageName;
        public string AnalyticKey;
        public string ProtocolName;
    }

    internal struct Driver
    {
        public string CatFileName;
        public string AnalyticKey;
    }

    internal struct AgsSettings
    {
        public string AnalyticKeyPrefix;
        public string AgsNames;
        public string ProductId;
    }
}
