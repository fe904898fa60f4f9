using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using LordaRio.ServiceClasses;
using ORDllWrapper;
using uicommon.src;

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
        public static string OrderUrl => ReadResourceDefault("App/OrderUrl", "");
        public static string SiteUrl => ReadResourceDefault("App/SiteUrl", "");
        public static string SupportUrl => ReadResourceDefault("App/SupportUrl", "");
        public static string ProductUrl => ReadResourceDefault("App/ProductUrl", "");
        public static string NdrUrl => ReadResourceDefault("App/NdrUrl", "");

        /// <summary>
        /// The program's version as major.minor.build.
        /// </summary>
        public static string ShortBuildVersion => typeof(ProductManager).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// How engine texts are mapped to resource paths (0: as they are).
        /// </summary>
        public static int DllStringsPathMode => 0;

        /// <summary>
        /// Demo and custom licence modes are off in this build: the key check always runs.
        /// </summary>
        public static bool IsDemo => false;

        /// <summary>
        /// Off: the key is always checked.
        /// </summary>
        public static bool UseCustomLicenseMode => false;

        public static bool CheckActivationServerResponse => CheckBooleanResource("Options/CheckActivationServerResponse");
        public static bool CheckSupportCmdByLicenseVersion => CheckBooleanResource("Options/CheckSupportCmdByLicenseVersion");
        public static bool AutoUpdatesEnable => CheckBooleanResource("Options/AutoUpdatesEnable");
        public static bool CanReloadFile => CheckBooleanResource("Options/CanReloadFile");
        public static bool CreateNewMailboxEnabled => CheckBooleanResource("Options/CreateNewMailboxEnabled");
        public static bool EnableO365Connection => CheckBooleanResource("Options/EnableO365Connection");
        public static bool RecoveryToSubfolderCmd => CheckBooleanResource("Options/RecoveryToSubfolderCmd");
        public static bool RequestPstFilesPassword => CheckBooleanResource("Options/RequestPstFilesPassword");
        public static bool SearchByAttachmentsMenuDefaultValue => CheckBooleanResource("Options/SearchByAttachmentsMenuDefaultValue");
        public static bool ShowAutoStartCheckBox => CheckBooleanResource("Options/ShowAutoStartCheckBox");
        public static bool ShowBannerPanel => CheckBooleanResource("Options/ShowBannerPanel");
        public static bool ShowBrowseTabIcon => CheckBooleanResource("Options/ShowBrowseTabIcon");
        public static bool ShowDbNameInTitle => CheckBooleanResource("Options/ShowDbNameInTitle");
        public static bool ShowExtendedSearchMenu => CheckBooleanResource("Options/ShowExtendedSearchMenu");
        public static bool ShowIncompleteMessagesByDefalut => CheckBooleanResource("Options/ShowIncompleteMessagesByDefault");
        public static bool ShowIncompleteMessagesMenu => CheckBooleanResource("Options/ShowIncompleteMessagesMenu");
        public static bool ShowSearchByAttachmentsMenu => CheckBooleanResource("Options/ShowSearchByAttachmentsMenu");
        public static bool ShowVersionInFormCaption => CheckBooleanResource("Options/ShowVersionInFormCaption");
        public static bool UseCustomStatusImagesInList => CheckBooleanResource("Options/UseCustomStatusImagesInList");

        /// <summary>
        /// Set after an error that stops searching for the rest of the run.
        /// </summary>
        public static bool CriticalErrorOccured { get; set; }

        /// <summary>
        /// "1" when the user asked not to be warned again about the extended log.
        /// </summary>
        public static string DontShowDebugWarning
        {
            get { return ReadResourceDefault("User/DontShowDebugWarning", "0"); }
            set { SetUserResource("DontShowDebugWarning", value); }
        }

        public static string LastOpenDirectory
        {
            get { return ReadResourceDefault("User/LastOpenDirectory", ""); }
            set { SetUserResource("LastOpenDirectory", value); }
        }

        public static string LastSaveDirectory
        {
            get { return ReadResourceDefault("User/LastSaveDirectory", ""); }
            set { SetUserResource("LastSaveDirectory", value); }
        }

        public static string LastAddedDirectory
        {
            get { return ReadResourceDefault("User/LastAddedDirectory", ""); }
            set { SetUserResource("LastAddedDirectory", value); }
        }

        #endregion

        #region Languages

        /// <summary>
        /// A language the product's texts are available in.
        /// </summary>
        public class Language
        {
            public string Name { get; set; }
            public string Abbreviation { get; set; }
        }

        /// <summary>
        /// The languages of App/Languages in the product XML.
        /// </summary>
        public static List<Language> Languages
        {
            get
            {
                return ProductRoot.SelectNodes("App/Languages/Language").OfType<XmlElement>()
                    .Select(e => new Language { Abbreviation = e.GetAttribute("abbr"), Name = e.GetAttribute("name") }).ToList();
            }
        }

        #endregion

        #region Engines and licence

        /// <summary>
        /// The engine of a product handle in a folder. The engines of this build are stand-ins
        /// compiled into the program, so the named file does not exist.
        /// </summary>
        public static string GetDllName(string handle, string folder)
        {
            return Path.Combine(folder, handle + "dll.dll");
        }

        /// <summary>
        /// The engine of the current product.
        /// </summary>
        public static string GetDllName()
        {
            return GetDllName(InternalProductHandle, ProductPath());
        }

        /// <summary>
        /// Version of a product's engine; never 0 (a demo engine) in this build.
        /// </summary>
        public static int GetDllVersion(string handle)
        {
            return AsyncClient.UGClient.EngineVersion;
        }

        /// <summary>
        /// Version of the console engine; false when it reports none.
        /// </summary>
        public static bool GetProductVersion(out int dllVersion, string product, ORWrapperBase wrapper)
        {
            dllVersion = wrapper.GetDllVersion();
            return dllVersion != 0;
        }

        /// <summary>
        /// The engines are release engines, so the key is always checked.
        /// </summary>
        public static LicenseVersion GetDllLicenseVersion()
        {
            return LicenseVersion.Standard;
        }

        /// <summary>
        /// True when the stored key covers the product (its days left are above zero).
        /// </summary>
        public static bool IsLicensedProduct(string handle)
        {
            var key = CommonUtils.GetKeyWorker();
            int code = key.ProductStringToCode(handle);
            int[] days = key.ProductDays;
            return code >= 0 && days != null && code < days.Length && days[code] > 0;
        }

        #endregion

        #region Run state

        private static string _previousTermination;

        /// <summary>
        /// True when the previous run did not end normally.
        /// </summary>
        public static bool WasTerminationAbnormal
        {
            get { return PreviousTermination == "0"; }
        }

        /// <summary>
        /// Marks the run as running (false, at start) or ended normally (true).
        /// </summary>
        public static void WriteTerminationInfo(bool normal)
        {
            _previousTermination = PreviousTermination;
            SetUserResource("NormalTermination", normal ? "1" : "0");
        }

        private static string PreviousTermination
        {
            get { return _previousTermination ?? (_previousTermination = ReadResourceDefault("User/NormalTermination", "1")); }
        }

        /// <summary>
        /// Logs a file's date and size.
        /// </summary>
        public static void LogFileDate(string path)
        {
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                Logger.Log(LogType.Information, string.Format("[ProductManager]{0}: {1:yyyy-MM-dd HH:mm}, {2} bytes", path, info.LastWriteTime, info.Length));
            }
        }

        /// <summary>
        /// The recent files, newest first.
        /// </summary>
        public static List<RecentFile> GetRecentFileList()
        {
            return XmlManager.GetRecentFiles();
        }

        /// <summary>
        /// Deletes the engine's temporary database.
        /// </summary>
        public static void RemoveTempDatabase()
        {
            foreach (string entry in Directory.GetFileSystemEntries(WorkDir))
            {
                try
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Logger.Log(LogType.Warning, "[ProductManager]RemoveTempDatabase: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Deletes the engine's temporary database and the old log files.
        /// </summary>
        public static void RemoveLogAndTempDatabase()
        {
            RemoveTempDatabase();
            Logger.RemoveLogs();
        }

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
        /// The engine's working folder (its temporary database), created on first use.
        /// </summary>
        public static string WorkDir => CreatedFolder(Path.Combine(GetTempPath(), "work"));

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
