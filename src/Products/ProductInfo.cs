/*
 * Describes one product. Two values are equal when their ProductId strings match, whatever their
 * other fields hold.
 */
using System;
using System.Collections.Generic;

namespace GaldaBex.Products
{
    public struct ProductInfo : IEquatable<ProductInfo>
    {
        internal string Title { get; set; }
        internal string CompanionId { get; set; }
        internal string ProductId { get; set; }
        internal string VendorId { get; set; }
        internal string VendorIdAnalyticKey { get; set; }
        internal Application App { get; set; }
        internal List<Driver> Drivers { get; set; }
        internal AgsSettings Ags { get; set; }


        /// <summary>
        /// Looked up from VendorId on every read rather than stored.
        /// </summary>
        internal VendorSettings VendorSettings => DefaultVendorSettings.GetVendorSettings(VendorId);


        public override bool Equals(object obj) => obj is ProductInfo info && this == info;
        /// <summary>
        /// Hashes ProductId alone, in line with Equals. A default(ProductInfo) has a null ProductId
        /// and throws here.
        /// </summary>
        public override int GetHashCode() => ProductId.GetHashCode();
        public static bool operator ==(ProductInfo left, ProductInfo right) => left.Equals(right);
        public static bool operator !=(ProductInfo left, ProductInfo right) => !(left == right);
        /// <summary>
        /// Two Cyberel descriptions built with different vendor ids compare equal, because both use
        /// the same ProductId.
        /// </summary>
        public bool Equals(ProductInfo other) => ProductId == other.ProductId;
    }
}
