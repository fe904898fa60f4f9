using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// What the SQL search form needs from a search page that brings its own controls (the
    /// related-data page).
    /// </summary>
    public interface ICommonSqlSearchControl
    {
        event EventHandler AvailabilitySearchEstablished;
        event EventHandler AvailabilityClearEstablished;
        event EventHandler WarningStateEstablished;
        event EventHandler HideSearchForm;

        bool SearchEnable { get; }
        bool ClearEnable { get; }
        CommonSqlSearchControl.WarningType WarningMsgType { get; }
        bool CanPrefill { get; }
        UGSearchControl.SqlSearchMods SqlSearchMode { get; }

        void LoadCurrentSearchData(ItemInfo item, NodeInfo sourceNode);
        void InitializeFieldsWidth();
        void HideCommonControls();
        void StartSearch();
        void Clear();
        void Prefill(ItemInfo itemInfo);
        void SelectFirstControl();
        void Notification(UGCommand command, object obj, string toElement = "");
    }

    /// <summary>
    /// The search of SQL sources. In the Simplified mode the condition typed in the search box is
    /// searched; in the SearchForm mode a pop-up offers three pages: fields of the current table
    /// (one condition per field), a free condition, and the rows related to a row through its
    /// foreign keys. A search opens a search tab and sends one request to the engine.
    /// </summary>
    public class CommonSqlSearchControl : MiddleSearchControlClass
    {
        /// <summary>
        /// Which warning a search page shows.
        /// </summary>
        public enum WarningType
        {
            None,
            EnterParameters,
            SlowSearch,
            InvalidFields
        }

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly TabPage _fieldsPage = new TabPage();
        private readonly TabPage _queryPage = new TabPage();
        private readonly TabPage _relatedPage = new TabPage();
        private readonly FlowLayoutPanel _fieldsPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        private readonly TextBox _queryBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical };
        private readonly Label _lWarning = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 32, ForeColor = Color.Firebrick };
        private readonly Button _btSearch = new Button { AutoSize = true };
        private readonly Button _btClear = new Button { AutoSize = true };
        private readonly Button _btClose = new Button { AutoSize = true };
        private readonly UGSqlRelatedSearchControl _related = new UGSqlRelatedSearchControl { Dock = DockStyle.Fill };
        private string _sqlText = string.Empty;

        public CommonSqlSearchControl()
        {
            Size = new Size(460, 340);
            Padding = new Padding(4);
            _fieldsPage.Controls.Add(_fieldsPanel);
            _queryPage.Controls.Add(_queryBox);
            _relatedPage.Controls.Add(_related);
            _tabs.TabPages.AddRange(new[] { _fieldsPage, _queryPage });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { _btClose, _btClear, _btSearch });
            Controls.Add(_tabs);
            Controls.Add(_lWarning);
            Controls.Add(buttons);

            _related.HideCommonControls();
            _related.HideSearchForm += (s, e) => HideForm();
            _related.AvailabilitySearchEstablished += (s, e) => UpdateState();
            _btSearch.Click += (s, e) => StartSearch();
            _btClear.Click += (s, e) => ClearPage();
            _btClose.Click += (s, e) => HideForm();
            _queryBox.TextChanged += (s, e) => UpdateState();
            _tabs.SelectedIndexChanged += (s, e) => UpdateState();

            InitializeAdvancedSearchForm();
            InitializeStrings();
        }

        private void InitializeStrings()
        {
            _fieldsPage.Text = GetString("FieldsTab");
            _queryPage.Text = GetString("QueryTab");
            _relatedPage.Text = GetString("RelatedTab");
            _btSearch.Text = ProductManager.ReadResource("App/Strings/SearchStrings/drsql/Search");
            _btClose.Text = ProductManager.ReadResource("App/Strings/SearchStrings/drsql/Close");
            _btClear.Text = GetString("Clear");
        }

        private static string GetString(string name)
        {
            return ProductManager.ReadResource("App/Strings/CommonSqlSearchControl/" + name);
        }

        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[CommonSqlSearchControl]{0}", text), false);
        }

        /// <summary>
        /// Subscribes to the field list of the SQL controller (called once the controller is
        /// initialised).
        /// </summary>
        public void InitDelegates()
        {
            if (mPublisher == null || mPublisher.SqlController == null)
            {
                return;
            }
            mPublisher.SqlController.FieldsChanged -= SqlController_FieldsChanged;
            mPublisher.SqlController.FieldsChanged += SqlController_FieldsChanged;
        }

        private void SqlController_FieldsChanged(object sender, EventArgs e)
        {
            MethodInvoker load = LoadFields;
            if (InvokeRequired)
            {
                BeginInvoke(load);
            }
            else
            {
                load();
            }
        }

        /// <summary>
        /// One row per searchable field of the current table.
        /// </summary>
        private void LoadFields()
        {
            _fieldsPanel.Controls.Clear();
            foreach (var field in mPublisher.SqlController.Fields)
            {
                var row = new SqlField(field, true);
                row.ValueChanged += (s, e) => UpdateState();
                row.InitializeFieldWidth(_fieldsPanel.ClientSize.Width - 6, true);
                _fieldsPanel.Controls.Add(row);
            }
            UpdateState();
        }

        private IEnumerable<SqlField> FieldRows
        {
            get { return _fieldsPanel.Controls.OfType<SqlField>(); }
        }

        /// <summary>
        /// The condition of the open page: the checked field rows joined by AND, or the typed
        /// condition.
        /// </summary>
        private string FormQuery
        {
            get
            {
                if (_tabs.SelectedTab == _queryPage)
                {
                    return _queryBox.Text.Trim();
                }
                return string.Join(" AND ", FieldRows.Select(r => r.GetCondition()).Where(c => c.Length > 0));
            }
        }

        private void UpdateState()
        {
            if (mPublisher == null || mPublisher.SqlController == null)
            {
                return;
            }
            if (_tabs.SelectedTab == _relatedPage)
            {
                _btSearch.Enabled = _related.SearchEnable;
                _lWarning.Text = string.Empty;
                return;
            }
            var query = FormQuery;
            var valid = mPublisher.SqlController.IsValidQuery(query);
            _btSearch.Enabled = valid;
            _lWarning.Text = string.IsNullOrEmpty(query) ? GetString("EnterSearchParameters") : valid ? string.Empty : GetString("InvalidQuery");
            if (_tabs.SelectedTab == _fieldsPage && SearchFormVisible)
            {
                mPublisher.Notify(UGCommand.SearchFormTextChanged, query, "");
            }
        }

        private void ClearPage()
        {
            if (_tabs.SelectedTab == _relatedPage)
            {
                _related.Clear();
                return;
            }
            if (_tabs.SelectedTab == _queryPage)
            {
                _queryBox.Clear();
                return;
            }
            foreach (var row in FieldRows)
            {
                row.Value = string.Empty;
                row.SetControlCheckState(false);
            }
        }

        private void HideForm()
        {
            PreventCloseOnLoseFocus = false;
            if (SearchFormVisible)
            {
                HideAdvancedSearch();
            }
        }

        /// <summary>
        /// Takes the condition typed in the search box.
        /// </summary>
        public void OnSqlTextChanged(string text)
        {
            _sqlText = text ?? string.Empty;
        }

        /// <summary>
        /// Starts the search of the mode: the search box condition in the Simplified mode, else
        /// the open page of the form.
        /// </summary>
        public void StartSearch()
        {
            if (!UGController.IsSqlDllInited || mPublisher == null)
            {
                return;
            }
            if (UGSearchControl.SqlSearchMode == UGSearchControl.SqlSearchMods.Simplified && !SearchFormVisible)
            {
                StartQuerySearch(_sqlText, UGWorkspace.SearchFormSettings.TypeOfSearch.SqlQuery);
                return;
            }
            if (_tabs.SelectedTab == _relatedPage)
            {
                _related.StartSearch();
                return;
            }
            StartQuerySearch(FormQuery, _tabs.SelectedTab == _queryPage
                ? UGWorkspace.SearchFormSettings.TypeOfSearch.SqlQuery
                : UGWorkspace.SearchFormSettings.TypeOfSearch.SqlSimplefield);
        }

        private void StartQuerySearch(string query, UGWorkspace.SearchFormSettings.TypeOfSearch type)
        {
            var sql = mPublisher.SqlController;
            if (sql.SearchNode == null || !sql.IsValidQuery(query))
            {
                Log(LogType.Info, "StartSearch: no table or invalid query " + query);
                return;
            }
            var request = new SqlSearchRequest
            {
                Id = sql.SearchNode.Description.obj_id,
                SqlSearchСriterions = sql.CreateSqlSearchСriterionsList(sql.CreateTreeForBackEnd(query)),
                SqlRequest = query
            };

            var w = (UGWorkspace)mPublisher.Request(UGCommand.GetActivePageWorkspace, null, "");
            if (w.ControlOwned <= ControlOwned.Main)
            {
                sql.AddSearchTab();
                w = (UGWorkspace)mPublisher.Request(UGCommand.GetWorkspace, sql.SearchCounter, "");
            }
            else
            {
                mPublisher.Notify(UGCommand.ClearCtrl, "UGTreeControl", sql.SearchCounter.ToString());
            }
            if (w != null)
            {
                w.SearchFormControlsSettings = new UGWorkspace.SearchFormSettings
                {
                    ControlsSettings = CollectControlsSettings(this),
                    SearchType = type,
                    SearchNode = (UGTreeNode)mPublisher.Request(UGCommand.GetNodeById, sql.SearchNode.Description.FullKey.Id, ControlOwned.Main.ToString())
                };
            }
            var statusTxt = string.Format(ProductManager.ReadResource("App/Strings/SearchStrings/drsql/SqlSearch/SearchInProgress"), sql.SearchCounter);
            mPublisher.SetStatus(new UGStatusInfo(StatusMessagePriority.MP_SEARCH, -5, -5, statusTxt, false, sql.SearchCounter));

            request.SqlRequestId = sql.SearchCounter;
            mPublisher.StartSqlSearch(request);
            HideForm();
        }

        public void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                switch (command)
                {
                    case UGCommand.SetPublisher:
                    case UGCommand.Init:
                        if (mPublisher == null && obj is UGController)
                        {
                            mPublisher = (UGController)obj;
                            _related.Notification(UGCommand.Init, obj);
                        }
                        break;
                    case UGCommand.ShowAdvancedSearch:
                        if (UGController.IsSqlDllInited && obj is AdvancedSearchShowProps)
                        {
                            ShowSearchForm((AdvancedSearchShowProps)obj);
                        }
                        break;
                    case UGCommand.HideAdvancedSearch:
                        HideForm();
                        break;
                    case UGCommand.SelectNextTabInSearchControl:
                        _tabs.SelectedIndex = (_tabs.SelectedIndex + 1) % _tabs.TabCount;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        public object Query(UGCommand command, object obj, string toElement = "")
        {
            switch (command)
            {
                case UGCommand.IsRelatedSqlTabSelected:
                    return SearchFormVisible && _tabs.SelectedTab == _relatedPage;
                case UGCommand.IsSqlQueryTabSelected:
                    return SearchFormVisible && _tabs.SelectedTab == _queryPage;
                case UGCommand.IsSearchControlShow:
                    return SearchFormVisible;
            }
            return null;
        }

        /// <summary>
        /// Opens the form: with related-search parameters on the related page for that row and
        /// keys, with a row on the fields page filled from it, otherwise (SearchForm mode only) on
        /// the page used last.
        /// </summary>
        private void ShowSearchForm(AdvancedSearchShowProps props)
        {
            var specific = props.SpecificSearchId;
            if (specific == null && UGSearchControl.SqlSearchMode != UGSearchControl.SqlSearchMods.SearchForm)
            {
                return;
            }
            if (_fieldsPanel.Controls.Count == 0 && mPublisher.SqlController.SearchNode != null)
            {
                LoadFields();
            }
            var related = specific as UGSqlRelatedSearchControl.SpecificRelatedSearchParams;
            if (related != null)
            {
                if (!_tabs.TabPages.Contains(_relatedPage))
                {
                    _tabs.TabPages.Add(_relatedPage);
                }
                _tabs.SelectedTab = _relatedPage;
                _related.LoadCurrentSearchData(related.Item, mPublisher.SqlController.SearchNode);
                _related.SelectTabByFKeys(related.Fkey);
                _related.Prefill(related.Item);
                _related.InitializeFieldsWidth();
            }
            else if (specific is ItemInfo)
            {
                Prefill((ItemInfo)specific);
                _tabs.SelectedTab = _fieldsPage;
            }

            if (SearchFormVisible)
            {
                return;
            }
            AdvancedSearchForm.Owner = Application.OpenForms[0];
            AdvancedSearchForm.Size = props.Size.Width > 0 && props.Size.Height > 0 ? props.Size : DefaultSize;
            AdvancedSearchForm.Location = props.Location.X != -1 && props.Location.Y != -1
                ? props.Location
                : (Point)mPublisher.Request(UGCommand.GetComboBoxLocation, null, "");
            UpdateState();
            AdvancedSearchForm.Show(Application.OpenForms[0]);
            if (props.IsContext || specific != null)
            {
                AdvancedSearchForm.Activate();
            }
        }

        /// <summary>
        /// Fills the field rows with the values of the row (fields of the same name).
        /// </summary>
        private void Prefill(ItemInfo item)
        {
            foreach (var row in FieldRows)
            {
                var data = item.Data.FirstOrDefault(f => f.Name == row.KeyField.Name);
                row.Value = data != null ? data.Text : string.Empty;
                row.ConditionIndex = 0;
                row.SetControlCheckState(data != null && !string.IsNullOrEmpty(data.Text));
            }
        }
    }
}
