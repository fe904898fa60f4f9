using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LordaRio.UI.Common;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Text and formatting helpers.
    /// </summary>
    public static class Utils
    {
        private static readonly Regex _resourceKey = new Regex(@"^(App|Options)(/[A-Za-z_][\w.\-]*)+$");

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

        /// <summary>
        /// Text the engine sends: a resource key becomes its text, anything else stays as it is.
        /// Never null.
        /// </summary>
        public static string ParseString(string text, bool b1 = false, bool b2 = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return _resourceKey.IsMatch(text) ? ProductManager.ReadResource(text) : text;
        }

        /// <summary>
        /// string.Format with the numbers written with group separators of the current culture.
        /// </summary>
        public static string FormatCultureStr(string mask, params object[] args)
        {
            object[] texts = args.Select(a => a is IFormattable f && !(a is DateTime) ? f.ToString("N0", CultureInfo.CurrentCulture) : a).ToArray();
            return string.Format(CultureInfo.CurrentCulture, mask, texts);
        }

        /// <summary>
        /// The culture of a language abbreviation; the invariant culture when unknown.
        /// </summary>
        public static CultureInfo GetCulture(string languageAbbreviation)
        {
            try
            {
                return string.IsNullOrEmpty(languageAbbreviation) ? CultureInfo.InvariantCulture : new CultureInfo(languageAbbreviation);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// "#RRGGBB" of a colour.
        /// </summary>
        public static string GetHexColor(Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        /// <summary>
        /// The text cut with "..." so that it fits the width in the font.
        /// </summary>
        public static string PruneString(string text, Font font, int width)
        {
            if (string.IsNullOrEmpty(text) || width <= 0 || TextRenderer.MeasureText(text, font).Width <= width)
            {
                return text;
            }
            string cut = text;
            while (cut.Length > 1 && TextRenderer.MeasureText(cut + "...", font).Width > width)
            {
                cut = cut.Substring(0, cut.Length - 1);
            }
            return cut + "...";
        }

        /// <summary>
        /// Shortens a path to maxLength characters: "..." and its end.
        /// </summary>
        public static string TruncatePath(string path, int maxLength)
        {
            if (string.IsNullOrEmpty(path) || path.Length <= maxLength || maxLength <= 3)
            {
                return path;
            }
            return "..." + path.Substring(path.Length - (maxLength - 3));
        }

        /// <summary>
        /// The engine file of a product handle beside the program.
        /// </summary>
        public static string GetDllName(string handle)
        {
            return ProductManager.GetDllName(handle, ProductManager.ProductPath());
        }

        /// <summary>
        /// Shows an error: on the console in console mode, else in a message box.
        /// </summary>
        public static void ShowError(string text, MainMode mode)
        {
            if (mode == MainMode.Console)
            {
                Console.WriteLine(text);
            }
            else
            {
                MessageBox.Show(text, ProductManager.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Logger.Log(LogType.Error, "[Utils]" + text);
        }

        /// <summary>
        /// Shows a MessageBoxStruct's warning over its owner (thread start routine).
        /// </summary>
        public static void ShowWarning(object state)
        {
            var message = (MessageBoxStruct)state;
            MessageBox.Show(message.Owner, message.Text, ProductManager.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
