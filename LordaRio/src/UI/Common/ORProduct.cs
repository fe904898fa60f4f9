using System.Collections.Generic;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// A recovery product (engine) known by its handle, as the console recovery picks it per file.
    /// </summary>
    public class ORProduct
    {
        private readonly List<string> _supportedExtensions = new List<string>();

        public ORProduct(string handle)
        {
            Handle = handle;
            Name = handle == ProductManager.InternalProductHandle
                ? ProductManager.ProductName
                : ProductManager.ReadResourceDefault("App/Strings/CommandLine/ProductNames/" + handle, handle.ToUpper());
        }

        public string Handle { get; private set; }

        public string Name { get; set; }

        /// <summary>
        /// True when the product writes single result files (its FileOutput resource is not "-"),
        /// so several inputs can share one output folder.
        /// </summary>
        public bool IsCommonDirSupported
        {
            get { return ProductManager.ReadResourceDefault("App/Strings/CommandLine/FileOutput/" + Handle, "-") != "-"; }
        }

        /// <summary>
        /// Sets the extensions the product opens from a ';' list (an empty list leaves none).
        /// </summary>
        public void SetSupportedExtensions(string list)
        {
            _supportedExtensions.Clear();
            foreach (string ext in list.ToLower().Split(';'))
            {
                if (ext.Trim() != "")
                    _supportedExtensions.Add(ext.Trim().TrimStart('.'));
            }
        }

        public override string ToString()
        {
            return Name + " (" + Handle + ")";
        }
    }
}
