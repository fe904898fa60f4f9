using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using LordaRio.ServiceClasses;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// The product description and settings store. Keys are slash paths: "App/..." and
    /// "Options/..." are read from the product XML shipped beside the program, "User/..." from
    /// the per-user settings (XmlManager) and then from the defaults in the product XML.
    /// </summary>
    public static class ProductManager
    {
        #region Fields

        /// <summary>
        /// Returned for a well-formed key that the resources do not hold.
        /// </summary>
        public const string NoResource = "[NORESOURCE]";

        private const string ProductFileName = "LordaRio.xml";
        private static readonly Regex _keyPattern = new Regex(@"^(App|Options|User)(/[A-Za-z_][\w.\-]*)+$");
        private static readonly object _sync = new object();
        private static XmlDocument _product;

        #endregion

        #region Resources

        /// <summary>
        /// The product XML's root element (loaded on first use).
        /// </summary>
        internal static XmlElement ProductRoot
        {
            get
            {
                lock (_sync)
                {
                    if (_product == null)
                    {
                        var doc = new XmlDocument();
                        doc.Load(Path.Combine(ProductPath(), ProductFileName));
                        _product = doc;
                    }
                    return _product.DocumentElement;
                }
            }
        }

        /// <summary>
        /// Reloads the product XML and the user settings from disk.
        /// </summary>
        public static void LoadXmlDocuments()
        {
            lock (_sync)
            {
                _product = null;
            }
            XmlManager.Reload();
        }

        /// <summary>
        /// The text of a resource key; "[NORESOURCE]" when a key is not found, and the argument
        /// itself when it is not a key at all (engine text passed through).
        /// </summary>
        public static string ReadResource(string key)
        {
            string value;
            if (ReadResource(key, out value))
            {
                return value;
            }
            return IsKey(key) ? NoResource : key;
        }

        /// <summary>
        /// Looks a key up; false when it is missing.
        /// </summary>
        public static bool ReadResource(string key, out string value)
        {
            return ReadProductResource(InternalProductHandle, key, out value);
        }

        /// <summary>
        /// The text of a key, or defaultValue when it is missing.
        /// </summary>
        public static string ReadResourceDefault(string key, string defaultValue)
        {
            string value;
            return ReadResource(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Reads a key for another product handle (its user values, then the shared resources).
        /// </summary>
        public static string ReadResourceDefault(string productHandle, string key, string defaultValue)
        {
            string value;
            return ReadProductResource(productHandle, key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// "1" or "true" in any case is true; everything else is false.
        /// </summary>
        public static bool ConvertResourceStringToBoolean(string value)
        {
            return value != null && (value.Trim() == "1" || string.Equals(value.Trim(), "true", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A boolean resource; missing means false.
        /// </summary>
        public static bool CheckBooleanResource(string key)
        {
            return ConvertResourceStringToBoolean(ReadResourceDefault(key, "0"));
        }

        /// <summary>
        /// Writes a user value (name without "User/") for the current product.
        /// </summary>
        public static void SetUserResource(string name, string value)
        {
            XmlManager.ResourceSet(InternalProductHandle, name, value);
        }

        private static bool IsKey(string key)
        {
            return key != null && _keyPattern.IsMatch(key);
        }

        private static bool ReadProductResource(string productHandle, string key, out string value)
        {
            value = null;
            if (!IsKey(key))
            {
                return false;
            }
            if (key.StartsWith("User/", StringComparison.Ordinal) &&
                XmlManager.TryGetUserValue(productHandle, key.Substring("User/".Length), out value))
            {
                return true;
            }
            XmlNode node = null;
            if (key.StartsWith("App/Strings/", StringComparison.Ordinal))
            {
                string language = XmlManager.CurrentLanguage.Replace("'", "");
                node = ProductRoot.SelectSingleNode("App/Strings[@lang='" + language + "']" + key.Substring("App/Strings".Length));
            }
            if (node == null)
            {
                node = ProductRoot.SelectSingleNode(key.Replace("App/Strings/", "App/Strings[not(@lang)]/"));
            }
            if (node == null)
            {
                return false;
            }
            value = NodeText(node);
            return true;
        }

        /// <summary>
        /// Inner XML for an element with child elements (such as Options/ProductCodes), else its text.
        /// </summary>
        internal static string NodeText(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    return node.InnerXml;
                }
            }
            return node.InnerText;
        }

        #endregion

        #region Product

        /// <summary>
        /// Handle of the product whose resources and licence are used.
        /// </summary>
        public static string InternalProductHandle
        {
            get { return ProductRoot.GetAttribute("handle"); }
        }

        public static string ProductHandle => ReadResourceDefault("App/ProductHandle", InternalProductHandle);
        public static string ProductName => ReadResourceDefault("App/ProductName", "");
        public static string ProductNumber => ReadResourceDefault("App/ProductNumber", "0");
        public static string CompanyShortName => ReadResourceDefault("App/CompanyShortName", "LordaRio");
        public static string SupportEmail => ReadResourceDefault("App/SupportEmail", "");

        /// <summary>
        /// Demo and custom licence modes are off in this build: the key check always runs.
        /// </summary>
        public static bool IsDemo => false;

        /// <summary>
        /// Off: the key is always checked.
        /// </summary>
        public static bool UseCustomLicenseMode => false;

        public static bool CheckActivationServerResponse => CheckBooleanResource("Options/CheckActivationServerResponse");

        /// <summary>
        /// Set once the expiry notice has been shown in this run.
        /// </summary>
        public static bool ExpirationNotifyShown { get; set; }

        #endregion

        #region Folders

        /// <summary>
        /// The program's folder, without a trailing separator.
        /// </summary>
        public static string ProductPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Folder of the given product's files; every product of this build lives beside the program.
        /// </summary>
        public static string ProductPath(string handle)
        {
            return ProductPath();
        }

        /// <summary>
        /// The per-user folder of this product, created on first use.
        /// </summary>
        public static string AppDataPath
        {
            get
            {
                return CreatedFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    CompanyShortName, ProductHandle));
            }
        }

        /// <summary>
        /// The INI file that keeps the activation data beside the user settings.
        /// </summary>
        public static string GlobalIniPath => Path.Combine(AppDataPath, InternalProductHandle + ".ini");

        /// <summary>
        /// Folder of the log files, created on first use.
        /// </summary>
        public static string GetLogFolder()
        {
            return CreatedFolder(Path.Combine(AppDataPath, "Logs"));
        }

        /// <summary>
        /// Folder of the temporary files, created on first use.
        /// </summary>
        public static string GetTempPath()
        {
            return CreatedFolder(Path.Combine(Path.GetTempPath(), ProductHandle));
        }

        /// <summary>
        /// The per-user folder (opened by File > Open log folder).
        /// </summary>
        public static string GetAppDataFolder()
        {
            return AppDataPath;
        }

        /// <summary>
        /// The time the licence check uses.
        /// </summary>
        public static DateTime GetDateTime()
        {
            return DateTime.Now;
        }

        private static string CreatedFolder(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        #endregion
    }
}
