using System.Collections.Generic;
using ZetaLongPaths;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// One input file queued for console recovery, with the product chosen for it.
    /// </summary>
    public class FileToRecover
    {
        public FileToRecover(string path)
        {
            Path = path;
            SupportedProductsHandles = new List<string>();
        }

        public string Path { get; private set; }

        /// <summary>File name with its extension.</summary>
        public string Name => ZlpPathHelper.GetFileName(Path);

        /// <summary>Lower-case extension without its dot, as the product extension lists hold it.</summary>
        public string Extension => ZlpPathHelper.GetExtension(Path).TrimStart('.').ToLower();

        public ORProduct RecoveryProduct { get; set; }

        public List<string> SupportedProductsHandles { get; private set; }

        /// <summary>
        /// The type shown in reports: the extension in capitals followed by "File" ("EDB File"),
        /// or "File" for a name without an extension.
        /// </summary>
        public static string GetFileType(string path)
        {
            string ext = ZlpPathHelper.GetExtension(path).TrimStart('.').ToUpper();
            return ext == "" ? "File" : ext + " File";
        }
    }
}
