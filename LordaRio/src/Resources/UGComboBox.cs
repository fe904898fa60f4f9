using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/UGComboBox), read on each access so a language switch is seen.
    /// </summary>
    public static class UGComboBox
    {
        public static string CancelSearchTooltip => ProductManager.ReadResource("App/Strings/UGComboBox/CancelSearchTooltip");
        public static string SearchCueEntireDb => ProductManager.ReadResource("App/Strings/UGComboBox/SearchCueEntireDb");
        public static string SearchCueEntireFile => ProductManager.ReadResource("App/Strings/UGComboBox/SearchCueEntireFile");
        public static string SearchCueText => ProductManager.ReadResource("App/Strings/UGComboBox/SearchCueText");
        public static string SearchForPostfix => ProductManager.ReadResource("App/Strings/UGComboBox/SearchForPostfix");
        public static string SearchHotkey => ProductManager.ReadResource("App/Strings/UGComboBox/SearchHotkey");
        public static string SearchScopeMask => ProductManager.ReadResource("App/Strings/UGComboBox/SearchScopeMask");
        public static string SearchScopePrefix => ProductManager.ReadResource("App/Strings/UGComboBox/SearchScopePrefix");
        public static string SelectFoldersToSearch => ProductManager.ReadResource("App/Strings/UGComboBox/SelectFoldersToSearch");
        public static string SelectMailboxesToSearch => ProductManager.ReadResource("App/Strings/UGComboBox/SelectMailboxesToSearch");
        public static string UserDefinedLocationsText => ProductManager.ReadResource("App/Strings/UGComboBox/UserDefinedLocationsText");
    }
}
