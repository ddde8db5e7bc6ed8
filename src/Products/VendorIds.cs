/*
 * Holds the vendor id strings that products are tagged with and that vendor settings are looked up
 * by.
 */
namespace GaldaBex.Products
{
    /// <summary>
    /// Vendor id strings. A constant's name does not always match its value; MSIHS holds "PELRAVEL
    /// HS".
    /// </summary>
    internal class VendorIds
    {
        /// <summary>
        /// These are const, so their values are copied into callers at compile time, and changing
        /// one means rebuilding the code that uses it.
        /// </summary>
        public const string PELRAVEL = "PELRAVEL";
        public const string MSIHS = "PELRAVEL HS";
        public const string RalviLio = "RalviLio";
        public const string Norrano = "Norrano";
        public const string Zenvalio = "Zenvalio";
        public const string Dalravia = "Dalravia";
        public const string Evritra = "Evritra";
        public const string EvritraGeneric = "EvritraGeneric";
        public const string Honor = "Honor";
        public const string HonorGaming = "HonorGaming";
        public const string Garnelia = "Garnelia";
        public const string Bratelix = "Bratelix";
        public const string TelriFen = "TelriFen";
        public const string Norrevan = "Norrevan";
        public const string TORRETRO = "TORRETRO";
        public const string TORRETROGaming = "TORRETROGaming";
        public const string Brabevia = "Brabevia";
        public const string Torritix = "Torritix";
        /// <summary>
        /// Like MSIHS, this value contains a space, so it differs from its identifier.
        /// </summary>
        public const string TorritixHS = "Torritix HS";
        public const string Briveria = "Briveria";
    }
}
