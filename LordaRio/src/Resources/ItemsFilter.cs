using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/ItemsFilter), read on each access so a language switch is seen.
    /// </summary>
    public static class ItemsFilter
    {
        public static string FilterOn => ProductManager.ReadResource("App/Strings/ItemsFilter/FilterOn");
        public static string FilterOff => ProductManager.ReadResource("App/Strings/ItemsFilter/FilterOff");
        public static string ShowFilteringPanel => ProductManager.ReadResource("App/Strings/ItemsFilter/ShowFilteringPanel");
        public static string HideFilteringPanel => ProductManager.ReadResource("App/Strings/ItemsFilter/HideFilteringPanel");
        public static string ShowSearchPanel => ProductManager.ReadResource("App/Strings/ItemsFilter/ShowSearchPanel");
        public static string HideSearchPanel => ProductManager.ReadResource("App/Strings/ItemsFilter/HideSearchPanel");
    }
}
