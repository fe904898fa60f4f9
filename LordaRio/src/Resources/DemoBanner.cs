using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/DemoBanner), read on each access so a language switch is seen.
    /// </summary>
    public static class DemoBanner
    {
        public static string DemoBannerTextGreen => ProductManager.ReadResource("App/Strings/DemoBanner/DemoBannerTextGreen");
        public static string DemoBannerTextGreenHtml => ProductManager.ReadResource("App/Strings/DemoBanner/DemoBannerTextGreenHtml");
        public static string DemoBannerTextYellow => ProductManager.ReadResource("App/Strings/DemoBanner/DemoBannerTextYellow");
        public static string DemoBannerTextYellowHtml => ProductManager.ReadResource("App/Strings/DemoBanner/DemoBannerTextYellowHtml");
        public static string DemoBannerTextRed => ProductManager.ReadResource("App/Strings/DemoBanner/DemoBannerTextRed");
        public static string DemoBannerTextRedHtml => ProductManager.ReadResource("App/Strings/DemoBanner/DemoBannerTextRedHtml");
        public static string DemoTextStyle => ProductManager.ReadResource("App/Strings/DemoBanner/DemoTextStyle");
    }
}
