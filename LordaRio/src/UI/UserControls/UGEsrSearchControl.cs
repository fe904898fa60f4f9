/*
 * Provides a WinForms search panel where the user fills in words that must or must not appear,
 * sender, recipient, subject, a date range, an attachment flag and a whole-words flag, and picks
 * the tree nodes to search in. Every field edit goes through OnFieldChanged, which rebuilds the
 * query with GetSearchQuery and sends it through mPublisher. The search scope lives in
 * _selectedNodes; the additional-mailboxes checkbox either widens it with mailboxes requested from
 * mPublisher, saving the prior choice in _originalSelectedNodes first, or puts that saved choice
 * back. Either way the new node list is then published. Realtime index completion is handed to a
 * new thread so the caller is not blocked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI.UserControls
{
    using AsyncClient;
    using AsyncClient.SearchSystem;
    using System.Threading;

    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        private Searcher _searcher;
        public const int EntireDbMailboxesLimit = -1;
        public const int MailboxesCountWarningLimit = 10;
        private Thread _searchThread;
        /// <summary>
        /// Volatile, so a write made on one thread is seen by reads on another without a lock.
        /// </summary>
        private volatile bool _stopSearchFlag;
        /// <summary>
        /// Eight digits, year then month then day, with no separators.
        /// </summary>
        private const string SearchFieldDateFormat = "yyyyMMdd";
        /// <summary>
        /// Same layout as the date format, followed by two digits each for hour, minute and second.
        /// </summary>
        private const string SearchFieldDateTimeFormat = "yyyyMMddHHmmss";
        private bool _isSearching;
        private int _searchIndex;
        private int _currentWorkspaceId;
        private ItemRequestManager _itemRequestManager;
        private bool _suppressOnFieldChanged;
        private FindQuery _lastUserExtendedSearchQuery;

        #region Designer Fields

        private System.ComponentModel.IContainer components;
        private ToolTip bSortToolTip;
        private Panel panel1;
        private Panel SearchInPanel;
        private TableLayoutPanel tableLayoutPanel1;
        private RichTextBox50W tSearchIn;
        private CheckBox cbAdditionalMailboxes;
        private Button bSearchIn;
        private Label lDateRange;
        private CheckBox cbHasAttach;
        private TextBox tSubject;
        private Label lTo;
        private Label lHasWords;
        private Label lSubject;
        private TextBox tTo;
        private TextBox tHasWords;
        private Label lDoesntHave;
        private Label lFrom;
        private TextBox tDoesntHave;
        private TextBox tFrom;
        private TableLayoutPanel dateLayoutPanel;
        private UGDateTimePicker dtTo;
        private Label lDateTo;
        private UGDateTimePicker dtFrom;
        private TableLayoutPanel buttonsLayoutPanel;
        private Button bStartSearch;
        private Button bClearAll;
        private TableLayoutPanel messagesLayoutPanel;
        private CheckBox cbFindWholeWords;

        #endregion  //Designer Fields

        #region Private Fields

        /// <summary>
        /// Initial count 1 and maximum 1, so only one holder at a time; a Release beyond the
        /// maximum throws SemaphoreFullException.
        /// </summary>
        private readonly Semaphore _searchSemaphore = new Semaphore(1, 1);
        private FindQuery _currentQuery = new FindQuery();
        private readonly SelectedNodesMap _selectedNodes = new SelectedNodesMap();
        /// <summary>
        /// Nodes that AddAdditionalMailboxes put into the scope, so that RemoveAdditionalMailboxes
        /// can take exactly those back out.
        /// </summary>
        private readonly List<UGTreeNode> _additionalMailboxes = new List<UGTreeNode>();
        /// <summary>
        /// Snapshot of _selectedNodes taken before mailboxes are added; RemoveAdditionalMailboxes
        /// restores any of its nodes that are no longer present.
        /// </summary>
        private readonly List<UGTreeNode> _originalSelectedNodes = new List<UGTreeNode>();
        private readonly List<FindQuery> _searchQueryList = new List<FindQuery>();
        private string _locationColumnTitle = "Location";
        private readonly List<Dictionary<DataId, Dictionary<ObjId, bool>>> _nodesCheckList = new List<Dictionary<DataId, Dictionary<ObjId, bool>>>();
        private readonly object _syncObjSort = new object();
        private readonly List<SearchItemFullInfo> _waitingItems = new List<SearchItemFullInfo>();
        private readonly List<SearchInfoMap> _searchItemMap = new List<SearchInfoMap>();
        private readonly List<Dictionary<DataId, ObjIdMap>> _nodesItemsMap = new List<Dictionary<DataId, ObjIdMap>>();
        private readonly List<SearchProperties> _searchPropsList = new List<SearchProperties>();
        private bool _acceptNotify = true;
        private readonly List<NotificationMessage> _messages = new List<NotificationMessage>();
        private readonly object _syncObjSetSelectedNodes = new object();
        /// <summary>
        /// Holds the checkbox state, but only changes in the checkbox handler when the main tree's
        /// selected node is not a root; OnControllerInited also sets it.
        /// </summary>
        private bool _additionalMailboxesLastState = true;
        #endregion  //Private Fields

        #region Properties

        public bool IsScopeUserDefined { get; private set; }

        public TinyPG.Glike.Parser QueryParser { get; private set; }

        public TinyPG.Glike.Scanner QueryScanner { get; private set; }

        public string QueryString { get; set; }

        public bool IncludeAdditionalMailboxes
        {
            // Setting Checked to a different value raises CheckedChanged, which adds or removes
            // the additional mailboxes right away.
            get { return cbAdditionalMailboxes.Checked; }
            set { cbAdditionalMailboxes.Checked = value; }
        }

        public bool FindWholeWordsOnly
        {
            // True only when the checkbox is ticked and the publisher option is on, so reading the
            // property after setting it to true can still give false.
            get { return cbFindWholeWords.Checked && mPublisher.FindWholeWordsOption; }
            set { cbFindWholeWords.Checked = value; }
        }
        #endregion  //Properties
        #region Constructors
        public UGEsrSearchControl()
        {
            InitializeComponent();
            var tmp = Handle; // Creates handle for this control to avoid first invoke exception 

            // The parser is built on this same scanner instance, so the two must be created
            // together in this order.
            QueryScanner = new TinyPG.Glike.Scanner();
            QueryParser = new TinyPG.Glike.Parser(QueryScanner);
            
            SearchInPanel.Paint += SearchInPanel_Paint;
            Dock = DockStyle.Fill;
            // Set before the CheckedChanged handler is attached further down, so this assignment
            // never triggers AddAdditionalMailboxes.
            cbAdditionalMailboxes.Checked = true;
            InitializeAdvancedSearchForm();
            InitializeStrings();
            if (!Application.RenderWithVisualStyles)
            {
                // SetColors, called later in this constructor, assigns BackColor for these three
                // buttons again.
                bClearAll.BackColor = bSearchIn.BackColor = bStartSearch.BackColor = SystemColors.ButtonFace;
            }
            // Stays disabled until a field change runs CheckClearAllState.
            bClearAll.Enabled = false;
            #region Subscription of events

            cbAdditionalMailboxes.CheckedChanged += cbAdditionalMailboxes_CheckedChanged;
            // Handlers run in the order they are attached: OnFieldChanged runs first, then
            // tHasWords_TextChanged, so the attachment warning decided by the text check is the
            // last one sent.
            tHasWords.TextChanged += OnFieldChanged;
            tHasWords.TextChanged += tHasWords_TextChanged;
            tDoesntHave.TextChanged += OnFieldChanged;
            tDoesntHave.TextChanged += tDoesntHave_TextChanged;
            tFrom.TextChanged += OnFieldChanged;
            tTo.TextChanged += OnFieldChanged;
            cbHasAttach.CheckedChanged += OnFieldChanged;
            tSubject.TextChanged += OnFieldChanged;
            dtFrom.ValueChanged += OnFieldChanged;
            dtFrom.ValueChanged += dtFrom_ValueChanged;
            dtTo.ValueChanged += OnFieldChanged;

            #endregion

            // _defaultSize is reduced later in OnControllerInited for each checkbox that is
            // hidden.
            _defaultSize.Height = Height + 2;
           
            // Field handlers are already attached here; if mPublisher is not set yet,
            // OnFieldChanged returns early on any event these resets raise.
            dtFrom.Reset();
            dtTo.Reset();
            messagesLayoutPanel.RowStyles.Clear();
            messagesLayoutPanel.Controls.Clear();
            ClearMessages();
            SetColors();
            SetFontSettings();

            tHasWords.ContextMenuStrip = UGController.TextBoxMenu;
            tDoesntHave.ContextMenuStrip = UGController.TextBoxMenu;
            tSubject.ContextMenuStrip = UGController.TextBoxMenu;
            tFrom.ContextMenuStrip = UGController.TextBoxMenu;
            tTo.ContextMenuStrip = UGController.TextBoxMenu;
        }
        #endregion

        private void SetFontSettings()
        {
            // The Font(FontFamily, float) constructor uses the regular style, so any bold or
            // italic style on the old font is dropped.
            Font = new Font(Font.FontFamily, Resources.Common.FontSize);
        }

        private void SetColors()
        {
            AdvancedSearchForm.BackColor = Resources.Colors.SearchControlBackColor;
            tSearchIn.BackColor = Resources.Colors.TextBoxDisabledBackColor;
            tHasWords.BackColor = Resources.Colors.TextBoxBackColor;
            tDoesntHave.BackColor = Resources.Colors.TextBoxBackColor;
            tFrom.BackColor = Resources.Colors.TextBoxBackColor;
            tTo.BackColor = Resources.Colors.TextBoxBackColor;
            tSubject.BackColor = Resources.Colors.TextBoxBackColor;
            dtFrom.BackColor = Resources.Colors.TextBoxBackColor;
            dtTo.BackColor = Resources.Colors.TextBoxBackColor;
            bStartSearch.BackColor = Resources.Colors.ButtonBackColor;
            bClearAll.BackColor = Resources.Colors.ButtonBackColor;
            bSearchIn.BackColor = Resources.Colors.ButtonBackColor;

            ForeColor = Resources.Colors.FontColor;
            tSearchIn.ForeColor = Resources.Colors.FontColor;
            tHasWords.ForeColor = Resources.Colors.FontColor;
            tDoesntHave.ForeColor = Resources.Colors.FontColor;
            tFrom.ForeColor = Resources.Colors.FontColor;
            tTo.ForeColor = Resources.Colors.FontColor;
            tSubject.ForeColor = Resources.Colors.FontColor;
            dtFrom.ForeColor = Resources.Colors.FontColor;
            dtTo.ForeColor = Resources.Colors.FontColor;
        }

        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[UGEsrSearchControl]{0}", text), true);
        }

        private void SearchInPanel_Paint(object sender, PaintEventArgs e)
        {
            var rect = SearchInPanel.ClientRectangle;
            // DrawRectangle with a one-pixel pen covers width+1 pixels; for a 100x30 client area,
            // the shrunk rectangle spans pixels 0 to 99 and 0 to 29 and stays inside the panel.
            rect.Width--;
            rect.Height--;
            e.Graphics.DrawRectangle(SystemPens.ControlDark, rect);
        }

        private void dtFrom_ValueChanged(object sender, EventArgs e)
        {
        }

        private void cbAdditionalMailboxes_CheckedChanged(object sender, EventArgs e)
        {
            if (mPublisher != null)
            {
                // Asks the publisher for the main tree's selected node; the remembered state is
                // only updated when that node exists and is not a root.
                var node = (UGTreeNode)mPublisher.Request(UGCommand.GetSelectedNode, null, ControlOwned.Main.ToString());
                if (node != null && !UGTree.NodeIsRoot(node))
                {
                    _additionalMailboxesLastState = cbAdditionalMailboxes.Checked;
                }
            }
            // Passes true for both flags: the current scope is snapshotted first, and the result
            // is published as the scope itself rather than as additional nodes.
            if (cbAdditionalMailboxes.Checked)
                AddAdditionalMailboxes(true, true);
            else
                RemoveAdditionalMailboxes();
        }

        /// <summary>
        /// Keeps list1 order and its duplicates, matching by EqualsId with a nested scan; for list1
        /// [A, B, C] and list2 [C, A] the result is [A, C].
        /// </summary>
        private List<UGTreeNode> IntersectNodeLists(ICollection<UGTreeNode> list1, ICollection<UGTreeNode> list2)
        {
            var intersectedList = new List<UGTreeNode>();
            foreach (var node1 in list1)
            {
                var sameFound = false;
                foreach (var node2 in list2)
                {
                    if (node1.EqualsId(node2))
                    {
                        sameFound = true;
                        break;
                    }
                }
                if (sameFound)
                {
                    intersectedList.Add(node1);
                }
            }
            return intersectedList;
        }

        /// <summary>
        /// Complement of IntersectNodeLists: with list1 [A, B, C] and list2 [C, A] it returns [B];
        /// an empty list2 returns all of list1.
        /// </summary>
        private List<UGTreeNode> SubstractNodeLists(ICollection<UGTreeNode> list1, ICollection<UGTreeNode> list2)
        {
            var substractedList = new List<UGTreeNode>();
            foreach (var node1 in list1)
            {
                var sameFound = false;
                foreach (var node2 in list2)
                {
                    if (node1.EqualsId(node2))
                    {
                        sameFound = true;
                        break;
                    }
                }
                if (!sameFound)
                {
                    substractedList.Add(node1);
                }
            }
            return substractedList;
        }

        private void RemoveAdditionalMailboxes()
        {
            // Nodes are matched by EqualsId to find the added mailboxes, then removed from the map
            // by NodeIntId.
            var intersectedList = IntersectNodeLists(_selectedNodes, _additionalMailboxes);
            foreach (var node in intersectedList)
            {
                if (_selectedNodes.Contains(node.NodeIntId))
                {
                    _selectedNodes.Remove(node.NodeIntId);
                }
            }
            var substractedList = SubstractNodeLists(_originalSelectedNodes, _selectedNodes);
            // Inserting at index 0 while walking backwards keeps the original order: for [X, Y], Y
            // goes in first, then X ends up before it, giving [X, Y, ...].
            for (var i = substractedList.Count - 1; i >= 0; i--)
            {
                _selectedNodes.Insert(0, substractedList[i]);
            }
          
            // Cleared only after the restore above, because the intersection step reads this list.
            _additionalMailboxes.Clear();
            // The first argument is true here and false in AddAdditionalMailboxes; the command
            // depends on whether the user set the scope explicitly.
            mPublisher.Notify(IsScopeUserDefined ? UGCommand.SetSelectedNodes : UGCommand.SetSelectedNodesInfo,
                new SetSelectedNodesParams(true, new List<UGTreeNode>(_selectedNodes)));
        }

        private void AddAdditionalMailboxes(bool saveCurrentSelection, bool selfNotify)
        {
            // Rebuilt from scratch on every call; the snapshot is only replaced when
            // saveCurrentSelection is true, so a call with false keeps the older original
            // selection.
            _additionalMailboxes.Clear();
            if (saveCurrentSelection)
            {
                _originalSelectedNodes.Clear();
                _originalSelectedNodes.AddRange(_selectedNodes);
            }
            var mailboxes = (List<UGTreeNode>)mPublisher.Request(UGCommand.GetMailboxes, null, ControlOwned.Main.ToString());
            // When the publisher returns no list, the method stops here: the additional list is
            // empty and nothing is published.
            if (mailboxes == null)
                return;
            // Only the mailboxes that hold none of the chosen nodes and lie under none of them are
            // added: a chosen folder stays the scope as chosen instead of being widened to its
            // mailbox, and a chosen root already stands for the whole file.
            foreach (var node in _selectedNodes)
                mailboxes.RemoveAll(m => UGTreeControl.CheckNodeParent(node, m.NodeInfo.Description.obj_id) || UGTreeControl.CheckNodeParent(m, node.NodeInfo.Description.obj_id));
            // Collects selected nodes that end up being dropped from the scope once the checks
            // below are done.
            var parentSelectedNodes = new List<UGTreeNode>();
            foreach (var mailbox in mailboxes)
            {
                var mailboxId = mailbox.NodeInfo.Description.Id;
                var sameFound = false;
                foreach (var selectedMailbox in _selectedNodes)
                {
                    if (selectedMailbox.NodeInfo.Description.Id == mailboxId)
                    {
                        sameFound = true;
                        break;
                    }
                }
                // Each remaining mailbox is recorded as additional, even one whose Id is already
                // selected, but it is added to the scope only once.
                _additionalMailboxes.Add(mailbox);
                if (!sameFound)
                {    
                    _selectedNodes.Add(mailbox);
                }
            }
            //parent nodes control
            foreach (var selectedNode in _selectedNodes)
            {
                // Only nodes below the first tree level are checked against the remaining
                // mailboxes.
                if (!UGTree.IsFirstLevelNode(selectedNode))
                {
                    foreach (var mailbox in mailboxes)
                    {
                        if (UGTreeControl.CheckNodeParent(selectedNode, mailbox.NodeInfo.Description.obj_id))
                            parentSelectedNodes.Add(selectedNode);
                    }
                }
            }
            //child nodes control
            foreach (var searchProps in _searchPropsList)
            {
                if (searchProps.Query != null)
                {
                    foreach (var folder in searchProps.Query.FindIn)
                    {
                        switch (folder.Type)
                        {
                            // Only FindIn entries whose Type is 1 are handled; all other types are
                            // skipped.
                            case 1:
                            {
                                    var added = false;
                                    foreach (var selectedNode in _selectedNodes)
                                    {
                                        // The scan stops at the first selected node whose Id
                                        // equals the folder's Id, so nodes after it are not tested
                                        // for being under the folder.
                                        if (UGTreeControl.CheckNodeParent(selectedNode, folder))
                                            parentSelectedNodes.Add(selectedNode);

                                        if (selectedNode.NodeInfo.Description.Id == folder.Id)
                                        {
                                            added = true;
                                            break;
                                        }
                                    }  
                                    // The folder is resolved to a tree node through the publisher;
                                    // if no node comes back, nothing is added for this entry.
                                    var node = (UGTreeNode)mPublisher.Request(UGCommand.GetIndexedNode, folder, ControlOwned.Main.ToString());
                                    if (node != null)
                                    {
                                        _additionalMailboxes.Add(node);
                                        if (!added)
                                        {
                                            _selectedNodes.Add(node);
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            foreach (var node in parentSelectedNodes)
            {
                // For each marked node, if the same node is selected in the active page's tree,
                // its parent in the scope is moved to the front of the list.
                var desk = (ControlOwned)mPublisher.Request(UGCommand.GetActivePageControlOwned, null, "");
                var activeNode = (UGTreeNode)mPublisher.Request(UGCommand.FindNode, node.NodeInfo.Description.obj_id, desk.ToString());
                if (activeNode != null && activeNode.IsSelected)
                {
                    var parentNode = UGTreeControl.FindNodeParent(node, _selectedNodes);
                    if (parentNode != null)
                    {
                        _selectedNodes.Remove(parentNode.NodeIntId);
                        _selectedNodes.Insert(0, parentNode);
                    }
                }
            }

            // All marked nodes are dropped from the scope; Contains is checked first because the
            // same node may have been marked more than once.
            foreach (var node in parentSelectedNodes)
            {
                if (_selectedNodes.Contains(node.NodeIntId))
                {
                    _selectedNodes.Remove(node.NodeIntId);
                }
            }

            // With selfNotify the list replaces the scope; otherwise it is sent as the additional
            // node set.
            if (selfNotify)
            {
                mPublisher.Notify(IsScopeUserDefined ? UGCommand.SetSelectedNodes : UGCommand.SetSelectedNodesInfo,
                    new SetSelectedNodesParams(false, new List<UGTreeNode>(_selectedNodes)));
            }
            else
            {
                mPublisher.Notify(UGCommand.SetAdditionalNodes,
                    new SetSelectedNodesParams(false, new List<UGTreeNode>(_selectedNodes)));
            }
        }

        private void SaveCurrentPageQuery()
        {
            // Only runs when the workspace id is zero or negative.
            if (_currentWorkspaceId > 0)
                return;
            // The query is built before the null check on mPublisher, so GetSearchQuery runs even
            // when there is nobody to notify.
            var query = GetSearchQuery(true);
            if (mPublisher != null)
                mPublisher.Notify(UGCommand.SaveCurrentPageQuery, query);
        }

        public override void HideAdvancedSearch()
        {
            if (AdvancedSearchForm.Visible)
            {
                // While this flag is set, the form stays open and the only thing done is a log
                // entry.
                if (UGCommonSearchControl.PreventCloseOnLoseFocus)
                {
                    Logger.Log(LogType.FileOnly, "[UGSearchControl]HideAdvancedSearch cancel");
                }
                else
                {
                    Logger.Log(LogType.FileOnly, "[UGSearchControl]HideAdvancedSearch hiding");
                    // The query is saved before the form is hidden; the open calendar drop-downs
                    // are closed so none stays on screen without its form.
                    SaveCurrentPageQuery();
                    dtFrom.CloseCalendar();
                    dtTo.CloseCalendar();
                    AdvancedSearchForm.Hide();
                    mPublisher.Notify(UGCommand.SearchFormClosed);
                }
            }
        }

        /// <summary>
        /// Preventing from select combination with same words in has and doesn't have fields
        /// </summary>
        private void tDoesntHave_TextChanged(object sender, EventArgs e)
        {
            // Has-words is always passed first, matching the order used by the has-words handler.
            CheckFieldsEquality(SearchField.HasWords, SearchField.DoesntHaveWords);
        }


        /// <summary>
        /// Highlighting has and doesn't have fields red in case of equality of their words
        /// </summary>
        private bool CheckFieldsEquality(SearchField field1, SearchField field2)
        {
            // The two texts are compared whole, using an ordinal, case-sensitive comparison:
            // "report" and "Report" are not flagged, and an empty field never is.
            var has = GetSearchFieldText(field1);
            var doesntHave = GetSearchFieldText(field2);
            if (!string.IsNullOrEmpty(has) && !string.IsNullOrEmpty(doesntHave) && string.Equals(has, doesntHave))
            {
                // GetFieldControl returns null for values it does not list, so only the listed
                // fields can be passed here.
                GetFieldControl(field1).ForeColor = Color.Red;
                GetFieldControl(field2).ForeColor = Color.Red;
                return true;
            }
            // With no match, both fields go back to the system text color rather than the color
            // that SetColors applied.
            GetFieldControl(field1).ForeColor = SystemColors.WindowText;
            GetFieldControl(field2).ForeColor = SystemColors.WindowText;
            return false;
        }

        private Control GetFieldControl(SearchField field)
        {
            switch (field)
            {
                case SearchField.DateFrom:
                    return dtFrom;
                case SearchField.DateTo:
                    return dtTo;
                case SearchField.DoesntHaveWords:
                    return tDoesntHave;
                case SearchField.From:
                    return tFrom;
                case SearchField.HasAttach:
                    return cbHasAttach;
                case SearchField.HasWords:
                    return tHasWords;
                case SearchField.Subject:
                    return tSubject;
                case SearchField.To:
                    return tTo;
                default:
                    return null;
            }
        }

        private void tHasWords_TextChanged(object sender, EventArgs e)
        {
            CheckFieldsEquality(SearchField.HasWords, SearchField.DoesntHaveWords);

            // The word boundaries make "has:attachment" match as a whole token, while
            // "has:attachments" does not, because the trailing s is a word character.
            if (System.Text.RegularExpressions.Regex.IsMatch(tHasWords.Text, @"\b(has:attachment)\b") && UGController.IsOlrDllInited && UGController.UseOlrDlls && !mPublisher.SearchByAttachmentsEnabled)
            {
                // The warning needs all three conditions: the OLR DLLs are initialized, they are
                // in use, and search by attachments is turned off.
                mPublisher.Notify(UGCommand.AddWarningMessageToSearchControl, ProductManager.ReadResource(@"App/Strings/SearchStrings/Scope/SearchByAttachmentsWarning"));
            }
            else
            {
                mPublisher.Notify(UGCommand.RemoveWarningMessageFromSearchControl);
            }
        }

        private void OnFieldChanged(object sender, EventArgs eventArgs)
        {
            // _suppressOnFieldChanged lets code fill in fields in bulk without sending one query
            // per keystroke; without a publisher there is no one to notify.
            if (_suppressOnFieldChanged || mPublisher == null)
            {
                return;
            }
            CheckClearAllState();
            // The query is built from the fields before QueryString is reset to empty.
            var query = GetSearchQuery(true);
            QueryString = "";

            // Same check as in tHasWords_TextChanged, but driven by the attachment checkbox
            // instead of the text.
            if (UGController.IsOlrDllInited && UGController.UseOlrDlls && cbHasAttach.Checked && !mPublisher.SearchByAttachmentsEnabled)
            {
                mPublisher.Notify(UGCommand.AddWarningMessageToSearchControl, ProductManager.ReadResource(@"App/Strings/SearchStrings/Scope/SearchByAttachmentsWarning"));
            }
            else
            {
                mPublisher.Notify(UGCommand.RemoveWarningMessageFromSearchControl);
            }
            // Sent last, after the warning state for this change has been settled.
            mPublisher.Notify(UGCommand.SearchQueryChanged, query);
        }
        /// <summary>
        /// This function INITIALIZES THE STRING VALUES
        /// </summary>
        private void InitializeStrings()
        {

            bClearAll.Text = Resources.UGSearchControl.ClearAll;
            // The language is switched back to the previous one only so that control texts can be
            // compared with that language's resources.
            if (XmlManager.PreviousLanguage != XmlManager.CurrentLanguage)
            {
                var tmhsCurrentLangOnCreate = XmlManager.CurrentLanguage;
                XmlManager.CurrentLanguage = XmlManager.PreviousLanguage;
                var selectMailboxesToSearch = UGController.IsEdbDllInited ? Resources.UGComboBox.SelectMailboxesToSearch : Resources.UGComboBox.SelectFoldersToSearch;
                // A text still showing the previous language's default is replaced with the
                // current language's version; text entered by the user is left alone.
                if (tSearchIn.Text == selectMailboxesToSearch)
                {
                    XmlManager.CurrentLanguage = tmhsCurrentLangOnCreate;
                    tSearchIn.Text = UGController.IsEdbDllInited ? Resources.UGComboBox.SelectMailboxesToSearch : Resources.UGComboBox.SelectFoldersToSearch;
                    // Each replacement switches back to the previous language, so the next
                    // comparison also uses the previous language's resources.
                    XmlManager.CurrentLanguage = XmlManager.PreviousLanguage; //it will return to CurrentLang at the end of this function
                }
                if (bStartSearch.Text == Resources.UGSearchControl.BStartSearchText)
                {
                    XmlManager.CurrentLanguage = tmhsCurrentLangOnCreate;
                    bStartSearch.Text = Resources.UGSearchControl.BStartSearchText;
                    XmlManager.CurrentLanguage = XmlManager.PreviousLanguage; //it will return to CurrentLang at the end of this function
                }

                // Restores the current language, so every resource read below uses it.
                XmlManager.CurrentLanguage = tmhsCurrentLangOnCreate;
            }
            bSearchIn.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/SearchIn");
            lHasWords.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/HasWords");
            // Right-aligns the label to the text box's left edge: for a text box at X=120 and a
            // label 80 wide, the label goes to X=40.
            lHasWords.Location = new Point(tHasWords.Location.X - lHasWords.Size.Width, lHasWords.Location.Y);
            lDoesntHave.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/DoesnHave");
            lDoesntHave.Location = new Point(tDoesntHave.Location.X - lDoesntHave.Size.Width, lDoesntHave.Location.Y);
            cbHasAttach.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/HasAttachments");
            lFrom.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/From");
            lFrom.Location = new Point(tFrom.Location.X - lFrom.Size.Width, lFrom.Location.Y);
            lTo.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/To");
            lTo.Location = new Point(tTo.Location.X - lTo.Size.Width, lTo.Location.Y);
            lSubject.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/Subject");
            lSubject.Location = new Point(tSubject.Location.X - lSubject.Size.Width, lSubject.Location.Y);
            lDateRange.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/DateRange");
            lDateTo.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/DateTo");
            cbAdditionalMailboxes.Text = Resources.UGSearchControl.AdditionalMailboxesCheckboxText;
            cbFindWholeWords.Text = ProductManager.ReadResource(@"App/Strings/SearchStrings/FindWholeWordsOnlyCheckboxText");
            _locationColumnTitle = Resources.UGSearchControl.LocationColumnText;
        }

        public void OnControllerInited()
        {
            // Marshals onto the control's UI thread if needed, because the controller may call
            // this from another thread.
            UGContainer.InvokeIfRequired(
                new MethodInvoker(() =>
                {
                    var showAdditionalMailboxes = mPublisher.ShowAdditionalMailboxesOption;
                    cbAdditionalMailboxes.Visible = showAdditionalMailboxes;
                    // The handler is detached while Checked is set, so this initial value neither
                    // adds nor removes mailboxes.
                    cbAdditionalMailboxes.CheckedChanged -= cbAdditionalMailboxes_CheckedChanged;
                    cbAdditionalMailboxes.Checked = showAdditionalMailboxes;
                    cbAdditionalMailboxes.CheckedChanged += cbAdditionalMailboxes_CheckedChanged;
                    _additionalMailboxesLastState = showAdditionalMailboxes;
                    if (!showAdditionalMailboxes)
                    {
                        // Each hidden checkbox takes its height off _defaultSize; the subtraction
                        // starts from the current value, so every call shrinks it again.
                        _defaultSize.Height -= cbAdditionalMailboxes.Height;
                    }

                    // Shown only when the whole-words option is on and extended search is off.
                    if (mPublisher.FindWholeWordsOption && !mPublisher.ExtendedSearchEnabled)
                    {
                        cbFindWholeWords.Visible = true;
                    }
                    else
                    {
                        cbFindWholeWords.Visible = false;
                        _defaultSize.Height -= cbFindWholeWords.Height;
                    }
                }), this);
        }

        #region Implementation of ISearchControl

        public QueryState OnRealtimeIndexEnded(IndexTask task)
        {
            Log(LogType.FileAndConsole, string.Format("OnRealtimeIndexEnded SearchId={0}; IndexLevel={1}", task.SearchId, task.IndexLevel));
            // A new Thread is a foreground thread by default, so the process stays alive until
            // ThreadProcRealtimeIndexEnded returns.
            var thr = new Thread(ThreadProcRealtimeIndexEnded);
            thr.Start(task);
            // Returns right after the thread starts, without waiting for the task to be handled.
            return QueryState.RealtimeIndexEnded;
        }

        #endregion
    }
}
