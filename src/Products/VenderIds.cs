/*
 * Holds string constants naming hardware vendors, so other code can share one value per vendor
 * instead of repeating literals.
 */
namespace GaldaBex.Products
{
    /// <summary>
    /// Has no access modifier, so it is internal and visible only inside its own assembly.
    /// </summary>
    class VenderIds
    {
        public const string MSI = "MSI";
        public const string MSIHS = "MSI HS";
        public const string ASRock = "ASRock";
        public const string Gigabyte = "Gigabyte";
        public const string Machenike = "Machenike";
        public const string Thunderobot = "Thunderobot";
        public const string Lenovo = "Lenovo";
        public const string LenovoGeneric = "LenovoGeneric";
        public const string Honor = "Honor";
        public const string HonorGaming = "HonorGaming";
        public const string Dell = "Dell";
        public const string DellHS = "Dell HS";
        public const string Asus = "Asus";
    }
}
