using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/FolderBrowser), read on each access so a language switch is seen.
    /// </summary>
    public static class FolderBrowser
    {
        public static string DialogTitle => ProductManager.ReadResource("App/Strings/FolderBrowser/DialogTitle");
        public static string SelectDestinationFolder => ProductManager.ReadResource("App/Strings/FolderBrowser/SelectDestinationFolder");
        public static string SelectFolder => ProductManager.ReadResource("App/Strings/FolderBrowser/SelectFolder");
    }
}
