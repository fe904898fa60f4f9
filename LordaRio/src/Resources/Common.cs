using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/Common), read on each access so a language switch is seen.
    /// </summary>
    public static class Common
    {
        public static string CompanyName => ProductManager.ReadResource("App/Strings/Common/CompanyName");
        public static string EsNotResponding => ProductManager.ReadResource("App/Strings/Common/EsNotResponding");
        public static string HelpStartPage => ProductManager.ReadResource("App/Strings/Common/HelpStartPage");
        public static string NodePreviewStyle => ProductManager.ReadResource("App/Strings/Common/NodePreviewStyle");
        public static string WarningDialogTitle => ProductManager.ReadResource("App/Strings/Common/WarningDialogTitle");
        public static float FontSize => float.Parse(ProductManager.ReadResourceDefault("Options/Customization/FontSize", "8.25"), System.Globalization.CultureInfo.InvariantCulture);
    }
}
