/*
 * Reacts to UGCommand notifications from the controller held in mPublisher for the search panel.
 * Notification dispatches each command to handlers that rebuild the search scope, start, cancel or
 * finish realtime searches, page found items, show or hide the advanced search form, and add or
 * remove warnings. The scope lives in _selectedNodes, which ThreadProcSetSelectedNodes, the
 * AddSelectedNodes overloads, CheckSelectedNodesCount and several Notification cases clear and
 * refill. Per-search state sits in SearchProperties objects reached through GetSearchProperties
 * and changed between AcquireSearchSemaphore and ReleaseSearchSemaphore for the same search id.
 * GetItemsPage slices a node's items into one page, registers each with _itemRequestManager and
 * asks mPublisher to fetch it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserControls
{
    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        /// <summary>
        /// Takes an object so it can serve as a thread start routine; the argument must be an
        /// IndexTask. It records the end of a realtime index run in the search's SearchProperties,
        /// then takes one of three exits: an error recorded on the search ends quietly, a cancelled
        /// run publishes the finish at once, and a completed run starts RefreshSearch on a new
        /// thread. Every exit after AcquireSearchSemaphore releases the semaphore for the same
        /// search id exactly once.
        /// </summary>
        private void ThreadProcRealtimeIndexEnded(object indexTask)
        {
            // A non-IndexTask argument throws InvalidCastException here, before any state is
            // touched.
            var indexTaskLocal = (IndexTask)indexTask;

            var props = GetSearchProperties(indexTaskLocal.SearchId);
            // An unknown search id ends the method before the semaphore is taken, so nothing is
            // left to release.
            if (props == null) return;

            // BreakFlag is raised before waiting on the semaphore, so it is set even while another
            // holder still has the semaphore.
            if (indexTaskLocal.IndexLevel == 0)
                props.BreakFlag = true;

            Logger.Log(LogType.Trace, "AcquireSearchSemaphore ThreadProcRealtimeIndexEnded " + indexTaskLocal.SearchId.ToString());
            AcquireSearchSemaphore(indexTaskLocal.SearchId);

            props.RealtimeIndexFinished = true;
            // Only IndexLevel 1 counts as completed: level 1 gives Completed, while level 0, or
            // any other level, gives Cancelled.
            props.Status = indexTaskLocal.IndexLevel == 1 ? SearchProperties.SearchStatuses.Completed : SearchProperties.SearchStatuses.Cancelled;
            // With an error recorded, the status fields are still updated, but no finish
            // notification or refresh is sent for this search.
            if (!(string.IsNullOrEmpty(props.Error)))
            {
                Logger.Log(LogType.Trace, "ReleaseSearchSemaphore ThreadProcRealtimeIndexEnded error " + indexTaskLocal.SearchId.ToString());
                ReleaseSearchSemaphore(indexTaskLocal.SearchId);
                return;
            }

            if (props.Status == SearchProperties.SearchStatuses.Cancelled)
            {
                // A cancelled search is closed out in this order: results updated, SearchFinished
                // published with the id as text, the completion message added and the status
                // shown, all before the semaphore is released.
                UpdateSearchResults(props.SearchId, 0);
                mPublisher.Notify(UGCommand.SearchFinished, null, props.SearchId.ToString());
                AddSearchCompletedMessage(props.SearchId);
                ShowSearchCompletedStatus(props.SearchId);
                Logger.Log(LogType.Trace, "ReleaseSearchSemaphore ThreadProcRealtimeIndexEnded props.Status=Cancelled " + indexTaskLocal.SearchId.ToString());
                ReleaseSearchSemaphore(indexTaskLocal.SearchId);
                return;
            }

            // The semaphore is released before RefreshSearch is started, so this method holds it
            // only while the finish flags and status are written.
            Logger.Log(LogType.Trace, "ReleaseSearchSemaphore ThreadProcRealtimeIndexEnded " + indexTaskLocal.SearchId.ToString());
            ReleaseSearchSemaphore(indexTaskLocal.SearchId);

            // The refresh uses the search id from props.IndexTask, not from the task passed in.
            Log(LogType.Info, "Refreshing search " + props.IndexTask.SearchId.ToString());
            var tRefreshSearch = new Thread(RefreshSearch) { Name = "RefreshSearch" };
            // SetApartmentState must come before Start; it throws once the thread is running.
            tRefreshSearch.SetApartmentState(ApartmentState.STA);
            tRefreshSearch.Start(props.IndexTask.SearchId);
        }

        /// <summary>
        /// Null and fake nodes never enter the scope.
        /// </summary>
        private void AddSelectedNodes(UGTreeNode node)
        {
            if (node == null || node.IsFake)
                return;

            // Contains is given the node's NodeIntId, so a repeat is found by that id rather than
            // by object reference, and the first node with a given id is kept.
            if (!_selectedNodes.Contains(node.NodeIntId))
                _selectedNodes.Add(node);
        }

        /// <summary>
        /// A null or empty list does nothing; every element goes through the single-node overload,
        /// so fake nodes and repeats are dropped there too.
        /// </summary>
        private void AddSelectedNodes(List<UGTreeNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
                return;

            foreach (var node in nodes)
                AddSelectedNodes(node);
        }

        /// <summary>
        /// Despite the name, Notification calls it directly on the notifying thread. The lock keeps
        /// two scope updates from clearing and refilling _selectedNodes at the same time. The scope
        /// is rebuilt from the parameters, extended with additional mailboxes when that option is
        /// on, and falls back to the root. The UI and the controller are then told about it
        /// according to the command.
        /// </summary>
        private void ThreadProcSetSelectedNodes(object setSelectedNodesThreadArgs)
        {
            lock (_syncObjSetSelectedNodes)
            {


                var args = (SetSelectedNodesThreadArgs)setSelectedNodesThreadArgs;
                var param = args.Params;

                // Only SetSelectedNodesUserDefined marks the scope as user-defined;
                // SetSelectedNodes and SetSelectedNodesInfo both clear the mark.
                IsScopeUserDefined = args.Command == UGCommand.SetSelectedNodesUserDefined;
                // The copy is taken before _selectedNodes is cleared, so the source nodes survive
                // even if param.SelectedNodes refers to the same collection.
                var selectedNodes = new List<UGTreeNode>(param.SelectedNodes);
                _selectedNodes.Clear();
                AddSelectedNodes(selectedNodes);

                // Notification returns early while _acceptNotify is false; this branch sets it to
                // true once the mailboxes have been added.
                if (IncludeAdditionalMailboxes)
                {
                    AddAdditionalMailboxes(param.SaveCurrentSelection, false);
                    _acceptNotify = true;
                }
                // With nothing chosen (the root's scope) and no mailboxes added, the root stands
                // for the whole file.
                var root = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString()) as UGTreeNode;
                // If GetRootNode returns null or something that is not a UGTreeNode,
                // AddSelectedNodes ignores it, the scope stays empty and the Start Search button
                // is disabled below.
                if (_selectedNodes.Count == 0)
                    AddSelectedNodes(root);

                // The mailbox-count warning is rechecked only after the scope is final, root
                // fallback included.
                CheckSelectedNodesCount();

                // Both UI updates go through InvokeIfRequired because this method can run off the
                // UI thread.
                UGContainer.InvokeIfRequired(delegate { bStartSearch.Enabled = _selectedNodes.Count != 0; }, this);

                var nodesStr = GetSelectedNodesNames(_selectedNodes, false, UGController.IsEdbDllInited, root);
                UGContainer.InvokeIfRequired(delegate { tSearchIn.Text = nodesStr; }, this);

                SaveCurrentPageQuery();

                // SetSelectedNodes also brings the SqlController in line with the workspace's
                // search node; SetSelectedNodesUserDefined and SetSelectedNodesInfo only publish
                // scope text. Each notification gets a new list, so receivers do not hold
                // _selectedNodes itself.
                if (args.Command == UGCommand.SetSelectedNodes)
                {
                    mPublisher.Notify(UGCommand.SetScopeText, new List<UGTreeNode>(_selectedNodes), "");
                    // If GetWorkspace returns null, reading SearchFormControlsSettings throws, and
                    // the catch in Notification logs it.
                    var workspaceNode = ((UGWorkspace)mPublisher.Request(UGCommand.GetWorkspace, _currentWorkspaceId, "")).SearchFormControlsSettings.
                        SearchNode;
                    // The controller is reloaded only when its node differs from the workspace's.
                    // The order is keys XML, then SearchNode, then parser rules, then the
                    // fields-changed event.
                    if (workspaceNode != null && !Equals(mPublisher.SqlController.SearchNode, workspaceNode.NodeInfo))
                    {
                        mPublisher.SqlController.LoadKeysXml(workspaceNode.KeysXml);
                        mPublisher.SqlController.SearchNode = workspaceNode.NodeInfo;
                        mPublisher.SqlController.UpdateParserRules();
                        mPublisher.SqlController.OnFieldsChanged();
                    }

                }
                else if (args.Command == UGCommand.SetSelectedNodesUserDefined)
                {
                    mPublisher.Notify(UGCommand.SetScopeTextUserDefined, new List<UGTreeNode>(_selectedNodes), "");
                }
                else
                {
                    mPublisher.Notify(UGCommand.SetScopeText, new List<UGTreeNode>(_selectedNodes), "");
                }
            }
        }

        /// <summary>
        /// Applies only when the EDB library is initialised. It counts selected nodes whose parent
        /// is a UGTreeNode with a Folder description id, then adds or removes the mailbox-count
        /// warning and redraws the messages in either case. The comparison is strict: a count equal
        /// to MailboxesCountWarningLimit removes the warning, and one more adds it.
        /// </summary>
        private void CheckSelectedNodesCount()
        {
            if (_selectedNodes == null || !UGController.IsEdbDllInited) return;

            var mailboxesCount = 0;

            foreach (var node in _selectedNodes)
            {
                // A parent that is not a UGTreeNode becomes null here, so such a node is not
                // counted.
                var parentNode = node.Parent as UGTreeNode;

                if (parentNode != null && parentNode.NodeInfo.Description.Id == (ulong)TreeItemType.Folder)
                {
                    mailboxesCount++;
                }
            }

            if (mailboxesCount > MailboxesCountWarningLimit)
            {
                AddMessage(new NotificationMessage(NotificationMessage.MessageId.MailboxesCountWarning, NotificationMessage.MessageTypes.Warning,ProductManager.ReadResource("App/Strings/SearchStrings/Scope/MailboxesCountWarning")));
                DrawMessages();
            }
            else
            {
                RemoveMessage(NotificationMessage.MessageId.MailboxesCountWarning);
                DrawMessages();
            }
        }

        /// <summary>
        /// Single entry point for controller commands to this control. Nothing is done while
        /// _acceptNotify is false. Every exception thrown by a handler that runs synchronously,
        /// including those raised inside a synchronous Invoke, is caught below and logged with the
        /// command, message and stack trace instead of reaching the caller.
        /// </summary>
        public void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                if (!_acceptNotify)
                    return;

                switch (command)
                {
                    case UGCommand.SetPublisher:
                        // Only the first SetPublisher is honoured; later ones leave both the
                        // controller and its ItemRequestManager unchanged.
                        if (mPublisher == null)
                        {
                            mPublisher = (UGController)obj;
                            _itemRequestManager = new ItemRequestManager(mPublisher);
                        }
                        break;
                    case UGCommand.ThemeChanged:
                        RedrawButtons();
                        break;
                    case UGCommand.ClearSearchPanel:
                        // Fields are reset with _suppressOnFieldChanged set. OnFieldChanged is
                        // then called once, after the flag is cleared. Both dates use
                        // DateTime.MinValue as their empty value.
                        UGContainer.InvokeIfRequired(delegate
                                                    {
                                                        bStartSearch.Text = UGSearchControl.BStartSearchText;
                                                        _selectedNodes.Clear();
                                                        _suppressOnFieldChanged = true;
                                                        tSearchIn.Text = UGSearchControl.EntireDbText;
                                                        tHasWords.Text = "";
                                                        tDoesntHave.Text = "";
                                                        tFrom.Text = "";
                                                        tTo.Text = "";
                                                        tSubject.Text = "";
                                                        cbHasAttach.Checked = false;
                                                        dtFrom.DateTimeValue = DateTime.MinValue;
                                                        dtTo.DateTimeValue = DateTime.MinValue;
                                                        _suppressOnFieldChanged = false;
                                                        OnFieldChanged(this, null);
                                                    }, this);

                        break;

                    case UGCommand.StartSearch:
                        // A null argument means false; any non-bool argument throws
                        // InvalidCastException, which the catch below logs.
                        var start = obj != null && (bool)obj;
                        StartSearch(start);
                        break;

                    case UGCommand.ResetSearchControl:
                        StopSearch();
                        break;

                    case UGCommand.ReOpenFile:
                    case UGCommand.OpenFile:
                    case UGCommand.ClearSearchStructs:
                        // Opening or reopening a file resets the search counter, workspace id,
                        // item maps, queries, scope, search properties and messages together.
                        _searchIndex = 0;
                        _currentWorkspaceId = 0;
                        _nodesItemsMap.Clear();
                        _searchQueryList.Clear();
                        _selectedNodes.Clear();
                        _searchPropsList.Clear();
                        ClearMessages();
                        break;

                    case UGCommand.SetSelectedNodes:
                    case UGCommand.SetSelectedNodesUserDefined:
                    case UGCommand.SetSelectedNodesInfo:
                        var setSelectedNodesThreadArgs = new SetSelectedNodesThreadArgs((SetSelectedNodesParams) obj, command);
                        // Runs synchronously on the notifying thread, under the scope lock.
                        ThreadProcSetSelectedNodes(setSelectedNodesThreadArgs);
                        break;

                    // A page made active brings back its own scope: the nodes chosen for it, or
                    // those of its selected node.
                    case UGCommand.LoadStartingNodes:
                    case UGCommand.DefaultScopeSelect:
                        // LoadStartingNodes is handled as a user-defined scope; DefaultScopeSelect
                        // is handled as SetSelectedNodes, so it also syncs the SqlController with
                        // the workspace node.
                        ThreadProcSetSelectedNodes(new SetSelectedNodesThreadArgs((SetSelectedNodesParams)obj,
                            command == UGCommand.LoadStartingNodes ? UGCommand.SetSelectedNodesUserDefined : UGCommand.SetSelectedNodes));
                        break;

                    case UGCommand.OnSearchItemFound:
                        var item = (ItemInfo)obj;
                        OnSearchItemFound(item, ControlOwned.Main.ToString());
                        break;

                    case UGCommand.GetItemsFirstPage:
                        var args = (NotifyArgs)obj;
                        var node = (UGTreeNode)args.Data;
                        // The first page is requested as page 1, which also resets pending
                        // requests and the node's total count in GetItemsPage.
                        GetItemsPage(args.WorkspaceId, node, 1);
                        break;

                    case UGCommand.GetItemsPage:
                        var args2 = (NotifyArgs)obj;
                        var pageRequest = (PageNavigationControl.PageRequestStruct)args2.Data;
                        GetItemsPage(args2.WorkspaceId, pageRequest.Node, pageRequest.PageNumber);
                        break;

                    case UGCommand.ClearRequestedItems:
                        var workspaceId = (int)obj;
                        _itemRequestManager.ClearItemRequests(workspaceId);
                        break;

                    case UGCommand.AddSearchItemToNodeMap:
                        var args3 = (AddSearchItemToNodeMapArgs)obj;
                        AddSearchItemToNodeMap(args3.WorkspaceId, args3.NodeId, args3.ItemId);
                        break;

                    case UGCommand.SetNodeItemCheck:
                        // toElement carries the node id as text; unparsable text yields 0, and any
                        // id of 0 or less is ignored.
                        int.TryParse(toElement, out var nodeId);
                        if (nodeId > 0)
                        {
                            var itemInfo = (ItemInfo)obj;
                            var treeNodesCheckList = GetNodesCheckList(nodeId);

                            var dataId = new DataId() { Id = itemInfo.Description.Parent.Id, SubId = itemInfo.Description.Parent.SubId, RootId = itemInfo.Description.Parent.RootId };
                            // The check list is keyed by the item's parent DataId and then by
                            // obj_id. Only an entry that already exists is updated; a missing key
                            // adds nothing.
                            if (treeNodesCheckList.ContainsKey(dataId))
                            {
                                var nodeItemsCheckList = treeNodesCheckList[dataId];
                                var objId = itemInfo.Description.obj_id;
                                if (nodeItemsCheckList.ContainsKey(objId))
                                {
                                    nodeItemsCheckList[objId] = itemInfo.Checked;
                                }
                            }
                        }
                        break;

                    case UGCommand.NodeCheckChanged:
                        // Serialised with any other code that locks this instance.
                        lock (this)
                        {
                            var list = (List<NodeCheckChangedEnum>)obj;
                            OnNodeCheckChangedNotify(list);
                        }
                        break;

                    case UGCommand.CancelRealTimeSearch:
                        {
                            var searchId = (int)obj;
                            // A search id of 0 is ignored, and only a search whose status is
                            // Running is cancelled.
                            if (searchId != 0)
                            {
                                var props = GetSearchProperties(searchId);
                                if (props != null && props.Status == SearchProperties.SearchStatuses.Running)
                                {
                                    var it = props.IndexTask;
                                    if (it != null)
                                    {
                                        // A new task with the same Id and SearchId but IndexLevel
                                        // 0 is started; level 0 is the value that
                                        // ThreadProcRealtimeIndexEnded treats as cancellation.
                                        var indexTask = new IndexTask() { Id = it.Id, IndexLevel = 0, SearchId = it.SearchId };
                                        Logger.Log(LogType.Trace, "CancelRealtimeSearch " + it.SearchId.ToString());
                                        mPublisher.StartRealtimeSearch(indexTask);
                                    } 
                                }
                            }
                            break;
                        }

                    case UGCommand.ShowAdvancedSearch:
                        // With neither the EDB nor the OLR library initialised, the form is not
                        // shown.
                        if (!UGController.IsEdbDllInited && !UGController.IsOlrDllInited)
                            return;

                        var showProps = (AdvancedSearchShowProps)obj;
                        ShowAdvancedSearch(showProps.Location, showProps.Size, showProps.IsContext);
                        break;

                    case UGCommand.SetSearchPreventCloseOnLoseFocus:
                        var value = (bool)obj;
                        Logger.Log(LogType.Trace, "[UGSearchControl]SetSearchPreventCloseOnLoseFocus " + value.ToString());

                        // PreventCloseOnLoseFocus is static on UGCommonSearchControl, so it is
                        // shared by every instance. Turning it off while focus is outside the form
                        // hides the form at once.
                        UGCommonSearchControl.PreventCloseOnLoseFocus = value;
                        if (!value && !AdvancedSearchForm.ContainsFocus)
                            HideAdvancedSearch();
                        break;

                    case UGCommand.HideAdvancedSearch:
                        Logger.Log(LogType.Trace, "[UGSearchControl]UGCommand.HideAdvancedSearch");

                        // The prevent flag is cleared before HideAdvancedSearch is called.
                        UGCommonSearchControl.PreventCloseOnLoseFocus = false;
                        HideAdvancedSearch();
                        break;

                    case UGCommand.SetSearchControlState:
                        // A Running status disables or hides the search inputs; any other status
                        // enables and shows them. The status is unboxed inside the delegate, so a
                        // wrong argument type throws on the UI thread.
                        MethodInvoker Method = delegate
                        {
                            var status = (SearchProperties.SearchStatuses)obj;
                            var controlsState = status == SearchProperties.SearchStatuses.Running;

                            lblSearchIn.Enabled = !controlsState;
                            cbAdditionalMailboxes.Enabled = !controlsState;
                            pNotifications.Visible = !controlsState;
                            pSearchFields.Visible = !controlsState;

                            dtFrom.Enabled = !controlsState;
                            dtTo.Enabled = !controlsState;
                            tHasWords.Enabled = !controlsState;
                            tDoesntHave.Enabled = !controlsState;
                            tSubject.Enabled = !controlsState;
                            tTo.Enabled = !controlsState;
                            tFrom.Enabled = !controlsState;
                            cbHasAttach.Enabled = !controlsState;
                        };

                        // Invoke waits for the UI thread, so Notification does not return until
                        // the controls are updated.
                        if (InvokeRequired)
                            Invoke(Method);
                        else
                        {
                            Method();
                        }
                        break;

                    case UGCommand.AddAdditionalMailboxes:
                    case UGCommand.AddAdditionalMailboxesToTree:
                        var nodes = obj as List<UGTreeNode>;

                        // A node list replaces the current scope; a missing or non-list argument
                        // keeps it.
                        if (nodes != null)
                        {
                            _selectedNodes.Clear();
                            AddSelectedNodes(nodes);
                        }

                        // With the box already ticked, the mailboxes are added here directly.
                        // Otherwise only the box is ticked, and AddAdditionalMailboxes is not
                        // called in this case.
                        if (cbAdditionalMailboxes.Checked)
                        {
                            AddAdditionalMailboxes(false, true);
                        }
                        else
                        {
                            cbAdditionalMailboxes.Checked = true;
                        }

                        break;

                    case UGCommand.RemoveAdditionalMailboxes:
                    case UGCommand.RemoveAdditionalMailboxesFromTree:
                        var listOfNodes = obj as List<UGTreeNode>;

                        if (listOfNodes != null)
                        {
                            _selectedNodes.Clear();
                            AddSelectedNodes(listOfNodes);
                        }

                        // Setting Checked to a value it already has raises no CheckedChanged in
                        // WinForms.
                        cbAdditionalMailboxes.Checked = false;
                        break;

                    case UGCommand.DspchNotifyGot:
                        if (((Notify) obj).Code == NotifyCode.ExchangeViewStateChanged)
                        {
                            UGContainer.InvokeIfRequired(delegate
                            {
                                // The check box label depends only on whether the EDB library is
                                // initialised.
                                cbAdditionalMailboxes.Text = UGController.IsEdbDllInited ? UGSearchControl.AdditionalMailboxesCheckboxText : UGSearchControl.AdditionalMailboxesCheckboxTextPst;
                            }, this);
                        }
                        break;

                    case UGCommand.SetActiveWorkspace:
                        // The new workspace id is written on a thread-pool thread under the
                        // semaphore keyed by that id. ClearMessages below does not wait for it, so
                        // the assignment may happen after this case returns.
                        ThreadPool.QueueUserWorkItem(delegate(object searchId)
                        {
                            var searchIdInt = (int) searchId;                             
                            AcquireSearchSemaphore(searchIdInt);                        
                            _currentWorkspaceId = searchIdInt;                            
                            ReleaseSearchSemaphore(searchIdInt);
                        }, obj);
                       
                        ClearMessages();
                        break;

                    case UGCommand.UnselectExportedItem:
                        {
                            // Same node-id rule as SetNodeItemCheck: unparsable or non-positive
                            // ids are ignored.
                            int.TryParse(toElement, out var nodeIdInt);
                            if (nodeIdInt > 0)
                            {
                                var objIdExported = (ObjId)obj;
                                var treeNodesCheckList = GetNodesCheckList(nodeIdInt);

                                var dataId = new DataId() { Id = objIdExported.Parent.Id, SubId = objIdExported.Parent.SubId, RootId = objIdExported.Parent.RootId };
                                if (treeNodesCheckList.ContainsKey(dataId))
                                {
                                    var nodeItemsCheckList = treeNodesCheckList[dataId];
                                    // The exported ObjId itself is the inner key. An existing
                                    // entry is set to unchecked; no entry is added.
                                    if (nodeItemsCheckList.ContainsKey(objIdExported))
                                    {
                                        nodeItemsCheckList[objIdExported] = false;
                                    }
                                }
                            }
                            break;
                        }
                    case UGCommand.ProcessPendingSearchRequests:
                        // obj must box a ulong; any other boxed type throws InvalidCastException
                        // here.
                        ulong idOfFirstItem = (ulong)obj;
                        _itemRequestManager.ProcessPendingRequests(_currentWorkspaceId, idOfFirstItem);
                        break;

                    case UGCommand.UpdateSearchControlLabelsText:
                        InitializeStrings();
                        break;

                    case UGCommand.AddWarningMessageToSearchControl:
                        var message = (string) obj;
                        // Every free-form warning uses the CommonWarningMessage id, so the remove
                        // case below takes it away by that id.
                        AddMessage(new NotificationMessage(NotificationMessage.MessageId.CommonWarningMessage, NotificationMessage.MessageTypes.Warning, message));
                        DrawMessages();
                        break;

                    case UGCommand.RemoveWarningMessageFromSearchControl:
                        RemoveMessage(NotificationMessage.MessageId.CommonWarningMessage);
                        DrawMessages();
                        break;

                    case UGCommand.ControllerInitialized:
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown, so a failing command leaves whatever state
                // the handler had already changed.
                Log(LogType.Error, "Notification Error: " + command + " " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Requests one page of a node's items for a workspace and makes that workspace current.
        /// Items come from _nodesItemsMap entry workspaceId - 1, so workspace 1 uses the first
        /// entry. Each item on the page is registered with _itemRequestManager, and a tagged object
        /// from its CreateCopy is then passed to mPublisher.GetSearchItem. A null node throws
        /// ArgumentNullException. A page number of 0 or less is logged and ignored.
        /// </summary>
        private void GetItemsPage(int workspaceId, UGTreeNode node, int pageNum)
        {
            if (node == null) throw new ArgumentNullException("node");

            if (pageNum <= 0) 
            {
                Log(LogType.Warning, "[GetItemsPage]pageNum is less than or equal to 0.");
                return;
            }

            _currentWorkspaceId = workspaceId;

            // get dictionary of all items in all the nodes
            var nodesItemMap = _nodesItemsMap[workspaceId - 1];
            var items = GetNodeItemsList(node, nodesItemMap, true);

            // With no item list for the node, no status is set and nothing is requested.
            if (items == null)
            {
                return;
            }

            // Page 1 starts a fresh browse: old requests for the workspace are dropped, and the
            // node's total becomes the full item count. Other pages keep both.
            if (pageNum == 1)
            {
                _itemRequestManager.ClearItemRequests(workspaceId);
                node.TotalItemsCount = items.Count;
            }

            var itemsCountOnPage = (int)mPublisher.Request(UGCommand.GetItemsCountOnPage, new NotifyArgs(workspaceId, null), _currentWorkspaceId.ToString());
            // Example with 50 items per page and 120 items: page 3 gives startIndex 100 and
            // endIndex 150, clamped to 120, so 20 items are requested and reported.
            var startIndex = itemsCountOnPage * (pageNum - 1);
            var endIndex = startIndex + itemsCountOnPage;
            if (endIndex >= items.Count)
                endIndex = items.Count;

            mPublisher.Notify(UGCommand.SetItemCountOnCurrentPage, endIndex - startIndex, workspaceId.ToString());
            var status = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, 0, (endIndex - startIndex), UGStatusBar.StGetItemsText, false, workspaceId);
            mPublisher.SetStatus(status);
            for (int i = startIndex; i < endIndex; i++)
            {
                // The object from CreateCopy gets Color set to the node's description id before
                // the fetch. items[i] is what goes to the request manager.
                var objId = items[i].CreateCopy();
                objId.Color = node.NodeInfo.Description.Id;

                // The request is registered before GetSearchItem is called, so it is already
                // recorded when the fetch is issued.
                _itemRequestManager.AddItemRequest(_currentWorkspaceId, items[i]);

                mPublisher.GetSearchItem(objId);
            }
        }


        /// <summary>
        /// Switches the whole search input between editable and locked. Check boxes and date
        /// pickers use Enabled. Text boxes use ReadOnly plus a matching back colour, so their text
        /// stays readable. dtFrom is invalidated to force a repaint after the change.
        /// </summary>
        private void EnableSearchInput(bool enable)
        {
            BackColor = enable ? Colors.SearchControlBackColor : SystemColors.ButtonFace;
            AdvancedSearchForm.BackColor = enable ? Colors.SearchControlBackColor : SystemColors.ButtonFace;

            bClearAll.Enabled = enable;
            bSearchIn.Enabled = enable;
            cbAdditionalMailboxes.Enabled = enable;
            cbFindWholeWords.Enabled = enable;
            cbHasAttach.Enabled = enable;
            dtFrom.Enabled = enable;
            dtFrom.Invalidate();
            dtTo.Enabled = enable;

            tHasWords.ReadOnly = !enable;
            tHasWords.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tDoesntHave.ReadOnly = !enable;
            tDoesntHave.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tFrom.ReadOnly = !enable;
            tFrom.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tTo.ReadOnly = !enable;
            tTo.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
            tSubject.ReadOnly = !enable;
            tSubject.BackColor = enable ? Colors.TextBoxBackColor : Colors.TextBoxDisabledBackColor;
        }

        /// <summary>
        /// Resets every field, then fills them from the query's fields by FieldName; unknown names
        /// are skipped. A null query leaves all fields empty and returns without calling
        /// OnFieldChanged. For a non-null query, OnFieldChanged is called once at the end, while
        /// _suppressOnFieldChanged is still set.
        /// </summary>
        public void LoadSearchFields(FindQuery query)
        {
            _suppressOnFieldChanged = true;

            tHasWords.Text = string.Empty;
            tDoesntHave.Text = string.Empty;
            tFrom.Text = string.Empty;
            tTo.Text = string.Empty;
            tSubject.Text = string.Empty;
            cbHasAttach.Checked = false;
            dtFrom.DateTimeValue = DateTime.MinValue;
            dtTo.DateTimeValue = DateTime.MinValue;
            // Clear All starts disabled.
            bClearAll.Enabled = false;

            if (query == null)
            {
                _suppressOnFieldChanged = false;
                return;
            }

            foreach (var field in query.FindFields)
            {
                switch (field.FieldName)
                {
                    case "HaveWords":
                        tHasWords.Text = field.FindString;
                        break;

                    case "Exclude":
                        tDoesntHave.Text = field.FindString;
                        break;

                    case "From":
                        tFrom.Text = field.FindString;
                        break;

                    case "To":
                        tTo.Text = field.FindString;
                        break;

                    case "Subject":
                        tSubject.Text = field.FindString;
                        break;

                    case "DateFrom":
                        // A new DateTimeFormatInfo is culture-independent, so parsing does not
                        // depend on the user's locale. A failed parse leaves DateTime.MinValue,
                        // the same value that stands for an empty date.
                        DateTime.TryParseExact(field.FindString, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out var locFrom);
                        dtFrom.DateTimeValue = locFrom;
                        break;

                    case "DateTo":
                        DateTime.TryParseExact(field.FindString, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out var locTo);
                        // A DateTo on DateTime.MaxValue's date is shown as empty (MinValue), as is
                        // an unparsable one.
                        dtTo.DateTimeValue = locTo.Date == DateTime.MaxValue.Date ? DateTime.MinValue : locTo;
                        break;

                    case "HaveAtt":
                        // Any non-zero number ticks the box: "1" or "2" gives true, while "0" or
                        // non-numeric text gives false.
                        int.TryParse(field.FindString, out var haveAtt);
                        var bHaveAtt = Convert.ToBoolean(haveAtt);
                        cbHasAttach.Checked = bHaveAtt;
                        break;
                }
            }
            OnFieldChanged(null, null);

            _suppressOnFieldChanged = false;
        }

        /// <summary>
        /// Shows the advanced search form owned by the first open form, unless it is already
        /// visible. A size of (-1, -1) means the form sizes itself to the panel, but no narrower
        /// than the combo box; any other size is used as given. A location with either coordinate
        /// -1 puts the form at the combo box location.
        /// </summary>
        private void ShowAdvancedSearch(Point location, Size size, bool isContext)
        {
            Log(LogType.Info, "ShowAdvancedSearch");
            if (AdvancedSearchForm.Visible)
            {
                Log(LogType.Info, "Form is visible. Returning.");
                return;
            }

            AdvancedSearchForm.Owner = Application.OpenForms[0]; // Main form

            if (size.Width == -1 && size.Height == -1)
            {
                var panelWidth = tableLayoutPanel1.PreferredSize.Width + panel1.Padding.Left + panel1.Padding.Right;
                var panelHeight = tableLayoutPanel1.PreferredSize.Height + panel1.Padding.Top + panel1.Padding.Bottom;
                var comboBoxWidth = (int)mPublisher.Request(UGCommand.GetComboBoxWidth, null, "");

                // Example: a combo box 300 wide and a panel 260 wide give a form 300 wide; a panel
                // 320 wide gives 320.
                AdvancedSearchForm.Size = comboBoxWidth > panelWidth ? new Size(comboBoxWidth, panelHeight) : new Size(panelWidth, panelHeight);

                // If the table plus padding is wider than the form, the table is narrowed to fit
                // inside the padding.
                if (tableLayoutPanel1.Width + panel1.Padding.Left + panel1.Padding.Right > AdvancedSearchForm.Width)
                {
                    tableLayoutPanel1.Width = AdvancedSearchForm.Width - panel1.Padding.Left - panel1.Padding.Right;
                }
            }
            else
            {
                AdvancedSearchForm.Size = size;
                if (!mPublisher.ShowAdditionalMailboxesOption)
                {
                    // With the additional-mailboxes option hidden, a given size loses that check
                    // box's height.
                    AdvancedSearchForm.Height -= cbAdditionalMailboxes.Height;
                }
            }
            // Both coordinates must differ from -1 for the given location to be used.
            if (location.X != -1 && location.Y != -1)
                AdvancedSearchForm.Location = location;
            else
            {
                var comboBoxLocation = (Point)mPublisher.Request(UGCommand.GetComboBoxLocation, null, "");
                AdvancedSearchForm.Location = comboBoxLocation;
            }

            CheckClearAllState();

            // The controller is told to save focus, and the focused control is captured, both
            // before Show can move focus.
            mPublisher.Notify(UGCommand.SaveFocusedControlBeforeShowSearch, null, "");
            var focused = UGController.GetFocusedControl();

            AdvancedSearchForm.Show(Application.OpenForms[0]);

            // A context show puts the cursor in the HasWords field and activates the form;
            // otherwise focus goes back to the control that had it.
            if (isContext)
            {
                SetActiveField(SearchField.HasWords);
                AdvancedSearchForm.Activate();
            }
            else if (focused != null)
            {
                // Mono focuses the shown form's first control, and X gives the form the keyboard,
                // whatever ShowWithoutActivation says: the control that had them takes them back.
                focused.Focus();
                AdvancedSearchForm.Owner.BeginInvoke(AdvancedSearchForm.Owner.Activate);
            }
        }


        /// <summary>
        /// Builds the scope text for the search box or its cue. An empty collection gives a prompt
        /// (or cue). A selection that is the entire file gives the entire-database or entire-file
        /// text. Anything else gives each node's path without its first segment, joined with "; ".
        /// Nodes with id ulong.MaxValue or LOST_AND_FOUND are left out, so a selection of only
        /// those yields an empty string.
        /// </summary>
        public static string GetSelectedNodesNames(ICollection<UGTreeNode> nodes, bool isCueText, bool isDatabase, UGTreeNode root)
        {
            var nodesText = "";

            if (nodes.Count == 0)
            {
                // isDatabase picks database wording over file wording; isCueText picks the cue
                // variant in both branches.
                if (isDatabase)
                {
                    nodesText = isCueText ? UGComboBox.SearchCueEntireDb : UGComboBox.SelectMailboxesToSearch;
                }
                else
                {
                    nodesText = isCueText ? UGComboBox.SearchCueEntireFile : UGComboBox.SelectFoldersToSearch;
                }
                return nodesText;
            }

            if (IsEntireFileSelected(nodes, root))
            {
                if (isDatabase)
                {
                    nodesText = isCueText ? UGComboBox.SearchCueEntireDb : UGSearchControl.EntireDbText;
                }
                else
                {
                    nodesText = isCueText ? UGComboBox.SearchCueEntireFile : UGSearchControl.EntireDbTextPst;
                }
                
            }
            else
            {
                foreach (var node in nodes)
                {
                    if (node.NodeInfo.Description.Id != ulong.MaxValue && node.NodeInfo.Description.Id != (ulong)SpecialNode.LOST_AND_FOUND)
                    {
                        var path = node.FullPath;
                        // The text up to and including the first backslash is removed:
                        // "Root\Inbox\Work" becomes "Inbox\Work", and a path with no backslash is
                        // kept whole.
                        var pos = path.IndexOf('\\');
                        if (pos != -1) path = path.Substring(pos + 1);
                        nodesText += path + "; ";
                    }
                }
            }
            // Removes the last "; " separator: "Inbox; Sent; " becomes "Inbox; Sent". Trailing
            // spaces or semicolons in the last path itself are removed too.
            return nodesText.TrimEnd(' ', ';');
        }
    }
}
