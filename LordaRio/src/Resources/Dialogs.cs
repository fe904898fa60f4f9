using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/Dialogs), read on each access so a language switch is seen.
    /// </summary>
    public static class Dialogs
    {
        public static string Ok => ProductManager.ReadResource("App/Strings/Dialogs/Ok");
        public static string Cancel => ProductManager.ReadResource("App/Strings/Dialogs/Cancel");
        public static string DeletedItemsDialogText => ProductManager.ReadResource("App/Strings/Dialogs/DeletedItemsDialogText");
        public static string DemoLimitMessageCaption => ProductManager.ReadResource("App/Strings/Dialogs/DemoLimitMessageCaption");
        public static string DemoLimitMessageText => ProductManager.ReadResource("App/Strings/Dialogs/DemoLimitMessageText");
        public static string ExitFormCaption => ProductManager.ReadResource("App/Strings/Dialogs/ExitFormCaption");
        public static string ExitFormText => ProductManager.ReadResource("App/Strings/Dialogs/ExitFormText");
        public static string FileOpenCancelConfirmBody => ProductManager.ReadResource("App/Strings/Dialogs/FileOpenCancelConfirmBody");
        public static string FileOpenCancelConfirmBodyPst => ProductManager.ReadResource("App/Strings/Dialogs/FileOpenCancelConfirmBodyPst");
        public static string NdrFormPst => ProductManager.ReadResource("App/Strings/Dialogs/NdrFormPst");
        public static string NdrFormText => ProductManager.ReadResource("App/Strings/Dialogs/NdrFormText");
    }
}
