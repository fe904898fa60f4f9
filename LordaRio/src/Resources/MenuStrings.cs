using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/MenuStrings), read on each access so a language switch is seen.
    /// </summary>
    public static class MenuStrings
    {
        public static string ConnectMailbox => ProductManager.ReadResource("App/Strings/MenuStrings/ConnectMailbox");
        public static string DisconnectMailbox => ProductManager.ReadResource("App/Strings/MenuStrings/DisconnectMailbox");
        public static string ExtendedLogPanel => ProductManager.ReadResource("App/Strings/MenuStrings/ExtendedLogPanel");
        public static string ExtendedSearch => ProductManager.ReadResource("App/Strings/MenuStrings/ExtendedSearch");
        public static string MenuRecentEmptyText => ProductManager.ReadResource("App/Strings/MenuStrings/MenuRecentEmptyText");
        public static string PstEncodingAnsiText => ProductManager.ReadResource("App/Strings/MenuStrings/PstEncodingAnsiText");
        public static string PstEncodingUnicodeText => ProductManager.ReadResource("App/Strings/MenuStrings/PstEncodingUnicodeText");
        public static string Recent => ProductManager.ReadResource("App/Strings/MenuStrings/Recent");
        public static string RefreshMailbox => ProductManager.ReadResource("App/Strings/MenuStrings/RefreshMailbox");
        public static string ReloadFile => ProductManager.ReadResource("App/Strings/MenuStrings/ReloadFile");
        public static string RemoveMailbox => ProductManager.ReadResource("App/Strings/MenuStrings/RemoveMailbox");
        public static string SaveToServerText => ProductManager.ReadResource("App/Strings/MenuStrings/SaveToServerText");
        public static string SearchByAttachments => ProductManager.ReadResource("App/Strings/MenuStrings/SearchByAttachments");
        public static string SelectMailbox => ProductManager.ReadResource("App/Strings/MenuStrings/SelectMailbox");
        public static string ShowBoth => ProductManager.ReadResource("App/Strings/MenuStrings/ShowBoth");
        public static string ShowDeletedItems => ProductManager.ReadResource("App/Strings/MenuStrings/ShowDeletedItems");
        public static string ShowDeletedOnly => ProductManager.ReadResource("App/Strings/MenuStrings/ShowDeletedOnly");
        public static string ShowFilteringPanel => ProductManager.ReadResource("App/Strings/MenuStrings/ShowFilteringPanel");
        public static string ShowNonDeletedOnly => ProductManager.ReadResource("App/Strings/MenuStrings/ShowNonDeletedOnly");
        public static string ShowNotificationPanel => ProductManager.ReadResource("App/Strings/MenuStrings/ShowNotificationPanel");
        public static string ShowProgressDialog => ProductManager.ReadResource("App/Strings/MenuStrings/ShowProgressDialog");
        public static string Time => ProductManager.ReadResource("App/Strings/MenuStrings/Time");
        public static string TimeGmt => ProductManager.ReadResource("App/Strings/MenuStrings/TimeGmt");
        public static string TimeLocal => ProductManager.ReadResource("App/Strings/MenuStrings/TimeLocal");
    }
}
