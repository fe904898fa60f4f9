namespace TinyPG.Controls
{
    /// <summary>
    /// Small text helpers of the autocomplete controls.
    /// </summary>
    internal static class Helper
    {
        /// <summary>Returns the text with its characters in reverse order.</summary>
        public static string Reverse(string text)
        {
            var chars = text.ToCharArray();
            System.Array.Reverse(chars);
            return new string(chars);
        }
    }
}
