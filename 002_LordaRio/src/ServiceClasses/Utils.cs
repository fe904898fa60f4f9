using System;
using System.Collections.Generic;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Text and formatting helpers.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Every start index of sub in text, ascending.
        /// </summary>
        public static List<int> FindSubStringIndexes(string text, string sub)
        {
            var indexes = new List<int>();
            for (int i = text.IndexOf(sub, StringComparison.Ordinal); i >= 0; i = text.IndexOf(sub, i + 1, StringComparison.Ordinal))
            {
                indexes.Add(i);
            }
            return indexes;
        }
    }
}
