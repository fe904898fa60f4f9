/*
 * Routes UI requests for the opened storage file or a live destination, and picks which product
 * DLL the client runs on. At startup the Check*Product methods fill the static DLL names from the
 * license, option resources and DLL lookup; an empty name means that product is unavailable.
 * InitNecessaryDlls matches the opened file's extension against those products, reinitializes the
 * client when the product changes and notifies the UI. Each Get* request method sends storage
 * requests straight to Client and checks StopActions only for storage. For any other source it
 * starts a new STA thread, whose *Connection method queries the injector that GetInjector returns
 * for the source and reports through the public delegates, tagged with ControlOwned.Destination.
 * Worker failures are logged and passed to CheckWebException instead of being rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserForms;
using injector;
using Microsoft.Win32;
using TAFactory.IconPack;
using ZetaLongPaths;
using DataTable=System.Data.DataTable;
using Timer = System.Windows.Forms.Timer;

namespace LordaRio.UI
{
    public partial class UGController: uicommon.BaseController
    {
        /// <summary>
        /// Product DLL file names shared by all instances. Each is set to a name or to string.Empty
        /// by the matching Check*Product method, and the Use*Dlls properties test it for non-empty.
        /// </summary>
        public static string EsrDllName;
        public static string OlrDllName;
        public static string DrSqlDllName;

        public bool EsLogInited;
        public bool O365LogInited;
        public bool SqlLogInited;

        private iInjector _esInjector;
        private iInjector _sqlInjector;
        private iInjector _o365Injector;

        private SqlInjectionController _sqlInjectionController;
        
        public Recover Rec;
        private List<ConnectInfo> _connectedServers = new List<ConnectInfo>();
        public bool ParseCanceled;

        /// <summary>
        /// Form manager. Used by stateble and modal forms
        /// </summary>
        protected UGFormManager UserFormManager;

        /// <summary>
        /// Main form
        /// </summary>
        protected Form MainForm;
        private State _mCurState = State.NotInitialized;

        private Init _mInit;
        private bool _mIsConnected;
        private bool _needReInit = false;
        #region Public Properties

        /// <summary>
        /// The AsyncClient that is singleton object
        /// </summary>
        public UGClient Client;

        private bool _isClosing;

        /// <summary>
        /// Stop all async operations if the variable is true
        /// </summary>
        protected volatile bool StopActions = false;

        /// <summary>
        /// Cleared together with StopActions at the start of Recover.
        /// </summary>
        protected bool StopSaving = false;

        private ImageList _imageList;

        /// <summary>
        /// Is true if the application is closing
        /// </summary>
        public bool IsApplicationClosing = false;


        /// <summary>
        /// True if need run console version of edb - recoverer
        /// </summary>        
        public bool ConsoleRecoverer = false;

        /// <summary>
        /// True if need to parse full hierarchy
        /// </summary>
        public IndexLevels IndexLevel = IndexLevels.UNMODIFIED;

        public RestorePrefixMod RestorePrefixSelectedMenuItem = RestorePrefixMod.Recover;

        /// <summary>
        /// True if client use streaming and need get items via mhd file stream
        /// </summary>
        public bool UseMhdStream = false;

        public MhdStream MhdStream;

        /// <summary>
        /// Password for password-protection pst-file created by Recovery Manager for Exchange 8.5, 8.0, or 7.6
        /// </summary>
        public string PstPassword;

        public bool ReopenPasswordProtectionPstAfterClose;

        public RemoveLogsAndTempDatabaseOptions RemoveLogsAndTempDatabaseMode;

        public string LastRequestedPasswordFileName = null;
        #endregion Public Properties

        #region Const

        /// <summary>
        /// Key XML parameter
        /// </summary>
        public const String KeysParam = "keys";

        /// <summary>
        /// Start search after search xml parsed
        /// </summary>
        public const String StartSearchParam = "search";

        /// <summary>
        /// SQL creation script parameter
        /// </summary>
        public const String SqlCreationScriptParam = "sql_creation_script";

        #endregion Const
        private bool _showCantFindLogsMsg;

        public bool ReceivedLogsNotFoundNotify;
        
        #region Exchange offline
        public bool FileOpenedWithLogs;
        #endregion Exchange offline

        #region Preview To Clipboard
        public ObjId CopyItemPreviewToClipboard;
        public bool IsInjection = false;
        public bool CancelInjectionFlag = false;

        /// <summary>
        /// Win32 call that returns the handle of the window with keyboard focus on the calling
        /// thread's message queue, or zero when there is none.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr GetFocus();
        #endregion Preview To Clipboard

        //ControlOwned for commands which can be processed on the Recover or Injection Panel, it is used for asynchronous responses to the controller depending on the current panel
        public ControlOwned RecoveryControlOwned;

        public bool FormClosing = false;

        #region ToControllerDelegates

        /// <summary>
        /// This delegate is invoked when controller is initialized
        /// </summary>
        protected Initialize InitDisp;

        /// <summary>
        /// This delegate is invoked when node is got from server
        /// </summary>
        public OnNodeGot NodeGot;

        /// <summary>
        /// This delegate is invoked when nodes are got from server
        /// </summary>
        public OnNodesGot NodesGot;
        /// <summary>
        /// Callbacks assigned by the UI. The invocations in this file check for null first, and the
        /// connection workers pass ControlOwned.Destination as the owner string.
        /// </summary>
        public OnNodeGot TreeRootGot;
        public OnNodeGot ServerNodeGot;
        public OnNodeGot MailboxNodeGot;
        public OnObjectGot SubLayerGot;
        public OnObjectCountGot SubCntGot;
        public OnObjectGot NodesReaded;
        public OnObjectGot ItemsGot;
        public OnItemGot ItemGot;
        public OnItemPageRead ItemPageRead;
        public OnItemGot SearchItemGot;
        public OnObjectCountGot ItemsCntGot;
        public OnObjectGot ReadedItems;
        public OnProgressChange ProgressChanged;
        public OnCorruptionChange CorruptionChanged;
        public OnShowForm ShowFormGot;

        /// <summary>
        /// This delegate is invoked when root layer was got
        /// </summary>
        public EmptyDel RootLayerGetted;

        /// <summary>
        /// This delegate is invoked when recover was finished
        /// </summary>
        public EmptyDel RecoverFinished;

        /// <summary>
        /// This delegate is invoked when recover cancel was finished
        /// </summary>
        public CancelFinishDelegate CancelFinished;
        public OnAfterGetHierarchy AfterGetHierarchy;

        /// <summary>
        /// Cancel opening and recover process
        /// </summary>
        public bool CancelOpening = false;
        #endregion ToControllerDelegates

        private bool countersAreInitialized;

        public bool MailboxMismatchAnswer;
        public int DaDItemCount;
        public int CreatedItemsCount;
        public int CreatedFoldersCount;
        public int CreateItemErrors;
        public int CreateFolderErrors;
        public int TotalMsgCount;

        public int PerformedNodesInjectionCount;
        public int UnknownErrorCount;

        public bool CreateItemIsProcessing;
        public bool CreateFolderIsProcessing;

        public bool BadDestinationException;
        public bool BadItemException;
        public bool ExportToMailboxRootException;

        /// <summary>
        /// True when recovery parse is done(no matter successfully or not), should be false on file opening
        /// </summary>
        public bool ParseDbIsCompleted;

        public bool NeedToIncreaseOpenCounter;

        public bool SelectedInjectionMode;
        public string StandartInjectionHost;
        public bool StandartInjectionFlag;

        public bool UnselectSuccessfullyExportedItems;

        public ControlOwned InjectionControlOwned;

        private Thread _refreshMailboxThread;
        private bool _refreshMailboxThreadIsAborted;
        private bool _refreshMailboxThreadRunning;

        public static string OpenedFileExtension
        {
            get
            {
                return _openedFileExt;
            }
            // Non-null values are stored lower-cased, and both null and empty are stored as
            // string.Empty, so a set never leaves null behind. For example, "PST" is stored as
            // "pst".
            set
            {
                if (value != null)
                    _openedFileExt = value.ToLower();
                if (string.IsNullOrEmpty(value))
                    _openedFileExt = string.Empty;
            }
        }

        /// <summary>
        /// InitedDll holds a single product, so at most one of IsEdbDllInited, IsOlrDllInited and
        /// IsSqlDllInited is true at a time.
        /// </summary>
        public static bool IsEdbDllInited
        {
            get
            {
                return InitedDll == ProductsNames.Esr;
            }
        }

        public static bool IsOlrDllInited
        {
            get { return InitedDll == ProductsNames.Olr; }
        }

        public static bool IsSqlDllInited
        {
            get { return InitedDll == ProductsNames.DrSql; }
        }
        
        /// <summary>
        /// True once InitNecessaryDlls has loaded any of the three products.
        /// </summary>
        public static bool IsDllInited
        {
            get { return IsEdbDllInited || IsOlrDllInited || IsSqlDllInited; }
        }

        /// <summary>
        /// True only when CheckEsrProduct found a DLL name; a missing license or a lookup error
        /// leaves the name empty.
        /// </summary>
        public static bool UseEsrDlls
        {
            get
            {
                return !string.IsNullOrEmpty(EsrDllName);
            }
        }

        public static bool UseOlrDlls
        {
            get { return !string.IsNullOrEmpty(OlrDllName); }
        }

        /// <summary>
        /// Option that gates CheckOlrProduct; when it is false the OLR DLL is never looked up.
        /// </summary>
        public static bool UseOlrDllsXmlFlag
        {
            get
            {
                return ProductManager.CheckBooleanResource("Options/UseOlrDlls");
            }
        }

        /// <summary>
        /// Re-reads the resource on every access and returns a new list. The entries carry no
        /// leading dot, so callers compare them with an extension after TrimStart('.'). For
        /// example, a resource value of "PST;OST" yields ["pst", "ost"]; a missing resource gives
        /// the default "pst;ost".
        /// </summary>
        public static List<string> OlrSupportedExtensions
        {
            get
            {
                var extensions = ProductManager.ReadResourceDefault("Options/OlrExtensionsList", "pst;ost");
                return new List<string>(extensions.ToLower().Split(';'));
            }
        }

        public static bool UseDrSqlDlls
        {
            get { return !string.IsNullOrEmpty(DrSqlDllName); }
        }

        /// <summary>
        /// Option that gates CheckDrsqlProduct, the same way UseOlrDllsXmlFlag gates the OLR check.
        /// </summary>
        public static bool UseDrSqlDllsXmlFlag
        {
            get
            {
                return ProductManager.CheckBooleanResource("Options/UseDrsqlDlls");
            }
        }

        public static List<string> DrSqlSupportedExtensions
        {
            get
            {
                // Same scheme as OlrSupportedExtensions, with "mdf" as the default list.
                var extensions = ProductManager.ReadResourceDefault("Options/DrsqlExtensionsList", "mdf");
                return new List<string>(extensions.ToLower().Split(';'));
            }
        }
        public bool UseAdditionalProducts => UseOlrDlls || UseDrSqlDlls;

        /// <summary>
        /// Built anew from two boolean option resources on each access. The list is empty when
        /// neither option is set, and then CanHaveLogsFiles always returns false.
        /// </summary>
        public static List<LogsType> LogsTypesList
        {
            get
            {
                var logsList = new List<LogsType>();

                if (ProductManager.CheckBooleanResource("Options/SupportEsrLogsFiles"))
                    logsList.Add(LogsType.Esr);
                if (ProductManager.CheckBooleanResource("Options/SupportSqlLogsFiles"))
                    logsList.Add(LogsType.Sql);

                return logsList;
            }
        }

        /// <summary>
        /// Show progress status and allow to cancel the process. By the time SQL supports dynamic loading in portion mode
        /// </summary>
        public static bool DynamicallyLoadItemsInPortionMode(ObjectSourcesTypes type)
        {
            // && binds tighter than ||, so LogsMergedFile always returns true, while Storage
            // returns true only when the SQL DLL is the loaded one. For example, Storage with the
            // OLR DLL loaded returns false.
            if (IsSqlDllInited && type == ObjectSourcesTypes.Storage || type == ObjectSourcesTypes.LogsMergedFile)
                return true;

            return false;
        }

        /// <summary>
        /// Run before any file is opened, because GetTargetProduct and InitNecessaryDlls depend on
        /// the names these checks set.
        /// </summary>
        public void CheckAdditionalProducts()
        {
            CheckEsrProduct();
            CheckOlrProduct();
            CheckDrsqlProduct();
        }

        private void CheckEsrProduct()
        {
            // Unlike the OLR and DrSql checks, ESR is gated only by the license and not by an
            // option flag.
            if(!ProductManager.IsLicensedProduct(ProductsNames.Esr.ToString().ToLower()))
            {
                EsrDllName = string.Empty;
                return;
            }
            try
            {
                // Looks the DLL up in the directory of the executing assembly. Any failure clears
                // the name, so UseEsrDlls becomes false.
                EsrDllName = ProductManager.GetDllName(ProductsNames.Esr.ToString().ToLower(), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "[UGController]Creating esr client Error: " + ex.Message + " " + ex.StackTrace);
                EsrDllName = string.Empty;
            }
        }

        private void CheckOlrProduct()
        {
            if (!UseOlrDllsXmlFlag || !ProductManager.IsLicensedProduct(ProductsNames.Olr.ToString().ToLower()))
            {
                OlrDllName = string.Empty;
                return;
            }
            try
            {
                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                OlrDllName = ProductManager.GetDllName(ProductsNames.Olr.ToString().ToLower(), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                Log(LogType.Debug, $"[UGController]Creating olr client...dllName={OlrDllName}");
                // Builds a temporary client on the found DLL only to read its extension list into
                // OlrExtensionsList. If this throws, OlrDllName is cleared, which disables the OLR
                // route in GetTargetProduct and InitNecessaryDlls.
                var uGClient = new UGClient(this, OlrDllName);
                OlrExtensionsList = uGClient.GetFileExtensions();
                Log(LogType.Debug, "[UGController]Olr client created.");

            }
            catch (Exception ex)
            {
                Log(LogType.Error, "[UGController]Creating olr client Error: " + ex.Message + " " + ex.StackTrace);
                OlrDllName = string.Empty;
            }
        }
        private void CheckDrsqlProduct()
        {
            // The license is checked under "msr", while the DLL is looked up under the DrSql
            // product name.
            if (!UseDrSqlDllsXmlFlag || !ProductManager.IsLicensedProduct("msr"))
            {
                DrSqlDllName = string.Empty;
                return;
            }
            try
            {
                DrSqlDllName = ProductManager.GetDllName(ProductsNames.DrSql.ToString().ToLower(), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                Log(LogType.Debug, $"[UGController]Creating drsql client...dllName={DrSqlDllName}");
                // As in CheckOlrProduct, a temporary client supplies DrSqlExtensionsList, and any
                // failure clears DrSqlDllName.
                var uGClient = new UGClient(this, DrSqlDllName);
                DrSqlExtensionsList = uGClient.GetFileExtensions();
                Log(LogType.Debug, "[UGController]Drsql client created.");
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "[UGController]Creating drsql client Error: " + ex.Message + " " + ex.StackTrace);
                DrSqlDllName = string.Empty;
            }
        }

        /// <summary>
        /// Read-only version of the product choice in InitNecessaryDlls, with the same precedence:
        /// OLR, then DrSql, then ESR as the fallback. Null or empty names give Esr. For example,
        /// "C:\data\Box.OST" gives "ost", which is Olr when the OLR DLL is available; without it
        /// the result is Esr.
        /// </summary>
        public ProductsNames GetTargetProduct(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return ProductsNames.Esr;
            var openedFileExt = ZlpPathHelper.GetExtension(fileName).TrimStart('.').ToLower();
            if (OlrSupportedExtensions.Contains(openedFileExt) && UseOlrDlls)
                return ProductsNames.Olr;
            if (DrSqlSupportedExtensions.Contains(openedFileExt) && UseDrSqlDlls)
                return ProductsNames.DrSql;
            return ProductsNames.Esr;
        }

        /// <summary>
        /// Selects and loads the product for fileName, using the same precedence as
        /// GetTargetProduct. The client is reinitialized only when InitedDll names a different
        /// product, but the live server mode is set on every successful call. Returns false only
        /// when the extension matches no available additional product and no ESR DLL is available.
        /// </summary>
        public bool InitNecessaryDlls(string fileName)
        {
            var openedFileExt = ZlpPathHelper.GetExtension(fileName).TrimStart('.').ToLower();
            
            // The extension-change notice goes out before any product switch, and only when the
            // lower-cased extension differs from the stored one.
            if (!OpenedFileExtension.ToLower().Equals(openedFileExt))
            {
                OpenedFileExtension = openedFileExt;
                Notify(UGCommand.FileExtensionChanged, openedFileExt);
            }

            if (OlrSupportedExtensions.Contains(openedFileExt) && UseOlrDlls)
            {
                if (InitedDll != ProductsNames.Olr)
                {
                    // Search visibility follows EnablePstSearch for OLR, while DrSql and ESR
                    // always show search.
                    Notify(UGCommand.ChangeSearchVisibility, EnablePstSearch);
                    // ReInitClient runs before InitedDll is updated, and CurrentDllChanged is sent
                    // last, so listeners already see the new InitedDll and the Is*DllInited flags.
                    ReInitClient(ProductsNames.Olr.ToString().ToLower());
                    InitedDll = ProductsNames.Olr;
                    Notify(UGCommand.CurrentDllChanged);
                }
                SetLiveServerMode(LiveServerMode.Exchange);
                return true;
            }
            
            if (DrSqlSupportedExtensions.Contains(openedFileExt) && UseDrSqlDlls)
            {
                if (InitedDll != ProductsNames.DrSql)
                {
                    Notify(UGCommand.ChangeSearchVisibility, true);
                    ReInitClient(ProductsNames.DrSql.ToString().ToLower());
                    InitedDll = ProductsNames.DrSql;
                    Notify(UGCommand.CurrentDllChanged);
                }
                // A DrSql file switches live destinations to SQL mode; the OLR and ESR branches
                // use Exchange mode.
                SetLiveServerMode(LiveServerMode.Sql);
                return true;
            }

            if (UseEsrDlls)
            {
                if (InitedDll != ProductsNames.Esr)
                {
                    Notify(UGCommand.ChangeSearchVisibility, true);
                    ReInitClient(ProductsNames.Esr.ToString().ToLower());
                    InitedDll = ProductsNames.Esr;
                    Notify(UGCommand.CurrentDllChanged);
                }
                SetLiveServerMode(LiveServerMode.Exchange);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a file of this type may come with transaction logs. The extension keeps
        /// its dot and gets a "*" prefix before it is compared with the ';'-split dialog extension
        /// resources. For example, "D:\db\Mail.EDB" gives "*.edb", and a null name gives "*". A
        /// match counts only when LogsTypesList enables logs for that product family.
        /// </summary>
        public static bool CanHaveLogsFiles(string fileName)
        {
            var extension = string.Empty;
            if (!string.IsNullOrEmpty(fileName))
            {
                extension = ZlpPathHelper.GetExtension(fileName);
                extension = extension.ToLower();
            }
            extension = "*" + extension;

            var edbExtensions = new List<string>();
            edbExtensions.AddRange(ProductManager.ReadResource("App/Strings/OpenFileDialog/ExchangeExtensions").Split(';'));

            var sqlExtensions = new List<string>();
            sqlExtensions.AddRange(ProductManager.ReadResource("App/Strings/OpenFileDialog/SqlServerDatabaseExtension").Split(';'));

            if ((edbExtensions.Contains(extension) && LogsTypesList.Contains(LogsType.Esr)) ||
                (sqlExtensions.Contains(extension) && LogsTypesList.Contains(LogsType.Sql)))
            {
                return true;
            }

            return false;
        }

        public virtual List<string> GetExtensions()
        {
            return Client.GetFileExtensions();
        }

        public virtual ProductFeatures GetProductFeature()
        {
            return Client.GetProductFeature();
        }

        /// <summary>
        /// Fills a 32-bit image list from the client's icon ids, extracting each icon from the file
        /// named by _dllName. Negative ids and icons that come back null are skipped, so image
        /// indexes can be lower than positions in the id list. For example, ids [3, -1, 7] give at
        /// most two images. The list is sent to the UI even when the client returns null.
        /// </summary>
        public virtual void GetIconList()
        {
            Logger.Log(LogType.Debug, "[UGController]GetIconList start...", false);
            var lst = Client.GetIconList();

            _imageList = new ImageList();
            _imageList.ColorDepth = ColorDepth.Depth32Bit;

            IconExtractor esrIco = new IconExtractor(_dllName);

            if (lst != null)
            {
                for (var i = 0; i < lst.Count; i++)
                {
                    if (lst[i] >= 0)
                    {
                        var ico = esrIco.GetIconById(lst[i]);
                        if (ico != null)
                        {
                            _imageList.Images.Add(ico);
                        }
                    }
                }
            }
            Notify(UGCommand.SetImageList, _imageList);
            Logger.Log(LogType.Debug, "[UGController]GetIconListEnd...", false);
        }

        public virtual void GetPartitions(ref TableEx table)
        {
            Client.GetPartitions(ref table);
        }

        public virtual void SetFilter(UInt64 filter, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            // Filters apply only to the storage client, and nothing is sent while StopActions is
            // set.
            if (StopActions || source != ObjectSourcesTypes.Storage)
                return;

            Client.SetFilter(filter);
        }

        /// <summary>
        /// Get the sub layer. If sub layer object isn't defined get the root layer
        /// </summary>
        /// <param name="obj">The node for expand</param>
        /// <param name="source"></param>
        public virtual void GetSubLayer(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            // StopActions blocks only storage requests; live-source requests still run.
            // Non-storage requests start a new STA thread per call and return at once, and the
            // result arrives later through the delegates.
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetSubLayer(obj);
            else
            {
                Thread connectionThread = new Thread(GetSubLayerConnection);
                connectionThread.Name = "GetSubLayerConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        /// <summary>
        /// Thread body for GetSubLayer. After a successful call it clears the node's
        /// GotWebException mark, and it raises NodesGot only when the answer is not empty, so an
        /// empty sub layer produces no callback.
        /// </summary>
        public void GetSubLayerConnection(object obj)
        {
            var param = (ConnectionThreadParams)obj;
            try
            {
                var answer = GetInjector(param.Source).GetSubLayer(param.ObjId);
                UGTreeNode node = (UGTreeNode)Request(UGCommand.FindNode, param.ObjId);
                if (node != null && node.GotWebException) node.GotWebException = false;
                if (answer != null && answer.Count > 0 && NodesGot != null)
                    NodesGot(answer, ControlOwned.Destination.ToString());
            }
            catch (Exception ex)
            {
                // Only a WebException wrapped as the inner exception marks the node and reaches
                // CheckWebException; every other failure is only logged.
                if (ex.InnerException is WebException)
                {
                    UGTreeNode node = (UGTreeNode)Request(UGCommand.FindNode, param.ObjId);
                    if (node != null) node.GotWebException = true;
                    CheckWebException(ex);
                }
                Logger.Log(LogType.Error, "GetSubLayerES Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Get the sub layer objects count
        /// </summary>
        /// <param name="obj">The node for expand</param>
        /// <param name="source"></param>
        public virtual void GetSubCnt(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetSubCnt(obj);
            else
            {
                Thread connectionThread = new Thread(GetSubCntConnection);
                connectionThread.Name = "GetSubCntConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        /// <summary>
        /// Thread body for GetSubCnt. It reports the count through SubCntGot with the requested
        /// ObjId, so the receiver can match the answer to its node.
        /// </summary>
        public void GetSubCntConnection(object obj)
        {
            try
            {
                ConnectionThreadParams param = (ConnectionThreadParams)obj;
                if (SubCntGot != null)
                    SubCntGot(param.ObjId, GetInjector(param.Source).GetSubCnt(param.ObjId), ControlOwned.Destination.ToString());
            }
            catch (Exception ex)
            {
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetSubCntES Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Get the items
        /// </summary>
        /// <param name="obj">Parent layer</param>
        /// <param name="source"></param>
        public virtual void GetItems(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetItems(obj);
            else
            {
                Thread connectionThread = new Thread(GetItemsConnection);
                connectionThread.Name = "GetItemsConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        /// <summary>
        /// Thread body for GetItems. It raises no delegate itself, but on any failure it tells the
        /// UI there are no items to preview, showing the not-responding text.
        /// </summary>
        public void GetItemsConnection(object obj)
        {
            try
            {
                ConnectionThreadParams param = (ConnectionThreadParams)obj;
                GetInjector(param.Source).GetItems(param.ObjId);
            }
            catch (Exception ex)
            { 
                Notify(UGCommand.NoItemsForPreview, Resources.Common.EsNotResponding, ControlOwned.Destination.ToString());
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetItemsES Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Get items count
        /// </summary>
        /// <param name="obj">Parent layer</param>
        /// <param name="source"></param>
        public virtual void GetItemsCnt(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetItemsCnt(obj);
            else
            {
                Thread connectionThread = new Thread(GetItemsCntConnection);
                connectionThread.Name = "GetItemsCntConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        /// <summary>
        /// Thread body for GetItemsCnt; it reports the count through ItemsCntGot the same way
        /// GetSubCntConnection uses SubCntGot.
        /// </summary>
        public void GetItemsCntConnection(object obj)
        {
            try
            {
                ConnectionThreadParams param = (ConnectionThreadParams)obj;
                if (ItemsCntGot != null)
                    ItemsCntGot(param.ObjId, GetInjector(param.Source).GetItemsCnt(param.ObjId), ControlOwned.Destination.ToString());
            }
            catch (Exception ex)
            {
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetItemsCntES Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Get the item which is required by search.
        /// </summary>
        /// <param name="obj"></param>
        public virtual void GetSearchItem(ObjId obj)
        {
            if (StopActions)
                return;
            Client.GetSearchItem(obj);
        }

        /// <summary>
        /// Recover the boxes
        /// </summary>
        /// <param name="recover"></param>
        public virtual void Recover(Recover recover)
        {
            // Both stop flags are cleared before the start time is recorded and the job is handed
            // to the client, so an earlier cancel does not block a new recovery.
            StopActions = false;
            StopSaving = false;

            if (StopActions)
                return;

            RecoveryStartTime = DateTime.Now;
            Client.Recover(recover);
        }

        /// <summary>
        /// Get the data information for node
        /// </summary>
        /// <param name="obj">The node object id</param>
        /// <param name="needRefresh">Request the data even if the object is already previewed</param>
        /// <param name="fake"></param>
        /// <param name="source"></param>
        public virtual void GetDataNode(ObjId obj, bool needRefresh = false, bool fake = false, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            // && binds tighter than ||, so a storage request is skipped either when StopActions is
            // set, or when no refresh is asked for and Id and SubId equal the current preview and
            // Id is not 1. For example, a repeat request for Id 5, SubId 0 only re-enables the
            // preview tab, while Id 1 is always fetched again.
            if (source == ObjectSourcesTypes.Storage &&
                (StopActions || (!needRefresh && CurrentPreviewedObject != null && obj.Id == CurrentPreviewedObject.Id &&
                 obj.SubId == CurrentPreviewedObject.SubId) && obj.Id != 1))
            {
                Notify(UGCommand.EnableCtrl, "UGPreviewTab");
                return;
            }
            // A fake call sends no request and leaves CurrentPreviewedObject unchanged.
            if (!fake)
            {
                if (source == ObjectSourcesTypes.Storage)
                    Client.GetDataNode(obj);
                else
                {
                    Thread connectionThread = new Thread(GetDataNodeConnection);
                    connectionThread.Name = "GetDataNodeConnection";
                    connectionThread.SetApartmentState(ApartmentState.STA);
                    connectionThread.Start(new ConnectionThreadParams(obj, source));
                }
                // Set as soon as the request is started, before any answer arrives, so a second
                // click on the same node is caught by the check above.
                CurrentPreviewedObject = obj;
            }

        }

        /// <summary>
        /// Thread body for GetDataNode. Node data is parsed with a flag that is false on Server
        /// Core systems; item data always uses false.
        /// </summary>
        public void GetDataNodeConnection(object obj)
        {
            try
            {
                var param = (ConnectionThreadParams)obj;
                var info = ParseDataInfo(GetInjector(param.Source).GetDataNode(param.ObjId), !CommonUtils.CheckServerCoreOs());
                if (DataPreviewGot != null)
                    DataPreviewGot(param.ObjId, info, true, ControlOwned.Destination.ToString());
            }
            catch (Exception ex)
            {
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetDataNodeES Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Get the data information for item
        /// </summary>
        /// <param name="obj">The node object id</param>
        /// <param name="source"></param>
        public virtual void GetDataItem(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            // Recorded before dispatch for every source, so later GetDataNode calls compare
            // against the last requested item.
            CurrentPreviewedObject = obj;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetDataItem(obj);
            else
            {
                Thread connectionThread = new Thread(GetDataItemConnection);
                connectionThread.Name = "GetDataItemConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        public virtual void GetHighlightedWords(FindQuery obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            // Word highlighting exists only for the storage client; other sources are ignored.
            if (StopActions || source != ObjectSourcesTypes.Storage)
                return;
            Client.GetHighlightedWords(obj);
        }

        public void GetDataItemConnection(object obj)
        {
            try
            {
                var param = (ConnectionThreadParams)obj;
                var info = ParseDataInfo(GetInjector(param.Source).GetDataItem(param.ObjId), false);
                // When the answer is taken for the clipboard copy, the preview delegate is not
                // raised.
                if (CheckForCopyToClipboard(param.ObjId, info)) return;
                if (DataPreviewGot != null)
                    DataPreviewGot(param.ObjId, info, false, ControlOwned.Destination.ToString());
            }
            catch (Exception ex)
            {
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetDataItemES Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Passed straight to the client, with no StopActions or source check.
        /// </summary>
        public virtual void GetItemXmlData(ObjId obj)
        {
            Client.GetItemXMLData(obj);
        }

        /// <summary>
        /// Get first page of items
        /// </summary>
        /// <param name="obj">Parent ObjId</param>
        /// <param name="source"></param>
        public virtual void GetItemsFirstPage(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetItemsFirstPage(obj);
            else
            {
                Thread connectionThread = new Thread(GetItemsFirstPageConnection);
                connectionThread.Name = "GetItemsFirstPageConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        public void GetItemsFirstPageConnection(object obj)
        {
            try
            {
                var param = (ConnectionThreadParams)obj;
                // The page object starts with only the source set; the injector fills it through
                // ref, and it is passed on together with the items.
                var IP = new ItemPage { ObjectSource = param.Source };
                var answer = GetInjector(param.Source).GetItemsFirstPage(param.ObjId, ref IP);
                ProcessConnectionItemsPage(answer, IP);
            }
            catch (Exception ex)
            {
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetItemsFirstPageConnection Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Get next page of items
        /// </summary>
        /// <param name="obj">Parent ObjId</param>
        /// <param name="source"></param>
        public virtual void GetItemsNextPage(ObjId obj, ObjectSourcesTypes source = ObjectSourcesTypes.Storage)
        {
            if (StopActions && source == ObjectSourcesTypes.Storage)
                return;
            if (source == ObjectSourcesTypes.Storage)
                Client.GetItemsNextPage(obj);
            else
            {
                Thread connectionThread = new Thread(GetItemsNextPageConnection);
                connectionThread.Name = "GetItemsNextPageConnection";
                connectionThread.SetApartmentState(ApartmentState.STA);
                connectionThread.Start(new ConnectionThreadParams(obj, source));
            }
        }

        /// <summary>
        /// Thread body for GetItemsNextPage, with the same page handling as
        /// GetItemsFirstPageConnection.
        /// </summary>
        public void GetItemsNextPageConnection(object obj)
        {
            try
            {
                var param = (ConnectionThreadParams)obj;
                var IP = new ItemPage { ObjectSource = param.Source };
                var answer = GetInjector(param.Source).GetItemsNextPage(param.ObjId, ref IP);
                ProcessConnectionItemsPage(answer, IP);
            }
            catch (Exception ex)
            {
                CheckWebException(ex);
                Logger.Log(LogType.Error, "GetItemsNextPageConnection Error: " + ex.Message + " " + ex.StackTrace, false);
            }
        }

        /// <summary>
        /// Raises ItemGot once for each parsed item, in order, and then ItemPageRead once, so the
        /// receiver gets the page marker only after all of that page's items.
        /// </summary>
        public void ProcessConnectionItemsPage(List<ItemInfo> items, ItemPage itemPage)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var nodeInfo = ParseItemInfo(items[i]);
                if (ItemGot != null) ItemGot(nodeInfo, ControlOwned.Destination.ToString());
            }
            if (ItemPageRead != null)
                ItemPageRead(itemPage, ControlOwned.Destination.ToString());
        }
    }
}
