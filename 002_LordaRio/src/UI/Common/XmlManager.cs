using System;
using System.IO;
using System.Xml;
using LordaRio.ServiceClasses;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// Keeps the per-user settings XML (one element per product handle, holding the "User/..."
    /// values) and the current language. Every write is saved at once.
    /// </summary>
    public static class XmlManager
    {
        private const string UserFileName = "user.xml";
        private static readonly object _sync = new object();
        private static XmlDocument _user;

        private static string UserFilePath => Path.Combine(ProductManager.AppDataPath, UserFileName);

        /// <summary>
        /// Language whose App/Strings are read; kept as the user value "Language".
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                string value;
                return TryGetUserValue(ProductManager.InternalProductHandle, "Language", out value) ? value : "";
            }
            set
            {
                ResourceSet(ProductManager.InternalProductHandle, "Language", value);
            }
        }

        /// <summary>
        /// The language in use before the last switch.
        /// </summary>
        public static string PreviousLanguage { get; set; }

        /// <summary>
        /// Writes a user value (key without "User/", such as "Activation/Key") for a product.
        /// </summary>
        public static void ResourceSet(string productHandle, string key, string value)
        {
            lock (_sync)
            {
                XmlNode node = Document.DocumentElement;
                foreach (string part in (productHandle + "/" + key).Split('/'))
                {
                    XmlNode child = node.SelectSingleNode(part);
                    if (child == null)
                    {
                        child = node.AppendChild(Document.CreateElement(part));
                    }
                    node = child;
                }
                if (string.IsNullOrEmpty(value))
                {
                    ((XmlElement)node).IsEmpty = true;
                }
                else
                {
                    node.InnerText = value;
                }
                Save();
            }
        }

        /// <summary>
        /// Reads a user value of a product; false when it was never written.
        /// </summary>
        internal static bool TryGetUserValue(string productHandle, string key, out string value)
        {
            lock (_sync)
            {
                XmlNode node = Document.DocumentElement.SelectSingleNode(productHandle + "/" + key);
                value = node == null ? null : ProductManager.NodeText(node);
                return node != null;
            }
        }

        /// <summary>
        /// Writes the settings to the user's file.
        /// </summary>
        public static void Save()
        {
            lock (_sync)
            {
                if (_user != null)
                {
                    _user.Save(UserFilePath);
                }
            }
        }

        /// <summary>
        /// Drops the settings held in memory so the next read loads the file again.
        /// </summary>
        internal static void Reload()
        {
            lock (_sync)
            {
                _user = null;
            }
        }

        private static XmlDocument Document
        {
            get
            {
                if (_user == null)
                {
                    var doc = new XmlDocument();
                    try
                    {
                        doc.Load(UserFilePath);
                    }
                    catch (Exception e) when (e is IOException || e is XmlException)
                    {
                        doc = new XmlDocument();
                        doc.AppendChild(doc.CreateElement("UserSettings"));
                    }
                    _user = doc;
                }
                return _user;
            }
        }
    }
}
