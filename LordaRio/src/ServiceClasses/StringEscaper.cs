using System.Linq;
using System.Text;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Shows the control characters of a field text as escapes (\r \n \t \\ \') in the lists and
    /// turns them back into characters for SQL values.
    /// </summary>
    public static class StringEscaper
    {
        /// <summary>
        /// Control characters, backslashes and quotes as escapes; null stays null.
        /// </summary>
        public static string EscapeString(string text)
        {
            if (text == null)
            {
                return null;
            }
            var result = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': result.Append("\\\\"); break;
                    case '\'': result.Append("\\'"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\n': result.Append("\\n"); break;
                    case '\t': result.Append("\\t"); break;
                    default: result.Append(c); break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The inverse of EscapeString; an unknown escape keeps its backslash.
        /// </summary>
        public static string UnescapeString(string text)
        {
            if (text == null)
            {
                return null;
            }
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    result.Append(text[i]);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case '\\': result.Append('\\'); break;
                    case '\'': result.Append('\''); break;
                    case 'r': result.Append('\r'); break;
                    case 'n': result.Append('\n'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append('\\').Append(next); break;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// The text without control characters; null stays null.
        /// </summary>
        public static string StripSpecialChars(string text)
        {
            return text == null ? null : new string(text.Where(c => !char.IsControl(c)).ToArray());
        }
    }
}
