using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Texts of the product XML (App/Strings/RestorePrefixOptions), read on each access so a language switch is seen.
    /// </summary>
    public static class RestorePrefixOptions
    {
        public static string RestorePrefix => ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefix");
    }
}
