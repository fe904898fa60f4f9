using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/Buttons), read on each access so a language switch is seen.
    /// </summary>
    public static class Buttons
    {
        public static string Yes => ProductManager.ReadResource("App/Strings/Buttons/Yes");
        public static string No => ProductManager.ReadResource("App/Strings/Buttons/No");
    }
}
