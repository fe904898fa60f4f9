/*
 * Builds and starts a related-records SQL search from a chosen foreign key. LoadCurrentSearchData
 * gets the distinct key groups from the SQL controller and fills the combo box with them. It then
 * fills the field panel with the first key's fields and the table panel with the tables those keys
 * reference. Each field edit or table check re-evaluates whether Search and Clear are available
 * and raises events so the host can follow. StartSearch builds one request for the source node
 * plus one per checked table group, opens or reuses a search tab, saves the control settings and
 * status, and dispatches every request under the current search counter. LoadKeys must run before
 * LoadSearchDataByKey, because the latter reads _fKeys, and both panels must be loaded before the
 * state checks cast their controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Simplest;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;
using LordaRio.UI.Common;
using static LordaRio.UI.SqlSearchController;
using TinyPG.Sql;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Search page for the related SQL search mode; it reports its state to the host through its
    /// four events and the ICommonSqlSearchControl properties.
    /// </summary>
    public class UGSqlRelatedSearchControl : MiddleSearchControlClass, ICommonSqlSearchControl
    {
        #region Fields

        /// <summary>
        /// Record whose values prefill the key fields; it can be null when no record is given.
        /// </summary>
        private ItemInfo _item;
        /// <summary>
        /// Currently selected key group, holding the same list reference as one entry of
        /// DifferentFKeys; cmbForeignKeys_SelectedIndexChanged relies on that identity. Null when
        /// no key group exists.
        /// </summary>
        private List<ForeignKey> _fKeys;
        /// <summary>
        /// Node the search starts from; its obj_id is the target of the first request StartSearch
        /// builds.
        /// </summary>
        private NodeInfo _sourceNode;
        /// <summary>
        /// Shortcut keys parsed from the localized All/None captions; ProcessCmdKey combines them
        /// with Alt.
        /// </summary>
        private Keys _allHotKey, _noneHotKey;
        /// <summary>
        /// Reentrancy guard for tlpMain_Resize, because setting Height inside that handler can
        /// raise Resize again.
        /// </summary>
        private bool _preeventMainResize = false;
        /// <summary>
        /// Set by Clear so that emptying each field does not run the state checks once per field.
        /// </summary>
        private bool _skipSqlFieldValueChanged = false;
        /// <summary>
        /// Upper bound on fields per page; the value used is the smaller of this and the widest key
        /// group.
        /// </summary>
        private const int MaxFieldsCount = 3;
        private const int MinTablesCount = 5;
        private bool _clearEnable;
        /// <summary>
        /// English defaults, replaced by localized resources in InitializeStrings.
        /// </summary>
        private string _enterSearchParameters = "Please enter search parameters.";
        private string _searchCanBeSlow = "Warning: this search can be slow because it includes fields that are not indexed. Consider exporting the entire table and searching it locally." ;
        private string _invalidFields = "Warning: the values of the marked fields do not satisfy the formats or data types established for them. These fields will be excluded from the search.";

        #endregion // Fields

        #region Properties

        public event EventHandler AvailabilitySearchEstablished;
        public event EventHandler AvailabilityClearEstablished;
        public event EventHandler WarningStateEstablished;
        public event EventHandler HideSearchForm;

        /// <summary>
        /// One entry per distinct key from the SQL controller, each holding the keys GetSameKeys
        /// returned for it; entry i always matches combo box item i.
        /// </summary>
        public List<List<ForeignKey>> DifferentFKeys = new List<List<ForeignKey>>();
        /// <summary>
        /// Follows btSearch.Enabled, which only SetButtonsState changes after load.
        /// </summary>
        public bool SearchEnable { get { return btSearch.Enabled; } }
        /// <summary>
        /// Set by CheckClearState: true when at least one field holds a non-empty value.
        /// </summary>
        public bool ClearEnable { get { return _clearEnable; } }
        /// <summary>
        /// This mode never reports a warning.
        /// </summary>
        public CommonSqlSearchControl.WarningType WarningMsgType { get { return CommonSqlSearchControl.WarningType.None; } }
        public bool CanPrefill { get { return true; } }
        public UGSearchControl.SqlSearchMods SqlSearchMode { get { return UGSearchControl.SqlSearchMods.Related; } }
        public string EnterSearchParamsText { get { return _enterSearchParameters; } }
        public string SearchCanBeSlowText { get { return _searchCanBeSlow; } }
        public string InvalidFieldsText { get { return _invalidFields; } }
        
        #endregion // Properts

        #region Constructors

        /// <summary>
        /// Strings are read after InitializeComponent because they overwrite the captions the
        /// designer sets.
        /// </summary>
        public UGSqlRelatedSearchControl()
        {
            InitializeComponent();
            InitializeStrings();

            gbFields.SetDinamicallyHeight = true;
        }

        #endregion // Constructors

        #region Methods

        /// <summary>
        /// Prefixes every message with the class tag so log lines can be traced to this control.
        /// </summary>
        void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[UGSqlRelatedSearchControl]{0}", text), true);
        }
        
        private void InitializeStrings()
        {
            _enterSearchParameters = GetString("EnterSearchParameters");
            _searchCanBeSlow = GetString("SearchCanBeSlow");
            _invalidFields = GetString("InvalidFields");

            // Button captions come from the shared drsql section, not the RelatedSearch subsection
            // that GetString reads.
            btSearch.Text = ProductManager.ReadResource("App/Strings/SearchStrings/drsql/Search");
            btClose.Text = ProductManager.ReadResource("App/Strings/SearchStrings/drsql/Close");

            gbFields.SetGroupBoxText(GetString("Fields"));
            gbTable.SetGroupBoxText(GetString("Tables"));

            checkAll.Text = GetString("All");
            uncheckAll.Text = GetString("None");

            lForeignKeys.Text = GetString("SelectForeignKey");

            // Hotkeys are taken from the localized captions, so they follow the interface
            // language.
            CommonUtils.SetHotKeyFromText(checkAll.Text, ref _allHotKey);
            CommonUtils.SetHotKeyFromText(uncheckAll.Text, ref _noneHotKey);
        }

        /// <summary>
        /// Reads a string under the RelatedSearch resource section; for example, "Fields" reads
        /// App/Strings/SearchStrings/drsql/RelatedSearch/Fields.
        /// </summary>
        private string GetString(string path)
        {
            return ProductManager.ReadResource(string.Format("App/Strings/SearchStrings/drsql/RelatedSearch/{0}", path));
        }

        /// <summary>
        /// Keys and selector visibility are rebuilt only when the source node differs from
        /// PreviousLoadedNode. The panels reload in that case or whenever an item is passed, so
        /// reopening on the same node with a null item keeps the user's entries. PreviousLoadedNode
        /// is updated last so the comparisons above see the earlier node.
        /// </summary>
        public void LoadCurrentSearchData(ItemInfo item, NodeInfo sourceNode)
        {
            _item = item;
            _sourceNode = sourceNode;

            if (!Equals(PreviousLoadedNode, sourceNode))
            {
                LoadKeys();
                SetControlsVisibility();
            }

            if (!Equals(PreviousLoadedNode, sourceNode) || item != null)
                LoadSearchDataByKey();

            //Restore if search type is related
            var w = (UGWorkspace)mPublisher.Request(UGCommand.GetActivePageWorkspace, null, "");
            // Saved settings apply only when the active workspace's last search was of the related
            // type.
            if (w.SearchFormControlsSettings.SearchType == UGWorkspace.SearchFormSettings.TypeOfSearch.SqlRelated)
                RestoreControlsSettings(this, w.SearchFormControlsSettings.ControlsSettings);

            PreviousLoadedNode = sourceNode;
        }

        /// <summary>
        /// Does nothing when there are no keys, leaving the panels unchanged. The field panel shows
        /// only the first key's fields, while CreateRequest later looks up a value for each field
        /// of every key in the group.
        /// </summary>
        private void LoadSearchDataByKey()
        {
            if (_fKeys != null && _fKeys.Count > 0)
            {
                InitializeTablesList();

                //set fields to sqlTableField
                gbTable.ControlsPanel.LoadFields(_tablesList.ConvertAll<object>(obj => obj), null, TableField_CheckChanged);
                
                //set fields to simple field
                gbFields.ControlsPanel.LoadFields(_fKeys[0].Fields.ConvertAll<object>(obj => obj), SqlField_ValueChanged);
                
                // All tables start checked, so Search can enable as soon as one field value is
                // valid.
                gbTable.ControlsPanel.CheckAllFields(true);
                // For example, key groups whose first keys have 2, 4 and 1 fields give min(4, 3) =
                // 3 fields per page.
                gbFields.ControlsPanel.FieldsCountOnPage = Math.Min(GetMaxFieldsCountFromKeys(), MaxFieldsCount);

                LoadItem();
            }
        }

        /// <summary>
        /// Pushes _item's values into the field panel, which must already hold the fields loaded by
        /// LoadSearchDataByKey.
        /// </summary>
        private void LoadItem()
        {
            ((SqlSimpleFieldsPanel)gbFields.ControlsPanel).LoadValues(_item);
        }

        public void InitializeFieldsWidth()
        {
            gbTable.ControlsPanel.InitializeFieldsWidth();
            gbFields.ControlsPanel.InitializeFieldsWidth();
        }

        /// <summary>
        /// Rebuilds DifferentFKeys and the combo box in step: a key is added to both only when
        /// GetSameKeys returns at least one key, which keeps their indexes aligned.
        /// </summary>
        public void LoadKeys()
        {
            DifferentFKeys = new List<List<ForeignKey>>();

            cmbForeignKeys.Items.Clear();
            foreach (var fKey in mPublisher.SqlController.DifferentFKeys)
            {
                //search keys in same tables
                var keys = mPublisher.SqlController.GetSameKeys(fKey);

                if (keys.Count > 0)
                {
                    DifferentFKeys.Add(keys);
                    cmbForeignKeys.Items.Add(GetFieldsString(fKey.Fields));
                }
            }

            //select first item
            if (DifferentFKeys.Count > 0)
            {
                _fKeys = DifferentFKeys[0];
                // Setting SelectedIndex raises SelectedIndexChanged. _fKeys already references
                // DifferentFKeys[0], so the handler's reference check skips a second reload.
                cmbForeignKeys.SelectedIndex = 0;
            }
            else
                _fKeys = null;
        }

        /// <summary>
        /// Joins source field names in brackets, separated by ", "; fields Id and Code give "[Id],
        /// [Code]", and an empty sequence gives an empty string.
        /// </summary>
        public static string GetFieldsString(IEnumerable<RefKeyField> fields)
        {
            var s = string.Empty;
            var first = true;

            foreach (var field in fields)
            {
                if (first)
                {
                    s = string.Format("[{0}]", field.SourceField.Name);
                    first = false;
                }
                else
                    s += ", " + string.Format("[{0}]", field.SourceField.Name);
            }

            return s;
        }

        /// <summary>
        /// Measures only the first key of each group; returns 0 when DifferentFKeys is empty.
        /// </summary>
        public int GetMaxFieldsCountFromKeys()
        {
            int result = 0;
            foreach (List<ForeignKey> fKey in DifferentFKeys)
            {
                if (fKey[0].Fields.Count > result)
                    result = fKey[0].Fields.Count;
            }

            return result;
        }

        /// <summary>
        /// Replaces the prefill record and reloads the field values without rebuilding the panels.
        /// </summary>
        public void LoadItem(ItemInfo item)
        {
            _item = item;
            LoadItem();
        }

        /// <summary>
        /// The selector is hidden only when exactly one key group exists, since there is nothing to
        /// choose; it stays visible when there are none.
        /// </summary>
        private void SetControlsVisibility()
        {
            var visible = DifferentFKeys.Count != 1;
            lForeignKeys.Visible = visible;
            cmbForeignKeys.Visible = visible;
        }

        /// <summary>
        /// Groups _fKeys by table. Each key whose table node is found adds its field list to a
        /// TableId. When an equal TableId is already listed, the fields are appended to it instead,
        /// so a table referenced by two keys appears once with two field lists. Keys whose node
        /// lookup returns null are skipped.
        /// </summary>
        private void InitializeTablesList()
        {
            _tablesList.Clear();
            foreach (var fKey in _fKeys)
            {
                var node = (UGTreeNode)mPublisher.Request(UGCommand.GetNodeById, fKey.TableId, ControlOwned.Main.ToString());

                if (node != null)
                {
                    var table = new SqlTableFieldsPanel.TableId(fKey.TableId, node.NodeInfo.Name);
                    table.FieldsNames.Add(fKey.Fields);

                    bool alreadyLoaded = false;
                    foreach (var t in _tablesList)
                    {
                        if (t.Equals(table))
                        {
                            t.FieldsNames.Add(fKey.Fields);
                            alreadyLoaded = true;
                            break;
                        }
                    }

                    if (!alreadyLoaded)
                        _tablesList.Add(table);
                }
            }
        }

        /// <summary>
        /// Handles only Init: the first Init stores the controller, and later ones leave mPublisher
        /// unchanged.
        /// </summary>
        public void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                if (command == UGCommand.Init)
                {
                    if (mPublisher == null)
                        mPublisher = (UGController)obj;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "Notification Error: " + command.ToString() + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs for every value change in the field panel, except while Clear is emptying the
        /// fields.
        /// </summary>
        private void SqlField_ValueChanged(object sender, EventArgs e)
        {
            try
            {
                if (_skipSqlFieldValueChanged)
                    return;

                CheckCanSearch();
                CheckClearState();
            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "SqlField_ValueChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Raises the event on every call, even when the value has not changed, so the host must
        /// tolerate repeats.
        /// </summary>
        private void CheckClearState()
        {
            _clearEnable = HasNotEmptyFields();
            if (AvailabilityClearEstablished != null)
                AvailabilityClearEstablished(this, EventArgs.Empty);
        }

        private void TableField_CheckChanged(object sender, EventArgs e)
        {
            try
            {
                CheckCanSearch();

            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "TableField_CheckChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Search needs at least one valid field value and at least one checked table; a valid
        /// value with every table unchecked leaves Search disabled.
        /// </summary>
        public void CheckCanSearch()
        {
            //check fields
            bool canSearch = HasValidFields() && HasCheckedTables();
            SetButtonsState(canSearch);
        }

        /// <summary>
        /// Returns at the first valid field, and false for an empty panel; the cast requires every
        /// control in the list to be a SqlSimpleField.
        /// </summary>
        private bool HasValidFields()
        {
            foreach (var control in gbFields.ControlsPanel.ControlsList)
                if (((SqlSimpleField)control).IsValid())
                    return true;

            return false;
        }

        private bool HasCheckedTables()
        {
            foreach (var control in gbTable.ControlsPanel.ControlsList)
                if (((SqlTableField)control).IsChecked)
                    return true;

            return false;
        }

        private bool HasNotEmptyFields()
        {
            foreach (var control in gbFields.ControlsPanel.ControlsList)
            {
                if (!String.IsNullOrEmpty(((SqlSimpleField) control).Value))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// When called off the UI thread, the update is queued with BeginInvoke. The Enabled change
        /// and the event then run later on the control's thread, after this method has returned.
        /// </summary>
        private void SetButtonsState(bool enable)
        {
            MethodInvoker action = () =>
            {
                btSearch.Enabled = enable;
                if (AvailabilitySearchEstablished != null)
                    AvailabilitySearchEstablished(this, EventArgs.Empty);
            };

            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        private void btSearch_Click(object sender, EventArgs e)
        {
            try
            {
                StartSearch();

            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "StartSearch Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds one request holding a criterion group per key, with one equality criterion per
        /// key field. The text form ANDs the fields within a key and ORs the keys, so a key with
        /// fields A and B plus a key with field C gives "(A… AND B…) OR (C…)". With
        /// searchInSourceNode, the request targets the source node and uses SourceField ids and
        /// names; otherwise it uses referenced ids and names.
        /// </summary>
        private SqlSearchRequest CreateRequest(List<ForeignKey> fKeys, bool searchInSourceNode = false)
        {
            List<SqlSearchCriterion> sqlSearchCriterions = new List<SqlSearchCriterion>();
            // Only the first key's table node is looked up, and its id becomes the target of the
            // whole request.
            var id = searchInSourceNode ? _sourceNode.Description.obj_id : ((UGTreeNode)mPublisher.Request(UGCommand.GetNodeById, fKeys[0].TableId, ControlOwned.Main.ToString())).NodeInfo.Description.obj_id;
            var request = new SqlSearchRequest { Id = id, SqlSearchСriterions = sqlSearchCriterions };

            var tReqString = "";
            for (var i = 0; i < fKeys.Count; i++ )
            {
                var fKey = fKeys[i];
                var criteria = new SqlSearchCriterion { Сriterions = new List<mSqlSearchСriterion>() };
                var valueString = "";
                for (int j = 0; j < fKey.Fields.Count; j++ )
                {
                    var value = ((SqlSimpleFieldsPanel)gbFields.ControlsPanel).GetFieldValue(fKey.Fields[j]);
                    // The unescaped value goes into both the criterion and the text form, so the
                    // two stay consistent.
                    value = StringEscaper.UnescapeString(value);
                    var criterion = new mSqlSearchСriterion { condition = Conditions.Equals.Value, fieldId = searchInSourceNode ? fKey.Fields[j].SourceField.Id : fKey.Fields[j].RefId.ToString(), value = value };
                    criteria.Сriterions.Add(criterion);
                    if (j > 0) valueString += string.Format(" {0} ", TokenType.AND);
                    valueString += string.Format("{0}{1}{2}", searchInSourceNode ? fKey.Fields[j].SourceField.Name : fKey.Fields[j].RefName, Conditions.Equals.Value, value);
                }
                sqlSearchCriterions.Add(criteria);
                if (i > 0) tReqString += string.Format(" {0} ", TokenType.OR);
                tReqString += "(" + valueString + ")";
            }
            request.SqlRequest = tReqString;

            return request;
        }

        /// <summary>
        /// Delegates to the table panel, which decides what being checked means for a key.
        /// </summary>
        private bool TableIsChecked(ForeignKey fKey)
        {
            return ((SqlTableFieldsPanel)gbTable.ControlsPanel).TableIsChecked(fKey);
        }

        private void checkAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                gbTable.ControlsPanel.CheckAllFields(true);

            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "checkAll_LinkClicked Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void uncheckAll_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                gbTable.ControlsPanel.CheckAllFields(false);

            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "uncheckAll_LinkClicked Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// The All/None links sit inside tlpButtons, so once HideCommonControls hides it, this
        /// handler supplies Alt plus the hotkey to check or uncheck every table. While the links
        /// are visible, keys go straight to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                if (!tlpButtons.Visible)
                {
                    if (keyData == (Keys.Alt | _allHotKey))
                    {
                        gbTable.ControlsPanel.CheckAllFields(true);
                        return true;
                    }
                    if (keyData == (Keys.Alt | _noneHotKey))
                    {
                        gbTable.ControlsPanel.CheckAllFields(false);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "ProcessCmdKey Error: " + ex.Message + " " + ex.StackTrace);
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sizes the control to fit tlpMain: its height plus its top offset plus the border size
        /// (Height minus ClientSize.Height). For example, tlpMain 357 high at Y 0 with a 2-pixel
        /// border gives 359. The catch clears the guard so that a failure does not stop later
        /// resizes.
        /// </summary>
        private void tlpMain_Resize(object sender, EventArgs e)
        {
            try
            {
                if (_preeventMainResize)
                    return;

                _preeventMainResize = true;

                this.Height = tlpMain.Height + tlpMain.Location.Y + this.Height - this.ClientSize.Height;

                _preeventMainResize = false;
            }
            catch (Exception ex)
            {
                _preeventMainResize = false;
                Log(LogType.FILE, "tlpMain_Resize Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Hides this control's buttons and the All/None links for hosts that show their own.
        /// </summary>
        public void HideCommonControls()
        {
            tlpButtons.Visible = false;
        }

        /// <summary>
        /// Starts a search only when Search is enabled, so callers outside the button get the same
        /// validity checks.
        /// </summary>
        public override void CheckStartSearch()
        {
            if (btSearch.Enabled)
                StartSearch();
        }

        /// <summary>
        /// Creates list of requests and put it in SqlController 
        /// Makes 'search' tab if Current workspace is not Search workspace
        /// Creates WorkSpace for 'search' tab 
        /// Creates FillGrid if doesn't exist
        /// waits any search result from any asynchrtask and fills search tab with all at once
        /// </summary>
        public void StartSearch()
        {
            // Returns silently when the SQL library is not initialized; no request or tab is
            // created.
            if (!UGController.IsSqlDllInited)
            {
                return;
            }
            var requestsList = new List<SqlSearchRequest>();
            // Registered before the requests are added; requestsList is filled afterwards through
            // the same reference.
            var rSearch = new RelatedSearch { SourceNode = _sourceNode, RequestsList = requestsList };
            mPublisher.SqlController.RelatedWaitSearch = rSearch;

            //Add request for source node
            requestsList.Add(CreateRequest(new List<ForeignKey> { _fKeys[0] }, true));

            //Add requests for tables
            foreach (var fKeys in mPublisher.SqlController.GetSameTablesKeysList(_fKeys))
            {
                // A group is queried only when the table of its first key is checked in the panel.
                if (TableIsChecked(fKeys[0]))
                {
                    var r = CreateRequest(fKeys);
                    requestsList.Add(r);
                }
            }

            if (requestsList.Count > 0)
            {
                // When the active page is Main or lower, a new search tab is created and its
                // workspace fetched by SearchCounter; otherwise the current search page is reused
                // and its tree control cleared.
                var w = (UGWorkspace)mPublisher.Request(UGCommand.GetActivePageWorkspace, null, "");
                //Create SearchTab
                if (w.ControlOwned <= ControlOwned.Main)
                {
                    mPublisher.SqlController.AddSearchTab();
                    w = (UGWorkspace)mPublisher.Request(UGCommand.GetWorkspace, mPublisher.SqlController.SearchCounter, "");
                }
                else
                {
                    mPublisher.Notify(UGCommand.ClearCtrl, "UGTreeControl", mPublisher.SqlController.SearchCounter.ToString());
                }

                //Save search settings
                var controlsSettings = CollectControlsSettings(this);
                // Saved so that LoadCurrentSearchData can restore these controls when this
                // workspace is active again.
                w.SearchFormControlsSettings = new UGWorkspace.SearchFormSettings
                {
                    ControlsSettings = controlsSettings,
                    SearchType = UGWorkspace.SearchFormSettings.TypeOfSearch.SqlRelated,
                    SearchNode = (UGTreeNode)mPublisher.Request(UGCommand.GetNodeById, mPublisher.SqlController.SearchNode.Description.FullKey.Id, ControlOwned.Main.ToString())
                };

                //Set Search Status  
                var statusTxt = string.Format(ProductManager.ReadResource("App/Strings/SearchStrings/drsql/SqlSearch/SearchInProgress"), mPublisher.SqlController.SearchCounter);
                var ugStSearch = new LordaRio.ServiceClasses.UGStatusInfo(ServiceClasses.StatusMessagePriority.MP_SEARCH, -5, -5, statusTxt, false, mPublisher.SqlController.SearchCounter);
                mPublisher.SetStatus(ugStSearch);
            }

            //start search
            foreach (var request in requestsList)
            {
                // Every request of one search carries the SearchCounter value read after any tab
                // creation above.
                request.SqlRequestId = mPublisher.SqlController.SearchCounter;
                // save all IntKeys of Queries
                mPublisher.SqlController.RelatedSearchQueryIntKeys.Add(request.Id.IntKey);
                mPublisher.StartSqlSearch(request);
            }

            //hide form
            if (HideSearchForm != null)
                HideSearchForm(this, EventArgs.Empty);
            else
                HideAdvancedSearch();
        }

        /// <summary>
        /// Value-change handling is suppressed during the bulk clear, then both checks run once.
        /// </summary>
        public void Clear()
        {
            _skipSqlFieldValueChanged = true;
            foreach (var control in gbFields.ControlsPanel.ControlsList)
            {
                ((SqlSimpleField)control).Clear();
            }
            _skipSqlFieldValueChanged = false;
            CheckCanSearch();
            CheckClearState();
        }

        public void FocusControl()
        {
            Focus();
        }

        public void OnSqlTextChanged(string text) { }

        public void Prefill(ItemInfo itemInfo)
        {
            LoadItem( itemInfo);
        }

        /// <summary>
        /// Reloads only when the selection maps to a different list. The reference comparison
        /// avoids a duplicate reload after LoadKeys has already set _fKeys.
        /// </summary>
        private void cmbForeignKeys_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if( !ReferenceEquals(_fKeys,DifferentFKeys[cmbForeignKeys.SelectedIndex]) )
                {
                    _fKeys = DifferentFKeys[cmbForeignKeys.SelectedIndex];
                    LoadSearchDataByKey();
                    // Runs after the panels reload, so the newly loaded field controls get their
                    // widths.
                    InitializeFieldsWidth();
                    CheckCanSearch();
                    CheckClearState();                    
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FILE, "cmbForeignKeys_SelectedIndexChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Cleared and refilled in place by InitializeTablesList on every key change.
        /// </summary>
        private readonly List<SqlTableFieldsPanel.TableId> _tablesList = new List<SqlTableFieldsPanel.TableId>();

        /// <summary>
        /// Selects the combo entry whose group matches fKeys element by element, in order. The same
        /// keys in a different order, or no match, leave the selection unchanged. A match raises
        /// SelectedIndexChanged, which reloads the panels when the group differs.
        /// </summary>
        public void SelectTabByFKeys(List<ForeignKey> fKeys)
        {
            for (int i = 0; i < DifferentFKeys.Count; i++)
            {
                if (DifferentFKeys[i].Count == fKeys.Count)
                {
                    var find = true;
                    for (int j = 0; j < fKeys.Count; j++)
                    {
                        if (!fKeys[j].Equals(DifferentFKeys[i][j]))
                        {
                            find = false;
                            break;
                        }
                    }
                    if (find)
                    {
                        cmbForeignKeys.SelectedIndex = i;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Focuses the first field, if any exist, so typing can start at once.
        /// </summary>
        public void SelectFirstControl()
        {
            if (gbFields.ControlsPanel.ControlsList.Count > 0)
                gbFields.ControlsPanel.ControlsList[0].Focus();
        }

        #endregion // Methods

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tlpButtons;
        private Button btSearch;
        private Button btClose;
        private LinkLabel uncheckAll;
        private LinkLabel checkAll;
        private DynamicallyControlsGroupBox gbTable;
        private DynamicallyControlsGroupBox gbFields;
        private TableLayoutPanel tlpMain;
        private Label lForeignKeys;
        private ComboBox cmbForeignKeys;

        /// <summary>
        /// Disposes the designer container only on explicit disposal, then lets the base class
        /// release the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// tlpMain stacks label, selector, fields, tables and buttons in five rows, and only the
        /// tables row stretches to fill the remaining height.
        /// </summary>
        private void InitializeComponent()
        {
            this.tlpMain = new TableLayoutPanel();
            this.lForeignKeys = new Label();
            this.cmbForeignKeys = new ComboBox();
            this.gbFields = new DynamicallyControlsGroupBox();
            this.gbTable = new DynamicallyControlsGroupBox();
            this.tlpButtons = new TableLayoutPanel();
            this.btSearch = new Button();
            this.btClose = new Button();
            this.uncheckAll = new LinkLabel();
            this.checkAll = new LinkLabel();
            this.tlpMain.SuspendLayout();
            this.tlpButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // tlpMain
            // 
            this.tlpMain.AutoSize = true;
            this.tlpMain.ColumnCount = 1;
            this.tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpMain.Controls.Add(this.lForeignKeys, 0, 0);
            this.tlpMain.Controls.Add(this.cmbForeignKeys, 0, 1);
            this.tlpMain.Controls.Add(this.gbFields, 0, 2);
            this.tlpMain.Controls.Add(this.gbTable, 0, 3);
            this.tlpMain.Controls.Add(this.tlpButtons, 0, 4);
            this.tlpMain.Dock = DockStyle.Fill;
            this.tlpMain.Location = new Point(0, 0);
            this.tlpMain.Name = "tlpMain";
            this.tlpMain.RowCount = 5;
            this.tlpMain.RowStyles.Add(new RowStyle());
            this.tlpMain.RowStyles.Add(new RowStyle());
            this.tlpMain.RowStyles.Add(new RowStyle());
            this.tlpMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlpMain.RowStyles.Add(new RowStyle());
            this.tlpMain.Size = new Size(541, 357);
            this.tlpMain.TabIndex = 0;
            this.tlpMain.Resize += new EventHandler(this.tlpMain_Resize);
            // 
            // lForeignKeys
            // 
            this.lForeignKeys.AutoSize = true;
            this.lForeignKeys.Location = new Point(10, 10);
            this.lForeignKeys.Margin = new Padding(10, 10, 10, 3);
            this.lForeignKeys.Name = "lForeignKeys";
            this.lForeignKeys.Size = new Size(95, 13);
            this.lForeignKeys.TabIndex = 0;
            this.lForeignKeys.Text = "Select foreign key:";
            // 
            // cmbForeignKeys
            // 
            this.cmbForeignKeys.Dock = DockStyle.Fill;
            this.cmbForeignKeys.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbForeignKeys.FormattingEnabled = true;
            this.cmbForeignKeys.Location = new Point(10, 29);
            this.cmbForeignKeys.Margin = new Padding(10, 3, 10, 3);
            this.cmbForeignKeys.Name = "cmbForeignKeys";
            this.cmbForeignKeys.Size = new Size(521, 21);
            this.cmbForeignKeys.TabIndex = 1;
            this.cmbForeignKeys.SelectedIndexChanged += new EventHandler(this.cmbForeignKeys_SelectedIndexChanged);
            // 
            // gbFields
            // 
            this.gbFields.Dock = DockStyle.Fill;
            this.gbFields.Location = new Point(10, 63);
            this.gbFields.Margin = new Padding(10, 10, 10, 3);
            this.gbFields.Name = "gbFields";
            this.gbFields.PanelType = DynamicallyControlsGroupBox.PanelsType.SqlSimpleFields;
            this.gbFields.Size = new Size(521, 99);
            this.gbFields.TabIndex = 2;
            // 
            // gbTable
            // 
            this.gbTable.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.gbTable.Location = new Point(10, 168);
            this.gbTable.Margin = new Padding(10, 3, 10, 3);
            this.gbTable.Name = "gbTable";
            this.gbTable.PanelType = DynamicallyControlsGroupBox.PanelsType.SqlTables;
            this.gbTable.Size = new Size(521, 148);
            this.gbTable.TabIndex = 3;
            // 
            // tlpButtons
            // 
            this.tlpButtons.AutoSize = true;
            this.tlpButtons.ColumnCount = 4;
            this.tlpButtons.ColumnStyles.Add(new ColumnStyle());
            this.tlpButtons.ColumnStyles.Add(new ColumnStyle());
            this.tlpButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpButtons.ColumnStyles.Add(new ColumnStyle());
            this.tlpButtons.Controls.Add(this.btSearch, 2, 0);
            this.tlpButtons.Controls.Add(this.btClose, 3, 0);
            this.tlpButtons.Controls.Add(this.uncheckAll, 1, 0);
            this.tlpButtons.Controls.Add(this.checkAll, 0, 0);
            this.tlpButtons.Dock = DockStyle.Fill;
            this.tlpButtons.Location = new Point(3, 322);
            this.tlpButtons.Margin = new Padding(3, 3, 8, 6);
            this.tlpButtons.Name = "tlpButtons";
            this.tlpButtons.RowCount = 1;
            this.tlpButtons.RowStyles.Add(new RowStyle());
            this.tlpButtons.Size = new Size(530, 29);
            this.tlpButtons.TabIndex = 4;
            // 
            // btSearch
            // 
            this.btSearch.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btSearch.AutoSize = true;
            this.btSearch.Enabled = false;
            this.btSearch.Location = new Point(292, 3);
            this.btSearch.Name = "btSearch";
            this.btSearch.Size = new Size(115, 23);
            this.btSearch.TabIndex = 2;
            this.btSearch.Text = "&Search";
            this.btSearch.UseVisualStyleBackColor = true;
            this.btSearch.Click += new EventHandler(this.btSearch_Click);
            // 
            // btClose
            // 
            this.btClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btClose.AutoSize = true;
            this.btClose.DialogResult = DialogResult.Cancel;
            this.btClose.Location = new Point(413, 3);
            this.btClose.Margin = new Padding(3, 3, 2, 3);
            this.btClose.Name = "btClose";
            this.btClose.Size = new Size(115, 23);
            this.btClose.TabIndex = 3;
            this.btClose.Text = "&Close";
            this.btClose.UseVisualStyleBackColor = true;
            // 
            // uncheckAll
            // 
            this.uncheckAll.Anchor = AnchorStyles.Left;
            this.uncheckAll.AutoSize = true;
            this.uncheckAll.LinkColor = Color.Black;
            this.uncheckAll.Location = new Point(46, 8);
            this.uncheckAll.Margin = new Padding(10, 0, 3, 0);
            this.uncheckAll.Name = "uncheckAll";
            this.uncheckAll.Size = new Size(33, 13);
            this.uncheckAll.TabIndex = 1;
            this.uncheckAll.TabStop = true;
            this.uncheckAll.Text = "&None";
            this.uncheckAll.LinkClicked += new LinkLabelLinkClickedEventHandler(this.uncheckAll_LinkClicked);
            // 
            // checkAll
            // 
            this.checkAll.Anchor = AnchorStyles.Left;
            this.checkAll.AutoSize = true;
            this.checkAll.LinkColor = Color.Black;
            this.checkAll.Location = new Point(15, 8);
            this.checkAll.Margin = new Padding(15, 0, 3, 0);
            this.checkAll.Name = "checkAll";
            this.checkAll.Size = new Size(18, 13);
            this.checkAll.TabIndex = 0;
            this.checkAll.TabStop = true;
            this.checkAll.Text = "&All";
            this.checkAll.LinkClicked += new LinkLabelLinkClickedEventHandler(this.checkAll_LinkClicked);
            // 
            // UGSqlRelatedSearchControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Window;
            this.Controls.Add(this.tlpMain);
            this.Name = "UGSqlRelatedSearchControl";
            this.Size = new Size(541, 357);
            this.tlpMain.ResumeLayout(false);
            this.tlpMain.PerformLayout();
            this.tlpButtons.ResumeLayout(false);
            this.tlpButtons.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #region SpecificRelatedSearchParams - class in UD

        //Has all the parameters specified for a search by SQL Related
        public class SpecificRelatedSearchParams
        {
            public List<ForeignKey> Fkey;
            public ItemInfo Item;

            /// <summary>
            /// Holds the key group and record passed in; the list reference is stored as given.
            /// </summary>
            public SpecificRelatedSearchParams(List<ForeignKey> fKey, ItemInfo item)
            {
                Fkey = fKey;
                Item = item;
            }
        }

        #endregion 
    }
}
