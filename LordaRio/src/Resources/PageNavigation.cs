using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/PageNavigation), read on each access so a language switch is seen.
    /// </summary>
    public static class PageNavigation
    {
        public static string BtnFirstTooltip => ProductManager.ReadResource("App/Strings/PageNavigation/BtnFirstTooltip");
        public static string BtnLastTooltip => ProductManager.ReadResource("App/Strings/PageNavigation/BtnLastTooltip");
        public static string BtnNextTooltip => ProductManager.ReadResource("App/Strings/PageNavigation/BtnNextTooltip");
        public static string BtnPrevTooltip => ProductManager.ReadResource("App/Strings/PageNavigation/BtnPrevTooltip");
        public static string BtnRefreshTooltip => ProductManager.ReadResource("App/Strings/PageNavigation/BtnRefreshTooltip");
        public static string MaxItemsOnPageTooltipMask => ProductManager.ReadResource("App/Strings/PageNavigation/MaxItemsOnPageTooltipMask");
        public static string MessagesPerPageText => ProductManager.ReadResource("App/Strings/PageNavigation/MessagesPerPageText");
        public static string OfText => ProductManager.ReadResource("App/Strings/PageNavigation/OfText");
        public static string PageText => ProductManager.ReadResource("App/Strings/PageNavigation/PageText");
    }
}
