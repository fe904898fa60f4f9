/*
 * Handles main-tab switching, the main form's activation and resize events, a process-wide
 * mouse-wheel and left-click message filter, several menu commands, license reload and settings
 * persistence for the main form. A tab change finds the UGWorkspace on the selected page and
 * pushes its tree, filter and search state to _controller through Notify and Request calls. The
 * lookup helpers scan the Controls of tab pages for UGWorkspace instances and marshal that scan
 * onto the UI thread when called from elsewhere. Most handlers catch every exception and log it to
 * the console instead of letting it reach the message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;

namespace LordaRio.UI
{
    public partial class DbMainForm
    {
        /// <summary>
        /// Shows the About dialog modally, owned by this form, and logs the request to file and
        /// console; any failure is only logged.
        /// </summary>
        private void mHelpAbout_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.FileAndConsole, "HelpAbout");

                var aboutForm = new LordaRio.UI.Common.About();
                // A product DLL version of zero or below is treated as a development
                // configuration, which is passed to the dialog's Init before it is shown.
                var isDevelopmentConfig =
                    LordaRio.UI.Common.ProductManager.GetDllVersion(
                        LordaRio.UI.Common.ProductManager.InternalProductHandle) <= 0;

                aboutForm.Init(isDevelopmentConfig);
                aboutForm.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "mHelpAbout_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Stores the new license, pushes it to the controller as an int and refreshes the caption.
        /// Demo licenses hide mHelpLM and menuItem29 and show mHelpOrder; every other license does
        /// the reverse. When _controller is still null, only the caption and these three menu items
        /// change. Otherwise, additional products are checked before the product menus are rebuilt,
        /// and the ReloadLicense notification is sent last, after the menus are set.
        /// </summary>
        public void ReloadLicense(LicenseVersion newLicense)
        {
            _license = newLicense;

            if (_controller != null)
            {
                _controller.License = (int)_license;
            }

            SetFormCaption();

            if (_license == LicenseVersion.DemoLicense)
            {
                mHelpLM.Available = false;
                menuItem29.Available = false;
                mHelpOrder.Available = true;
            }
            else
            {
                mHelpLM.Available = true;
                menuItem29.Available = true;
                mHelpOrder.Available = false;
            }

            if (_controller != null)
            {
                _controller.CheckAdditionalProducts();
                SetMenuItemsByProduct();
                _controller.Notify(UGCommand.ReloadLicense, null, "");
            }
        }

        /// <summary>
        /// Loads "&lt;product&gt;.ico" from the product folder. For example, with product "App" and
        /// a folder "C:\Prog", a separator is appended and the path becomes "C:\Prog\App.ico". If
        /// loading fails, the error is logged and the form keeps its current icon.
        /// </summary>
        private void LoadIcon(string product)
        {
            // Загружаю иконку для приложения
            var productPath = LordaRio.UI.Common.ProductManager.ProductPath(product);
            if (!productPath.EndsWith("\\"))
            {
                productPath += "\\";
            }

            productPath += product + ".ico";

            try
            {
                _bigIcon = new Icon(productPath);
                // The 16x16 small icon is derived from the big one, so both come from the same
                // file.
                _smallIcon = new Icon(_bigIcon, 16, 16);

                Icon = _bigIcon;
                // WM_SETICON is sent once per slot: true sets the big (Alt+Tab) icon and false
                // sets the small (caption/taskbar) icon.
                Microsoft.API.Win32.SendMessage(Handle, 0x80 /* WM_SETICON */, true, _bigIcon.Handle);
                Microsoft.API.Win32.SendMessage(Handle, 0x80 /* WM_SETICON */, false, _smallIcon.Handle);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "Load Icon Failed with message: " + ex.Message);
            }
        }

        /// <summary>
        /// Syncs the controller with the workspace on the newly selected tab. It activates the
        /// workspace, reports the tree's check state and checked count, closes the list filter,
        /// restores the tab's last search query and text, and reselects or reloads the current tree
        /// node. It then refreshes the search control state. Nothing runs after a critical product
        /// error. If SelectedTab is null, the exception is caught and logged.
        /// </summary>
        private void MainTab_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (LordaRio.UI.Common.ProductManager.CriticalErrorOccured)
                {
                    return;
                }

                foreach (object c in MainTabControl.SelectedTab.Controls)
                {
                    var ws = c as LordaRio.UI.UserControls.UGWorkspace;
                    if (ws == null)
                    {
                        continue;
                    }

                    _controller.Notify(UGCommand.SetActiveWorkspace, ws.Id, "");
                    var _tree = ws.TreeControl;

                    // Only the first root node's StateImageIndex is checked: any value above zero
                    // reports a checked state, and an empty tree reports unchecked.
                    if (_tree.NodeTree.Nodes.Count > 0 && _tree.NodeTree.Nodes[0].StateImageIndex > 0)
                    {
                       _controller.Notify(LordaRio.ServiceClasses.UGCommand.CheckStateInform, true, "");
                   }
                   else
                   {
                       _controller.Notify(LordaRio.ServiceClasses.UGCommand.CheckStateInform, false, "");
                   }

                    var cnt = _tree.NodeTree.ConstructCheckedElementsCnt();
                    _controller.Notify(UGCommand.FillCheckedElementsCount, cnt, "");

                    // Закрытие фильтра
                    ws.ListControl.CloseAndClearFilterPanel(false);

                    ws.FocusedLastControl();

                    // The filter text is cleared on every workspace's item list, not only the
                    // selected one, so no list stays filtered after a tab switch.
                    foreach (var wspace in GetWorkspaceList())
                    {
                        wspace.ListControl.ItemList.FilterText = string.Empty;
                    }

                    _controller.Notify(UGCommand.LoadSearchFields, ws.LastUserSearchQuery, "");
                    _controller.Notify(UGCommand.SearchFormTextChanged, ws.LastUserSearchQueryString, "");

                    // With no selected node, the root is selected. Otherwise the current node's
                    // items and search scope are re-sent to the controller.
                    if (_tree.NodeTree.SelectedNode == null)
                    {
                        _tree.NodeTree.SelectNode(_tree.NodeTree.RootNode, true);
                    }
                    else
                    {
                        var node = (UGTreeNode) _tree.NodeTree.SelectedNode;

                        // Workspace Id 0 re-applies the filter and re-requests items from the
                        // source only when the node's loaded count differs from its total. For
                        // example, 50 of 120 triggers a reload, while 120 of 120 does not. Other
                        // Ids are search ids (GetTabPageBySearchId matches on them), so any paused
                        // search is resumed instead.
                        if (ws.Id == 0)
                        {
                            if (node.ItemsCount != node.TotalItemsCount)
                            {
                                _controller.SetFilter(node.NodeInfo.Description.obj_id.Id, node.NodeInfo.ObjectSource);
                                _controller.GetItems(node.NodeInfo.Description.obj_id, AsyncClient.DataTypes.Enums.ObjectSourcesTypes.Source);
                            }
                        }
                        else
                        {
                            //если поиск был остановлен, то перезапускаем для текущей закладки
                            _controller.Notify(UGCommand.ProcessPendingSearchRequests, node.NodeInfo.Description.Id, "");
                        }
                        
                        // A non-root node is sent alone. For the root, its SearchNodes collection
                        // is sent as the scope.
                        var nodes = new List<UGTreeNode>();
                        if (!UGTree.NodeIsRoot(node)) //если это не корневая нода
                            nodes.Add(node);
                        else //используем коллекцию таблиц
                            nodes.AddRange(node.SearchNodes);

                        // A user-defined scope is reloaded as the starting nodes; otherwise the
                        // default scope is selected with the same node list.
                        _controller.Notify(node.IsSearchScopeUserDefined ? UGCommand.LoadStartingNodes : UGCommand.DefaultScopeSelect, new SetSelectedNodesParams(true, nodes), "");
                    }
                    
                    // Without the SQL DLL, the search state comes from the controller. A null
                    // answer is treated as Completed. Search tabs (Id > 0) whose search is still
                    // running get their caption refreshed with the current item total.
                    if (UGController.IsSqlDllInited)
                    {
                        ws.TreeControl.UpdateSqlSearchState();
                    }
                    else
                    {
                        var o = _controller.Request(UGCommand.GetSearchProperties, ws.ControlOwned, "");
                        if (o != null)
                        {
                            var properties = (SearchProperties) o;
                            _controller.Notify(UGCommand.SetSearchControlState, properties.Status, "");
                            if (ws.Id > 0 && properties.Status != SearchProperties.SearchStatuses.Completed)
                            {
                                SetSearchTabCaption(ws, ws.TotalItemsCount);
                            }
                        }
                        else
                        {
                            _controller.Notify(UGCommand.SetSearchControlState, SearchProperties.SearchStatuses.Completed, "");
                        }
                    }
                }

                // Если выбрали вкладку Browse - очищаю фильтр
                if (MainTabControl.SelectedIndex == 0)
                {
                    // Clearing AcceptButton stops Enter from clicking a default button while the
                    // Browse tab is shown.
                    AcceptButton = null;
                    // Поскольку обрабатывается задержка с нажатием TreeSplitter, то чтобы обработать нажатие с проверкой
                    // состояния "нажатости" для этой вкладки необходимо принудительно ставить Panel2Collapsed в false.
                    // В обратном случае видимость Panel2 не будет обработана верно и появится пустое место
                    workspaceMain.TreeSplitter.Panel2Collapsed = false;
                    workspaceMain.ListControl.NeedClearFilter = true;
                }

                // Runs after every handled tab change, including changes to tabs that hold no
                // workspace.
                ResizeMainSplitterPanel2();
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "MainTab_SelectedIndexChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Возвращает полный путь объекта (ObjId).
        /// </summary>
        public string FindFullElementPath(AsyncClient.DataTypes.Full.ObjId objId)
        {
            // Builds the path by walking up from the item's parent node and prepending "\" plus
            // each node's name until the tree root, which is excluded. For example, a parent chain
            // Root > Mail > Inbox gives "\Mail\Inbox". An unknown item gives "", and so does any
            // node on the way with null NodeInfo.
            var fullName = "";

            var node = workspaceMain.TreeControl.GetItemParentNodeById(objId);
            while (node != null)
            {
                var nodeInfo = node.NodeInfo;
                if (nodeInfo != null)
                {
                    if (node == workspaceMain.TreeControl.GetRootItem())
                    {
                        break;
                    }

                    fullName = "\\" + nodeInfo.Name + fullName;
                    node = workspaceMain.TreeControl.GetParentItem(node);

                    continue;
                }
                return "";
            }

            return fullName;
        }

        /// <summary>
        /// Selects a preview sub-tab; indexes outside the current tab count are ignored.
        /// </summary>
        public void ChangePreviewTab(int index)
        {
            if (index >= 0 && index < workspaceMain.PreviewTab.GetTabControl().TabPages.Count)
            {
                workspaceMain.PreviewTab.GetTabControl().SelectedIndex = index;
            }
        }

        /// <summary>
        /// When focus is in splitMessages and the preview splitter's active control is the preview
        /// tab, the index is applied to the preview tabs instead of the main tabs. Out-of-range
        /// indexes are ignored in both cases.
        /// </summary>
        public void ChangeTab(int index)
        {
            if (ActiveControl == splitMessages && workspaceMain.PreviewSplitter.ActiveControl == workspaceMain.PreviewTab)
            {
                ChangePreviewTab(index);
                return;
            }
            if (index >= 0 && index < MainTabControl.TabPages.Count)
            {
                MainTabControl.SelectedIndex = index;
            }
        }

        /// <summary>
        /// Index 0 always maps to tabPageBrowse, whatever page is first in the collection. Indexes
        /// at or past the page count return null.
        /// </summary>
        public TabPage GetTabPageByIndex(int index)
        {
            if (index == 0)
            {
                return tabPageBrowse;
            }
            if (MainTabControl.TabPages.Count > index)
            {
                return MainTabControl.TabPages[index];
            }
            return null;
        }

        /// <summary>
        /// Returns the first page that holds a UGWorkspace with the given Id, or null. Unlike the
        /// private lookups below, this scan runs on the caller's thread.
        /// </summary>
        public TabPage GetTabPageBySearchId(int searchID)
        {
            foreach (TabPage tab in MainTabControl.TabPages)
            {
                foreach (Control ctrl in tab.Controls)
                {
                    if (ctrl is UGWorkspace && ((UGWorkspace) ctrl).Id == searchID)
                    {
                        return tab;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The scan runs on the UI thread through a synchronous Invoke when needed. This lets the
        /// captured local be read safely after the call. Unknown is returned, and logged, when the
        /// selected page holds no workspace; it is also returned when the scan throws.
        /// </summary>
        private ControlOwned GetActivePageControlOwned()
        {
            var owned = ControlOwned.Unknown;
            try
            {
                MethodInvoker t = delegate
                {
                    foreach (object c in MainTabControl.SelectedTab.Controls)
                    {
                        var ws = c as UGWorkspace;
                        if (ws == null)
                        {
                            continue;
                        }

                        owned = ws.ControlOwned;
                        return;
                    }
                };

                if (InvokeRequired)
                {
                    Invoke(t);
                }
                else
                {
                    t();
                }

                if (owned == ControlOwned.Unknown)
                {
                    Log(LogType.Console, "GetActivePageControlOwned unknown: " + MainTabControl.SelectedIndex.ToString() + " " + MainTabControl.SelectedTab.Name);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "GetActivePageControlOwned Error: " + ex.Message + " " + ex.StackTrace);
            }
            return owned;
        }

        /// <summary>
        /// Falls back to workspaceMain when the selected page holds no UGWorkspace or the scan
        /// throws, so callers get a non-null workspace as long as workspaceMain is set.
        /// </summary>
        private UGWorkspace GetActivePageWorkspace()
        {
            var ws = workspaceMain;

            try
            {
                MethodInvoker t = delegate
                {
                    foreach (object c in MainTabControl.SelectedTab.Controls)
                    {
                        var uws = c as UGWorkspace;
                        if (uws == null)
                        {
                            continue;
                        }

                        ws = uws;
                        return;
                    }
                };

                InvokeIfRequired(t);
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "GetActivePageWorkspace Error: " + ex.Message + " " + ex.StackTrace);
            }

            return ws;
        }

        /// <summary>
        /// Matches pages whose workspace ControlOwned, cast to int, equals the argument. The loop
        /// does not stop early, so if several pages match, the last one is returned. With no match,
        /// the result is null.
        /// </summary>
        private TabPage GetTabPageByControlOwned(int index)
        {
            TabPage tb = null;
            try
            {
                MethodInvoker t = delegate
                {
                    foreach (TabPage p in MainTabControl.TabPages)
                    {
                        foreach (object c in p.Controls)
                        {
                            if (c is UGWorkspace && (int) ((UGWorkspace) c).ControlOwned == index)
                            {
                                tb = p;
                            }
                        }
                    }
                    return;
                };

                InvokeIfRequired(t);
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "GetActivePageWorkspace Error: " + ex.Message + " " + ex.StackTrace);
            }

            return tb;
        }

        /// <summary>
        /// Finds the page whose Tag holds a FindQuery equal to the given query, using
        /// FindQuery.Equals. Pages with no Tag are skipped, and the last matching page wins.
        /// </summary>
        private TabPage GetTabPageByFindQuery(AsyncClient.DataTypes.Full.FindQuery query)
        {
            TabPage tb = null;
            try
            {
                MethodInvoker t = delegate
                {
                    foreach (TabPage p in MainTabControl.TabPages)
                    {
                        var q = (AsyncClient.DataTypes.Full.FindQuery) p.Tag;
                        if (q == null || !q.Equals(query))
                        {
                            continue;
                        }

                        tb = p;
                    }
                };

                InvokeIfRequired(t);
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "GetTabPageByFindQuery Error: " + ex.Message + " " + ex.StackTrace);
            }

            return tb;
        }

        /// <summary>
        /// Returns the first top-level node of the selected page's workspace tree. Null is logged
        /// when the page holds no workspace.
        /// </summary>
        private UGTreeNode GetActivePageRootNode()
        {
            UGTreeNode treeNode = null;
            try
            {
                MethodInvoker t = delegate
                {
                    foreach (object c in MainTabControl.SelectedTab.Controls)
                    {
                        var ws = c as UGWorkspace;
                        if (ws == null)
                        {
                            continue;
                        }

                        treeNode = (UGTreeNode) ws.TreeControl.NodeTree.Nodes[0];
                        return;
                    }
                };

                InvokeIfRequired(t);

                if (treeNode == null)
                {
                    Log(LogType.Console, "GetActivePageRootNode null: " + MainTabControl.SelectedIndex.ToString() + " " + MainTabControl.SelectedTab.Name);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "GetActivePageRootNode Error: " + ex.Message + " " + ex.StackTrace);
            }
            return treeNode;
        }

        /// <summary>
        /// Runs before messages are dispatched; returning true consumes the message. Wheel messages
        /// are redirected to the WinForms window under the cursor instead of the focused control.
        /// Left clicks inside the active form may hide the advanced search. All other messages pass
        /// through unchanged.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            try
            {
                if (m.Msg == Microsoft.API.Win32.WM_MOUSEWHEEL)
                {
                    // The wheel message's LParam packs the cursor's screen x and y into its low
                    // and high words, which the Point(int) constructor splits back out.
                    var hWnd = Microsoft.API.Win32.WindowFromPoint(new Point(m.LParam.ToInt32()));

                    if (hWnd != IntPtr.Zero)
                    {
                        if (Control.FromHandle(hWnd) != null || Control.FromChildHandle(hWnd) != null)
                        {
                            // A horizontal scroll is attempted when Shift is held. It is also
                            // attempted when the cursor is over a UGWebBrowser, found only as a
                            // child handle, whose page has no vertical scrollbar to use.
                            if (Control.ModifierKeys == Keys.Shift ||
                                (Control.FromHandle(hWnd) == null &&
                                 Control.FromChildHandle(hWnd).GetType() == typeof(UGWebBrowser) &&
                                 !WebBrowserVScrollVisible(Control.FromChildHandle(hWnd))))
                            {
                                var direction = 0;
                                // The wheel delta sits in the high word of WParam, so a negative
                                // WParam means the wheel turned toward the user. That maps to 1
                                // (SB_LINERIGHT); away from the user stays 0 (SB_LINELEFT).
                                if (m.WParam.ToInt32() < 0)
                                {
                                    direction = 1;
                                }

                                var ctrl = Control.FromChildHandle(hWnd);
                                if (ctrl.Parent != null)
                                {
                                    if (ctrl.Parent.Parent != null)
                                    {
                                        if (ctrl.Parent.Parent.Parent != null)
                                        {
                                            // Only a UGPreviewTab three parent levels above the
                                            // control, and only while it previews a node, gets the
                                            // horizontal scroll. Two WM_HSCROLL messages are sent,
                                            // so each notch moves two lines.
                                            var ptab = ctrl.Parent.Parent.Parent as UGPreviewTab;
                                            if (ptab != null && ptab.LastPreviewIsNode)
                                            {
                                                Microsoft.API.Win32.SendMessage(hWnd,Microsoft.API.Win32.WM_HSCROLL,(IntPtr)direction,IntPtr.Zero);
                                                Microsoft.API.Win32.SendMessage(hWnd,Microsoft.API.Win32.WM_HSCROLL,(IntPtr)direction,IntPtr.Zero);
                                            }
                                        }
                                    }
                                }
                            }

                            // The original wheel message is still forwarded after any horizontal
                            // scroll. Inside a UGItemPreview with a visible vertical scrollbar it
                            // goes to that scrollbar; otherwise it goes to the window under the
                            // cursor.
                            var ctrl2 = Control.FromHandle(hWnd) ?? Control.FromChildHandle(hWnd);
                            if (ctrl2 != null)
                            {
                                UGItemPreview itemPrew = ControlIsPreviewHeader(ctrl2);

                                if (itemPrew != null && itemPrew.VerticalScrollBar.Visible)
                                {
                                    Microsoft.API.Win32.SendMessage(itemPrew.VerticalScrollBar.Handle, m.Msg,
                                        m.WParam, m.LParam);
                                    return true;
                                }
                            }
                            Microsoft.API.Win32.SendMessage(hWnd, m.Msg, m.WParam, m.LParam);
                            return true;
                        }
                    }
                }

                // Clicks are never consumed, because false is returned below. Advanced search is
                // hidden unless the search query has focus and the mouse is over the combo box,
                // with a null controller answer counting as false.
                if (m.Msg == 0x201) //WM_LBUTTONDOWN
                {
                    try
                    {
                        if (ActiveForm == this && _controller != null)
                        {
                            var o = _controller.Request(UGCommand.GetSearchQueryFocus, null, "");
                            var isSearchQueryFocused = false;
                            if (o != null)
                            {
                                isSearchQueryFocused = (bool)o;
                            }

                            o = _controller.Request(UGCommand.GetComboBoxContainsMouse, null, "");
                            var ugcomboboxContainsMouse = false;
                            if (o != null)
                            {
                                ugcomboboxContainsMouse = (bool)o;
                            }

                            if (!isSearchQueryFocused || !ugcomboboxContainsMouse)
                            {
                                Logger.Log(LogType.File, String.Format("[mainform]WndProc WM_LBUTTONDOWN isSearchQueryFocused={0}; ugcomboboxContainsMouse={1}", isSearchQueryFocused, ugcomboboxContainsMouse), false);
                                _controller.Notify(UGCommand.HideAdvancedSearch, null, "");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.Console, "PreFilterMessage WM_LBUTTONDOWN Error: " + ex.Message + " " + ex.StackTrace);
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "PreFilterMessage Error: " + ex.Message + " " + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Walks up the parent chain and returns the first control whose exact type is
        /// UGItemPreview, so subclasses do not match. It returns null at the top of the chain or on
        /// any exception.
        /// </summary>
        private UGItemPreview ControlIsPreviewHeader(Control ctrl)
        {
            try
            {
                if (ctrl.GetType() == typeof (UGItemPreview))
                {
                    return (UGItemPreview) ctrl;
                }
                if (ctrl.Parent != null)
                {
                    return ControlIsPreviewHeader(ctrl.Parent);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// On Server Core this always reports no scrollbar. Otherwise the body's scroll height plus
        /// one horizontal scrollbar's height is compared with the window height. For example, 900 +
        /// 17 = 917 against a window height of 800 reports a visible scrollbar.
        /// </summary>
        private bool WebBrowserVScrollVisible(Control ctrl)
        {
            try
            {
                if (!CommonUtils.CheckServerCoreOs())
                {
                    var web = (WebBrowser) (UGWebBrowser) ctrl;
                    var cur_page_height = web.Document.Body.ScrollRectangle.Height +
                                          SystemInformation.HorizontalScrollBarHeight;
                    var client_height = web.Document.Window.Size.Height;

                    if (cur_page_height > client_height)
                        return true;
                }
                return false;
            }
            catch
            {
                // Any failure reports a visible scrollbar, which keeps PreFilterMessage from
                // turning the wheel into a horizontal scroll for the browser.
                return true;
            }
        }

        public int GetActivePageIndex()
        {
            return MainTabControl.SelectedIndex;
        }

        /// <summary>
        /// Re-enables hotkeys only while some form of the application is active, and lets the
        /// progress dialog activate again. It restarts the demo timer. Advanced search is hidden
        /// with the same focus and mouse rule as a left click, but only while the controller is
        /// idle (ST_NONE) and the client is connected.
        /// </summary>
        private void MainFrame_Activated(object sender, System.EventArgs e)
        {
            try
            {
                _controller.Notify(UGCommand.MainFormActivated, null, "");

                if (ActiveForm != null)
                {
                    _hotKeys.EnableHotkeys();
                }
                if (_progressDialog != null)
                {
                    _progressDialog.NeedActivate = true;
                }

                if (_controller != null)
                {
                    _controller.Notify(UGCommand.StartDemoTimer, null, "");
                    var r = _controller.Request(UGCommand.GetSearchQueryFocus, null, "");
                    var isSearchQueryFocused = false;
                    if (r != null)
                    {
                        isSearchQueryFocused = (bool)r;
                    }
                    var r2 = _controller.Request(UGCommand.GetComboBoxContainsMouse, null, "");
                    var ugcomboboxContainsMouse = false;
                    if (r2 != null)
                    {
                        ugcomboboxContainsMouse = (bool)r2;
                    }

                    if (_controller.CurrentState == State.ST_NONE && _controller.Client.IsConnected)
                    {
                        if (!isSearchQueryFocused || !ugcomboboxContainsMouse)
                        {
                            _controller.Notify(UGCommand.HideAdvancedSearch, null, "");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "Activated Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Mirrors activation: hotkeys are disabled, the progress dialog stops activating and the
        /// demo timer stops. Each step checks its own object for null.
        /// </summary>
        private void MainFrame_Deactivate(object sender, System.EventArgs e)
        {
            try
            {
                if (_controller != null)
                {
                    _controller.Notify(UGCommand.MainFormDeactivate, null, "");
                }
                if (_hotKeys != null)
                {
                    _hotKeys.DisableHotkeys();
                }
                if (_progressDialog != null)
                {
                    _progressDialog.NeedActivate = false;
                }
                if (_controller != null)
                {
                    _controller.Notify(UGCommand.StopDemoTimer, null, "");
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "Deactivate Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Hotkeys are re-enabled on any resize that doesn't minimize the form. List horizontal
        /// scrollbars are rechecked only when leaving the maximized state.
        /// _previouseFormWindowState is updated last, so the next resize compares against this one.
        /// </summary>
        private void MainFrame_Resize(object sender, EventArgs e)
        {
            try
            {
                splitPanel.Refresh();
                if (_hotKeys != null && WindowState != FormWindowState.Minimized)
                {
                    _hotKeys.EnableHotkeys();
                }
                if (_previouseFormWindowState == FormWindowState.Maximized && WindowState != FormWindowState.Maximized)
                {
                    var ws = GetActivePageWorkspace();
                    if (ws != null)
                    {
                        // The active workspace's list and the destination workspace's list are
                        // both rechecked, because both can shrink when the window is restored.
                        CheckListViewHScroll(ws.ListControl.ItemList);
                    }

                    CheckListViewHScroll(workspaceDestination.ListControl.ItemList);
                }
                _previouseFormWindowState = WindowState;
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "Resize Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Hides the list's horizontal scrollbar when its range fits within one page. For example,
        /// nMax 400 with nPage 500 hides it, while nMax 600 leaves it. Nothing happens when the
        /// scroll info cannot be read.
        /// </summary>
        private void CheckListViewHScroll(ListView listView)
        {
            try
            {
                var scrollInfo = new Microsoft.API.Win32.SCROLLINFO();
                if (Microsoft.API.Win32.GetHScrollInfo(listView, ref scrollInfo))
                {
                    if (scrollInfo.nMax < scrollInfo.nPage)
                    {
                        Microsoft.API.Win32.ShowScrollBar(listView.Handle, Microsoft.API.Win32.SB_HORZ, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "CheckListControlHScroll Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// p is in screen coordinates and is converted to client coordinates. Only a direct child
        /// at that point that is a UGContainer receives the scroll; any other control, or no
        /// control, is ignored.
        /// </summary>
        private void PerformContextScroll(Point p, int delta)
        {
            var ctrl = GetChildAtPoint(PointToClient(p));
            if (ctrl == null)
            {
                return;
            }
            var container = ctrl as UGContainer;
            if (container != null)
            {
                container.PerformContextScroll(p, delta);
            }
        }

        /// <summary>
        /// Reloading is gated twice: by ProductManager.CanReloadFile here and by the menu item's
        /// Enabled state in ReloadCurrentFile.
        /// </summary>
        private void mReloadFile_Click(object sender, EventArgs e)
        {
            try
            {
                if (!LordaRio.UI.Common.ProductManager.CanReloadFile)
                {
                    return;
                }
                ReloadCurrentFile();
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "mReloadFile_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void ReloadCurrentFile()
        {
            Log(LogType.FileAndConsole, "ReloadCurrentFile");
            if (mReloadFile.Enabled)
            {
                // The current file name and the last logs folder are passed with a false flag to
                // the ReloadFile notification.
                _controller.Notify(UGCommand.ReloadFile,
                    new ReloadFileArgs(_controller.FileName, false, _controller.LastLogsFolderName), "");
            }
        }

        private void mShowProgressDialog_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.FileAndConsole, "ShowProgressDialog");
                // Requests the opposite of the current check state; this handler does not change
                // the menu item's Checked itself.
                _controller.Notify(UGCommand.EnableProgressDialog, !mShowProgressDialog.Checked, "");
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "mShowProgressDialog_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void mShowFilterPanel_Click(object sender, EventArgs e)
        {
            try
            {
                ShowFilterPanel();
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "mShowFilterPanel_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void ShowFilterPanel()
        {
            // The filter panel opens on whatever list control GetCurrentListControl returns.
            var list = GetCurrentListControl();
            list.ShowFilterPanel();
        }

        private void mShowNotificationPanel_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.FileAndConsole, "ShowNotificationPanel");
                // As with the progress dialog, the inverted check state is sent and the menu item
                // is not toggled here.
                _controller.Notify(UGCommand.EnableNotificationPanel, !mShowNotificationPanel.Checked, "");
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "mShowNotificationPanel_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void mExtendedLogPanel_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.FileAndConsole, "mExtendedLogPanel");
                // Besides toggling the extended log, this handler resets DontShowDebugWarning to
                // "0".
                _controller.Notify(UGCommand.EnableExtendedLog, !mExtendedLogPanel.Checked, "");
                LordaRio.UI.Common.ProductManager.DontShowDebugWarning = "0";
            }
            catch (Exception ex)
            {
                Log(LogType.Console, "mExtendedLogPanel_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void SaveSettings()
        {
            // Boolean menu states are stored as "0" or "1" through Convert.ToInt32.
            ProductManager.SetUserResource("ShowProgressDialog",$"{Convert.ToInt32(mShowProgressDialog.Checked)}");
            ProductManager.SetUserResource("ShowNotificationPanel", $"{Convert.ToInt32(mShowNotificationPanel.Checked)}");
            ProductManager.SetUserResource("ExtendedLogPanel", $"{Convert.ToInt32(mExtendedLogPanel.Checked)}");
            ProductManager.SetUserResource("PSTEncodingUnicode", $"{Convert.ToInt32(PSTUnicode.Checked)}");
            ProductManager.SetUserResource("Language", XmlManager.CurrentLanguage);

            // A None mode is not written, so any previously stored ShowDeletedItems value is kept.
            if (_controller.ShowDeletedItems != UGController.ShowDeletedItemsMode.None)
            {
                ProductManager.SetUserResource("ShowDeletedItems", Convert.ToInt32(_controller.ShowDeletedItems).ToString());
            }

            ProductManager.SetUserResource("TimeZone", Convert.ToInt32(_controller.TimeZone).ToString());
            ProductManager.SetUserResource("ItemsOnPage", _controller.ItemsOnPage.ToString());
            // ExportMode stores the inverse of mAllowConnections: "1" when connections are not
            // allowed.
            ProductManager.SetUserResource("ExportMode", $"{Convert.ToInt32(!mAllowConnections.Checked)}");

            if (_controller.ShowRestorePrefixMenuItem)
            {
                ProductManager.SetUserResource("RestorePrefix", Convert.ToInt32(_controller.RestorePrefixSelectedMenuItem).ToString());
            }
            // SavePassword is written when it is enabled now or was stored as enabled before.
            // Turning it off therefore overwrites a stored "1" with "0", but the key is never
            // created as "0".
            if (CommonUtils.SavePasswordWhenConnecting || Convert.ToBoolean(Convert.ToInt32(ProductManager.ReadResourceDefault("User/SavePassword", "0"))))
            {
                ProductManager.SetUserResource("SavePassword",$"{Convert.ToInt32(CommonUtils.SavePasswordWhenConnecting)}");
            }
            // Each of these three settings is saved only when its menu is shown by the product.
            if (LordaRio.UI.Common.ProductManager.ShowIncompleteMessagesMenu)
            {
                LordaRio.UI.Common.ProductManager.SetUserResource("ShowIncompleteMessages", _controller.ShowIncompleteMessages.ToString());
            }
            if (LordaRio.UI.Common.ProductManager.ShowSearchByAttachmentsMenu)
            {
                LordaRio.UI.Common.ProductManager.SetUserResource("SearchByAttachmentsEnabled", _controller.SearchByAttachmentsEnabled.ToString());
            }
            if (LordaRio.UI.Common.ProductManager.ShowExtendedSearchMenu)
            {
                LordaRio.UI.Common.ProductManager.SetUserResource("ExtendedSearchEnabled", _controller.ExtendedSearchEnabled.ToString());
            }
        }
    }
}
