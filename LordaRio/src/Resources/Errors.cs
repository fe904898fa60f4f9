using LordaRio.UI.Common;

namespace LordaRio.Resources
{
    /// <summary>
    /// Error texts, read from the product XML on each access so a language switch is seen.
    /// </summary>
    public static class Errors
    {
        public static string DllNotFoundMessageMask => ProductManager.ReadResource("App/Strings/Errors/DllNotFoundMessageMask");
        public static string ProductDllNotFoundMessage => ProductManager.ReadResource("App/Strings/Errors/ProductDllNotFoundMessage");
        public static string StreamPathTooLongText => ProductManager.ReadResource("App/Strings/Errors/StreamPathTooLongText");
    }
}
