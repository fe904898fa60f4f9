using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// Keeps the per-user settings XML (one element per product handle, holding the "User/..."
    /// values, saved connections, recent files, list columns and search folders) and the current
    /// language. Every write is saved at once.
    /// </summary>
    public static class XmlManager
    {
        private const string UserFileName = "user.xml";
        private const int MaxRecentFiles = 10;
        private static readonly object _sync = new object();
        private static XmlDocument _user;
        private static string _currentLanguage;

        private static string UserFilePath => Path.Combine(ProductManager.AppDataPath, UserFileName);

        #region Language

        /// <summary>
        /// Language whose App/Strings are read; starts as the user value "Language" (English when
        /// empty) and is stored by the caller on exit.
        /// </summary>
        public static string CurrentLanguage
        {
            get
            {
                if (_currentLanguage == null)
                {
                    string value;
                    _currentLanguage = TryGetUserValue(ProductManager.InternalProductHandle, "Language", out value) && value.Length > 0
                        ? value
                        : ProductManager.ReadResourceDefault("User/Language", "");
                    if (_currentLanguage.Length == 0)
                    {
                        _currentLanguage = "en";
                    }
                }
                return _currentLanguage;
            }
            set
            {
                _currentLanguage = value;
            }
        }

        /// <summary>
        /// The language in use before the last switch.
        /// </summary>
        public static string PreviousLanguage { get; set; }

        #endregion

        #region Values

        /// <summary>
        /// Writes a user value (key without "User/", such as "Activation/Key") for a product.
        /// </summary>
        public static void ResourceSet(string productHandle, string key, string value)
        {
            lock (_sync)
            {
                XmlElement node = GetOrCreate(productHandle + "/" + key);
                if (string.IsNullOrEmpty(value))
                {
                    node.IsEmpty = true;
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
        /// A user settings element of the current product ("Connections", "UGList/ColumnsSettings"),
        /// or null when there is none.
        /// </summary>
        public static XmlNode GetUserNode(string path)
        {
            lock (_sync)
            {
                return Document.DocumentElement.SelectSingleNode(ProductManager.InternalProductHandle + "/" + path);
            }
        }

        #endregion

        #region Connections

        /// <summary>
        /// Stores a live-server connection under its menu text, newest first, at most maxCount.
        /// The password is stored encrypted: a given plain password is encrypted, else the
        /// already encrypted one is kept.
        /// </summary>
        public static void SaveConnection(string menuText, string host, int maxCount, InjectionTypes type, string userName,
            string password, string mailboxOwner, string encryptedPassword, bool useImpersonation)
        {
            lock (_sync)
            {
                XmlElement connections = GetOrCreate(ProductManager.InternalProductHandle + "/Connections");
                RemoveConnectionNode(connections, menuText);
                XmlElement entry = Document.CreateElement(type.ToString());
                entry.SetAttribute("ID", menuText);
                AddText(entry, "Host", host);
                AddText(entry, "UserName", userName);
                AddText(entry, "Password", string.IsNullOrEmpty(password) ? encryptedPassword : CommonUtils.Encrypt(password));
                AddText(entry, "MailboxOwnerAddress", mailboxOwner);
                AddText(entry, "UseImpersonation", useImpersonation.ToString());
                connections.PrependChild(entry);
                while (connections.ChildNodes.Count > maxCount)
                {
                    connections.RemoveChild(connections.LastChild);
                }
                Save();
            }
        }

        /// <summary>
        /// The kind of live server a saved connection's element name stands for.
        /// </summary>
        public static bool GetConnectionType(string elementName, ref InjectionTypes type)
        {
            InjectionTypes parsed;
            if (Enum.TryParse(elementName, out parsed))
            {
                type = parsed;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the saved connection with this menu text.
        /// </summary>
        public static void RemoveConnection(string id)
        {
            lock (_sync)
            {
                XmlNode connections = GetUserNode("Connections");
                if (connections != null)
                {
                    RemoveConnectionNode(connections, id);
                    Save();
                }
            }
        }

        private static void RemoveConnectionNode(XmlNode connections, string id)
        {
            foreach (XmlElement entry in connections.ChildNodes.OfType<XmlElement>().Where(e => e.GetAttribute("ID") == id).ToList())
            {
                connections.RemoveChild(entry);
            }
        }

        #endregion

        #region Recent files and folders

        /// <summary>
        /// Puts a file at the top of the recent list (no repeats, at most ten).
        /// </summary>
        public static void AddRecentFile(string fileName, string logFilesPath)
        {
            lock (_sync)
            {
                XmlElement list = GetOrCreate(ProductManager.InternalProductHandle + "/RecentFiles");
                foreach (XmlElement old in list.ChildNodes.OfType<XmlElement>().Where(e => e.GetAttribute("Name") == fileName).ToList())
                {
                    list.RemoveChild(old);
                }
                XmlElement entry = Document.CreateElement("File");
                entry.SetAttribute("Name", fileName);
                entry.SetAttribute("LogFilesPath", logFilesPath ?? "");
                list.PrependChild(entry);
                while (list.ChildNodes.Count > MaxRecentFiles)
                {
                    list.RemoveChild(list.LastChild);
                }
                Save();
            }
        }

        /// <summary>
        /// The recent files, newest first.
        /// </summary>
        internal static List<uicommon.src.RecentFile> GetRecentFiles()
        {
            lock (_sync)
            {
                XmlNode list = GetUserNode("RecentFiles");
                return list == null
                    ? new List<uicommon.src.RecentFile>()
                    : list.ChildNodes.OfType<XmlElement>().Select(e => new uicommon.src.RecentFile
                    {
                        FileName = e.GetAttribute("Name"),
                        LogFilesPath = e.GetAttribute("LogFilesPath")
                    }).ToList();
            }
        }

        /// <summary>
        /// Remembers the drives picked in the database-file search.
        /// </summary>
        public static void SaveSelectedDrives(List<string> drives)
        {
            SaveList("SearchFiles/Drives", drives);
        }

        public static List<string> GetSavedDrives()
        {
            return GetList("SearchFiles/Drives");
        }

        /// <summary>
        /// Adds a folder to the database-file search (once).
        /// </summary>
        public static void SaveAddedDirectory(string path)
        {
            List<string> folders = GetSavedDirectories();
            if (!folders.Contains(path))
            {
                folders.Add(path);
                SaveList("SearchFiles/Folders", folders);
            }
        }

        public static List<string> GetSavedDirectories()
        {
            return GetList("SearchFiles/Folders");
        }

        public static void RemoveSavedDir(string path)
        {
            List<string> folders = GetSavedDirectories();
            if (folders.Remove(path))
            {
                SaveList("SearchFiles/Folders", folders);
            }
        }

        private static void SaveList(string path, IEnumerable<string> values)
        {
            lock (_sync)
            {
                XmlElement list = GetOrCreate(ProductManager.InternalProductHandle + "/" + path);
                list.RemoveAll();
                foreach (string value in values)
                {
                    AddText(list, "Item", value);
                }
                Save();
            }
        }

        private static List<string> GetList(string path)
        {
            lock (_sync)
            {
                XmlNode list = GetUserNode(path);
                return list == null ? new List<string>() : list.ChildNodes.OfType<XmlElement>().Select(e => e.InnerText).ToList();
            }
        }

        #endregion

        #region List columns

        /// <summary>
        /// Stores the column order, widths and visibility of the item list per folder type.
        /// </summary>
        public static void SaveListSettings(List<NodeSettings> settings)
        {
            lock (_sync)
            {
                XmlElement root = GetOrCreate(ProductManager.InternalProductHandle + "/UGList/ColumnsSettings");
                root.RemoveAll();
                foreach (NodeSettings node in settings)
                {
                    XmlElement nodeElement = Document.CreateElement("Node");
                    nodeElement.SetAttribute("ID", node.NodeTypeId.ToString());
                    foreach (ColumnSettings column in node.ColumnsSettings)
                    {
                        XmlElement columnElement = Document.CreateElement("Column");
                        columnElement.SetAttribute("Text", column.ColumnName);
                        AddText(columnElement, "DisplayIndex", column.DisplayIndex.ToString());
                        AddText(columnElement, "Width", column.Width.ToString());
                        AddText(columnElement, "Visible", column.Visible.ToString());
                        nodeElement.AppendChild(columnElement);
                    }
                    root.AppendChild(nodeElement);
                }
                Save();
            }
        }

        #endregion

        #region File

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

        private static XmlElement GetOrCreate(string path)
        {
            XmlElement node = Document.DocumentElement;
            foreach (string part in path.Split('/'))
            {
                XmlElement child = node.SelectSingleNode(part) as XmlElement;
                if (child == null)
                {
                    child = (XmlElement)node.AppendChild(Document.CreateElement(part));
                }
                node = child;
            }
            return node;
        }

        private static void AddText(XmlElement parent, string name, string value)
        {
            XmlElement element = Document.CreateElement(name);
            if (!string.IsNullOrEmpty(value))
            {
                element.InnerText = value;
            }
            parent.AppendChild(element);
        }

        #endregion
    }
}
