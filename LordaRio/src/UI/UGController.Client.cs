using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserForms;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI
{
    /// <summary>
    /// Construction of the controller and its engine client: the engine calls back the On* handlers
    /// of the other parts through <see cref="IUGClientOwner"/>.
    /// </summary>
    public partial class UGController : IUGClientOwner
    {
        #region Fields

        /// <summary>
        /// The engine library the current client was made for (also the source of the tree icons).
        /// </summary>
        private string _dllName;

        /// <summary>
        /// Serialises the progress, recover-end and notify handlers, which the engine calls from
        /// its worker thread.
        /// </summary>
        private readonly object _syncObj = new object();

        /// <summary>
        /// The stored password sent for protected mail stores when the user is not asked for one.
        /// No such password ships with the program, so an empty one is sent.
        /// </summary>
        private readonly byte[] _masterPassword = new byte[0];

        private byte _pstEncoding;

        /// <summary>
        /// Made on first use: a menu needs a display under Mono, and the console recovery has none.
        /// </summary>
        private static UGTextBoxContextMenu _textBoxMenu;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Controller of the console recovery: no window and no panels.
        /// </summary>
        public UGController()
        {
            InitializeController();
        }

        /// <summary>
        /// Controller of the main window. The form and every panel in it are registered on the
        /// message bus and get this controller as their publisher before the engine is loaded;
        /// the form announces ControllerInitialized once it is shown.
        /// </summary>
        /// <param name="mainForm">The main window</param>
        public UGController(Form mainForm)
        {
            MainForm = mainForm;
            UserFormManager = new UGFormManager(mainForm);
            UserFormManager.SetPublisher(this, false);
            AddControl(mainForm);
            InitialControlsCount = Controls.Count;
            Notify(UGCommand.SetPublisher, this);

            InitializeController();
        }

        /// <summary>
        /// Finds the licensed engines and makes the client of the first one (mail databases first),
        /// then the controller is idle. Throws DllNotFoundException when no engine may be used.
        /// </summary>
        private void InitializeController()
        {
            InitDisp = InitDispetcher;
            SqlController = new SqlSearchController(this);
            CheckAdditionalProducts();
            if (!UseEsrDlls)
                InitedDll = UseOlrDlls ? ProductsNames.Olr : UseDrSqlDlls ? ProductsNames.DrSql : ProductsNames.Esr;
            ReInitClient(InitedDll.ToString().ToLower());
            CurrentState = State.ST_NONE;
        }

        #endregion Constructors

        #region Engine client

        /// <summary>
        /// Makes a new engine client for the product ("esr", "olr" or "drsql") and sends its icon
        /// list. A client still connected to an earlier file is closed in the background.
        /// </summary>
        /// <param name="productName">Lower-case product name</param>
        protected void ReInitClient(string productName)
        {
            string dllName = productName == ProductsNames.Olr.ToString().ToLower() ? OlrDllName
                : productName == ProductsNames.DrSql.ToString().ToLower() ? DrSqlDllName : EsrDllName;
            if (string.IsNullOrEmpty(dllName))
                throw new DllNotFoundException(Errors.ProductDllNotFoundMessage);

            Log(LogType.Debug, "[UGController]ReInitClient " + dllName);
            var oldClient = Client;
            _dllName = dllName;
            Client = new UGClient(this, dllName);
            if (oldClient != null && oldClient.IsConnected)
                new System.Threading.Thread(oldClient.Close) { IsBackground = true, Name = "CloseOldClient" }.Start();
            GetIconList();
        }

        /// <summary>
        /// Starts a session: empties the browse panes of the last file (the tree keeps the first
        /// root it gets), clears the stop marks of the last session and hands the request to the
        /// engine.
        /// </summary>
        protected void Connect(Init init)
        {
            Notify(UGCommand.ClearCtrl, null, ControlOwned.Main.ToString());
            _mInit = init;
            StopActions = false;
            StopSaving = false;
            ParseCanceled = false;
            _mIsConnected = true;
            InitDisp(init);
        }

        /// <summary>
        /// Console recovery: picks the engine for the file and opens it.
        /// </summary>
        /// <param name="fileName">The file to recover</param>
        public void ConnectConsoleRecoverer(string fileName)
        {
            InitNecessaryDlls(fileName);
            Init(fileName);
        }

        /// <summary>
        /// The engine parameters of an open: the start parameters (-key=value, /switchlist), then
        /// the deleted-items mode, the time zone, the incomplete-messages mode, the restore prefix
        /// of saved folders (Options > Restore prefix: when saving) and the search options (Options
        /// menu) unless a start parameter gives one.
        /// </summary>
        private List<InitParam> GetInitParams(string fileName, ShowDeletedItemsMode showDeletedItems, TimeZones timeZone)
        {
            var initParams = new List<InitParam>();
            foreach (var param in UGStartup.InitParams)
                initParams.Add(new InitParam { Key = param.Key, Value = param.Value });

            if (showDeletedItems != ShowDeletedItemsMode.None && !initParams.Exists(p => p.Key == "showdeleted"))
                initParams.Add(new InitParam { Key = "showdeleted", Value = showDeletedItems.ToString() });
            if (!initParams.Exists(p => p.Key == "timezone"))
                initParams.Add(new InitParam { Key = "timezone", Value = timeZone.ToString() });
            if (!initParams.Exists(p => p.Key == "showincomplete"))
                initParams.Add(new InitParam { Key = "showincomplete", Value = ShowIncompleteMessages.ToString() });
            if ((RestorePrefixSelectedMenuItem == RestorePrefixMod.Pst || RestorePrefixSelectedMenuItem == RestorePrefixMod.Both) && !initParams.Exists(p => p.Key == "restoreprefix"))
                initParams.Add(new InitParam { Key = "restoreprefix", Value = RestorePrefixOptions.RestorePrefix });
            if (!initParams.Exists(p => p.Key == "searchbyattachments"))
                initParams.Add(new InitParam { Key = "searchbyattachments", Value = SearchByAttachmentsEnabled ? "1" : "0" });
            if (!initParams.Exists(p => p.Key == "extendedsearch"))
                initParams.Add(new InitParam { Key = "extendedsearch", Value = ExtendedSearchEnabled ? "1" : "0" });
            return initParams;
        }

        /// <summary>
        /// Engine texts of an item (column names, tool tip) in the program's language.
        /// </summary>
        public ItemInfo ParseItemInfo(ItemInfo item)
        {
            if (item == null)
                return null;
            item.ToolTipText = Utils.ParseString(item.ToolTipText, false, false);
            if (item.Data != null)
            {
                foreach (var field in item.Data)
                {
                    if (field != null)
                        field.Name = Utils.ParseString(field.Name, false, false);
                }
            }
            return item;
        }

        /// <summary>
        /// Engine texts of a preview in the program's language.
        /// </summary>
        /// <param name="data">The preview</param>
        /// <param name="html">True when the text is shown as HTML</param>
        public DataInfo ParseDataInfo(DataInfo data, bool html)
        {
            if (data == null || data.Views == null)
                return data;
            foreach (var view in data.Views)
            {
                if (view == null)
                    continue;
                view.Caption = Utils.ParseString(view.Caption, false, false);
                view.StringValue = Utils.ParseString(view.StringValue, false, html);
            }
            return data;
        }

        #endregion Engine client

        #region Properties

        /// <summary>
        /// Open-dialog filters of the mail-store engine, read when the engine is checked.
        /// </summary>
        public List<string> OlrExtensionsList { get; private set; }

        /// <summary>
        /// Open-dialog filters of the SQL engine, read when the engine is checked.
        /// </summary>
        public List<string> DrSqlExtensionsList { get; private set; }

        /// <summary>
        /// The node or item whose preview was asked for last.
        /// </summary>
        public ObjId CurrentPreviewedObject { get; set; }

        /// <summary>
        /// Tree icons of the current engine.
        /// </summary>
        public ImageList MainImageList
        {
            get { return _imageList; }
        }

        /// <summary>
        /// Ask before closing while an operation runs.
        /// </summary>
        public bool ShowCloseDialog { get; set; } = true;

        /// <summary>
        /// Values of Options/RestorePrefixMode.
        /// </summary>
        public string RestorePrefixNone { get { return "no"; } }
        public string RestorePrefixInjection { get { return "injection"; } }
        public string RestorePrefixPst { get { return "pst"; } }
        public string RestorePrefixBoth { get { return "both"; } }

        /// <summary>
        /// Name of a folder made by an export: the top folder gets the restore prefix when
        /// Options > Restore prefix adds it on export.
        /// </summary>
        private string InjectionFolderName(UGTreeNode node, bool root)
        {
            bool prefix = root && (RestorePrefixSelectedMenuItem == RestorePrefixMod.Injection || RestorePrefixSelectedMenuItem == RestorePrefixMod.Both);
            return prefix ? RestorePrefixOptions.RestorePrefix + node.NodeInfo.Name : node.NodeInfo.Name;
        }

        /// <summary>
        /// Nodes whose items are being fetched before a save can start.
        /// </summary>
        public List<UGTreeNode> RequestItemsNodesList = new List<UGTreeNode>();

        /// <summary>
        /// False while the items of RequestItemsNodesList are fetched without a filter.
        /// </summary>
        public bool NeedSetFilter = true;

        /// <summary>
        /// True while items are being exported to a live server.
        /// </summary>
        public bool ExportMode { get; set; }

        #endregion Properties

        /// <summary>
        /// Asks the node's source for its sub-layer again.
        /// </summary>
        public void RefreshNode(UGTreeNode node)
        {
            node.NodesAsked = true;
            GetSubLayer(node.NodeInfo.Description.obj_id, node.NodeInfo.ObjectSource);
        }

        /// <summary>
        /// The focused control of the active window. Without user32 (Mono) it is searched from the
        /// active form, or from the open forms while none is active (X without a window manager).
        /// </summary>
        public static Control GetFocusedControl()
        {
            try
            {
                return Control.FromHandle(GetFocus());
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return Form.ActiveForm != null ? FocusedControl(Form.ActiveForm)
                    : Application.OpenForms.Cast<Form>().Select(FocusedControl).FirstOrDefault(c => c != null);
            }
        }

        /// <summary>
        /// Shows a local dialog; its commands are not sent to the engine.
        /// </summary>
        public int ShowForm(UserForm form, System.Drawing.Icon icon, string caption, System.Drawing.Icon bodyIcon, bool pauseUi = false)
        {
            return ShowForm(form, icon, caption, bodyIcon, pauseUi, true);
        }

        /// <summary>
        /// Yes/No question owned by the main window.
        /// </summary>
        public DialogResult ShowYesNoDialog(string text, string caption, System.Drawing.Icon formIcon, System.Drawing.Icon bodyIcon)
        {
            return ShowYesNoDialog(text, caption, formIcon, bodyIcon, MainForm);
        }
    }
}
