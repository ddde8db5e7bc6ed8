namespace GaldaBex.Products
{
    /// <summary>
    /// What a vendor has settled for its products.
    /// </summary>
    internal class VendorSettings
    {
        public bool EulaAlreadyAccepted { get; set; }
    }

    internal class DefaultVendorSettings
    {
        /// <summary>
        /// No vendor has accepted the EULA for its users, so every vendor gets the default.
        /// </summary>
        public static VendorSettings GetVendorSettings(string vendorId) => new VendorSettings();
    }
}
