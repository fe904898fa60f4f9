namespace LordaRio.UI
{
    partial class DbMainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Builds the window: menu and toolbar on top, the browse tabs on the left, the destination
        /// pane on the right, the notification panel, demo banner and status bar at the bottom.
        /// Menu texts and most shortcut keys are set by InitializeMenuStrings.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.mainMenu1 = new System.Windows.Forms.MenuStrip();
            this.mFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mOpenFile = new System.Windows.Forms.ToolStripMenuItem();
            this.menuRecent = new System.Windows.Forms.ToolStripMenuItem();
            this.menuRecentEmpty = new System.Windows.Forms.ToolStripMenuItem();
            this.mReloadFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mReopenDatabaseLogs = new System.Windows.Forms.ToolStripMenuItem();
            this.mCloseFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mSearchEDBs = new System.Windows.Forms.ToolStripMenuItem();
            this.sepFile1 = new System.Windows.Forms.ToolStripSeparator();
            this.mSaveFile = new System.Windows.Forms.ToolStripMenuItem();
            this.saveToES = new System.Windows.Forms.ToolStripMenuItem();
            this.standardSaveToES = new System.Windows.Forms.ToolStripMenuItem();
            this.mCancelOperation = new System.Windows.Forms.ToolStripMenuItem();
            this.sepFile2 = new System.Windows.Forms.ToolStripSeparator();
            this.mNewConnection = new System.Windows.Forms.ToolStripMenuItem();
            this.mAttachToEs = new System.Windows.Forms.ToolStripMenuItem();
            this.mCreateMailbox = new System.Windows.Forms.ToolStripMenuItem();
            this.sepAttachToSql = new System.Windows.Forms.ToolStripSeparator();
            this.mAttachToSqlServer = new System.Windows.Forms.ToolStripMenuItem();
            this.sepAttachToO365 = new System.Windows.Forms.ToolStripSeparator();
            this.mAttachToO365 = new System.Windows.Forms.ToolStripMenuItem();
            this.sepRecentConnections = new System.Windows.Forms.ToolStripSeparator();
            this.mRecentConnections = new LordaRio.UI.Controls.ToolStripMenuItemEx();
            this.mRecentEs = new LordaRio.UI.Controls.ToolStripMenuItemEx();
            this.mRecentEsSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.mRecentEsClear = new LordaRio.UI.Controls.ToolStripMenuItemEx();
            this.mRecentSql = new LordaRio.UI.Controls.ToolStripMenuItemEx();
            this.mRecentSqlSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.mRecentSqlClear = new LordaRio.UI.Controls.ToolStripMenuItemEx();
            this.mRecentConnectionsSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.mRecentConnectionsClear = new LordaRio.UI.Controls.ToolStripMenuItemEx();
            this.sepDisconnect = new System.Windows.Forms.ToolStripSeparator();
            this.DisconnectAll = new System.Windows.Forms.ToolStripMenuItem();
            this.sepFile3 = new System.Windows.Forms.ToolStripSeparator();
            this.mOpenLogFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.mRemoveLogAndTempDatabase = new System.Windows.Forms.ToolStripMenuItem();
            this.sepFile4 = new System.Windows.Forms.ToolStripSeparator();
            this.mExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mAllowConnections = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowMailboxMismatchWarning = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowRemoveFolderWarning = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowProgressDialog = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowNotificationPanel = new System.Windows.Forms.ToolStripMenuItem();
            this.mExtendedLogPanel = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowFilterPanel = new System.Windows.Forms.ToolStripMenuItem();
            this.mSearchByAttachments = new System.Windows.Forms.ToolStripMenuItem();
            this.mExtendedSearch = new System.Windows.Forms.ToolStripMenuItem();
            this.mSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.Language = new System.Windows.Forms.ToolStripMenuItem();
            this.PSTEncoding = new System.Windows.Forms.ToolStripMenuItem();
            this.PSTAnsi = new System.Windows.Forms.ToolStripMenuItem();
            this.PSTUnicode = new System.Windows.Forms.ToolStripMenuItem();
            this.mIncompleteMessages = new System.Windows.Forms.ToolStripMenuItem();
            this.mIncompleteMessagesShow = new System.Windows.Forms.ToolStripMenuItem();
            this.mIncompleteMessagesHide = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowDeletedItems = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowOnlyNonDeleted = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowOnlyDeleted = new System.Windows.Forms.ToolStripMenuItem();
            this.mShowBoth = new System.Windows.Forms.ToolStripMenuItem();
            this.mTime = new System.Windows.Forms.ToolStripMenuItem();
            this.mTimeLocal = new System.Windows.Forms.ToolStripMenuItem();
            this.mTimeGmt = new System.Windows.Forms.ToolStripMenuItem();
            this.mRestorePrefix = new System.Windows.Forms.ToolStripMenuItem();
            this.mRestorePrefixNo = new System.Windows.Forms.ToolStripMenuItem();
            this.mRestorePrefixInjection = new System.Windows.Forms.ToolStripMenuItem();
            this.mRestorePrefixPst = new System.Windows.Forms.ToolStripMenuItem();
            this.mRestorePrefixBoth = new System.Windows.Forms.ToolStripMenuItem();
            this.mUpdateOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mUpdateAutomatically = new System.Windows.Forms.ToolStripMenuItem();
            this.mDisableAutoUpdates = new System.Windows.Forms.ToolStripMenuItem();
            this.mCheckForUpdates = new System.Windows.Forms.ToolStripMenuItem();
            this.mHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mHelpContents = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem27 = new System.Windows.Forms.ToolStripSeparator();
            this.mHelpSupport = new System.Windows.Forms.ToolStripMenuItem();
            this.mHelpWebsite = new System.Windows.Forms.ToolStripMenuItem();
            this.mHelpOrder = new System.Windows.Forms.ToolStripMenuItem();
            this.mHelpLM = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem29 = new System.Windows.Forms.ToolStripSeparator();
            this.mHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.serviceButtons1 = new LordaRio.UI.UserControls.ServiceButtons();
            this.borderPanel = new System.Windows.Forms.Panel();
            this.splitMessages = new System.Windows.Forms.SplitContainer();
            this.splitDBs = new System.Windows.Forms.SplitContainer();
            this.MainTabControl = new LordaRio.UI.Controls.UGTabControl();
            this.tabPageBrowse = new System.Windows.Forms.TabPage();
            this.workspaceMain = new LordaRio.UI.UserControls.UGWorkspace();
            this.splitPanel = new System.Windows.Forms.Panel();
            this.cbShowConnectionItemList = new System.Windows.Forms.CheckBox();
            this.DestinationTabControl = new LordaRio.UI.Controls.UGTabControl();
            this.tabPageDestination = new System.Windows.Forms.TabPage();
            this.workspaceDestination = new LordaRio.UI.UserControls.UGWorkspace();
            this.panelNotify = new System.Windows.Forms.Panel();
            this.ugMessageControl1 = new LordaRio.UI.UserControls.UGMessageControl();
            this.demoBanner = new LordaRio.UI.UserControls.UGDemoBanner();
            this.ugStatusBar1 = new LordaRio.UI.UserControls.UGStatusBar();
            this.mainMenu1.SuspendLayout();
            this.serviceButtons1.SuspendLayout();
            this.splitMessages.Panel1.SuspendLayout();
            this.splitMessages.Panel2.SuspendLayout();
            this.splitMessages.SuspendLayout();
            this.splitDBs.Panel1.SuspendLayout();
            this.splitDBs.Panel2.SuspendLayout();
            this.splitDBs.SuspendLayout();
            this.MainTabControl.SuspendLayout();
            this.tabPageBrowse.SuspendLayout();
            this.DestinationTabControl.SuspendLayout();
            this.tabPageDestination.SuspendLayout();
            this.panelNotify.SuspendLayout();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mFile,
            this.mOptions,
            this.mHelp});
            this.mainMenu1.Location = new System.Drawing.Point(0, 0);
            this.mainMenu1.Name = "mainMenu1";
            this.mainMenu1.Size = new System.Drawing.Size(1058, 24);
            this.mainMenu1.TabIndex = 0;
            this.mainMenu1.MenuActivate += new System.EventHandler(this.mainMenu1_MenuActivate);
            this.mainMenu1.MenuDeactivate += new System.EventHandler(this.mainMenu1_MenuDeactivate);
            // 
            // mFile
            // 
            this.mFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mOpenFile,
            this.menuRecent,
            this.mReloadFile,
            this.mReopenDatabaseLogs,
            this.mCloseFile,
            this.mSearchEDBs,
            this.sepFile1,
            this.mSaveFile,
            this.saveToES,
            this.standardSaveToES,
            this.mCancelOperation,
            this.sepFile2,
            this.mNewConnection,
            this.sepFile3,
            this.mOpenLogFolder,
            this.mRemoveLogAndTempDatabase,
            this.sepFile4,
            this.mExit});
            this.mFile.Name = "mFile";
            this.mOpenFile.Name = "mOpenFile";
            this.mOpenFile.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O;
            this.mOpenFile.Click += new System.EventHandler(this.mOpenFile_Click);
            this.menuRecent.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuRecentEmpty});
            this.menuRecent.Name = "menuRecent";
            this.menuRecentEmpty.Enabled = false;
            this.menuRecentEmpty.Name = "menuRecentEmpty";
            this.mReloadFile.Name = "mReloadFile";
            this.mReloadFile.Click += new System.EventHandler(this.mReloadFile_Click);
            this.mReopenDatabaseLogs.Name = "mReopenDatabaseLogs";
            this.mReopenDatabaseLogs.Click += new System.EventHandler(this.mReopenDatabaseLogs_Click);
            this.mCloseFile.Name = "mCloseFile";
            this.mCloseFile.Click += new System.EventHandler(this.mCloseFile_Click);
            this.mSearchEDBs.Name = "mSearchEDBs";
            this.mSearchEDBs.Click += new System.EventHandler(this.mSearchEDBs_Click);
            this.mSaveFile.Name = "mSaveFile";
            this.mSaveFile.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S;
            this.mSaveFile.Click += new System.EventHandler(this.mSaveFile_Click);
            this.saveToES.Name = "saveToES";
            this.saveToES.Click += new System.EventHandler(this.saveToES_Click);
            this.standardSaveToES.Name = "standardSaveToES";
            this.standardSaveToES.Click += new System.EventHandler(this.standardSaveToES_Click);
            this.mCancelOperation.Enabled = false;
            this.mCancelOperation.Name = "mCancelOperation";
            this.mCancelOperation.Click += new System.EventHandler(this.mCancelOperation_Click);
            // 
            // mNewConnection: connected servers are inserted after sepDisconnect
            // 
            this.mNewConnection.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mAttachToEs,
            this.mCreateMailbox,
            this.sepAttachToSql,
            this.mAttachToSqlServer,
            this.sepAttachToO365,
            this.mAttachToO365,
            this.sepRecentConnections,
            this.mRecentConnections,
            this.sepDisconnect,
            this.DisconnectAll});
            this.mNewConnection.Name = "mNewConnection";
            this.mAttachToEs.Name = "mAttachToEs";
            this.mAttachToEs.Click += new System.EventHandler(this.mAttachToEs_Click);
            this.mCreateMailbox.Name = "mCreateMailbox";
            this.mCreateMailbox.Click += new System.EventHandler(this.mCreateMailbox_Click);
            this.mAttachToSqlServer.Name = "mAttachToSqlServer";
            this.mAttachToSqlServer.Click += new System.EventHandler(this.mAttachToSqlServer_Click);
            this.mAttachToO365.Name = "mAttachToO365";
            this.mAttachToO365.Click += new System.EventHandler(this.mAttachToO365_Click);
            this.mRecentConnections.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mRecentEs,
            this.mRecentSql,
            this.mRecentConnectionsSeparator,
            this.mRecentConnectionsClear});
            this.mRecentConnections.Name = "mRecentConnections";
            this.mRecentEs.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mRecentEsSeparator,
            this.mRecentEsClear});
            this.mRecentEs.Name = "mRecentEs";
            this.mRecentEsClear.Name = "mRecentEsClear";
            this.mRecentEsClear.Click += new System.EventHandler(this.mRecentConnectionsClear_Click);
            this.mRecentSql.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mRecentSqlSeparator,
            this.mRecentSqlClear});
            this.mRecentSql.Name = "mRecentSql";
            this.mRecentSqlClear.Name = "mRecentSqlClear";
            this.mRecentSqlClear.Click += new System.EventHandler(this.mRecentConnectionsClear_Click);
            this.mRecentConnectionsClear.Name = "mRecentConnectionsClear";
            this.mRecentConnectionsClear.Click += new System.EventHandler(this.mRecentConnectionsClear_Click);
            this.DisconnectAll.Name = "DisconnectAll";
            this.DisconnectAll.Click += new System.EventHandler(this.DisconnectAll_Click);
            this.mOpenLogFolder.Name = "mOpenLogFolder";
            this.mOpenLogFolder.Click += new System.EventHandler(this.mOpenLogFolder_Click);
            this.mRemoveLogAndTempDatabase.Name = "mRemoveLogAndTempDatabase";
            this.mRemoveLogAndTempDatabase.Click += new System.EventHandler(this.mRemoveLogAndTempDatabase_Click);
            this.mExit.Name = "mExit";
            this.mExit.Click += new System.EventHandler(this.mExit_Click);
            // 
            // mOptions
            // 
            this.mOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mAllowConnections,
            this.mShowMailboxMismatchWarning,
            this.mShowRemoveFolderWarning,
            this.mShowProgressDialog,
            this.mShowNotificationPanel,
            this.mExtendedLogPanel,
            this.mShowFilterPanel,
            this.mSearchByAttachments,
            this.mExtendedSearch,
            this.mSeparator3,
            this.Language,
            this.PSTEncoding,
            this.mIncompleteMessages,
            this.mShowDeletedItems,
            this.mTime,
            this.mRestorePrefix,
            this.mUpdateOptions});
            this.mOptions.Name = "mOptions";
            this.mAllowConnections.Name = "mAllowConnections";
            this.mAllowConnections.Click += new System.EventHandler(this.mAllowConnections_Click);
            this.mShowMailboxMismatchWarning.Checked = true;
            this.mShowMailboxMismatchWarning.Name = "mShowMailboxMismatchWarning";
            this.mShowMailboxMismatchWarning.Click += new System.EventHandler(this.mShowMailboxMismatchWarning_Click);
            this.mShowRemoveFolderWarning.Checked = true;
            this.mShowRemoveFolderWarning.Name = "mShowRemoveFolderWarning";
            this.mShowRemoveFolderWarning.Click += new System.EventHandler(this.mShowRemoveFolderWarning_Click);
            this.mShowProgressDialog.Name = "mShowProgressDialog";
            this.mShowProgressDialog.Click += new System.EventHandler(this.mShowProgressDialog_Click);
            this.mShowNotificationPanel.Name = "mShowNotificationPanel";
            this.mShowNotificationPanel.Click += new System.EventHandler(this.mShowNotificationPanel_Click);
            this.mExtendedLogPanel.Name = "mExtendedLogPanel";
            this.mExtendedLogPanel.Click += new System.EventHandler(this.mExtendedLogPanel_Click);
            this.mShowFilterPanel.Name = "mShowFilterPanel";
            this.mShowFilterPanel.Click += new System.EventHandler(this.mShowFilterPanel_Click);
            this.mSearchByAttachments.Name = "mSearchByAttachments";
            this.mExtendedSearch.Name = "mExtendedSearch";
            this.Language.Name = "Language";
            this.PSTEncoding.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.PSTAnsi,
            this.PSTUnicode});
            this.PSTEncoding.Name = "PSTEncoding";
            this.PSTAnsi.Name = "PSTAnsi";
            this.PSTAnsi.Click += new System.EventHandler(this.PSTAnsi_Click);
            this.PSTUnicode.Name = "PSTUnicode";
            this.PSTUnicode.Click += new System.EventHandler(this.PSTUnicode_Click);
            this.mIncompleteMessages.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mIncompleteMessagesShow,
            this.mIncompleteMessagesHide});
            this.mIncompleteMessages.Name = "mIncompleteMessages";
            this.mIncompleteMessagesShow.Name = "mIncompleteMessagesShow";
            this.mIncompleteMessagesHide.Name = "mIncompleteMessagesHide";
            this.mShowDeletedItems.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mShowOnlyNonDeleted,
            this.mShowOnlyDeleted,
            this.mShowBoth});
            this.mShowDeletedItems.Name = "mShowDeletedItems";
            this.mShowOnlyNonDeleted.Name = "mShowOnlyNonDeleted";
            this.mShowOnlyNonDeleted.Click += new System.EventHandler(this.mShowOnlyNonDeleted_Click);
            this.mShowOnlyDeleted.Name = "mShowOnlyDeleted";
            this.mShowOnlyDeleted.Click += new System.EventHandler(this.mShowOnlyDeleted_Click);
            this.mShowBoth.Name = "mShowBoth";
            this.mShowBoth.Click += new System.EventHandler(this.mShowBoth_Click);
            this.mTime.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mTimeLocal,
            this.mTimeGmt});
            this.mTime.Name = "mTime";
            this.mTimeLocal.Name = "mTimeLocal";
            this.mTimeLocal.Click += new System.EventHandler(this.mTimeLocal_Click);
            this.mTimeGmt.Name = "mTimeGmt";
            this.mTimeGmt.Click += new System.EventHandler(this.mTimeGmt_Click);
            this.mRestorePrefix.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mRestorePrefixNo,
            this.mRestorePrefixInjection,
            this.mRestorePrefixPst,
            this.mRestorePrefixBoth});
            this.mRestorePrefix.Name = "mRestorePrefix";
            this.mRestorePrefixNo.Name = "mRestorePrefixNo";
            this.mRestorePrefixNo.Click += new System.EventHandler(this.mRestorePrefixNo_Click);
            this.mRestorePrefixInjection.Name = "mRestorePrefixInjection";
            this.mRestorePrefixInjection.Click += new System.EventHandler(this.mRestorePrefixInjection_Click);
            this.mRestorePrefixPst.Name = "mRestorePrefixPst";
            this.mRestorePrefixPst.Click += new System.EventHandler(this.mRestorePrefixPst_Click);
            this.mRestorePrefixBoth.Name = "mRestorePrefixBoth";
            this.mRestorePrefixBoth.Click += new System.EventHandler(this.mRestorePrefixBoth_Click);
            this.mUpdateOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mUpdateAutomatically,
            this.mDisableAutoUpdates,
            this.mCheckForUpdates});
            this.mUpdateOptions.Name = "mUpdateOptions";
            this.mUpdateAutomatically.Name = "mUpdateAutomatically";
            this.mUpdateAutomatically.Click += new System.EventHandler(this.mUpdateAutomatically_Click);
            this.mDisableAutoUpdates.Name = "mDisableAutoUpdates";
            this.mDisableAutoUpdates.Click += new System.EventHandler(this.mDisableAutoUpdates_Click);
            this.mCheckForUpdates.Name = "mCheckForUpdates";
            this.mCheckForUpdates.Click += new System.EventHandler(this.mCheckForUpdates_Click);
            // 
            // mHelp
            // 
            this.mHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mHelpContents,
            this.menuItem27,
            this.mHelpSupport,
            this.mHelpWebsite,
            this.mHelpOrder,
            this.mHelpLM,
            this.menuItem29,
            this.mHelpAbout});
            this.mHelp.Name = "mHelp";
            this.mHelpContents.Name = "mHelpContents";
            this.mHelpContents.Click += new System.EventHandler(this.mHelpContents_Click);
            this.mHelpSupport.Name = "mHelpSupport";
            this.mHelpSupport.Click += new System.EventHandler(this.mHelpSupport_Click);
            this.mHelpWebsite.Name = "mHelpWebsite";
            this.mHelpWebsite.Click += new System.EventHandler(this.mHelpWebsite_Click);
            this.mHelpOrder.Name = "mHelpOrder";
            this.mHelpOrder.Click += new System.EventHandler(this.mHelpOrder_Click);
            this.mHelpLM.Name = "mHelpLM";
            this.mHelpLM.Click += new System.EventHandler(this.mHelpLM_Click);
            this.mHelpAbout.Name = "mHelpAbout";
            this.mHelpAbout.Click += new System.EventHandler(this.mHelpAbout_Click);
            // 
            // serviceButtons1: the toolbar; borderPanel is the line under it at the grip
            // 
            this.serviceButtons1.Controls.Add(this.borderPanel);
            this.serviceButtons1.Dock = System.Windows.Forms.DockStyle.Top;
            this.serviceButtons1.Location = new System.Drawing.Point(0, 24);
            this.serviceButtons1.Name = "serviceButtons1";
            this.serviceButtons1.Size = new System.Drawing.Size(1058, 58);
            this.serviceButtons1.TabIndex = 1;
            this.borderPanel.Location = new System.Drawing.Point(826, 56);
            this.borderPanel.Name = "borderPanel";
            this.borderPanel.Size = new System.Drawing.Size(8, 2);
            this.borderPanel.TabIndex = 10;
            // 
            // splitMessages: the workspaces above, the notification panel below
            // 
            this.splitMessages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitMessages.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitMessages.Location = new System.Drawing.Point(0, 82);
            this.splitMessages.Name = "splitMessages";
            this.splitMessages.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitMessages.Panel1.Controls.Add(this.splitDBs);
            this.splitMessages.Panel2.Controls.Add(this.panelNotify);
            this.splitMessages.Panel2MinSize = 40;
            this.splitMessages.Size = new System.Drawing.Size(1058, 564);
            this.splitMessages.SplitterDistance = 456;
            this.splitMessages.TabIndex = 2;
            this.splitMessages.TabStop = false;
            // 
            // splitDBs: browse tabs on the left, destination pane on the right
            // 
            this.splitDBs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitDBs.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitDBs.Location = new System.Drawing.Point(0, 0);
            this.splitDBs.Name = "splitDBs";
            this.splitDBs.Panel1.Controls.Add(this.MainTabControl);
            this.splitDBs.Panel1.Controls.Add(this.splitPanel);
            this.splitDBs.Panel2.Controls.Add(this.cbShowConnectionItemList);
            this.splitDBs.Panel2.Controls.Add(this.DestinationTabControl);
            this.splitDBs.Size = new System.Drawing.Size(1058, 456);
            this.splitDBs.SplitterDistance = 834;
            this.splitDBs.TabIndex = 0;
            this.splitDBs.TabStop = false;
            this.splitDBs.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitDBs_SplitterMoved);
            this.splitDBs.SplitterMoving += new System.Windows.Forms.SplitterCancelEventHandler(this.splitDBs_SplitterMoving);
            this.splitDBs.SizeChanged += new System.EventHandler(this.splitDBs_SizeChanged);
            this.splitDBs.Enter += new System.EventHandler(this.splitDBs_Enter);
            this.splitDBs.MouseDown += new System.Windows.Forms.MouseEventHandler(this.splitDBs_MouseDown);
            this.splitDBs.MouseUp += new System.Windows.Forms.MouseEventHandler(this.splitDBs_MouseUp);
            // 
            // MainTabControl: Browse and the search result tabs
            // 
            this.MainTabControl.Controls.Add(this.tabPageBrowse);
            this.MainTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.MainTabControl.Location = new System.Drawing.Point(0, 0);
            this.MainTabControl.Name = "MainTabControl";
            this.MainTabControl.SelectedIndex = 0;
            this.MainTabControl.Size = new System.Drawing.Size(826, 456);
            this.MainTabControl.TabIndex = 0;
            this.MainTabControl.SelectedIndexChanged += new System.EventHandler(this.MainTab_SelectedIndexChanged);
            this.tabPageBrowse.Controls.Add(this.workspaceMain);
            this.tabPageBrowse.Location = new System.Drawing.Point(4, 22);
            this.tabPageBrowse.Name = "tabPageBrowse";
            this.tabPageBrowse.Size = new System.Drawing.Size(818, 430);
            this.tabPageBrowse.TabIndex = 0;
            this.workspaceMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.workspaceMain.Location = new System.Drawing.Point(0, 0);
            this.workspaceMain.Name = "workspaceMain";
            this.workspaceMain.Size = new System.Drawing.Size(818, 430);
            this.workspaceMain.TabIndex = 0;
            this.workspaceMain.Load += new System.EventHandler(this.workspaceMain_Load);
            this.workspaceMain.SizeChanged += new System.EventHandler(this.workspaceMain_SizeChanged);
            // 
            // splitPanel: the grip between the browse tabs and the destination pane
            // 
            this.splitPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.splitPanel.Location = new System.Drawing.Point(826, 0);
            this.splitPanel.Name = "splitPanel";
            this.splitPanel.Size = new System.Drawing.Size(8, 456);
            this.splitPanel.TabIndex = 1;
            this.splitPanel.LocationChanged += new System.EventHandler(this.splitPanel_LocationChanged);
            this.splitPanel.Paint += new System.Windows.Forms.PaintEventHandler(this.splitPanel_Paint);
            this.splitPanel.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.splitPanel_MouseDoubleClick);
            this.splitPanel.MouseDown += new System.Windows.Forms.MouseEventHandler(this.splitPanel_MouseDown);
            this.splitPanel.MouseMove += new System.Windows.Forms.MouseEventHandler(this.splitPanel_MouseMove);
            // 
            // cbShowConnectionItemList: shows the destination item list and preview (Ctrl+R)
            // 
            this.cbShowConnectionItemList.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.cbShowConnectionItemList.Appearance = System.Windows.Forms.Appearance.Button;
            this.cbShowConnectionItemList.Location = new System.Drawing.Point(196, 0);
            this.cbShowConnectionItemList.Name = "cbShowConnectionItemList";
            this.cbShowConnectionItemList.Size = new System.Drawing.Size(24, 22);
            this.cbShowConnectionItemList.TabIndex = 1;
            this.cbShowConnectionItemList.TabStop = false;
            this.cbShowConnectionItemList.Visible = false;
            this.cbShowConnectionItemList.CheckedChanged += new System.EventHandler(this.cbShowConnectionItemList_CheckedChanged);
            // 
            // DestinationTabControl
            // 
            this.DestinationTabControl.Controls.Add(this.tabPageDestination);
            this.DestinationTabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.DestinationTabControl.Location = new System.Drawing.Point(0, 0);
            this.DestinationTabControl.Name = "DestinationTabControl";
            this.DestinationTabControl.SelectedIndex = 0;
            this.DestinationTabControl.Size = new System.Drawing.Size(220, 456);
            this.DestinationTabControl.TabIndex = 0;
            this.tabPageDestination.Controls.Add(this.workspaceDestination);
            this.tabPageDestination.Location = new System.Drawing.Point(4, 22);
            this.tabPageDestination.Name = "tabPageDestination";
            this.tabPageDestination.Size = new System.Drawing.Size(212, 430);
            this.tabPageDestination.TabIndex = 0;
            this.workspaceDestination.Dock = System.Windows.Forms.DockStyle.Fill;
            this.workspaceDestination.Location = new System.Drawing.Point(0, 0);
            this.workspaceDestination.Name = "workspaceDestination";
            this.workspaceDestination.Size = new System.Drawing.Size(212, 430);
            this.workspaceDestination.TabIndex = 0;
            // 
            // panelNotify: the notification panel
            // 
            this.panelNotify.Controls.Add(this.ugMessageControl1);
            this.panelNotify.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelNotify.Location = new System.Drawing.Point(0, 0);
            this.panelNotify.Name = "panelNotify";
            this.panelNotify.Size = new System.Drawing.Size(1058, 104);
            this.panelNotify.TabIndex = 0;
            this.ugMessageControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ugMessageControl1.Location = new System.Drawing.Point(0, 0);
            this.ugMessageControl1.Name = "ugMessageControl1";
            this.ugMessageControl1.Size = new System.Drawing.Size(1058, 104);
            this.ugMessageControl1.TabIndex = 0;
            // 
            // demoBanner: shown by InitializeDemoBanner in demo mode only
            // 
            this.demoBanner.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.demoBanner.Location = new System.Drawing.Point(0, 586);
            this.demoBanner.Name = "demoBanner";
            this.demoBanner.Size = new System.Drawing.Size(1058, 60);
            this.demoBanner.TabIndex = 3;
            this.demoBanner.Visible = false;
            // 
            // ugStatusBar1
            // 
            this.ugStatusBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.ugStatusBar1.Location = new System.Drawing.Point(0, 646);
            this.ugStatusBar1.Name = "ugStatusBar1";
            this.ugStatusBar1.Size = new System.Drawing.Size(1058, 22);
            this.ugStatusBar1.TabIndex = 4;
            // 
            // DbMainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1058, 668);
            this.Controls.Add(this.splitMessages);
            this.Controls.Add(this.demoBanner);
            this.Controls.Add(this.ugStatusBar1);
            this.Controls.Add(this.serviceButtons1);
            this.Controls.Add(this.mainMenu1);
            this.MainMenuStrip = this.mainMenu1;
            this.MinimumSize = new System.Drawing.Size(700, 500);
            this.Name = "DbMainForm";
            this.Activated += new System.EventHandler(this.MainFrame_Activated);
            this.Deactivate += new System.EventHandler(this.MainFrame_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainFrame_FormClosing);
            this.Load += new System.EventHandler(this.MainFrame_Load);
            this.Shown += new System.EventHandler(this.MainFrame_Shown);
            this.Resize += new System.EventHandler(this.MainFrame_Resize);
            this.mainMenu1.ResumeLayout(false);
            this.mainMenu1.PerformLayout();
            this.serviceButtons1.ResumeLayout(false);
            this.splitMessages.Panel1.ResumeLayout(false);
            this.splitMessages.Panel2.ResumeLayout(false);
            this.splitMessages.ResumeLayout(false);
            this.splitDBs.Panel1.ResumeLayout(false);
            this.splitDBs.Panel2.ResumeLayout(false);
            this.splitDBs.ResumeLayout(false);
            this.MainTabControl.ResumeLayout(false);
            this.tabPageBrowse.ResumeLayout(false);
            this.DestinationTabControl.ResumeLayout(false);
            this.tabPageDestination.ResumeLayout(false);
            this.panelNotify.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.MenuStrip mainMenu1;
        private System.Windows.Forms.ToolStripMenuItem mFile;
        private System.Windows.Forms.ToolStripMenuItem mOpenFile;
        private System.Windows.Forms.ToolStripMenuItem menuRecent;
        private System.Windows.Forms.ToolStripMenuItem menuRecentEmpty;
        private System.Windows.Forms.ToolStripMenuItem mReloadFile;
        private System.Windows.Forms.ToolStripMenuItem mReopenDatabaseLogs;
        private System.Windows.Forms.ToolStripMenuItem mCloseFile;
        private System.Windows.Forms.ToolStripMenuItem mSearchEDBs;
        private System.Windows.Forms.ToolStripSeparator sepFile1;
        private System.Windows.Forms.ToolStripMenuItem mSaveFile;
        private System.Windows.Forms.ToolStripMenuItem saveToES;
        private System.Windows.Forms.ToolStripMenuItem standardSaveToES;
        private System.Windows.Forms.ToolStripMenuItem mCancelOperation;
        private System.Windows.Forms.ToolStripSeparator sepFile2;
        private System.Windows.Forms.ToolStripMenuItem mNewConnection;
        private System.Windows.Forms.ToolStripMenuItem mAttachToEs;
        private System.Windows.Forms.ToolStripMenuItem mCreateMailbox;
        private System.Windows.Forms.ToolStripSeparator sepAttachToSql;
        private System.Windows.Forms.ToolStripMenuItem mAttachToSqlServer;
        private System.Windows.Forms.ToolStripSeparator sepAttachToO365;
        private System.Windows.Forms.ToolStripMenuItem mAttachToO365;
        private System.Windows.Forms.ToolStripSeparator sepRecentConnections;
        private LordaRio.UI.Controls.ToolStripMenuItemEx mRecentConnections;
        private LordaRio.UI.Controls.ToolStripMenuItemEx mRecentEs;
        private System.Windows.Forms.ToolStripSeparator mRecentEsSeparator;
        private LordaRio.UI.Controls.ToolStripMenuItemEx mRecentEsClear;
        private LordaRio.UI.Controls.ToolStripMenuItemEx mRecentSql;
        private System.Windows.Forms.ToolStripSeparator mRecentSqlSeparator;
        private LordaRio.UI.Controls.ToolStripMenuItemEx mRecentSqlClear;
        private System.Windows.Forms.ToolStripSeparator mRecentConnectionsSeparator;
        private LordaRio.UI.Controls.ToolStripMenuItemEx mRecentConnectionsClear;
        private System.Windows.Forms.ToolStripSeparator sepDisconnect;
        private System.Windows.Forms.ToolStripMenuItem DisconnectAll;
        private System.Windows.Forms.ToolStripSeparator sepFile3;
        private System.Windows.Forms.ToolStripMenuItem mOpenLogFolder;
        private System.Windows.Forms.ToolStripMenuItem mRemoveLogAndTempDatabase;
        private System.Windows.Forms.ToolStripSeparator sepFile4;
        private System.Windows.Forms.ToolStripMenuItem mExit;
        private System.Windows.Forms.ToolStripMenuItem mOptions;
        private System.Windows.Forms.ToolStripMenuItem mAllowConnections;
        private System.Windows.Forms.ToolStripMenuItem mShowMailboxMismatchWarning;
        private System.Windows.Forms.ToolStripMenuItem mShowRemoveFolderWarning;
        private System.Windows.Forms.ToolStripMenuItem mShowProgressDialog;
        private System.Windows.Forms.ToolStripMenuItem mShowNotificationPanel;
        private System.Windows.Forms.ToolStripMenuItem mExtendedLogPanel;
        private System.Windows.Forms.ToolStripMenuItem mShowFilterPanel;
        private System.Windows.Forms.ToolStripMenuItem mSearchByAttachments;
        private System.Windows.Forms.ToolStripMenuItem mExtendedSearch;
        private System.Windows.Forms.ToolStripSeparator mSeparator3;
        private System.Windows.Forms.ToolStripMenuItem Language;
        private System.Windows.Forms.ToolStripMenuItem PSTEncoding;
        private System.Windows.Forms.ToolStripMenuItem PSTAnsi;
        private System.Windows.Forms.ToolStripMenuItem PSTUnicode;
        private System.Windows.Forms.ToolStripMenuItem mIncompleteMessages;
        private System.Windows.Forms.ToolStripMenuItem mIncompleteMessagesShow;
        private System.Windows.Forms.ToolStripMenuItem mIncompleteMessagesHide;
        private System.Windows.Forms.ToolStripMenuItem mShowDeletedItems;
        private System.Windows.Forms.ToolStripMenuItem mShowOnlyNonDeleted;
        private System.Windows.Forms.ToolStripMenuItem mShowOnlyDeleted;
        private System.Windows.Forms.ToolStripMenuItem mShowBoth;
        private System.Windows.Forms.ToolStripMenuItem mTime;
        private System.Windows.Forms.ToolStripMenuItem mTimeLocal;
        private System.Windows.Forms.ToolStripMenuItem mTimeGmt;
        private System.Windows.Forms.ToolStripMenuItem mRestorePrefix;
        private System.Windows.Forms.ToolStripMenuItem mRestorePrefixNo;
        private System.Windows.Forms.ToolStripMenuItem mRestorePrefixInjection;
        private System.Windows.Forms.ToolStripMenuItem mRestorePrefixPst;
        private System.Windows.Forms.ToolStripMenuItem mRestorePrefixBoth;
        private System.Windows.Forms.ToolStripMenuItem mUpdateOptions;
        private System.Windows.Forms.ToolStripMenuItem mUpdateAutomatically;
        private System.Windows.Forms.ToolStripMenuItem mDisableAutoUpdates;
        private System.Windows.Forms.ToolStripMenuItem mCheckForUpdates;
        private System.Windows.Forms.ToolStripMenuItem mHelp;
        private System.Windows.Forms.ToolStripMenuItem mHelpContents;
        private System.Windows.Forms.ToolStripSeparator menuItem27;
        private System.Windows.Forms.ToolStripMenuItem mHelpSupport;
        private System.Windows.Forms.ToolStripMenuItem mHelpWebsite;
        private System.Windows.Forms.ToolStripMenuItem mHelpOrder;
        private System.Windows.Forms.ToolStripMenuItem mHelpLM;
        private System.Windows.Forms.ToolStripSeparator menuItem29;
        private System.Windows.Forms.ToolStripMenuItem mHelpAbout;
        private LordaRio.UI.UserControls.ServiceButtons serviceButtons1;
        private System.Windows.Forms.Panel borderPanel;
        private System.Windows.Forms.SplitContainer splitMessages;
        private System.Windows.Forms.SplitContainer splitDBs;
        private LordaRio.UI.Controls.UGTabControl MainTabControl;
        private System.Windows.Forms.TabPage tabPageBrowse;
        private LordaRio.UI.UserControls.UGWorkspace workspaceMain;
        private System.Windows.Forms.Panel splitPanel;
        private System.Windows.Forms.CheckBox cbShowConnectionItemList;
        private LordaRio.UI.Controls.UGTabControl DestinationTabControl;
        private System.Windows.Forms.TabPage tabPageDestination;
        private LordaRio.UI.UserControls.UGWorkspace workspaceDestination;
        private System.Windows.Forms.Panel panelNotify;
        private LordaRio.UI.UserControls.UGMessageControl ugMessageControl1;
        private LordaRio.UI.UserControls.UGDemoBanner demoBanner;
        private LordaRio.UI.UserControls.UGStatusBar ugStatusBar1;
    }
}
