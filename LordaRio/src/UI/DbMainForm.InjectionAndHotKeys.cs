/*
 * Handles the main window's copy-to-destination workflow, its hotkeys, window messages and
 * shutdown. ShowDestinationDialog either opens the SQL injection form or lets the user pick a
 * destination folder, then CollectNodesForInjection walks the checked source tree and starts the
 * controller's injection work on STA threads. The standard-injection path builds a form, requests
 * XML data for each checked top-level node and later receives it through AddMailboxInfo. WndProc
 * sends hotkeys to OnHotKey, which maps numeric IDs to commands and tab switches. The service
 * buttons drive menu visibility, and the closing handler saves settings and may relaunch the
 * executable.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.API;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using LordaRio.ServiceClasses;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Full;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using UiCommon.src;
using System.Threading;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI
{
    public partial class DbMainForm : Form, IContainer, IMessageFilter, IAutoUpdateMainForm
    {
        /// <summary>
        /// Custom message number; WndProc acts on it only when WParam also equals
        /// MaxSavedConnections and an active form handle is known.
        /// </summary>
        private const int WmActivateInstance = 2024;
        /// <summary>
        /// Value of the Windows WM_THEMECHANGED message; WndProc forwards it to the controller as a
        /// ThemeChanged notification.
        /// </summary>
        private const int WmThemeChanged = 0x031A;

        /// <summary>
        /// Starts an injection from the user's current selection. Any exception, including one from
        /// indexing an empty tree, is caught and logged, so the user gets no error dialog.
        /// </summary>
        private void ShowDestinationDialog()
        {
            try
            {

                // When the SQL library is initialised, the destination tree dialog is skipped. The
                // owning control is recorded first so the SQL form's work is tied to the active
                // page.
                if (UGController.IsSqlDllInited)
                {
                    _controller.InjectionControlOwned = GetActivePageControlOwned();
                    ShowSqlInjectionForm();
                    return;
                }

                DialogTreeForm dialogTreeForm = new DialogTreeForm(_destinationDialogTree, _controller);

                // The shared destination tree is made visible and its checkboxes are turned off,
                // so in this dialog it is used only to select one folder.
                _destinationDialogTree.Visible = true;
                _destinationDialogTree.Notification(UGCommand.EnableTreeCheckBoxes, false);

                if (dialogTreeForm.ShowDialog() == DialogResult.OK)
                {
                    UGTreeNode selectedNode = (UGTreeNode)_destinationDialogTree.NodeTree.SelectedNode;
                    // Falls back to the first root node of the main workspace tree when the active
                    // page supplies no root.
                    UGTreeNode rootNode = GetActivePageRootNode() ?? (UGTreeNode)workspaceMain.TreeControl.NodeTree.Nodes[0];

                    // The folder selected in the dialog is looked up by obj_id in the destination
                    // workspace tree, which is the tree the injection writes into. Both nodes must
                    // exist, or nothing is injected.
                    UGTreeNode createdNode = selectedNode != null
                        ? workspaceDestination.TreeControl.NodeTree.FindNode(selectedNode.NodeInfo.Description.obj_id, workspaceDestination.TreeControl.NodeTree.Nodes)
                        : null;
                    if (selectedNode != null && createdNode != null)
                    {
                        // The unselect option applies only when its checkbox is both checked and
                        // enabled. A checked but disabled box counts as off.
                        _controller.UnselectSuccessfullyExportedItems = dialogTreeForm.CbUnselectExported.Checked && dialogTreeForm.CbUnselectExported.Enabled;

                        // Counts the top-level nodes whose state image index is 1 or 2. The last
                        // such node is kept in mailboxNodeAsked; it defaults to the first child
                        // only so it is never null.
                        int checkedNodesCount = 0;
                        UGTreeNode mailboxNodeAsked = (UGTreeNode)rootNode.Nodes[0];
                        foreach (UGTreeNode checkedNode in rootNode.Nodes)
                        {
                            if (checkedNode.StateImageIndex == 1 || checkedNode.StateImageIndex == 2)
                            {
                                ++checkedNodesCount;
                                mailboxNodeAsked = checkedNode;
                            }
                        }

                        // With several checked top-level nodes, the mismatch form can cancel the
                        // operation. With exactly one, CheckOriginalMailbox must accept it against
                        // the destination obj_id. With none, neither check runs.
                        if (checkedNodesCount > 1 && _controller.ShowMailboxMismatchWarning && UGController.IsEdbDllInited)
                        {
                            if (!_controller.ShowMailboxMismatchForm())
                                return;
                        }
                        else if (checkedNodesCount == 1 && !_controller.CheckOriginalMailbox(mailboxNodeAsked, createdNode.NodeInfo.Description.obj_id))
                        {
                            return;
                        }

                        // The owning control is stored on the controller before collection starts,
                        // because the collection step launches threads that run controller code.
                        _controller.InjectionControlOwned = GetActivePageControlOwned();
                        CollectNodesForInjection(rootNode, createdNode);
                    }
                }
                // Hides the shared tree and adds it back to the destination tab page. In WinForms,
                // adding a control to a collection also removes it from its previous parent, so
                // the tab page becomes its parent again.
                _destinationDialogTree.Visible = false;
                tabPageDestination.Controls.Add(_destinationDialogTree);
            }
            catch (Exception excp)
            {
                Log(LogType.FileError, "ShowDestinationDialog Error: " + excp.Message + " " + excp.StackTrace);
            }
        }


        /// <summary>
        /// Recursively turns the checked state of source into injection jobs against destination.
        /// createFolder forces a job for this node with UseChecks set. checkParentSubNodes is the
        /// number of checked siblings, or 2 from the expanded-folder branch. Exceptions are logged
        /// and end the walk at this node.
        /// </summary>
        private void CollectNodesForInjection(UGTreeNode source, UGTreeNode destination, bool createFolder = false, int checkParentSubNodes = 0)
        {
            try
            {
                // A node with state index 1, or one forced by createFolder, gets one whole-node
                // job, unless it is a search node. A search node with index 1 falls to the next
                // branch instead.
                if ((source.StateImageIndex == 1 || createFolder) && !source.NodeInfo.SearchNode)
                {
                    // Each job gets its own thread, and the struct is passed through
                    // Thread.Start(object). The apartment state must be set before Start, because
                    // .NET rejects the change once the thread is running.
                    Thread controllerStart = new Thread(_controller.StartInjection)
                    {
                        Name = "_controller.StartInjection"
                    };
                    controllerStart.SetApartmentState(ApartmentState.STA);
                    InjectionNodeStruct injectStruct = new InjectionNodeStruct
                    {
                        SourceNode = source,
                        CreatedNode = destination
                    };
                    // UseChecks is set only for forced nodes. A plain fully checked node is
                    // injected without it.
                    if (createFolder)
                        injectStruct.UseChecks = true;
                    controllerStart.Start(injectStruct);
                }
                else if (source.StateImageIndex == 2 || (source.NodeInfo.SearchNode && source.StateImageIndex == 1))
                {
                    // A partially checked node with more than one checked sibling gets a single
                    // job with UseChecks and is not expanded further. For example, a parent with
                    // three checked children passes 3 here, so a child with index 2 takes this
                    // path. A lone checked child passes 1 and is examined child by child.
                    if (checkParentSubNodes > 1)
                    {
                        Thread controllerStart = new Thread(_controller.StartInjection)
                        {
                            Name = "_controller.StartInjection"
                        };
                        controllerStart.SetApartmentState(ApartmentState.STA);
                        InjectionNodeStruct injectStruct = new InjectionNodeStruct
                        {
                            SourceNode = source,
                            CreatedNode = destination,
                            UseChecks = true
                        };
                        controllerStart.Start(injectStruct);

                        return;
                    }

                    // Counts checked children (index above 0) so recursive calls know whether
                    // several siblings are selected. A count above 1 makes each child a forced
                    // folder.
                    int checkedCount = 0;
                    foreach (UGTreeNode subNode in source.Nodes)
                    {
                        if (subNode.StateImageIndex > 0)
                            ++checkedCount;
                    }

                    // Checked item IDs come from the tree control for the active page. The branch
                    // below runs if any items are checked, or if every not-yet-requested item sits
                    // in the unknown check state.
                    List<ObjId> checkedItems = UGTreeControl.GetCheckedItemsList(source, GetActivePageControlOwned(), _controller);
                    if (checkedItems.Count > 0 || UGTree.AllNotRequestedItemsCheckInUnknownNodeState(source))
                    {
                        // When the children are already loaded, each checked child is recursed
                        // with the fixed sibling count 2. A partially checked child then gets its
                        // own UseChecks job instead of being expanded.
                        if (source.NodesAsked)
                        {
                            //Node can have checked 'unknown' items and checked sub folders..
                            foreach (UGTreeNode subNode in source.Nodes)
                            {
                                if (subNode.StateImageIndex > 0)
                                    CollectNodesForInjection(subNode, destination, checkedCount > 1, 2);
                            }
                        }
                        else if (source.StateBeforeUnknown == 1 && source.SubnodesCountGot && source.TotalNodesCount > 0)
                        {
                            // mark folder as unknown while collecting. Now it may be still unknown.
                            Thread controllerStart = new Thread(_controller.StartInjection)
                            {
                                Name = "_controller.StartInjection"
                            };
                            controllerStart.SetApartmentState(ApartmentState.STA);
                            InjectionNodeStruct injectStruct = new InjectionNodeStruct
                            {
                                DontCreateFolder = true,
                                SourceNode = source,
                                CreatedNode = destination,
                                UseChecks = true
                            };
                            controllerStart.Start(injectStruct);
                        }

                        // Checked items are injected directly into destination after the page's
                        // injection status is cleared.
                        if (checkedItems.Count > 0)
                        {
                            _controller.ClearInjectionStatus(GetActivePageControlOwned());
                            _controller.StartItemsInjection(destination, checkedItems, GetActivePageControlOwned());
                        }
                        else
                        {
                            // With no explicit item IDs, a pending job with the folder's total
                            // item count is queued on the controller, and the folder's XML data is
                            // requested by obj_id.
                            InjectionNodeStruct node = new InjectionNodeStruct
                            {
                                SourceNode = source,
                                DestinationNode = destination,
                                CreatedNode = destination,
                                TotalInjectItemsCount = (int)source.TotalItemsCount
                            };

                            _controller.ClearInjectionStatus((ControlOwned)_controller.Request(UGCommand.GetActivePageControlOwned, null));
                            _controller.InjectionNodes.Add(node);
                            _controller.GetItemXmlData(source.NodeInfo.Description.obj_id);
                        }
                    }
                    //even if parent is checked only subitrems will be injected
                    else
                    {
                        // Branch for nodes with no checked items and no unknown-state items: only
                        // checked children are recursed. Their sibling count decides whether each
                        // child becomes a forced folder.
                        foreach (UGTreeNode subNode in source.Nodes)
                        {
                            if (subNode.StateImageIndex > 0)
                                CollectNodesForInjection(subNode, destination, checkedCount > 1, checkedCount);
                        }
                    }
                }
            }

            catch (Exception excp)
            {
                Log(LogType.FileError, "CollectNodesForInjection Error: " + excp.Message + " " + excp.StackTrace);
            }
        }

        /// <summary>
        /// Opens the standard injection dialog. On OK, the host text, the found mailboxes and the
        /// injection flag are copied to the controller, then collection starts from the root
        /// returned by RequestMailboxes.
        /// </summary>
        public void ShowStandardInjectionForm()
        {
            _frmStandardInjection = new StandardInjectionForm(_controller, this.Icon);
            // Called after the form is created, so RequestMailboxes can fill in the host field.
            // The owning control is captured before the modal dialog runs, in case the active page
            // changes during it.
            var mailboxes = RequestMailboxes();
            ControlOwned owned = GetActivePageControlOwned();

            _frmStandardInjection.StartPosition = FormStartPosition.CenterParent;

            if (_frmStandardInjection.ShowDialog() == DialogResult.OK)
            {
                _controller.InjectionControlOwned = GetActivePageControlOwned();
                _controller.StandartInjectionFlag = true;
                _controller.FoundMailboxes = _frmStandardInjection.FoundMailboxes;
                _controller.StandartInjectionHost = _frmStandardInjection.hostText.Text;

                _controller.CollectNodesForStandardInjection(mailboxes.Nodes, owned);
            }
        }

        /// <summary>
        /// Resets the controller's RequestMailboxes list, adds each top-level node with state index
        /// 1 or 2, and requests XML data for it. Returns the root that was scanned.
        /// </summary>
        private UGTreeNode RequestMailboxes()
        {
            if (_frmStandardInjection != null)
            {
                // Invoke runs the host-field update on the form's UI thread. The same value is
                // stored in LastHostParametr.
                Invoke(new MethodInvoker(() =>
                {
                    _frmStandardInjection.hostText.Text = _frmStandardInjection.LastHostParametr = _controller.StandartInjectionHost;
                }));
            }
            _controller.RequestMailboxes = new List<UGTreeNode>();
            UGTreeNode rootNode = GetActivePageRootNode() ?? (UGTreeNode)workspaceMain.TreeControl.NodeTree.Nodes[0];
            foreach (UGTreeNode checkedNode in rootNode.Nodes)
            {
                if (checkedNode.StateImageIndex == 1 || checkedNode.StateImageIndex == 2)
                {
                    // Each addition is made while holding a lock on the list, so it is serialized
                    // with any other code that locks the same list object.
                    lock (_controller.RequestMailboxes)
                    {
                        _controller.RequestMailboxes.Add(checkedNode);
                    }
                    _controller.GetItemXmlData(checkedNode.NodeInfo.Description.obj_id);
                }
            }
            return rootNode;
        }

        /// <summary>
        /// Forwards one mailbox's XML text to the standard injection form. It does nothing when no
        /// such form has been created.
        /// </summary>
        public void AddMailboxInfo(UGTreeNode mailbox, string xmlText)
        {
            if (_frmStandardInjection == null)
                return;
            _frmStandardInjection.AddMailbox(mailbox, xmlText);
        }

        /// <summary>
        /// Sets the form icon, initialises the SQL injection form with the source root and the
        /// destination tree's nodes, and shows it modally owned by this window. Invoke is used when
        /// called from another thread.
        /// </summary>
        private void ShowSqlInjectionForm()
        {
            MethodInvoker method = new MethodInvoker(
                () =>
                {
                    UGTreeNode rootNode =
                        GetActivePageRootNode() ?? (UGTreeNode)workspaceMain.TreeControl.NodeTree.Nodes[0];
                    SqlInjectionForm.Icon = Icon;
                    SqlInjectionForm.Initialize(rootNode, _destinationDialogTree.NodeTree.Nodes);
                    SqlInjectionForm.ShowDialog(this);
                });
            if (InvokeRequired)
                Invoke(method);
            else
            {
                method();
            }

        }

        /// <summary>
        /// Shows the progress dialog only when the menu option is checked and the dialog is not
        /// already visible.
        /// </summary>
        private void ShowProgressDialog()
        {
            try
            {
                if (mShowProgressDialog.Checked && !_progressDialog.Visible)
                {
                    _progressDialog.ShowDialogChecked = true;
                    // Shows the dialog centred and owned by this form only when the window is not
                    // minimized and is the active form. When minimized, a dialog that is not
                    // already hidden is hidden.
                    if (WindowState != FormWindowState.Minimized && CommonUtils.ActiveFormHandle == Handle)
                    {
                        CenterProgressDialog();
                        _progressDialog.Show(this);
                        BringToFrontUpdateForm();
                    }
                    else if (WindowState == FormWindowState.Minimized && !_progressDialog.IsHidden)
                    {
                        _progressDialog.Hide();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileError, "Error show dialog. Message: " + ex.Message + " ; Stack: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Removes every tab except the first, disposing each tab's workspace when it has one.
        /// </summary>
        private void RemoveSearchTabs()
        {
            if (MainTabControl.TabPages.Count > 1)
            {

                // Works from the last index down to 1, so each removal leaves the indices still to
                // visit unchanged. With four tabs it removes 3, then 2, then 1, and keeps tab 0.
                for (int i = MainTabControl.TabPages.Count - 1; i > 0; i--)
                {
                    UGWorkspace currentWorkspace = GetWorkspaceFromTabPage(MainTabControl.TabPages[i]);
                    if (currentWorkspace != null)
                        currentWorkspace.Dispose();
                    MainTabControl.TabPages.RemoveAt(i);
                }
            }
        }

        #region Description hot keys processing

        /// <summary>
        /// Checks the message against several cases in turn. Only the activation message returns
        /// early; every other message reaches base.WndProc. An exception anywhere is logged and
        /// swallowed, which also skips the base call.
        /// </summary>
        protected override void WndProc(ref Message msg)
        {
            try
            {
                // Brings the active form to the front and forces it into the foreground, then
                // returns without default processing.
                if ((msg.Msg == WmActivateInstance) && ((int)msg.WParam == MaxSavedConnections) && CommonUtils.ActiveFormHandle != IntPtr.Zero)
                {
                    Win32.ShowWindowToFront(CommonUtils.ActiveFormHandle);
                    Win32._ForceForegroundWindow(CommonUtils.ActiveFormHandle);
                    return;
                }

                if (msg.Msg == Win32.WM_HOTKEY)
                {
                    try
                    {
                        // Hotkey failures have their own catch, so a failing command is logged and
                        // the message still goes on to base.WndProc.
                        OnHotKey(msg.WParam.ToInt32());
                    }
                    catch (Exception excp)
                    {
                        Log(LogType.FileError, "Error while handling hotkey. Message: " + excp.Message + " ; Stack: " + excp.StackTrace);
                    }
                }

                if (msg.Msg == Win32.WM_SYSCOMMAND)
                {
                    if (msg.WParam.ToInt32() == Win32.SC_RESTORE)
                    {
                        // Restore commands are only logged here; the restore itself is left to
                        // base.WndProc.
                        Log(LogType.FileInfo, "Trying to restore DbMainForm");
                    }
                }

                if (msg.Msg == WmThemeChanged)
                {
                    _controller.Notify(UGCommand.ThemeChanged, null);
                }

                if (msg.Msg == Win32.WM_NCLBUTTONDOWN)
                {
                    // Clicks on the non-client area, such as the title bar, hide the advanced
                    // search panel. This is skipped when no controller exists.
                    if (_controller != null)
                    {
                        Logger.Log(LogType.Info, "[mainform]WndProc WM_NCLBUTTONDOWN hiding advanced search");
                        _controller.Notify(UGCommand.HideAdvancedSearch, null);
                    }
                }

                base.WndProc(ref msg);
            }
            catch (Exception exc)
            {
                Log(LogType.FileError, "MainForm WndProc call Exception: " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Maps a hotkey ID from WParam to a command; IDs not listed are ignored. Every call is
        /// logged, and exceptions, for example from a null workspace or preview control, are caught
        /// and logged with the ID.
        /// </summary>
        private void OnHotKey(int wParam)
        {
            Log(LogType.FileInfo, "OnHotKey wParam=" + wParam.ToString());
            try
            {
                switch (wParam)
                {
                    case 1133:
                        serviceButtons1.OpenFile();
                        break;
                    case 1134:
                        CancelCurrentOperation();
                        break;
                    case 1135:
                        serviceButtons1.SaveFile();
                        break;
                    // Switches to the browse tab and focuses its tree only when that tab is still
                    // in the tab control.
                    case 1124:
                        if (MainTabControl.TabPages.IndexOf(tabPageBrowse) != -1)
                        {
                            MainTabControl.SelectedTab = tabPageBrowse;
                            workspaceMain.TreeControl.Focus();
                        }
                        break;
                    // These IDs are passed unchanged to the current preview control, which picks
                    // the preview tab from the ID.
                    case 1137:
                        ActivateTabPreview(1137);
                        break;
                    case 1127:
                        ActivateTabPreview(1127);
                        break;
                    case 1132:
                        ActivateTabPreview(1132);
                        break;
                    case 1128:
                        ActivateTabPreview(1128);
                        break;
                    case 1146:
                        ActivateTabPreview(1146);
                        break;
                    case 1126:
                        ActivateTabPreview(1126);
                        break;
                    case 1130:
                        ActivateTabPreview(1130);
                        break;
                    case 1131:
                        ActivateTabPreview(1131);
                        break;
                    case 1129:
                        ActivateTabPreview(1129);
                        break;
                    case 1147:
                        CloseForm();
                        break;
                    case 1145:
                        GetActivePageWorkspace().PageNavigationControl.GoFirst();
                        break;
                    case 1143:
                        GetActivePageWorkspace().PageNavigationControl.GoPrev();
                        break;
                    case 1144:
                        GetActivePageWorkspace().PageNavigationControl.GoNext();
                        break;
                    case 1142:
                        GetActivePageWorkspace().PageNavigationControl.GoLast();
                        break;
                    case 1164:
                        GetActivePageWorkspace().PageNavigationControl.RefreshList();
                        break;
                    case 1165:
                        GetActivePageWorkspace().PageNavigationControl.SetItemsOnPageFocus();
                        break;
                    case 1148:
                        // When reloading is not allowed, this hotkey is unregistered from the
                        // window, so later presses of it are no longer delivered here.
                        if (ProductManager.CanReloadFile)
                            ReloadCurrentFile();
                        else
                            UGHotKeys.UnRegisterKey(Handle, 1148);
                        break;
                    case 1150:
                        ActivateTabPreview(1150);
                        break;
                    // Selects the last tab. The IDs that follow select tabs 0 to 8 in order, so
                    // 1073 selects tab 0 and 1081 selects tab 8.
                    case 1072:
                        ChangeTab(MainTabControl.TabCount - 1);
                        break;
                    case 1073:
                        ChangeTab(0);
                        break;
                    case 1074:
                        ChangeTab(1);
                        break;
                    case 1075:
                        ChangeTab(2);
                        break;
                    case 1076:
                        ChangeTab(3);
                        break;
                    case 1077:
                        ChangeTab(4);
                        break;
                    case 1078:
                        ChangeTab(5);
                        break;
                    case 1079:
                        ChangeTab(6);
                        break;
                    case 1080:
                        ChangeTab(7);
                        break;
                    case 1081:
                        ChangeTab(8);
                        break;
                    // While the search control is shown, this key moves to its next tab and
                    // nothing else happens.
                    case 1033:
                        if ((bool)_controller.Request(UGCommand.IsSearchControlShow, null))
                        {
                            _controller.Notify(UGCommand.SelectNextTabInSearchControl, null);
                            break;
                        }

                        // When the message splitter is active and the preview tab has focus inside
                        // it, the preview tab index moves forward by one; otherwise the main tab
                        // index does. For example, main tab 2 becomes 3.
                        if (ActiveControl == splitMessages &&
                               workspaceMain.PreviewSplitter.ActiveControl == workspaceMain.PreviewTab)
                        {
                            ChangePreviewTab(workspaceMain.PreviewTab.GetTabControl().SelectedIndex + 1);
                        }
                        else
                        {
                            ChangeTab(MainTabControl.SelectedIndex + 1);
                        }
                        break;
                    case 1155:
                        serviceButtons1.OpenEs();
                        break;
                    case 1156:
                        serviceButtons1.SaveToEs();
                        break;
                    case 1157:
                        serviceButtons1.StandardSaveToEs();
                        break;
                    case 1159:
                        // Toggles the connection item list only when its checkbox is visible and
                        // enabled.
                        if (cbShowConnectionItemList.Visible && cbShowConnectionItemList.Enabled)
                            cbShowConnectionItemList.Checked = !cbShowConnectionItemList.Checked;
                        break;
                    case 1034:
                        // Mirror of the forward case: moves the preview or main tab index back by
                        // one.
                        if (ActiveControl == splitMessages &&
                               workspaceMain.PreviewSplitter.ActiveControl == workspaceMain.PreviewTab)
                        {
                            ChangePreviewTab(workspaceMain.PreviewTab.GetTabControl().SelectedIndex - 1);
                        }
                        else
                        {
                            ChangeTab(MainTabControl.SelectedIndex - 1);
                        }
                        break;
                    case 1154:
                        ShowFilterPanel();
                        break;
                    case 1160:
                        workspaceDestination.TreeControl.RenameOrRemoveFolder(true);
                        break;
                    case 1162:
                        GetCurrentPreviewControl().SaveAllAttachments();
                        break;
                    case 1163:
                        GetCurrentPreviewControl().SaveSelectedAttachments();
                        break;
                    case 1166:
                        serviceButtons1.cbSearch.SwitchSearchMod();
                        break;
                    case 1167:
                        serviceButtons1.OpenSqlServer();
                        break;
                    case 1168:
                        // Focuses the search field and opens advanced search only while the search
                        // control is enabled.
                        if (serviceButtons1.cbSearch.Enabled)
                        {
                            serviceButtons1.cbSearch.SearchFieldFocus();
                            serviceButtons1.cbSearch.ShowAdvancedSearch(null);
                        }
                        break;
                    case 1169:
                        // Opens the filter panel of the current item preview. Nothing happens when
                        // there is no preview control or no current item.
                        UGPreviewTab previewControl = GetCurrentPreviewControl();
                        if (previewControl != null)
                        {
                            if (previewControl.CurrentItemPreview != null)
                                previewControl.CurrentItemPreview.ShowFilterPanel();
                        }
                        break;
                }
            }
            catch (Exception excp)
            {
                Log(LogType.FileError, "OnHotKey Error: " + wParam.ToString() + " " + excp.Message + " " + excp.StackTrace);
            }
        }

        /// <summary>
        /// Passes the hotkey ID itself to the current preview control, which selects the matching
        /// preview tab.
        /// </summary>
        private void ActivateTabPreview(int key)
        {
            GetCurrentPreviewControl().ActivateTab(key);
        }

        #endregion

        /// <summary>
        /// Depth-first search for the focused control. A directly focused control is returned.
        /// Otherwise the search descends into the first child that contains focus and returns that
        /// result, even if it is null. It returns null when no control in the collection has focus.
        /// </summary>
        private Control GetFocused(Control.ControlCollection controls)
        {
            foreach (Control control in controls)
            {
                if (control.Focused)
                    return control;
                if (control.ContainsFocus)
                    return GetFocused(control.Controls);
            }
            return null;
        }

        /// <summary>
        /// Sets the closing flag, hides the window during work, and lets the controller decide
        /// whether closing may go on. Termination info is written even when closing is cancelled.
        /// Exceptions are logged and do not cancel the close.
        /// </summary>
        private void MainFrame_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                Log(LogType.FileInfo, "FormClosing");
                _controller.IsApplicationClosing = true;

                // In the working state the visible window is hidden first, and the progress dialog
                // is hidden with it.
                if (_controller.CurrentState == State.ST_WORK && Visible)
                {
                    Hide();

                    //workaround: if we minimize window and call ctrl+F4 the progressDialog stays opened and not minimized
                    //close it explicitly
                    if (_progressDialog.Visible)
                        _progressDialog.Hide();
                }

                if (_controller != null)
                {
                    // While connected, the controller's Close result decides the outcome: false
                    // cancels the form closing. When not connected, settings are saved and flushed
                    // directly.
                    if (_controller.Client.IsConnected)
                    {
                        bool closeResult = _controller.Close();
                        e.Cancel = !closeResult;
                    }
                    else
                    {
                        SaveAndFlushSettings();
                    }
                }
                else
                {
                    SaveAndFlushSettings();
                }

                ProductManager.WriteTerminationInfo(true);

                // Only a close that goes ahead releases the close mutex and may relaunch the
                // executable. The mutex is released before either new process is started.
                if (!e.Cancel)
                {
                    CommonUtils.ReleaseCloseMutex();

                    if (_openAdminRoleAfterClose)
                    {
                        // The shell verb runas asks Windows to start the new process with
                        // administrator rights, passing /showsearchedb.
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            Verb = "runas",
                            FileName = Application.ExecutablePath,
                            Arguments = "/showsearchedb"
                        };

                        Process.Start(startInfo);
                    }
                    else if (_restartApplicationAfterClose)
                    {
                        // A plain restart of the same executable with the /restartapp argument,
                        // without elevation.
                        ProcessStartInfo startInfo = new ProcessStartInfo
                        {
                            FileName = Application.ExecutablePath,
                            Arguments = "/restartapp"
                        };

                        Process.Start(startInfo);
                    }
                }
            }
            catch (Exception excp)
            {
                Log(LogType.FileError, "FormClosing Error: " + excp.Message + " " + excp.StackTrace);
            }
        }

        /// <summary>
        /// Closes the form on its UI thread, marshalling with Invoke when called from another
        /// thread. Closing still goes through MainFrame_FormClosing.
        /// </summary>
        public void CloseForm()
        {
            try
            {
                Log(LogType.FileInfo, "CloseForm");
                MethodInvoker method = Close;
                if (InvokeRequired)
                    Invoke(method);
                else
                {
                    method();
                }

            }
            catch (Exception excp)
            {
                Log(LogType.FileError, "CloseForm Error: " + excp.Message + " " + excp.StackTrace);
            }
        }

        /// <summary>
        /// Order: the controller is told to save its settings, then the form saves its own, then
        /// the logger's XML is flushed so the saved state reaches the log.
        /// </summary>
        public void SaveAndFlushSettings()
        {
            _controller.Notify(UGCommand.SaveSettings, null);
            SaveSettings();
            Logger.FlushXml();
        }

        /// <summary>
        /// Force-closes the controller when one exists, writes termination info, then closes the
        /// form. The FormClosing handler still runs afterwards.
        /// </summary>
        public void DeactivateCloseForm()
        {
            if (_controller != null)
                _controller.ForseClose();

            ProductManager.WriteTerminationInfo(true);

            Close();
        }

        /// <summary>
        /// Tracks which operation currently owns the cancel command; OpenFile serves as the value
        /// for none. Enable hands cancel to the item. Disable clears it only when the same item
        /// still owns it, so a late disable from an older operation cannot turn off cancel for a
        /// newer one. For example, with CancelSaveFile active, a Disable for CancelOpenFile keeps
        /// cancel enabled.
        /// </summary>
        private void SetCancelMenuState(UGMenuItems item, UGMenuItemsActions action)
        {
            if (action == UGMenuItemsActions.Enable)
            {
                _currentCancelOperation = item;
            }
            else if (action == UGMenuItemsActions.Disable && _currentCancelOperation == item)
            {
                _currentCancelOperation = UGMenuItems.OpenFile;
            }
            SetCancelEnableState(_currentCancelOperation != UGMenuItems.OpenFile);
        }

        /// <summary>
        /// Keeps the cancel menu item and the progress dialog's cancel control in the same enabled
        /// state.
        /// </summary>
        private void SetCancelEnableState(bool state)
        {
            mCancelOperation.Enabled = state;
            _progressDialog.SetCancelEnableState(state);
        }

        /// <summary>
        /// Applies each item and action pair from the service buttons to the matching menu item. It
        /// does nothing once the form is disposed, and logs any exception.
        /// </summary>
        private void serviceButtons1_ControlVisibilityChanged(UGVisibilityEventArgs e)
        {
            if (IsDisposed)
                return;
            try
            {
                foreach (var item in e.ItemsActions)
                {
                    switch (item.Key)
                    {
                        case UGMenuItems.OpenFile:
                            // When file opening is disabled for the program, OpenFile actions are
                            // ignored, so the open and recent menus keep their state.
                            if (!Program.IsFileOpenDisabled)
                            {
                                SetMenuItemVisibility(mOpenFile, item.Value);
                                SetMenuItemVisibility(menuRecent, item.Value);
                                if (_frmSearchFiles != null)
                                    _frmSearchFiles.SetOpenButtonState(serviceButtons1.GetBtOpenFileState());
                            }
                            break;
                        // The cancel entries go through SetCancelMenuState instead of changing
                        // their own visibility, so one cancel command serves all of these
                        // operations.
                        case UGMenuItems.CancelOpenFile:
                            SetCancelMenuState(UGMenuItems.CancelOpenFile, item.Value);
                            break;
                        case UGMenuItems.SaveFile:
                            SetMenuItemVisibility(mSaveFile, item.Value);
                            break;
                        case UGMenuItems.CancelSaveFile:
                            SetCancelMenuState(UGMenuItems.CancelSaveFile, item.Value);
                            break;
                        case UGMenuItems.OpenEs:
                            SetMenuItemVisibility(mNewConnection, item.Value);
                            break;
                        case UGMenuItems.SaveToEs:
                            SetMenuItemVisibility(saveToES, item.Value);
                            break;
                        case UGMenuItems.CancelSaveToEs:
                            SetCancelMenuState(UGMenuItems.CancelSaveToEs, item.Value);
                            break;
                        case UGMenuItems.StandardSaveToEs:
                            SetMenuItemVisibility(standardSaveToES, item.Value);
                            break;
                        case UGMenuItems.CancelStandardSaveToEs:
                            SetCancelMenuState(UGMenuItems.CancelStandardSaveToEs, item.Value);
                            break;
                    }
                }
            }
            catch (Exception excp)
            {
                Log(LogType.FileError, "serviceButtons1_ControlVisibilityChanged Error: " + excp.Message + " " + excp.StackTrace);
            }
        }

        /// <summary>
        /// Show and Hide set Available, which also takes the item out of the menu layout. Enable
        /// and Disable set Enabled. The change runs through InvokeIfRequired so that it happens on
        /// the UI thread.
        /// </summary>
        private void SetMenuItemVisibility(ToolStripMenuItem item, UGMenuItemsActions action)
        {
            var method = new MethodInvoker(
                () =>
                {
                    switch (action)
                    {
                        case UGMenuItemsActions.Show:
                            item.Available = true;
                            break;
                        case UGMenuItemsActions.Hide:
                            item.Available = false;
                            break;
                        case UGMenuItemsActions.Enable:
                            item.Enabled = true;
                            break;
                        case UGMenuItemsActions.Disable:
                            item.Enabled = false;
                            break;
                    }
                });

            InvokeIfRequired(method);
        }
    }
}
