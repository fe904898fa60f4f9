/*
 * Builds the main form's connection menus, search tabs and workspaces, and reacts to the
 * controller's notifications, status messages and queries. Most UI work is wrapped in a
 * MethodInvoker and handed to InvokeIfRequired, while GetWorkspace and the caption updaters call
 * Invoke so their results exist before they return. Search tabs are TabPages that hold a
 * UGWorkspace created with the search id as its Id, its ControlOwned value and part of its Name;
 * lookups later match on those values. DspchNotifyGot, SetStatusExNotify and SetStatusNotify drive
 * the progress dialog, menu states and main list from notify codes and message priorities. Query
 * answers controller requests by command and returns null for any command it does not handle.
 */
using AsyncClient;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using LordaRio.ServiceClasses;
using LordaRio.Resources;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Permissions;
using System.Windows.Forms;
using uicommon.src;
using UiCommon.src;
using ContentAlignment = System.Drawing.ContentAlignment;
using FindQuery = AsyncClient.DataTypes.Full.FindQuery;
using Message = System.Windows.Forms.Message;
using Notify = AsyncClient.DataTypes.Full.Notify;
using NotifyCode = AsyncClient.DataTypes.Enums.NotifyCode;
using ObjId = AsyncClient.DataTypes.Full.ObjId;
using Utils = LordaRio.ServiceClasses.Utils;

namespace LordaRio.UI
{
	public partial class DbMainForm : Form, LordaRio.UI.UserControls.IContainer,
                                      System.Windows.Forms.IMessageFilter, IAutoUpdateMainForm
    {
        /// <summary>
        /// Builds a saved-connection entry with Connect and Remove children, all tagged with the
        /// same ConnectInfo so the shared click handlers can read which connection was chosen from
        /// the sender's Tag. The parent is returned unattached; the caller decides where it goes.
        /// </summary>
        private ToolStripMenuItem CreateConnectionMenuItem(ConnectInfo connectInfo)
        {
            ToolStripMenuItem menuItem;
            menuItem = new ToolStripMenuItem(connectInfo.MenuItemText) {Tag = connectInfo};
            var connectItem = new ToolStripMenuItem(MenuStrings.ConnectMailbox) {Tag = connectInfo};
            var removeItem = new ToolStripMenuItem(MenuStrings.RemoveMailbox) {Tag = connectInfo};

            connectItem.Click += openConnection_ConnectItemClicked;
            removeItem.Click += openConnection_RemoveItemClicked;

            menuItem.DropDownItems.Add(connectItem);
            menuItem.DropDownItems.Add(removeItem);

            // The children are also kept in form-wide lists so later code can reach every Connect
            // and Remove item at once; these lists only grow here.
            _connectedMenuItems.Add(connectItem);
            _removeMenuItems.Add(removeItem);

            return menuItem;
        }

        /// <summary>
        /// Handles a connection being reported. If HasSameConnection does not find it, the
        /// connection is saved and a LoadConnectionInfo notification is sent with ci_ marked as
        /// coming from file. Either way, the connection is registered with the controller, its menu
        /// is inserted and the destination controls are shown.
        /// </summary>
        private void OnConnectedNotify(ConnectInfo ci)
        {
            MethodInvoker mi =
                delegate
                {
                    ToolStripMenuItem openItem;

                    if (!HasSameConnection(ci, false, true, true))
                    {
                        SaveConnection(ci);
                        var ci_ = ci;
                        ci_.FromFile = true;
                        // The password is encrypted only when saving passwords on connect is
                        // turned on and a password was given; otherwise EncryptedPassword is not
                        // touched here.
                        if (CommonUtils.SavePasswordWhenConnecting && !string.IsNullOrEmpty(ci.Password))
                        {
                            ci_.EncryptedPassword = CommonUtils.Encrypt(ci.Password);
                        }
                        Notification(UGCommand.LoadConnectionInfo, ci_);
                        HasSameConnection(ci, false, false, true);
                    }

                    _controller.AddConnectedServer(ci);
                    openItem = CreateConnectedSourceMenu(ci);

                    // The new item goes right below sepDisconnect, so the latest connection is
                    // listed first. With the separator at index 3 it lands at index 4 and older
                    // entries move down; if the separator is missing, IndexOf gives -1 and the
                    // item goes to index 0.
                    mNewConnection.DropDownItems.Insert(
                        mNewConnection.DropDownItems.IndexOf(sepDisconnect) + 1, openItem);
                    CheckSeparatorVisibility();
                    cbShowConnectionItemList.Visible = true;
                    workspaceDestination.TreeControl.Visible = true;
                    SetServiceButtonsConnectionsMenu();
                    serviceButtons1.SetExportMode(_controller);
                };

            InvokeIfRequired(mi);
        }

        /// <summary>
        /// Builds a connected-source entry with Select, Disconnect and Refresh children, each
        /// tagged with the ConnectInfo for the shared click handlers. The disconnect item is
        /// recorded in both _disconnectItemsList and _disconnectMenuItems.
        /// </summary>
        private ToolStripMenuItem CreateConnectedSourceMenu(ConnectInfo ci)
        {
            ToolStripMenuItem menuItem;
            menuItem = new ToolStripMenuItem(ci.MenuItemText) {Tag = ci};
            var selectItem = new ToolStripMenuItem(MenuStrings.SelectMailbox) {Tag = ci};
            var disconnectItem = new ToolStripMenuItem(MenuStrings.DisconnectMailbox) {Tag = ci};
            var refreshItem = new ToolStripMenuItem(MenuStrings.RefreshMailbox) {Tag = ci};

            selectItem.Click += openES_SelectItemClicked;
            disconnectItem.Click += openES_DisconnectItemClicked;
            refreshItem.Click += openES_RefreshItemClicked;

            // While an injection save is running, a newly created entry starts with Disconnect
            // disabled; nothing in this method enables it again later.
            if (_controller.CurrentState == State.ST_SAVING && _controller.IsInjection)
            {
                disconnectItem.Enabled = false;
            }

            _disconnectItemsList.Add(disconnectItem);

            menuItem.DropDownItems.Add(selectItem);
            menuItem.DropDownItems.Add(disconnectItem);
            menuItem.DropDownItems.Add(refreshItem);

            _selectMenuItems.Add(selectItem);
            _disconnectMenuItems.Add(disconnectItem);
            _refreshMenuItems.Add(refreshItem);

            return menuItem;
        }

        /// <summary>
        /// UGController.IsDestinationOpened is a static flag set before the delegate runs, so a
        /// second call returns at once even if the first call's UI changes are still queued. The
        /// destination tab is shown only once per run of the flag.
        /// </summary>
        private void EnableDestinationTab()
        {
            if (UGController.IsDestinationOpened) return;

            UGController.IsDestinationOpened = true;
            MethodInvoker mi =
                delegate
                {
                    DestinationTabControl.DisplayDisabled = false;
                    tabPageDestination.BackColor = SystemColors.Window;
                    DestinationTabControl.Invalidate();

                    // The destination view starts with the preview's first panel and the tree's
                    // second panel collapsed.
                    workspaceDestination.PreviewSplitter.Panel1Collapsed = true;
                    workspaceDestination.TreeSplitter.Panel2Collapsed = true;
                    ChangeShowConnectionButtonLocation(0);
                    // Z-order is set in sequence: the info panel goes to the back, then the
                    // preview splitter and finally the tree control are raised, so the tree ends
                    // up on top.
                    workspaceDestination.InfoPanel.SendToBack();
                    workspaceDestination.PreviewSplitter.BringToFront();
                    workspaceDestination.TreeControl.BringToFront();

                    splitPanel.Invalidate();
                };

            InvokeIfRequired(mi);
        }

        /// <summary>
        /// Only the direct child controls of each tab page are checked. The first workspace whose
        /// WorkspaceId matches selects its page and ends the delegate; with no match, the selection
        /// stays as it is.
        /// </summary>
        private void SelectTab(int workspaceId)
        {
            MethodInvoker mi =
                delegate
                {
                    // selecting the tab with needed workspace
                    foreach (TabPage tp in MainTabControl.TabPages)
                    {
                        foreach (var ctrl in tp.Controls)
                        {
                            var ws = ctrl as UGWorkspace;
                            if (ws != null && ws.WorkspaceId == workspaceId)
                            {
                                MainTabControl.SelectTab(tp);
                                return;
                            }
                        }
                    }
                };
            InvokeIfRequired(mi);
        }

        /// <summary>
        /// Adds a search tab with the query stored in the page's Tag, where
        /// UpdateSearchTabsCaptions and GetTabPageByFindQuery look for it. A null query is logged
        /// and null is returned. This runs on the caller's thread with no InvokeIfRequired.
        /// </summary>
        private UGWorkspace AddSearchTab(int searchId, FindQuery query)
        {
            if (query == null)
            {
                Log(LogType.Error, "AddSearchTab failed. query is null.");
                return null;
            }
            var tabCaption = UGEsrSearchControl.GetSearchTabCaption(searchId, query);
            // Captions longer than 24 characters are cut to 20 plus "...", so a 30-character
            // caption becomes 23 characters; one of exactly 24 characters is kept whole.
            if (tabCaption.Length > 24)
                tabCaption = tabCaption.Substring(0, 20) + "...";
            var page = CreateTabPage(tabCaption, query);
            var ws = CreateWorkspace(searchId, query);
            page.Controls.Add(ws);
            MainTabControl.AddSearchPage(page);
            return ws;
        }

        /// <summary>
        /// Replaces the query and caption of an existing search tab, with the same 24/20 shortening
        /// as AddSearchTab. If no page has this search id, nothing changes.
        /// </summary>
        private void EditSearchTab(int searchId, FindQuery query)
        {
            if (query == null)
            {
                Log(LogType.Error, "EditSearchTab failed. query is null.");
                return;
            }
            var page = GetTabPageBySearchId(searchId);
            if (page != null)
            {
                page.Tag = query;
                var tabCaption = UGEsrSearchControl.GetSearchTabCaption(searchId, query);
                if (tabCaption.Length > 24)
                    tabCaption = tabCaption.Substring(0, 20) + "...";
                page.Text = tabCaption;
            }
        }

        /// <summary>
        /// SQL search tabs take their id from the SQL controller's SearchCounter, which is read
        /// here and not changed. The page Tag and the workspace SearchQuery are null, so
        /// UpdateSearchTabsCaptions skips these tabs and SetSearchTabCaption stores counts without
        /// rewriting the caption.
        /// </summary>
        private void AddSqlSearchTab(object obj)
        {
            MethodInvoker mi =
                delegate
                {
                    var searchId = _controller.SqlController.SearchCounter;
                    // The caption resource is a format string whose {0} receives the search id.
                    var tabCaption = ProductManager.ReadResource("App/Strings/SearchStrings/drsql/TabCaption");
                    tabCaption = String.Format(tabCaption, searchId);
                    var page = CreateTabPage(tabCaption, null);
                    var ws = CreateWorkspace(searchId, null);
                    page.Controls.Add(ws);
                    MainTabControl.AddSearchPage(page);
                    _controller.SetImageList(searchId);
                    // Nodes are sent only when there is something to add; a null obj leaves an
                    // empty tab.
                    if (obj != null)
                        _controller.Notify(UGCommand.AddSqlSearchNodes, obj, searchId.ToString());
                };
            InvokeIfRequired(mi);
        }

        /// <summary>
        /// Only adds nodes to the SQL workspace with this id; the tab and its caption are not
        /// touched. A null obj does nothing.
        /// </summary>
        private void EditSqlSearchTab(object obj, int searchId)
        {
            MethodInvoker mi =
                delegate
                {
                    if (obj != null)
                        _controller.Notify(UGCommand.AddSqlSearchNodes, obj, searchId.ToString());
                };
            InvokeIfRequired(mi);
        }

        /// <summary>
        /// New tabs copy anchor, location and size from tabPageBrowse so they line up with the
        /// browse tab.
        /// </summary>
        private TabPage CreateTabPage(string tabCaption, object tag)
        {
            return new TabPage(tabCaption)
            {
                BackColor = Colors.TabBackColor,
                Tag = tag,
                Anchor = tabPageBrowse.Anchor,
                Location = tabPageBrowse.Location,
                Size = tabPageBrowse.Size,
            };
        }

        /// <summary>
        /// The id is used three ways: as Id, cast to ControlOwned, and in the Name. For id 3 the
        /// workspace is "workspaceSearch3" with ControlOwned 3, and GetWorkspace finds it by
        /// comparing (int)ControlOwned with 3.
        /// </summary>
        private UGWorkspace CreateWorkspace(int id, FindQuery searchQuery)
        {
            var ws = new UGWorkspace
            {
                Id = id,
                SearchQuery = searchQuery,
            };
            ws.SetControlOwned((ControlOwned)id);
            ws.Name = string.Format("workspaceSearch{0}", id);
            ws.PageNavigationControl.Visible = false;
            ws.PreviewTab.MainFormHandle = Handle;
            ws.ListControl.InitializeStrings();
            ws.PreviewSplitter.Panel1Collapsed = true;
            ws.SetPublisher(_controller, true);
            ws.InitDeleg();
            ws.Location = workspaceMain.Location;
            ws.Size = workspaceMain.Size;
            // Geometry comes from workspaceMain, and anchoring on all four sides makes the
            // workspace resize with its page.
            ws.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            return ws;
        }

        /// <summary>
        /// The checks below are separate ifs, not else-ifs, so one code can run several blocks.
        /// UpdateSearch runs the first, second and last blocks; Error runs the first two; DeClient
        /// runs the second and the DeClient block. Progress marks parsing complete. ProgressFinal
        /// enables the time and deleted-items menus, and Info and UpdateSearchEnd disable them. A
        /// null notify is ignored.
        /// </summary>
        private void DspchNotifyGot(Notify data)
        {
            if(data== null)
            {
                return;
            }
            if (data.Code == NotifyCode.Info || data.Code == NotifyCode.Error ||
                data.Code == NotifyCode.DisablePageNavigation || data.Code == NotifyCode.EnablePageNavigation || data.Code == NotifyCode.UpdateSearch)
            {
                _controller.ParseDbIsCompleted = false;
                MethodInvoker mi =
                    delegate
                    {
                        if (data.Code == NotifyCode.UpdateSearch)
                        {
                            mCloseFile.Enabled = false;
                        }
                        _progressDialog.Visible = false;
                        // DoEvents before and after Show and Activate lets queued window messages,
                        // such as the hiding of the progress dialog, be processed around bringing
                        // the form back.
                        System.Windows.Forms.Application.DoEvents();
                        Show();
                        Activate();
                        System.Windows.Forms.Application.DoEvents();
                    };
                InvokeIfRequired(mi);
            }
            if (data.Code == NotifyCode.Error || data.Code == NotifyCode.UpdateSearch ||
                data.Code == NotifyCode.DisablePageNavigation || data.Code == NotifyCode.DeClient)
            {
                _controller.ParseDbIsCompleted = false;
                if ((data.Code == NotifyCode.UpdateSearch))
                {
                    MethodInvoker mi = delegate
                    {
                        this.mReopenDatabaseLogs.Available = false;
                    };
                    this.InvokeIfRequired(mi);
                }
                // These codes drop every search tab and clear and hide the main list and preview.
                // The controls are addressed by name, with ControlOwned.Main as the target.
                RemoveSearchTabs();
                _controller.Notify(UGCommand.ClearList, "UGListControl", ControlOwned.Main.ToString());
                _controller.Notify(UGCommand.HideCtrl, "UGListControl", ControlOwned.Main.ToString());
                _controller.Notify(UGCommand.ClearList, "UGPreviewTab", ControlOwned.Main.ToString());
                _controller.Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.Main.ToString());
            }
            // DeClient comes from UGController.CloseFile: the closed file also leaves the tree, the
            // page bar, the caption and the Close and Reload items.
            if (data.Code == NotifyCode.DeClient)
            {
                _controller.Notify(UGCommand.ClearCtrl, "UGTreeControl", ControlOwned.Main.ToString());
                _controller.Notify(UGCommand.HideCtrl, "PageNavigation", ControlOwned.Main.ToString());
                MethodInvoker mi =
                    delegate
                    {
                        SetFormCaption();
                        mCloseFile.Enabled = false;
                        EnableFileReload(false);
                    };
                InvokeIfRequired(mi);
            }
            if (data.Code == NotifyCode.Progress)
            {
                // Progress is the only code here that sets ParseDbIsCompleted to true; the other
                // handled codes except ProgressFinal and UpdateSearchEnd reset it to false.
                _controller.ParseDbIsCompleted = true;
                _controller.NeedToIncreaseOpenCounter = true;
            }
            if (data.Code == NotifyCode.ProgressFinal)
            {
                SetReopenDatabaseLogsMenuState();
                MethodInvoker mi =
                    delegate
                    {
                        EnableMenuItems(true, mTime, mShowDeletedItems);
                    };
                InvokeIfRequired(mi);
            }
            if (data.Code == NotifyCode.Info || data.Code == NotifyCode.UpdateSearchEnd)
            {
                MethodInvoker mi =
                    delegate
                    {
                        EnableMenuItems(false, mTime, mShowDeletedItems);
                    };
                InvokeIfRequired(mi);
            }
            if (data.Code == NotifyCode.UpdateSearch)
            {
                _controller.ParseDbIsCompleted = false;
                MethodInvoker mi =
                    delegate
                    {
                        mCloseFile.Enabled = false;
                    };
                InvokeIfRequired(mi);
            }
        }

        /// <summary>
        /// The item and its DropDown are set together, so a disabled item's submenu is also
        /// disabled. Any number of items can be passed.
        /// </summary>
        private void EnableMenuItems(bool enable, params ToolStripMenuItem[] menuItems)
        { 
            foreach (var mi in menuItems)
            {
                mi.Enabled = mi.DropDown.Enabled = enable;
            }
        }

        /// <summary>
        /// Keeps the menu check, the dialog's own checkbox and IsHidden in step; IsHidden ends up
        /// as !enable. The dialog is shown again only while parsing or saving, and only if it
        /// reports NeedShow.
        /// </summary>
        private void EnableProgressDialogNotify(bool enable)
        {
            MethodInvoker mi =
                delegate
                {
                    mShowProgressDialog.Checked = enable;
                    _progressDialog.IsHidden = !mShowProgressDialog.Checked;
                    _progressDialog.cbShowDialog.Checked = enable;

                    if (_controller.CurrentState == State.ST_PARSING ||
                        _controller.CurrentState == State.ST_SAVING)
                    {
                        if (_progressDialog.NeedShow)
                        {
                            ShowProgressDialog();
                        }
                    }
                };
            InvokeIfRequired(mi);
        }


        /// <summary>
        /// Returns before InvokeIfRequired when actions are being stopped or the form has no usable
        /// handle. Otherwise, only parse and recover messages during parsing or saving update the
        /// dialog.
        /// </summary>
        private void SetStatusExNotify(UGStatusInfoEx info)
        {
            if (_controller.NeedStopActions ||
                (IsDisposed || !IsHandleCreated)) return;

            if ((_controller.CurrentState == State.ST_PARSING ||
                 _controller.CurrentState == State.ST_SAVING) &&
                (info.Priority == StatusMessagePriority.MP_PARSE ||
                 info.Priority == StatusMessagePriority.MP_RECOVER))
            {
                MethodInvoker operation = delegate
                {
                    // The status update and any showing of the dialog happen under
                    // _syncObjProgressDlg, the same lock SetStatusNotify and OpenFileNotify use
                    // for the dialog.
                    lock (_syncObjProgressDlg)
                    {
                        try
                        {
                            _progressDialog.UpdateStatus(info);

                            // To be shown, the dialog must be enabled in the menu, not yet visible
                            // and not hidden. ShowDialogChecked is set even when the form is
                            // minimized or not the active form, in which case the dialog itself is
                            // not shown.
                            if (mShowProgressDialog.Checked && !_progressDialog.Visible &&
                                !(_progressDialog.IsHidden))
                            {
                                _progressDialog.ShowDialogChecked = true;
                                if ((WindowState != FormWindowState.Minimized) &&
                                    CommonUtils.ActiveFormHandle == Handle)
                                {
                                    _progressDialog.ControlFocusedBeforeDialog = UGController.GetFocusedControl();
                                    _progressDialog.Show(this);
                                    // After the dialog is shown, the update form, the search-files
                                    // dialog and a visible yes/no form are raised in that order,
                                    // so they stay above the progress dialog.
                                    BringToFrontUpdateForm();
                                    if (_frmSearchFiles != null && !_frmSearchFiles.IsDisposed)
                                    {
                                        _frmSearchFiles.BringToFrontDialog();
                                    }
                                    if (this.LastShownYesNoForm != null && !this.LastShownYesNoForm.IsDisposed &&
                                        this.LastShownYesNoForm.Visible && this.Visible)
                                    {
                                        this.LastShownYesNoForm.BringToFront();
                                    }
                                    CenterProgressDialog();
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Errors are logged and not rethrown; the lock is released as the lock
                            // block exits.
                            Log(LogType.FileAndServer,
                                string.Format("SetStatusExNotify error. {0}; {1}", exc.Message, exc.Message));
                        }
                    }
                };
                InvokeIfRequired(operation);
            }
        }

        /// <summary>
        /// Head, parse and recover messages with ProgressValue -1 update the dialog under the lock
        /// through InvokeIfRequired. Messages with other values are not passed on by that first
        /// block.
        /// </summary>
        private void SetStatusNotify(UGStatusInfo info)
        {
            if (_controller.NeedStopActions) return;

            if (info.Priority == StatusMessagePriority.MP_HEAD ||
                info.Priority == StatusMessagePriority.MP_PARSE ||
                info.Priority == StatusMessagePriority.MP_RECOVER)
            {
                if (info.ProgressValue == -1)
                {
                    MethodInvoker mi =
                        delegate
                        {
                            lock (_syncObjProgressDlg)
                            {
                                _progressDialog.UpdateStatus(info);
                            }
                        };
                    InvokeIfRequired(mi);
                }
            }

            // A parse message whose text equals StGetFileText is also passed to the dialog here,
            // directly and without the lock, whatever its ProgressValue.
            if (info.Priority == StatusMessagePriority.MP_PARSE)
            {
                if (info.Text == Resources.UGStatusBar.StGetFileText)
                {
                    _progressDialog.UpdateStatus(info);
                }
                return;
            }
        }

        /// <summary>
        /// Maps a splitter id and panel number to a collapse state. Panel numbers other than 1 and
        /// 2 are ignored, and a null argument does nothing.
        /// </summary>
        private void SetSplitterInfoNotify(SplitterInfo splitterInfo)
        {
            if (splitterInfo == null) return;

            if (splitterInfo.Splitter == SplitterInfo.SplitterId.Preview)
            {
                if (splitterInfo.PanelNum == 1)
                    workspaceMain.PreviewSplitter.Panel1Collapsed = splitterInfo.Collapsed;
                else if (splitterInfo.PanelNum == 2)
                    workspaceMain.PreviewSplitter.Panel2Collapsed = splitterInfo.Collapsed;
            }
            else if (splitterInfo.Splitter == SplitterInfo.SplitterId.EsPreview)
            {
                if (splitterInfo.PanelNum == 1)
                    workspaceDestination.PreviewSplitter.Panel1Collapsed = splitterInfo.Collapsed;
                else if (splitterInfo.PanelNum == 2)
                    workspaceDestination.PreviewSplitter.Panel2Collapsed = splitterInfo.Collapsed;

                // When the main page bar is visible, the main list is resized to fit above it. For
                // example, a first panel 400 high with a 30-high bar gives a list 371 high.
                if (workspaceMain.PageNavigationControl.Visible)
                {
                    workspaceMain.ListControl.Height = workspaceMain.PreviewSplitter.Panel1.Height -
                                                       workspaceMain.PageNavigationControl.Height + 1;
                }
            }
            else if (splitterInfo.Splitter == SplitterInfo.SplitterId.EsTree)
            {
                // The tree splitter is not set directly. When its state differs from the request
                // and the item list checkbox is checked, the checkbox handler is run to bring them
                // in line.
                if (workspaceDestination.TreeSplitter.Panel2Collapsed != splitterInfo.Collapsed)
                {
                    if (cbShowConnectionItemList.Checked) OnShowConnectionItemListCheckedChanged();
                }
            }
        }

        /// <summary>
        /// Opening a file removes all search tabs and clears the progress dialog's report table
        /// under the dialog lock. The title is changed only when the database name is shown in
        /// titles and a name was given, and it is shortened to 120 characters.
        /// </summary>
        private void OpenFileNotify(string fileName)
        {
            RemoveSearchTabs();

            lock (_syncObjProgressDlg)
            {
                InvokeIfRequired(_progressDialog.ClearReportsTable);
            }

            string fileTitle = ProductManager.ReadResource("App/FormTitle");
            if (ProductManager.ShowDbNameInTitle && !string.IsNullOrEmpty(fileName))
            {
                fileTitle = fileTitle + " - " + fileName;
                fileTitle = ServiceClasses.Utils.TruncatePath(fileTitle, 120);
                Text = fileTitle;
            }
        }

        /// <summary>
        /// A count of -1 leaves the tab unchanged. Otherwise the counts are stored even for tabs
        /// with no SearchQuery, but only query tabs get a new caption.
        /// </summary>
        private void SetSearchTabCaption(UGWorkspace ws, int foundCount)
        {
            if (foundCount == -1)
            {
                return;
            }
            var activeTab = false;
            if (this.GetActivePageWorkspace().WorkspaceId == ws.Id)
            {
                activeTab = true;
            }
            var tabPage = this.GetTabPageByControlOwned(ws.Id);
            if (tabPage == null)
            {
                return;
            }
            ws.TotalItemsCount = foundCount;
            ws.ViewedItemsCount = foundCount;
            if (ws.SearchQuery == null) return;
            var tabCaption = UGEsrSearchControl.GetSearchTabCaption(ws.Id, ws.SearchQuery, ws.TotalItemsCount);
            // Invoke runs the change synchronously on the UI thread, so the text is set before the
            // star check below reads it.
            this.Invoke((MethodInvoker)delegate
            {
                tabPage.Text = tabCaption;
            });
            // Background tabs with results get one trailing "*". TrimEnd first removes any stars
            // or spaces at the end, so repeated updates never give "**".
            if (!activeTab)
            {
                if (ws.TotalItemsCount > 0)
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        tabPage.Text = tabPage.Text.TrimEnd('*', ' ') + "*";
                    });
                }
            }
        }

        /// <summary>
        /// Rebuilds the caption of each query tab from its stored count. This also drops the "*"
        /// that SetSearchTabCaption adds to background tabs.
        /// </summary>
        private void UpdateSearchTabsCaptions()
        {
            this.Invoke((MethodInvoker)delegate
            {
                foreach (TabPage tabPage in MainTabControl.TabPages)
                {
                    if (tabPage.Tag is FindQuery)
                    {
                        foreach (var ctrl in tabPage.Controls)
                        {
                            var ws = ctrl as UGWorkspace;
                            if (ws != null)
                            {
                                string searchTabCaption = UGEsrSearchControl.GetSearchTabCaption(ws.Id, ws.SearchQuery, ws.TotalItemsCount);
                                tabPage.Text = searchTabCaption;
                            }
                        }

                    }
                }
            });
        }

        /// <summary>
        /// Every tab page is scanned without breaking, so the last workspace whose
        /// (int)ControlOwned matches wins. If there is no match, the destination workspace is
        /// tried. The delegate runs synchronously either way, so ws is set before it is returned.
        /// On an exception it is logged and whatever was found so far, possibly null, is returned.
        /// </summary>
        private UGWorkspace GetWorkspace(int workspaceId)
        {
            UGWorkspace ws = null;
            try
            {
                MethodInvoker mi =
                    delegate
                    {
                        foreach (var tabPage in MainTabControl.TabPages)
                        {
                            foreach (var ctrl in ((TabPage)tabPage).Controls)
                            {
                                if (ctrl is UGWorkspace && (int)((UGWorkspace)ctrl).ControlOwned == workspaceId)
                                {
                                    ws = (UGWorkspace)ctrl;
                                }
                            }
                        }
                        if (ws == null && (int)workspaceDestination.ControlOwned == workspaceId)
                        {
                            ws = workspaceDestination;
                        }
                    };
                if (InvokeRequired)
                {
                    Invoke(mi);
                }
                else
                {
                    mi.Invoke();
                }
            }
            catch (Exception exc)
            {
                Log(LogType.FileAndServer, $"GetWorkspace({workspaceId}) Error: " + exc.Message + " " + exc.StackTrace);
            }
            return ws;
        }

        /// <summary>
        /// Rebuilds the Recent menu, leaving it as it is when file opening is disabled or there is
        /// no list. The file named in ignoreFileName is skipped with a case-insensitive
        /// current-culture compare.
        /// </summary>
        private void ReloadRecentFiles(string ignoreFileName = "")
        {
            if (Program.IsFileOpenDisabled)
            {
                return;
            }
            List<RecentFile> recentFileList = ProductManager.GetRecentFileList();
            if (recentFileList == null) return;

            menuRecent.DropDownItems.Clear();
            foreach (RecentFile recentFile in recentFileList)
            {
                if (!string.IsNullOrEmpty(ignoreFileName) && string.Equals(recentFile.FileName, ignoreFileName, StringComparison.CurrentCultureIgnoreCase))
                {
                    continue;
                }
                // Labels are shortened to 100 characters, and "&" is doubled so the menu shows it
                // instead of treating it as a mnemonic marker. The tooltip keeps the full path.
                var item = new ToolStripMenuItem(Utils.TruncatePath(recentFile.FileName, 100).Replace("&", "&&"))
                {
                    Tag = recentFile,
                    ToolTipText = recentFile.FileName
                };
                item.Click += OnRecentFileClick;
                menuRecent.DropDownItems.Add(item);
            }

            // If every file was skipped or the list was empty, the placeholder item is shown
            // instead.
            if (menuRecent.DropDownItems.Count == 0)
                menuRecent.DropDownItems.Add(menuRecentEmpty);
        }

        private void OnRecentFileClick(object sender, EventArgs e)
        {
            var item = sender as ToolStripMenuItem;
            if (item == null) return;

            // The Tag is always the RecentFile set by ReloadRecentFiles. An empty name is ignored,
            // and a null log path is passed as "".
            var recentFile = (RecentFile)item.Tag;
            if (string.IsNullOrEmpty(recentFile.FileName)) return;

            serviceButtons1.OpenFile(recentFile.FileName, true, recentFile.LogFilesPath ?? "");
        }

        /// <summary>
        /// Centers the dialog on the form. Right - (Right - Left) / 2 is the form's middle, so with
        /// Left 100, Right 900 and a dialog 400 wide, left is 900 - 400 - 200 = 300 and the dialog
        /// spans 300 to 700.
        /// </summary>
        private void CenterProgressDialog()
        {
            int left = Right - (Right - Left) / 2 - _progressDialog.Width / 2;
            int top = Bottom - (Bottom - Top) / 2 - _progressDialog.Height / 2;
            _progressDialog.Location = new Point(left, top);
        }

        /// <summary>
        /// Exactly one of the three items ends up checked for a known mode; any other value leaves
        /// the checks as they were.
        /// </summary>
        private void SetShowDeletedItemsMenuChecks(UGController.ShowDeletedItemsMode mode)
        {
            switch (mode)
            {
                case UGController.ShowDeletedItemsMode.NonDeletedOnly:
                    mShowOnlyNonDeleted.Checked = true;
                    mShowOnlyDeleted.Checked = false;
                    mShowBoth.Checked = false;
                    break;
                case UGController.ShowDeletedItemsMode.DeletedOnly:
                    mShowOnlyNonDeleted.Checked = false;
                    mShowOnlyDeleted.Checked = true;
                    mShowBoth.Checked = false;
                    break;
                case UGController.ShowDeletedItemsMode.Both:
                    mShowOnlyNonDeleted.Checked = false;
                    mShowOnlyDeleted.Checked = false;
                    mShowBoth.Checked = true;
                    break;
            }
        }
        /// <summary>
        /// Same scheme as above over four items: a known mode checks one and clears the rest.
        /// </summary>
        private void SetRestorePrefixMenuChecks(RestorePrefixMod mode)
        {
            switch (mode)
            {
                case RestorePrefixMod.No:
                    mRestorePrefixNo.Checked = true;
                    mRestorePrefixInjection.Checked = false;
                    mRestorePrefixPst.Checked = false;
                    mRestorePrefixBoth.Checked = false;
                    break;
                case RestorePrefixMod.Injection:
                    mRestorePrefixNo.Checked = false;
                    mRestorePrefixInjection.Checked = true;
                    mRestorePrefixPst.Checked = false;
                    mRestorePrefixBoth.Checked = false;
                    break;
                case RestorePrefixMod.Pst:
                    mRestorePrefixNo.Checked = false;
                    mRestorePrefixInjection.Checked = false;
                    mRestorePrefixPst.Checked = true;
                    mRestorePrefixBoth.Checked = false;
                    break;
                case RestorePrefixMod.Both:
                    mRestorePrefixNo.Checked = false;
                    mRestorePrefixInjection.Checked = false;
                    mRestorePrefixPst.Checked = false;
                    mRestorePrefixBoth.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Answers controller requests by command. The result is boxed in object and callers cast
        /// it; unhandled commands return null. Some cases cast obj directly, so a wrong type
        /// throws, and a null obj for an int cast throws as well.
        /// </summary>
        public virtual object Query(UGCommand command, object obj, string toElement = "")
        {
            switch (command)
            {
                case UGCommand.GetMainForm:
                    {
                        return this;
                    }
                case UGCommand.GetActivePageIndex:
                    {
                        return GetActivePageIndex();
                    }
                case UGCommand.GetMainFormDisposedFlag:
                    {
                        return IsDisposed;
                    }
                case UGCommand.FindFullElementPath:
                    {
                        var oid = (ObjId)obj;
                        return FindFullElementPath(oid);
                    }
                case UGCommand.GetTabPage:
                    {
                        var index = (int)obj;
                        return GetTabPageByIndex(index);
                    }
                case UGCommand.GetCurrentTabPage:
                    {
                        return MainTabControl.SelectedTab;
                    }
                case UGCommand.GetSplitterDistance:
                    {
                        return SplitDBsSplitterDistance;
                    }
                // Reports 1 in standard export mode; otherwise it reports the split panel's width
                // plus 1.
                case UGCommand.GetSplitPanelSize:
                    {
                        if (_controller.StandardExportMode)
                        {
                            return 1;
                        }
                        else
                        {
                            return splitPanel.Width + 1;
                        }
                    }
                case UGCommand.GetActivePageControlOwned:
                    {
                        return GetActivePageControlOwned();
                    }
                // Selects the tab holding this query and returns true, or false when the query is
                // null or no tab holds it.
                case UGCommand.SelectTabByFindQuery:
                    {
                        var query = (FindQuery)obj;
                        if (query == null)
                        {
                            return false;
                        }
                        TabPage page = GetTabPageByFindQuery(query);
                        if (page != null)
                        {
                            MainTabControl.SelectedTab = page;
                            return true;
                        }
                        return false;
                    }
                case UGCommand.IsEsItemListVisible:
                    {
                        return cbShowConnectionItemList.Checked ? true : false;
                    }
                case UGCommand.GetActivePageWorkspace:
                    {
                        return this.GetActivePageWorkspace();
                    }
                case UGCommand.GetWorkspace:
                    {
                        var workspaceId = (int)obj;
                        return GetWorkspace(workspaceId);
                    }

                case UGCommand.GetBtOpenFileState:
                    {
                        return serviceButtons1.GetBtOpenFileState();
                    }
                case UGCommand.GetsConnectedMailboxesCount:
                    {
                        return GetConnectedSourcesCnt(mNewConnection.DropDownItems);
                    }
                // The args carry the search id in WorkspaceId and the query in Data. AddSearchTab
                // runs here directly on the caller's thread.
                case UGCommand.AddSearchTab:
                    {
                        var args = (NotifyArgs)obj;
                        var workspaceId = args.WorkspaceId;
                        var query = (FindQuery)args.Data;
                        return AddSearchTab(workspaceId, query);
                    }
                default:
                    break;
            }
            return null;
        }

    }
}
