using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/UGTreeControl), read on each access so a language switch is seen.
    /// </summary>
    public static class UGTreeControl
    {
        public static string ClearAllSelectionsText => ProductManager.ReadResource("App/Strings/UGTreeControl/ClearAllSelectionsText");
        public static string CollapseAllFoldersText => ProductManager.ReadResource("App/Strings/UGTreeControl/CollapseAllFoldersText");
        public static string CollapseAllMailboxesText => ProductManager.ReadResource("App/Strings/UGTreeControl/CollapseAllMailboxesText");
        public static string SearchInFolderText => ProductManager.ReadResource("App/Strings/UGTreeControl/SearchInFolderText");
        public static string SearchInMailboxText => ProductManager.ReadResource("App/Strings/UGTreeControl/SearchInMailboxText");
        public static string ConnectionBreakNodeText => ProductManager.ReadResource("App/Strings/UGTreeControl/ConnectionBreakNodeText");
        public static string NdrText => ProductManager.ReadResource("App/Strings/UGTreeControl/NdrText");
        public static string NoMoreMemoryTextLight => ProductManager.ReadResource("App/Strings/UGTreeControl/NoMoreMemoryTextLight");
        public static string NoSearchResultsNodeText => ProductManager.ReadResource("App/Strings/UGTreeControl/NoSearchResultsNodeText");
        public static string NodeCanceledText => ProductManager.ReadResource("App/Strings/UGTreeControl/NodeCanceledText");
        public static string ProcessingText => ProductManager.ReadResource("App/Strings/UGTreeControl/ProcessingText");
    }
}
