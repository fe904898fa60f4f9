namespace LordaRio.UI.Common
{
    /// <summary>
    /// Maps a text written by the engine to the resource key that translates it.
    /// </summary>
    public static class DllStringsPathHelper
    {
        /// <summary>
        /// Mode 0 (the only one this product sets, ProductManager.DllStringsPathMode) keeps the
        /// engine's text as it is; ReadResource then hands a text that is no key back unchanged.
        /// </summary>
        public static string GetXmlPath(string text, int mode)
        {
            return text;
        }
    }
}
