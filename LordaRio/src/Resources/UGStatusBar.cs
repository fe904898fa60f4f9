using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/UGStatusBar), read on each access so a language switch is seen.
    /// </summary>
    public static class UGStatusBar
    {
        public static string CntFoldersItemsMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntFoldersItemsMask");
        public static string CntFoldersItemsPstMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntFoldersItemsPstMask");
        public static string CntFoldersMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntFoldersMask");
        public static string CntFoldersPstMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntFoldersPstMask");
        public static string CntItemsMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntItemsMask");
        public static string CntItemsPstMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntItemsPstMask");
        public static string CntMailboxesFoldersItemsMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntMailboxesFoldersItemsMask");
        public static string CntMailboxesFoldersMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntMailboxesFoldersMask");
        public static string CntMailboxesItemsMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntMailboxesItemsMask");
        public static string CntMailboxesMask => ProductManager.ReadResource("App/Strings/UGStatusBar/CntMailboxesMask");
        public static string CntObjectsDrsql => ProductManager.ReadResource("App/Strings/UGStatusBar/CntObjectsDrsql");
        public static string CntObjectsRowsDrsql => ProductManager.ReadResource("App/Strings/UGStatusBar/CntObjectsRowsDrsql");
        public static string CntRowsDrsql => ProductManager.ReadResource("App/Strings/UGStatusBar/CntRowsDrsql");
        public static string Initializing => ProductManager.ReadResource("App/Strings/UGStatusBar/Initializing");
        public static string InjectionEsStatusMask => ProductManager.ReadResource("App/Strings/UGStatusBar/InjectionEsStatusMask");
        public static string InjectionSqlStatusMask => ProductManager.ReadResource("App/Strings/UGStatusBar/InjectionSqlStatusMask");
        public static string ReadyText => ProductManager.ReadResource("App/Strings/UGStatusBar/ReadyText");
        public static string StCloseEngText => ProductManager.ReadResource("App/Strings/UGStatusBar/StCloseEngText");
        public static string StGetFileText => ProductManager.ReadResource("App/Strings/UGStatusBar/StGetFileText");
        public static string StGetItemsText => ProductManager.ReadResource("App/Strings/UGStatusBar/StGetItemsText");
    }
}
