/*
 * Turns controller notifications into changes on the main window and keeps its connection menus in
 * step with the servers the controller has connected. Notification is the single entry point. It
 * switches on the UGCommand, casts obj to the payload type that command expects, and reads
 * toElement as the target owner: a ControlOwned name for some commands and a number for others.
 * Some cases marshal their work through InvokeIfRequired, while others touch controls directly.
 * The private helpers rebuild the New Connection, Recent and Recent Connections menus for the live
 * server mode, remove a server's entry when it disconnects, and add or drop saved connections in
 * the recent submenus. Exceptions raised while handling a command are caught and logged with the
 * command's name.
 */
using LordaRio.UI.Common;

namespace LordaRio.UI
{
    using AsyncClient;
    using AsyncClient.DataTypes.Full;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using LordaRio.Resources;
    using Controls;
    using ServiceClasses;
    using UserControls;
    using UserForms;
    using Control = System.Windows.Forms.Control;

    public partial class DbMainForm : Form, IContainer, IMessageFilter, UiCommon.src.IAutoUpdateMainForm
    {
        #region Common

        /// <summary>
        /// Fills the cached File menu texts from product resources. Code elsewhere uses these
        /// fields when it builds the menu, so this must run before that.
        /// </summary>
        private void InitializeStrings()
        {
            // The caption is set first and separately, through SetFormCaption, instead of being
            // read from a resource here.
            SetFormCaption();
            _openFileText = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/OpenFile");
            _openLogFolderText = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/OpenLogFolder");
            _exitText = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/Exit");
            // The keyboard hint " (Ctrl+R)" is appended literally after the localized text, so it
            // is the same in every language.
            toolTip.SetToolTip(cbShowConnectionItemList, ProductManager.ReadResource("App/Strings/ESStrings/ShowItemListAndPreview") + " (Ctrl+R)");
        }

        /// <summary>
        /// Each case casts obj to its own payload type, such as a boxed bool, a ConnectInfo, a
        /// NotifyArgs or a FindQuery. A null or mismatched payload throws inside the case and ends
        /// up in the catch at the end. The default toElement of "" means no specific owner. Only
        /// the cases that read toElement care about its value.
        /// </summary>
        public void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                switch (command)
                {
                    case UGCommand.ControllerInitialized:
                        {
                            // The callback may arrive off the UI thread, so the handler runs
                            // through InvokeIfRequired.
                            MethodInvoker method = OnControllerInitialized;
                            InvokeIfRequired(method);
                        }
                        break;

                    case UGCommand.SetSplitterInfo:
                        {
                            var splitterInfo = obj as SplitterInfo;
                            // Splitter info applies only when no owner is given, or when the owner
                            // is Main or Destination. For example, toElement "Destination"
                            // proceeds, while any other owner name leaves the case without doing
                            // anything.
                            if (!string.IsNullOrEmpty(toElement) && toElement != ControlOwned.Main.ToString() && toElement != ControlOwned.Destination.ToString())
                                break;
                            MethodInvoker method = () => SetSplitterInfoNotify(splitterInfo);
                            InvokeIfRequired(method);
                        }
                        break;

                    case UGCommand.ReOpenFile:
                    case UGCommand.OpenFile:
                        // Opening and reopening share one path. The `as` cast passes null to
                        // OpenFileNotify when the payload is not a string.
                        string pstFileName = obj as string;
                        OpenFileNotify(pstFileName);
                        _controller.SqlController.RefreshSearchCounter();
                        // After a file opens, the search counter is refreshed and the "reopen with
                        // logs" item is hidden, whichever command caused the open.
                        mReopenDatabaseLogs.Available = false;
                        break;

                    case UGCommand.ReopenDatabaseWithLogs:
                        ReopenDatabaseWithLogs();

                        break;

                    case UGCommand.EnableReloadFile:
                        // The unboxing cast needs a boxed bool. A null payload throws here and is
                        // logged by the outer catch.
                        bool isEnabled = (bool)obj;
                        EnableFileReload(isEnabled);
                        break;

                    case UGCommand.SetStatus:
                    case UGCommand.SetStatusProgressDialog:
                        UGStatusInfo status = (UGStatusInfo)obj;

                        // The debug flag mirrors the Extended Log menu check state at the moment
                        // each status arrives.
                        bool debugMessages = false;
                        if (mExtendedLogPanel.Checked)
                            debugMessages = true;

                        // Convert.ToInt32 turns the flag into 1 for true and 0 for false before
                        // the service buttons receive it.
                        serviceButtons1.SetDebug(_controller, Convert.ToInt32(debugMessages));

                        SetStatusNotify(status);
                        break;

                    case UGCommand.ReInitProgress:
                        // Re-reading the menu check here lets the progress dialog pick up the Show
                        // Progress Dialog setting each time progress is reinitialized.
                        _progressDialog.IsHidden = !mShowProgressDialog.Checked;
                        break;

                    case UGCommand.SetStatusEx:
                        UGStatusInfoEx statusEx = (UGStatusInfoEx)obj;
                        SetStatusExNotify(statusEx);
                        break;

                    case UGCommand.SendTimerTime:
                        TimeSpan time = (TimeSpan)obj;
                        // The timer tick is dropped when no progress dialog exists yet.
                        if (_progressDialog != null)
                        {
                            _progressDialog.UpdateTime(time);
                        }
                        break;

                    case UGCommand.EnableProgressDialog:
                        bool doDebug = (bool)obj;
                        EnableProgressDialogNotify(doDebug);
                        break;

                    case UGCommand.EnableNotificationPanel:
                        bool enableNotificationPanel = (bool)obj;
                        BeginInvokeMessagePanel(enableNotificationPanel);
                        break;

                    case UGCommand.ShowNotificationPanel:
                        InvokeShowWindow();
                        break;

                    case UGCommand.EnableExtendedLog:
                        bool enableLog = (bool)obj;
                        BeginInvokeExtendedLog(enableLog);
                        break;

                    case UGCommand.ExtendedLog:
                        bool isEnabled1 = (bool)obj;
                        break;

                    case UGCommand.DspchNotifyGot:
                        Notify dspNotify = (Notify)obj;
                        DspchNotifyGot(dspNotify);
                        break;

                    case UGCommand.HideForm:
                        // Both the main form and the progress dialog are hidden, and each only
                        // when it is currently visible.
                        if (Visible)
                            Hide();
                        if (_progressDialog.Visible)
                            _progressDialog.Hide();

                        break;

                    case UGCommand.SetInitializingStatus:
                        _progressDialog.SetInitializingStatus();
                        break;

                    case UGCommand.SetCreateMailboxStatus:
                        _progressDialog.SetCreateMailboxStatus();
                        break;

                    case UGCommand.EnableHotkeys:
                        // The bool payload chooses the branch: true enables the hotkeys, false
                        // disables them.
                        if ((bool)obj)
                            _hotKeys.EnableHotkeys();
                        else
                            _hotKeys.DisableHotkeys();
                        break;

                    case UGCommand.SaveAndFlushSettings:
                        SaveAndFlushSettings();
                        break;

                    case UGCommand.SetActiveControl:
                        {
                            // This case has its own try, so a failure is logged with a message
                            // naming SetActiveControl rather than the generic one. The break
                            // inside the try leaves the whole switch.
                            var activeControl = (Control)obj;
                            try
                            {
                                // The form itself and controls outside its child hierarchy are
                                // ignored. Control.Contains also matches nested descendants, not
                                // only direct children.
                                if (activeControl == this || !Contains(activeControl)) break;
                                // Focus moves only to a control that is visible and enabled.
                                // Otherwise the request is silently dropped.
                                if (activeControl.Visible && activeControl.Enabled)
                                {
                                    this.ActiveControl = activeControl;
                                    activeControl.Select();
                                }
                            }
                            catch (Exception ex)
                            {
                                ServiceClasses.Logger.Log(LogType.Error, "SetActiveControl failed. " + ex.Message, false);
                            }
                        }
                        break;

                    case UGCommand.PstEncodingChanged:
                        // Unicode checks PSTUnicode. Any other encoding value leaves PSTUnicode
                        // unchecked.
                        bool unicode = (UGController.PstEncodings)obj == UGController.PstEncodings.Unicode;
                        PSTUnicode.Checked = unicode;
                        // PSTAnsi is derived from PSTUnicode's new state, so exactly one of the
                        // two menu items stays checked.
                        PSTAnsi.Checked = !PSTUnicode.Checked;
                        break;

                    case UGCommand.AddSearchTab:
                        {
                            // The payload is a NotifyArgs whose Data carries the FindQuery and
                            // whose WorkspaceId names the workspace that gets the tab.
                            NotifyArgs args = (NotifyArgs)obj;
                            int wsId = args.WorkspaceId;
                            FindQuery query = (FindQuery)args.Data;
                            AddSearchTab(wsId, query);
                        }
                        break;

                    case UGCommand.EditSearchTab:
                        {
                            NotifyArgs args = (NotifyArgs)obj;
                            int wsId = args.WorkspaceId;
                            FindQuery query = (FindQuery)args.Data;
                            EditSearchTab(wsId, query);
                        }
                        break;

                    case UGCommand.AddSqlSearchTab:
                        // The raw payload goes on uncast, so AddSqlSearchTab decides what it
                        // accepts.
                        AddSqlSearchTab(obj);
                        break;

                    case UGCommand.EditSqlSearchTab:
                        {
                            var args = (NotifyArgs)obj;
                            // EditSqlSearchTab takes the data first and the workspace id second,
                            // the reverse of EditSearchTab's order.
                            EditSqlSearchTab(args.Data, args.WorkspaceId);
                        }
                        break;

                    case UGCommand.SelectTab:
                        int index = (int)obj;
                        SelectTab(index);
                        break;

                    case UGCommand.EnableDestinationTab:
                        EnableDestinationTab();
                        break;

                    case UGCommand.ShowTreeDialog:
                        // Only the Destination owner opens a tree dialog here. Any other toElement
                        // is ignored.
                        if (toElement == ControlOwned.Destination.ToString())
                        {
                            ShowDestinationDialog();
                        }
                        break;

                    case UGCommand.OnConnected:
                        ConnectInfo ciOnConnected = (ConnectInfo)obj;
                        OnConnectedNotify(ciOnConnected);
                        break;

                    case UGCommand.LoadConnectionInfo:
                        ConnectInfo ci = (ConnectInfo)obj;
                        LoadConnectionInfo(ci);
                        break;

                    case UGCommand.ConnectToSavedConnection:
                        ConnectInfo ciConnectToSavedConnection = (ConnectInfo)obj;
                        if (ciConnectToSavedConnection.InjectionType == InjectionTypes.ExternalStore || ciConnectToSavedConnection.InjectionType == InjectionTypes.O365)
                        {
                            // Saved Office 365 connections (as the Office 365 dialog saves them)
                            // and external-store ones whose host is the Office 365 endpoint open
                            // the Office 365 dialog; any other host opens the generic Exchange
                            // dialog. A type other than these or SQL Server opens nothing.
                            if (ciConnectToSavedConnection.InjectionType == InjectionTypes.O365 ||
                                String.Equals(ciConnectToSavedConnection.Host, "outlook.office365.com", StringComparison.OrdinalIgnoreCase))
                            {
                                // Each connection dialog is modal and owned by this form. The
                                // Exchange dialogs receive the form's icon, while the SQL dialog
                                // does not.
                                ConnectO365Form f365 = new ConnectO365Form(_controller, this.Icon, ciConnectToSavedConnection);
                                f365.ShowDialog(this);
                            }
                            else
                            {
                                ConnectEsForm f = new ConnectEsForm(_controller, this.Icon, ciConnectToSavedConnection);
                                f.ShowDialog(this);
                            }
                        }
                        else if (ciConnectToSavedConnection.InjectionType == InjectionTypes.SqlServer)
                        {
                            ConnectSqlForm f = new ConnectSqlForm(_controller, ciConnectToSavedConnection);
                            f.ShowDialog(this);
                        }
                        break;

                    case UGCommand.RemoveSavedConnection:
                        ConnectInfo ciRemoveSavedConnection = (ConnectInfo)obj;
                        RemoveSavedConnections(ciRemoveSavedConnection);
                        break;

                    case UGCommand.SetShowMailboxMismatch:
                        bool showWarning = (bool)obj;
                        // Both warning settings are mirrored into the check state of their menu
                        // items.
                        mShowMailboxMismatchWarning.Checked = showWarning;
                        break;

                    case UGCommand.SetShowRemoveFolderWarning:
                        bool showRemoveFolderWarning = (bool)obj;
                        mShowRemoveFolderWarning.Checked = showRemoveFolderWarning;
                        break;

                    case UGCommand.ShowStandardInjectionForm:
                        ShowStandardInjectionForm();
                        break;

                    case UGCommand.AddMailboxInfo:
                        // The struct is unpacked into the mailbox and its XML text, which
                        // AddMailboxInfo takes separately.
                        MailboxXmlStruct mailboxXml = (MailboxXmlStruct)obj;
                        AddMailboxInfo(mailboxXml.Mailbox, mailboxXml.XmlText);
                        break;

                    case UGCommand.EnableExportMode:
                        bool state = (bool)obj;
                        // The whole update runs on the UI thread. ExportMode is written to the
                        // controller before SetExportMode, because the service buttons read the
                        // mode from the controller they are given.
                        MethodInvoker enableExportModeCaller = () =>
                        {
                            _controller.ExportMode = state;
                            serviceButtons1.SetExportMode(_controller);
                            foreach (UGWorkspace workspace in GetWorkspaceList())
                            {
                                // DataProviderType always returns File, so this branch that syncs
                                // each tree's export button is not taken.
                                if (DataProviderType == InputDataType.Live)
                                {
                                    MethodInvoker exportModeBtnInvoker = () => workspace.TreeControl.ExportModeButton.Checked = state;
                                    InvokeIfRequired(exportModeBtnInvoker);
                                }
                                // A workspace's toolbox is enabled only when export mode is on and
                                // that workspace's source is connected. For example, with state
                                // true and IsSourceConnected false, the toolbox stays disabled.
                                workspace.ToolboxEnabled = state && workspace.IsSourceConnected;
                            }
                        };
                        InvokeIfRequired(enableExportModeCaller);
                        break;

                    case UGCommand.ShowHelp:
                        string title = (string)obj;
                        ShowHelp(title);
                        break;

                    case UGCommand.ReloadRecentFiles:
                        string update = (string)obj;
                        ReloadRecentFiles(update);
                        break;

                    case UGCommand.RequestMailboxes:
                        RequestMailboxes();
                        break;

                    case UGCommand.CurrentStateChanged:
                        // The controller's constructor already sets a state, before this form has it.
                        if (_controller != null)
                            InvokeStateChanged(obj);
                        break;

                    case UGCommand.CurrentDllChanged:
                        SetMenuItemsByProduct();
                        break;

                    case UGCommand.FileExtensionChanged:
                        SetSaveFileText();
                        break;

                    case UGCommand.CancelCurrentOperation:
                        CancelCurrentOperation();
                        break;

                    case UGCommand.StartDialogCloseAnimation:
                        _progressDialog.StartCloseAnimation();
                        break;

                    case UGCommand.SaveCurrentPageQuery:
                        {
                            var query = (FindQuery)obj;
                            // The query is stored on the workspace of the currently active tab
                            // page.
                            var workspace = GetActivePageWorkspace();
                            workspace.SearchQuery = query;
                        }
                        break;

                    case UGCommand.CloseDemoBanner:
                        demoBanner.Visible = false;
                        break;

                    case UGCommand.SetTabCaption:
                        {
                            var caption = (string)obj;
                            // Here toElement is the numeric form of the owner. For example, "1"
                            // gives owner 1. A non-numeric value makes Convert.ToInt32 throw, and
                            // the outer catch logs it. If no tab page matches, nothing changes.
                            var tabPage = GetTabPageByControlOwned(Convert.ToInt32(toElement));
                            if (tabPage != null)
                            {
                                MethodInvoker method = () => tabPage.Text = caption;
                                InvokeIfRequired(method);
                            }
                        }
                        break;

                    case UGCommand.UpdateSearchTabFoundCount:
                        {
                            int foundCount = (int)obj;
                            // As with the tab caption, the owner comes in as a numeric string. If
                            // no workspace matches, the found count is dropped.
                            int owner = Convert.ToInt32(toElement);
                            UGWorkspace workspace = GetWorkspace(owner);
                            if (workspace != null)
                                SetSearchTabCaption(workspace, foundCount);
                        }

                        break;

                    case UGCommand.DisconnectEsTreeControlClick:
                        // Matches are collected first and disconnected afterwards, because
                        // DisconnectConnection removes entries from mNewConnection.DropDownItems,
                        // which would shift the indices this loop walks. A connection matches when
                        // either its main source node or its server node equals the clicked id.
                        ObjId simpleId = (ObjId)obj;
                        List<ConnectInfo> ciToRemote = new List<ConnectInfo>();
                        for(int i = 0; i < mNewConnection.DropDownItems.Count; i++)
                        {
                            ToolStripMenuItem menuItem = mNewConnection.DropDownItems[i] as ToolStripMenuItem;
                            if (menuItem != null && menuItem.Tag != null && menuItem.Tag is ConnectInfo)
                            {
                                var connectInfo = (ConnectInfo)menuItem.Tag;
                                if (connectInfo.MainSourceNode == simpleId || connectInfo.ServerNode == simpleId)
                                    ciToRemote.Add(connectInfo);
                            }
                        }
                        foreach (var info in ciToRemote)
                        {
                            DisconnectConnection(info);
                        }
                        break;

                    case UGCommand.DisableRecentMenu:
                        bool state1 = (bool)obj;
                        // The payload is written straight to Enabled: true enables the recent menu
                        // and false disables it.
                        menuRecent.Enabled = state1;
                        break;

                    case UGCommand.SetLastShownYesNoForm:
                        LastShownYesNoForm = (UGYesNoForm)obj;
                        break;

                    case UGCommand.FocusTree:
                        {
                            // In the three focus cases toElement is a ControlOwned member name,
                            // which Enum.Parse turns into its numeric owner. An unknown name
                            // throws and is logged by the outer catch.
                            UGWorkspace ws = GetWorkspace((int)Enum.Parse(typeof(ControlOwned), toElement));
                            // The tree keeps its focus state while a search is running inside the
                            // tree.
                            if (ws != null && !ws.TreeControl.IsSearchInTree)
                            {
                                ws.TreeControl.NodeTree.Select();
                            }
                        }
                        break;

                    case UGCommand.FocusItemList:
                        {
                            UGWorkspace ws = GetWorkspace((int)Enum.Parse(typeof(ControlOwned), toElement));
                            if (ws != null)
                                ws.ListControl.ItemList.Focus();
                        }
                        break;

                    case UGCommand.FocusPreviewTab:
                        {
                            UGWorkspace ws = GetWorkspace((int)Enum.Parse(typeof(ControlOwned), toElement));
                            if (ws != null)
                                ws.PreviewTab.Focus();
                        }
                        break;

                    case UGCommand.RequestPassword:
                        BeginInvokeRequestPassword();
                        break;

                    case UGCommand.SaveFocusedControlBeforeShowSearch:
                        // The control that had focus is remembered so that SearchFormClosed can
                        // give focus back to it.
                        _focusedControlBeforeShowSearchForm = UGController.FocusedControl(this);
                        break;

                    case UGCommand.SearchFormClosed:
                        if (_focusedControlBeforeShowSearchForm != null)
                        {
                            // SetPreventShowSearchFlag is true only for the duration of the Focus
                            // call. The saved control is then cleared, so a second close
                            // notification does nothing.
                            _controller.Notify(UGCommand.SetPreventShowSearchFlag, true);
                            _focusedControlBeforeShowSearchForm.Focus();
                            _controller.Notify(UGCommand.SetPreventShowSearchFlag, false);
                            _focusedControlBeforeShowSearchForm = null;
                        }

                        break;

                    case UGCommand.SearchQueryChanged:
                        {
                            var q = (FindQuery)obj;
                            var workspace = GetActivePageWorkspace();
                            // The query is kept only when an active page workspace exists.
                            if (workspace != null)
                                workspace.SearchQuery = q;
                        }
                        break;

                    case UGCommand.SetUpdateFormOwner:
                        SetUpdateFormOwner();
                        break;

                    case UGCommand.BringToFrontUpdateForm:
                        BringToFrontUpdateForm();
                        break;

                    case UGCommand.SetLiveServerMode:
                        {
                            LiveServerMode liveServerMode = (LiveServerMode)obj;
                            SetLiveServerMode(liveServerMode);
                        }
                        break;

                    case UGCommand.DisconnectServers:
                        {
                            // Each server in the list goes through the same per-connection
                            // disconnect path, in list order.
                            var connictionList = (List<ConnectInfo>)obj;
                            foreach (var r in connictionList)
                            {
                                DisconnectConnection(r);
                            }
                        }
                        break;

                }
            }
            catch (Exception ex)
            {
                // Logs the command name, the message and the stack trace, so the failing case can
                // be found. The exception does not reach the caller of Notification.
                Log(LogType.Error, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        #endregion

        #region privates

        /// <summary>
        /// Where the data of the main window comes from.
        /// </summary>
        private enum InputDataType
        {
            File,
            Live
        }

        /// <summary>
        /// The main window always shows a file (or a file stream) opened through the engine; live
        /// servers are only ever export destinations.
        /// </summary>
        private InputDataType DataProviderType => InputDataType.File;

        /// <summary>
        /// Once the controller is up, the menus follow the engines it loaded. The notification can
        /// come while the controller is still being built, before _controller is set.
        /// </summary>
        private void OnControllerInitialized()
        {
            // This runs through InvokeIfRequired from the ControllerInitialized case, so the menu
            // rebuild happens on the UI thread.
            if (_controller == null) return;
            SetMenuItemsByProduct();
        }

        /// <summary>
        /// Disables the item and hides every entry of its drop-down. Connected servers get this
        /// treatment in the recent lists, so they can't be picked again.
        /// </summary>
        private void DisableMenuItem(ToolStripMenuItem item)
        {
            item.Enabled = false;
            if (item.DropDown != null)
            {
                foreach (ToolStripMenuItem drMenuItem in item.DropDown.Items)
                {
                    drMenuItem.Available = false;
                }
            }
        }

        /// <summary>
        /// All restores the full menu, with the recent Exchange and SQL submenus nested under
        /// Recent Connections. Exchange and Sql show only their own server kind. In those two modes
        /// Recent Connections is flattened into copies of the matching submenu's entries. A mode
        /// outside these three only refreshes the open button state.
        /// </summary>
        private void SetLiveServerMode(LiveServerMode mode)
        {
            switch (mode)
            {
                case LiveServerMode.All:
                    {
                        // Both recent submenus are cleared, with false passed, before
                        // LoadConnections(InjectionTypes.All) refills them.
                        ClearConnectionMenu(mRecentEs, false);
                        ClearConnectionMenu(mRecentSql, false);

                        mAttachToEs.Available = true;
                        mCreateMailbox.Available = ProductManager.CreateNewMailboxEnabled;
                        mAttachToSqlServer.Available = true;

                        SetNewConnectionMenuSeparatorsVisibility(sepAttachToSql, true);

                        mRecentEs.Available = true;
                        mRecentSql.Available = true;
                        mRecentConnections.Available = true;

                        // The two submenus, the separator and the clear item are put back as the
                        // children of Recent Connections. This undoes the flat list built by the
                        // Exchange and Sql modes.
                        mRecentConnections.DropDownItems.Clear();
                        mRecentConnections.DropDownItems.AddRange(new ToolStripItem[] { mRecentEs, mRecentSql, mRecentConnectionsSeparator, mRecentConnectionsClear });

                        LoadConnections(InjectionTypes.All);

                        CheckSeparatorVisibility();
                    }
                    break;
                case LiveServerMode.Exchange:
                    {
                        mAttachToEs.Available = true;
                        mCreateMailbox.Available = ProductManager.CreateNewMailboxEnabled;
                        mAttachToSqlServer.Available = false;

                        SetNewConnectionMenuSeparatorsVisibility(sepAttachToSql, false);

                        mRecentEs.Available = true;
                        mRecentSql.Available = false;
                        mRecentConnections.DropDownItems.Clear();
                        // Recent Connections and its separator are shown only when saved
                        // Exchange-type connections exist.
                        if (!HasSavedConnections(InjectionTypes.ExternalStore))
                        {
                            mRecentConnections.Available = false;
                            SetNewConnectionMenuSeparatorsVisibility(sepRecentConnections, false);
                        }
                        else
                        {
                            mRecentConnections.Available = true;
                            SetNewConnectionMenuSeparatorsVisibility(sepRecentConnections, true);
                        }

                        // Each entry is copied rather than moved. A ToolStripItem belongs to one
                        // owning collection at a time, so adding the original to
                        // mRecentConnections would take it out of mRecentEs.
                        ToolStripItem[] items = new ToolStripItem[mRecentEs.DropDownItems.Count];
                        for (int i = 0; i < mRecentEs.DropDownItems.Count; i++)
                        {
                            ToolStripItem item = mRecentEs.DropDownItems[i];
                            // Separators become new separators. The clear entry is recognised by
                            // its ClearTagString tag and rebuilt with the same text and click
                            // handler.
                            if (item is ToolStripSeparator)
                            {
                                items[i] = new ToolStripSeparator();
                                continue;
                            }
                            string tag = item.Tag as string;
                            if (tag != null && tag == ClearTagString)
                            {
                                ToolStripMenuItemEx clearItem = new ToolStripMenuItemEx();
                                clearItem.Tag = ClearTagString;
                                clearItem.Text = item.Text;
                                clearItem.Click += mRecentConnectionsClear_Click;
                                items[i] = clearItem;
                                continue;
                            }

                            // Every other entry is expected to carry a ConnectInfo tag. Servers
                            // that are already connected are copied disabled, with their sub-items
                            // hidden.
                            ConnectInfo ci = (ConnectInfo)item.Tag;
                            ToolStripMenuItem newItem = CreateConnectionMenuItem(ci);
                            if (_controller.IsServerConnected(ci))
                            {
                                DisableMenuItem(newItem);
                            }
                            items[i] = newItem;
                        }
                        // The copies keep the same order as mRecentEs, because each one fills the
                        // array slot of its source index.
                        mRecentConnections.DropDownItems.AddRange(items);
                        LoadConnections(InjectionTypes.ExternalStore);
                    }
                    break;
                case LiveServerMode.Sql:
                    {
                        // SQL mode hides both the Exchange attach item and mailbox creation,
                        // whatever ProductManager allows.
                        mAttachToEs.Available = false;
                        mCreateMailbox.Available = false;
                        mAttachToSqlServer.Available = true;

                        SetNewConnectionMenuSeparatorsVisibility(sepAttachToSql, true);

                        mRecentEs.Available = false;
                        mRecentSql.Available = true;
                        mRecentConnections.DropDownItems.Clear();
                        // Recent Connections and its separator are shown only when saved SQL
                        // Server connections exist.
                        if (!HasSavedConnections(InjectionTypes.SqlServer))
                        {
                            mRecentConnections.Available = false;
                            SetNewConnectionMenuSeparatorsVisibility(sepRecentConnections, false);
                        }
                        else
                        {
                            mRecentConnections.Available = true;
                            SetNewConnectionMenuSeparatorsVisibility(sepRecentConnections, true);
                        }

                        // The rebuild mirrors the Exchange branch, but copies from mRecentSql for
                        // the same single-owner reason.
                        ToolStripItem[] items = new ToolStripItem[mRecentSql.DropDownItems.Count];
                        for (int i = 0; i < mRecentSql.DropDownItems.Count; i++)
                        {                        
                            ToolStripItem item = mRecentSql.DropDownItems[i];
                            if (item is ToolStripSeparator)
                            {
                                items[i] = new ToolStripSeparator();
                                continue;
                            }
                            string tag = item.Tag as string;
                            if (tag != null && tag == ClearTagString)
                            {
                                ToolStripMenuItemEx clearItem = new ToolStripMenuItemEx();
                                clearItem.Tag = ClearTagString;
                                clearItem.Text = item.Text;
                                clearItem.Click += mRecentConnectionsClear_Click;
                                items[i] = clearItem;
                                continue;
                            }

                            ConnectInfo ci = (ConnectInfo)item.Tag;
                            ToolStripMenuItem newItem = CreateConnectionMenuItem(ci);
                            if (_controller.IsServerConnected(ci))                            
                                DisableMenuItem(newItem);
                            
                            items[i] = newItem;
                        }
                        mRecentConnections.DropDownItems.AddRange(items);
                        LoadConnections(InjectionTypes.SqlServer);
                    }
                    break;
            }
            // The open button is refreshed after any mode change, so it reflects the menu state
            // just set.
            serviceButtons1.UpdateOpenButtonState(_controller);
        }

        /// <summary>
        /// Removes the first live connection entry whose main source node matches. Entries marked
        /// FromFile are left alone. The scan starts at index 2, so the first two entries of
        /// mNewConnection are never examined.
        /// </summary>
        private void RemoveConnectionMenuItem(BaseId id)
        {
            for (int i = 2; i < mNewConnection.DropDownItems.Count; i++)
            {
                ToolStripMenuItem menuItem = mNewConnection.DropDownItems[i] as ToolStripMenuItem;
                if (menuItem != null && menuItem.Tag != null && menuItem.Tag is ConnectInfo)
                {
                    ConnectInfo ci = (ConnectInfo)menuItem.Tag;
                    if (!ci.FromFile && ci.MainSourceNode == id)
                    {
                        mNewConnection.DropDownItems.Remove(menuItem);
                        // The loop stops right after the removal, so the index shift it causes
                        // never affects later iterations.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the window to the state it has with no destination. The destination tab is drawn
        /// disabled with its info panel in front. The main splitter moves to 240 pixels short of
        /// the form width, so a form 1200 wide puts it at 960. The destination tree's second panel
        /// is collapsed, and the shared IsDestinationOpened flag is cleared.
        /// </summary>
        private void DisableDestinationTab()
        {
            cbShowConnectionItemList.Checked = false;
            sepDisconnect.Available = false;

            Color backColor = Colors.FormBackColor;
            DestinationTabControl.DisplayDisabled = true;
            tabPageDestination.BackColor = backColor;
            workspaceDestination.InfoPanel.BringToFront();
            workspaceDestination.PreviewSplitter.SendToBack();
            splitPanel.Invalidate();
            splitDBs.SplitterDistance = Size.Width - 240;
            // The service buttons are told the new splitter distance right after it is set, so
            // they can follow the split.
            serviceButtons1.Notification(UGCommand.SplitterMoving, SplitDBsSplitterDistance);
            workspaceDestination.TreeSplitter.Panel2Collapsed = true;
            ChangeShowConnectionButtonLocation(0);
            cbShowConnectionItemList.Visible = false;
            UGController.IsDestinationOpened = false;
            DestinationTabControl.Invalidate();

            CheckSeparatorVisibility();
        }

        /// <summary>
        /// Order matters here. The controller drops the server, then its menu entry goes, and only
        /// then are the remaining connected sources counted. The destination owner is told to
        /// remove the source. A copy of the connection is then sent back as LoadConnectionInfo, so
        /// it can reappear among the saved connections. The menus and service buttons are refreshed
        /// last.
        /// </summary>
        private void DisconnectConnection(ConnectInfo connectInfo)
        {
            _controller.RemoveConnectedServer(connectInfo);
            RemoveConnectionMenuItem(connectInfo.MainSourceNode);

            // The count is taken after the menu entry is removed, so disconnecting the last source
            // brings it to zero and disables the destination tab.
            if (GetConnectedSourcesCnt(mNewConnection.DropDownItems) == 0)
            {
                DisableDestinationTab();
            }

            _controller.Notify(UGCommand.RemoveSource, connectInfo.MainSourceNode, ControlOwned.Destination.ToString());

            // The copy carries only the naming, host, user and type fields, with FromFile and
            // AddToTop set. The node ids of the disconnected server are not copied.
            var tmpInfo = new ConnectInfo()
            {
                AddToTop = true,
                FromFile = true,
                MenuItemText = connectInfo.MenuItemText,
                Host = connectInfo.Host,
                Username = connectInfo.Username,
                SourceName = connectInfo.SourceName,
                InjectionType = connectInfo.InjectionType,
                KeepDomainInUsername = connectInfo.KeepDomainInUsername
            };
            _controller.Notify(UGCommand.LoadConnectionInfo, tmpInfo);

            CheckSeparatorVisibility();
            SetServiceButtonsConnectionsMenu();
            serviceButtons1.OnSaveFileEnabledChanged();
            serviceButtons1.SetExportMode(_controller);
        }

        private void RemoveSavedConnections(ConnectInfo ci)
        {
            // The whole removal runs on the UI thread. Only the recent submenu for the
            // connection's injection type is searched.
            MethodInvoker caller = delegate
            {
                ToolStripMenuItemEx recentMenu = GetRecentMenuByType(ci.InjectionType);
                for (int i = 0; i < recentMenu.DropDownItems.Count; i++)
                {
                    ToolStripMenuItem menuItem = recentMenu.DropDownItems[i] as ToolStripMenuItem;
                    if (menuItem != null && menuItem.Tag != null && menuItem.Tag is ConnectInfo)
                    {
                        ConnectInfo connectInfo = (ConnectInfo)menuItem.Tag;
                        // A saved entry matches on menu text, host, user name and source name
                        // together. Only the first match is removed, and the stored connection is
                        // dropped by its menu text.
                        if (connectInfo.MenuItemText == ci.MenuItemText &&
                            connectInfo.Host == ci.Host &&
                            connectInfo.Username == ci.Username &&
                            connectInfo.SourceName == ci.SourceName)
                        {
                            recentMenu.DropDownItems.RemoveAt(i);
                            RemoveConnection(ci.MenuItemText);
                            CheckSeparatorVisibility();
                            break;
                        }
                    }
                }
                // The service buttons are refreshed even when no entry matched.
                SetServiceButtonsConnectionsMenu();
                serviceButtons1.SetExportMode(_controller);
            };
            InvokeIfRequired(caller);
        }

        private void LoadConnectionInfo(ConnectInfo ci)
        {
            // Runs on the UI thread. The recent submenu for the connection's type is trimmed
            // first, with a limit of 9, before anything is added.
            MethodInvoker loadConnectionInfoCaller = delegate
            {
                ToolStripMenuItemEx parentMenu = GetRecentMenuByType(ci.InjectionType);
                RemoveExtraItems(parentMenu.DropDownItems, 9);

                // A server the controller already has connected is listed disabled, with all of
                // its sub-items hidden.
                bool enabled = !_controller.IsServerConnected(ci);
                // A connection that HasSameConnection already finds is not added again. The
                // service buttons are still refreshed.
                bool exist = HasSameConnection(ci, enabled, false, false);
                if (!exist)
                {
                    ToolStripMenuItem menuItem = CreateConnectionMenuItem(ci);
                    menuItem.Enabled = enabled;
                    foreach (ToolStripDropDownItem subMenu in menuItem.DropDownItems)
                    {
                        subMenu.Available = enabled;
                    }
                    // The connection is saved first and then inserted at index 0, so the newest
                    // entry always sits at the top of the submenu, whatever AddToTop holds.
                    SaveConnection(ci);
                    parentMenu.DropDownItems.Insert(0, menuItem);
                    CheckSeparatorVisibility();
                }

                SetServiceButtonsConnectionsMenu();
                serviceButtons1.SetExportMode(_controller);
            };
            InvokeIfRequired(loadConnectionInfoCaller);
        }

        #endregion
    }
}
