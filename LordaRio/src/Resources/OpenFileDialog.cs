using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/OpenFileDialog), read on each access so a language switch is seen.
    /// </summary>
    public static class OpenFileDialog
    {
        public static string Title => ProductManager.ReadResource("App/Strings/OpenFileDialog/Title");
    }
}
