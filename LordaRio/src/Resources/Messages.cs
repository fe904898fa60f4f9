using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/Messages), read on each access so a language switch is seen.
    /// </summary>
    public static class Messages
    {
        public static string ConnectionBreakText => ProductManager.ReadResource("App/Strings/Messages/ConnectionBreakText");
        public static string DatabaseClosedByUserMsgMask => ProductManager.ReadResource("App/Strings/Messages/DatabaseClosedByUserMsgMask");
        public static string DatabaseLoadTimeMsgPst => ProductManager.ReadResource("App/Strings/Messages/DatabaseLoadTimeMsgPst");
        public static string FileClosedByUserMsgMask => ProductManager.ReadResource("App/Strings/Messages/FileClosedByUserMsgMask");
        public static string InjectionFailedListMessage => ProductManager.ReadResource("App/Strings/Messages/InjectionFailedListMessage");
        public static string NoMoreMemoryText => ProductManager.ReadResource("App/Strings/Messages/NoMoreMemoryText");
        public static string ParseCanceled => ProductManager.ReadResource("App/Strings/Messages/ParseCanceled");
        public static string ParseFileCancelled => ProductManager.ReadResource("App/Strings/Messages/ParseFileCancelled");
        public static string ReloadFileTip => ProductManager.ReadResource("App/Strings/Messages/ReloadFileTip");
        public static string SavingCanceled => ProductManager.ReadResource("App/Strings/Messages/SavingCanceled");
        public static string SearchInProgressMsgMask => ProductManager.ReadResource("App/Strings/Messages/SearchInProgressMsgMask");
    }
}
