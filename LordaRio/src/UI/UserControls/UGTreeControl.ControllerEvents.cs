/*
 * Tracks the node tree's focus and selection and handles the publisher events that feed the tree
 * with roots, servers, mailboxes, nodes, items, counts, previews and pages. Each event handler
 * first compares its target string with this control's ControlOwned name and ignores events meant
 * for other trees; almost all of them log and swallow their exceptions. InitDelegates must run
 * before events can arrive, and the Disposed handler detaches the same handlers after removing
 * this tree's search entries. Nodes whose parent is not in the tree yet are parked in
 * _listMissNodes and replayed when that parent is added; dialog trees do the same with item counts
 * through _listMissCntNodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Controls;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;


namespace LordaRio.UI.UserControls
{
    public partial class UGTreeControl : UGContainer
    {
        /// <summary>
        /// On focus, a destination tree with no connected mailboxes hands focus to the active
        /// page's tree. Then, when _needGetNode is set and previews are not suspended, it asks for
        /// a preview of the selected node. _suspendNodePreview is reset at the end only if no
        /// earlier return is taken.
        /// </summary>
        private void NodeTree_GotFocus(object sender, EventArgs e)
        {
            try
            {
                if (IsDialogTree) return;
                Log(LogType.FileOnly,$"GotFocus. IsSearchDialog={IsSearchInTree}");
                // The count request is cast to int, so the publisher must answer with an integer;
                // the focus target is the active page's ControlOwned name.
                if (ControlOwned == ControlOwned.Destination && (int)mPublisher.Request(UGCommand.GetsConnectedMailboxesCount, null)==0)
                {
                    ControlOwned owned = (ControlOwned) mPublisher.Request(UGCommand.GetActivePageControlOwned,null);
                    mPublisher.Notify(UGCommand.FocusTree, null, owned.ToString());
                }
                
                if (_needGetNode && !_suspendNodePreview && mPublisher!=null && NodeTree.SelectedNode!=null)
                {
                    var selectedNode = ((UGTreeNode)NodeTree.SelectedNode);
                    // Fake nodes return here, before the reset of _suspendNodePreview, so the
                    // suspension stays in effect.
                    if (selectedNode.IsFake) return;

                    // HasPreview is set by OnDataPreviewGot once the node has at least one view,
                    // so a node with items and no views yet gets its preview panel (panel 2)
                    // collapsed.
                    if (selectedNode.HasItems && !selectedNode.HasPreview)
                    {
                        // close previews
                        SplitterInfo info = new SplitterInfo { Splitter = SplitterInfo.SplitterId.Preview };
                        if (ControlOwned == ControlOwned.Destination) info.Splitter = SplitterInfo.SplitterId.EsPreview;
                        info.PanelNum = 2;
                        info.Collapsed = true;
                        mPublisher.Notify(UGCommand.SetSplitterInfo, info, ControlOwned.ToString());
                    }

                    // The selection is recorded before the branch, so both the cache path and the
                    // request path below share it.
                    SetSelectedNodes(selectedNode);
                    // to get data from NodeTree.NodeCache
                    if (ControlOwned > 0 && !UGController.IsSqlDllInited)
                    {
                        // clear current content
                        mPublisher.Notify(UGCommand.ClearCtrl, "UGPreviewTab", ControlOwned.ToString());
                        // For positive owners without the SQL library, only the node id is
                        // announced and no RequestPreview is made; the data is expected from
                        // NodeTree.NodeCache.
                        mPublisher.Notify(UGCommand.GettingPreviewNode, selectedNode.NodeInfo.Description.obj_id, ControlOwned.ToString());
                        // The search-root preview is shown only for owners other than Source and
                        // Destination, only for the node with Id 1, and only when nothing has been
                        // viewed in it yet.
                        if (ControlOwned != ControlOwned.Source && ControlOwned!=ControlOwned.Destination && !IsDialogTree && selectedNode.NodeInfo.Description.Id == 1 && selectedNode.ViewedItemsCount == 0)
                            ShowSearchRootPreview();
                        // This return also skips the reset of _suspendNodePreview.
                        return;
                    }
                    // A node whose Id is ulong.MaxValue never changes the filter.
                    if (mPublisher.NeedSetFilter && selectedNode.NodeInfo.Description.Id != ulong.MaxValue)
                        mPublisher.SetFilter(selectedNode.NodeInfo.Description.obj_id.Id, selectedNode.NodeInfo.ObjectSource);

                    // to get data from cache or DB
                    selectedNode.WaitForPreview = true;
                    // clear current content
                    mPublisher.Notify(UGCommand.GettingPreviewNode, selectedNode.NodeInfo.Description.obj_id, ControlOwned.ToString());
                    // The order is: mark the node as waiting, announce it, ask for a refresh, then
                    // call RequestPreview with true.
                    mPublisher.Notify(UGCommand.NeedRefreshPreview, null, ControlOwned.ToString());
                    RequestPreview(selectedNode, true);

                    // to navigate in ListControl when left the pane has focus and right hasn't
                    UGTreeNode curNode = NodeTree.SelectedNode as UGTreeNode;
                    // The tree preview is shown again only when the focused node is the one last
                    // shown in the tree view and NeedShowPreview agrees.
                    if (UGTree.GetObjId(curNode.NodeInfo) == _lastDisplayedTreeView &&
                        NeedShowPreview(curNode))
                        mPublisher.Notify(UGCommand.SetTreePreview, null, ControlOwned.ToString());
                }
                _suspendNodePreview = false;
            }
            catch (Exception exc)
            {
                // Errors are logged to file and UI and not rethrown, so a focus change never
                // fails.
                Log(LogType.FileAndUi,"NodeTree_GotFocus Error: " + exc.Message+" "+exc.StackTrace);
            }
        }

        /// <summary>
        /// Subscribes this control to the publisher events. DeInitDelegates must detach the same
        /// set, so a new subscription here needs a matching removal there.
        /// </summary>
        protected override void InitDelegates()
        {
            mPublisher.NodesGot += OnGetNodes;
            mPublisher.TreeRootGot += OnTreeRootGot;
            mPublisher.ServerNodeGot += OnServerNodeGot;
            mPublisher.MailboxNodeGot += OnMailboxNodeGot;
            mPublisher.SubCntGot += OnSubCntGot;
            mPublisher.CancelFinished += OnCancelFinished;
            mPublisher.AfterGetHierarchy += AfterGetHierarchy;
            mPublisher.ItemGot += OnItemGot;
            // Only Source and Destination trees subscribe to item counts; dialog trees reach
            // OnItemsCntGot only through the direct replay call in OnGetNodes.
            if (ControlOwned == ControlOwned.Source || ControlOwned==ControlOwned.Destination)
            {
                mPublisher.ItemsCntGot += OnItemsCntGot;
            }
            // The comparison uses the enum's numeric value, so only owners above zero subscribe;
            // the handler does nothing but return DELEGATION_COMPLETED.
            if (ControlOwned > 0) mPublisher.RealtimeIndexEnded += OnRealtimeIndexEnded;

            mPublisher.DataPreviewGot += OnDataPreviewGot;
            // UGSqlServerDataPreview can't have more than 65535 items and therefore it has no support of paging mode 
            if (ControlOwned == ControlOwned.Source || ControlOwned == ControlOwned.Destination || (ControlOwned > 0 && UGController.IsSqlDllInited))
            {
                mPublisher.ItemPageRead += OnItemPageRead;
            }
            
            // Every tree except Destination listens for parameters.
            if (ControlOwned!=ControlOwned.Destination) mPublisher.GotParams += mPublisher_GotParams;
        }

        /// <summary>
        /// Order on disposal: this tree's entries are taken out of the shared search list, the
        /// selection is cleared, and only then are the publisher handlers detached.
        /// </summary>
        private void UGTreeControl_Disposed(object sender, EventArgs e)
        {
            RemoveSearchNodes();
            _selectedNodes.Clear();
            DeInitDelegates();
        }

        /// <summary>
        /// For each cached node, the SqlSearchList entry with the same Id and SubId is removed only
        /// when it holds this very node; an entry under that key that holds another value is left
        /// in place.
        /// </summary>
        private void RemoveSearchNodes()
        {
            foreach (UGTreeNode node in NodeTree.NodeCache)
            {
                IdSubId key = new IdSubId(node.NodeInfo.Description.Id, node.NodeInfo.Description.SubId);
                if (!mPublisher.SqlSearchList.ContainsKey(key)) continue;
                    
                if (object.Equals(mPublisher.SqlSearchList[key], node))
                {
                    mPublisher.SqlSearchList.Remove(key);
                }
            }
        }

        /// <summary>
        /// Mirrors InitDelegates with the same owner conditions, except that ItemPageRead is
        /// removed unconditionally; any failure is logged, not thrown.
        /// </summary>
        protected void DeInitDelegates()
        {
            try
            {
                mPublisher.NodesGot -= OnGetNodes;
                mPublisher.TreeRootGot -= OnTreeRootGot;
                mPublisher.ServerNodeGot -= OnServerNodeGot;
                mPublisher.MailboxNodeGot -= OnMailboxNodeGot;
                mPublisher.SubCntGot -= OnSubCntGot;
                mPublisher.CancelFinished -= OnCancelFinished;
                mPublisher.AfterGetHierarchy -= AfterGetHierarchy;
                mPublisher.ItemGot -= OnItemGot;
                if (ControlOwned == ControlOwned.Source || ControlOwned==ControlOwned.Destination) {
                    mPublisher.ItemsCntGot -= OnItemsCntGot;
                }
                if (ControlOwned > 0) mPublisher.RealtimeIndexEnded -= OnRealtimeIndexEnded;

                mPublisher.DataPreviewGot -= OnDataPreviewGot;
                mPublisher.ItemPageRead -= OnItemPageRead;
                if (ControlOwned!=ControlOwned.Destination) mPublisher.GotParams -= mPublisher_GotParams;
            }
            catch (Exception exc)
            {
                Log(LogType.FileAndUi,"DeInitDelegates Error: " + exc.Message+" "+exc.StackTrace);
            }
        }

        /// <summary>
        /// In portion mode, the node with the page's id records the page number and whether more
        /// pages follow; a page for a node not in the tree is ignored. Example: PageNum 3 with
        /// HaveNext false gives LastRequstedPage 3 and HasNextPage false.
        /// </summary>
        private QueryState OnItemPageRead(ItemPage page, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString())
                    return QueryState.DELEGATION_COMPLETED;

                if (UGController.DynamicallyLoadItemsInPortionMode(page.ObjectSource))
                {
                    UGTreeNode node = NodeTree.FindNode(page.Id);
                    if (node != null)
                    {
                        node.LastRequstedPage = (int)page.PageNum;
                        node.HasNextPage = page.HaveNext;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnItemPageRead Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Sets HasPreview on a tree node once its preview data has at least one view; dialog trees
        /// and item previews (isNode false) change nothing. NodeTree_GotFocus reads this flag.
        /// </summary>
        private QueryState OnDataPreviewGot(ObjId obj, DataInfo data, bool isNode, string toElement)
        {
            try
            {
                if (ControlOwned.ToString() != toElement || IsDialogTree)
                    return QueryState.DELEGATION_COMPLETED;

                if (isNode)
                {
                    UGTreeNode node = NodeTree.FindNode(obj);
                    if (node != null && data.Views.Count > 0)
                        node.HasPreview = true;
                }
            }
            catch (Exception ex)
            {

                Log(LogType.FileAndUi,$"OnDataPreviewGot Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Does nothing beyond acknowledging the event.
        /// </summary>
        private QueryState OnRealtimeIndexEnded(IndexTask task)
        {
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Adds an arriving item to its parent node, sets its Checked flag from the node's check
        /// state, and notifies the list control. Items whose parent is not in the tree, or whose
        /// DataState is Invalid, are dropped. needToCheck is true when the node has state image 2
        /// with StateBeforeUnknown 1 and the item is not in UnselectItems.
        /// </summary>
        private QueryState OnItemGot(ItemInfo inf, string toElement)
        {
            try
            {
                if (ControlOwned.ToString() != toElement || IsDialogTree)
                    return QueryState.DELEGATION_COMPLETED;

                UGTreeNode node = NodeTree.FindNode(inf.Description.obj_id.Parent);
                if (node != null && inf.Description.DataState != DataState.Invalid)
                {
                    node.OneItemGot = true;
                    bool needToCheck = node.StateImageIndex == 2 &&
                        node.StateBeforeUnknown == 1 && !node.NodeInfo.UnselectItems.Contains(inf.Description.obj_id);
                    bool adding;
                    // Setting Checked, adding the item and reading Items back happen under
                    // LockCheckObj as one step, so check operations on the same lock see a
                    // consistent item set.
                    lock (NodeTree.LockCheckObj)
                    {
                        // to take into account items which came after "Select All" operation was done
                        if (node.StateImageIndex == 1 | needToCheck)
                        {
                            inf.Checked = true;
                        }

                        // The result of AddItemInfo decides below both whether the list control is
                        // notified (list modes are notified regardless) and whether the checked
                        // count is raised.
                        adding = node.AddItemInfo(inf);
                        
                        // For owner 0 outside dialogs, the delayed PST export is checked when the
                        // item count reaches the node total, for example on the 50th item of a
                        // node with TotalItemsCount 50.
                        if (node.NodeInfo.Items.Count == node.TotalItemsCount && ControlOwned == 0 && !IsDialogTree)
                            CheckDelayedExportToPst();
                        // In list mode, and in portion mode when a page is asked again, the
                        // Checked flag is taken from the copy already held in Items, so a
                        // re-delivered item keeps the state the user gave it.
                        if (node.NodeInfo.ListMode == ListMode.List || node.NodeInfo.ListMode == ListMode.ListModePortion)
                        {
                            // The lookup key is built from Id and SubId only, so the copy in Items
                            // is matched regardless of other fields.
                            IdSubId objId = new IdSubId
                            {
                                Id = inf.Description.Id,
                                SubId = inf.Description.SubId
                            };
                            if (node.NodeInfo.Items.ContainsKey(objId))
                            {
                                inf.Checked = node.NodeInfo.Items[objId].Checked;
                            }
                        }
                    }
                    // to prevent errors for items which came before node appears in cache and which has different UiId

                    if (adding || node.NodeInfo.ListMode == ListMode.List || node.NodeInfo.ListMode == ListMode.ListModePortion)
                        mPublisher.Notify(UGCommand.AddItemInListControl, inf, ControlOwned.ToString());
                    // The checked count is raised only for a newly added item that was
                    // auto-checked and is not an injection item, and the new totals are broadcast
                    // with an empty target. A failure here is logged on its own.
                    try
                    {
                        // to fix problems with ViewedItemsCount and checking node
                        if (adding && needToCheck &&
                            !node.NodeInfo.InjectionItemsList.Contains(inf.Description.obj_id))
                        {
                            NodeTree.CheckedItemsCount++;
                            CheckedElementsCnt cnt = NodeTree.ConstructCheckedElementsCnt();
                            mPublisher.Notify(UGCommand.FillCheckedElementsCount, cnt, "");
                        }
                    }
                    catch(Exception ex)
                    {
                        Log(LogType.FileAndUi,$"OnItemGot_FillCheckedElementsCount_error {ex.Message}  {ex.StackTrace}");
                    }

                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnItemGot Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Runs only for a Source tree that is not disposed, and only when parsing was stopped. It
        /// then replaces the root's children with a Canceled processing node, selects the root and
        /// disables the tree checkboxes.
        /// </summary>
        public void OnCancelFinished(bool stopParse, bool stopRecover)
        {
            try
            {
                if (ControlOwned != ControlOwned.Source || IsDisposed)
                    return;

                if (stopParse)
                {
                    UGTreeNode rootNode = NodeTree.GetRootNode();
                    if (rootNode != null)
                    {
                        // The local function is run through Invoke when called off the UI thread,
                        // because it changes tree nodes.
                        void Action() {
                            try
                            {
                                rootNode.Nodes.Clear();
                                NodeTree.AddProcessingNode(ProcessingNodeStatus.Canceled);
                                NodeTree.SelectNode(rootNode, true);

                                mPublisher.Notify(
                                    UGCommand.EnableTreeCheckBoxes,
                                    false,
                                    ControlOwned.ToString());
                            }
                            catch (Exception ex)
                            {
                                mPublisher.Log(LogType.FileAndUi,
                                    $"OnCancelFinished error inside delegate. stopParse=true; {ex.Message}{Environment.NewLine}{ex.StackTrace}");
                                // The rethrown exception comes back through Invoke or the direct
                                // call and is caught and logged again by the outer handler.
                                throw;
                            }
                        }
                        if (InvokeRequired)
                            Invoke(new EmptyDel(Action));
                        else
                            Action();
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnCancelFinished Error: {ex.Message} {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Wraps one node in a list and uses the same path as a batch, with fromHierarchy false.
        /// </summary>
        public QueryState OnGetNode(NodeInfo node, string toElement)
        {
            return OnGetNodes(new List<NodeInfo>{node}, toElement);
        }

        /// <summary>
        /// Single-node form that keeps the fromHierarchy flag; the replay of parked child nodes
        /// calls it.
        /// </summary>
        public QueryState OnGetNode(NodeInfo node, bool fromHierarchy, string toElement)
        {
            return OnGetNodes(new List<NodeInfo> { node }, fromHierarchy, toElement);
        }

        // ReSharper disable once InconsistentNaming
        public QueryState OnGetNodes(List<NodeInfo> nodes, string toElement)
        {
            return OnGetNodes(nodes, false, toElement);
        }

        // ReSharper disable once InconsistentNaming
        public QueryState OnGetNodes(List<NodeInfo> nodes, bool fromHierarchy, string toElement)
        {
            // Adds a batch of nodes to the tree, parks it when the tree cannot take it, replays
            // parked children once their parent arrives, and requests counts for the new nodes.
            try
            {
                // Owners other than Source, Destination and SearchDialogTree accept nodes only
                // from a hierarchy load; every owner needs a matching target and a live control.
                if ((((ControlOwned != ControlOwned.Source && ControlOwned != ControlOwned.Destination &&
                       ControlOwned != ControlOwned.SearchDialogTree) && !fromHierarchy)) || toElement != ControlOwned.ToString()
                    || IsDisposed)
                    return QueryState.DELEGATION_COMPLETED;
                List<UGTreeNode> addedElements;

                lock (NodeTree.NodesLockObj)
                {
                    // Thread designed to "AdditionalCheckMailboxForContent", but can't get MailboxContent
                    if (!mPublisher.ParseDbIsCompleted && nodes.Count == 1 && nodes[0].NoFolderNode)
                    {
                        // A single NoFolderNode that arrives before parsing completes is not
                        // added; an STA thread runs AdditionalCheckMailboxForContent on its parent
                        // node, found by the node's Parent.
                        UGTreeNode rootNode = NodeTree.FindNode(nodes[0].Description.Parent);
                        Thread add = new Thread(() => AdditionalCheckMailboxForContent(rootNode));
                        add.SetApartmentState(ApartmentState.STA);
                        add.Start();
                        return QueryState.DELEGATION_COMPLETED;
                    }

                    // AddElement is called under NodesLockObj; a null result means the batch could
                    // not be placed.
                    addedElements = NodeTree.AddElement(nodes, FromEs);
                }
                
                if (addedElements == null)
                {
                    // The batch is kept until a node whose base_id equals each entry's Parent is
                    // added; _lastAddedNode is cleared so it never points to a node from a failed
                    // batch.
                    _listMissNodes.AddRange(nodes);
                    _lastAddedNode = null;
                    Log(LogType.FileOnly, "Nodes were not added " + nodes.Count);
                    return QueryState.DELEGATION_COMPLETED;
                }

                foreach (var addedElement in addedElements)
                {
                    if (ControlOwned == 0)
                        Log(LogType.FileOnly, "OnGetNode " + addedElement.FullPathNoRoot);
                }

                // The first node of the batch becomes _lastAddedNode.
                _lastAddedNode = addedElements[0];
                foreach (UGTreeNode addedElement in addedElements)
                {
                    // to be able to create restored storages while the root has calculation state 
                    if (ControlOwned >= 0)
                    {
                        // The context menu is attached only while the EDB or OLR library is
                        // loaded.
                        if (UGController.IsEdbDllInited || UGController.IsOlrDllInited)
                            addedElement.ContextMenuStrip = _nodeContextMenu;
                    }

                    // Parked nodes whose Parent Id, RootId and SubId equal this node's base_id are
                    // removed and added again. The index steps back after RemoveAt so the next
                    // entry is not skipped: with [A, B, C] and B matching at 1, i returns to 0,
                    // then 1 now points at C.
                    for (int i = 0; i < _listMissNodes.Count; i++)
                    {
                        NodeInfo node = _listMissNodes[i];
                        if (addedElement.NodeInfo.Description.base_id.Id == node.Description.Parent.Id
                            && addedElement.NodeInfo.Description.base_id.RootId == node.Description.Parent.RootId
                            && addedElement.NodeInfo.Description.base_id.SubId == node.Description.Parent.SubId)
                        {
                            _listMissNodes.RemoveAt(i);
                            i--;
                            // to prevent dealock
                            OnGetNode(node, fromHierarchy, ControlOwned.ToString());
                        }
                    }

                    // Counts are handled only for nodes whose parent was requested as a sub-layer,
                    // for children of a tree root (mailbox ids are recorded in TreeRootIdList), or
                    // for any node in a Destination tree.
                    if (_requestedSubLayers.Contains(addedElement.NodeInfo.Description.Parent) ||
                        NodeTree.TreeRootIdList.Contains(addedElement.NodeInfo.Description.Parent.Id)
                        || ControlOwned == ControlOwned.Destination)
                    {
                        if (addedElement.NodeInfo.CountType != SubView.None)
                        {
                            // ObjectsCount -1 means the node has no counts yet, so both item and
                            // subnode counts are requested; the short pause after each node spaces
                            // out the requests.
                            if (addedElement.NodeInfo.ObjectsCount == -1)
                            {
                                mPublisher.GetItemsCnt(UGTree.GetObjId(addedElement.NodeInfo), addedElement.NodeInfo.ObjectSource);
                                mPublisher.GetSubCnt(UGTree.GetObjId(addedElement.NodeInfo), addedElement.NodeInfo.ObjectSource);
                                // without this sleep slow server can have error: ObjNotFoundException
                                Thread.Sleep(20);
                            }
                        }
                        else
                        {
                            // A node with CountType None gets fixed counts and both "got" flags at
                            // once: 1 subnode for a mailbox, otherwise 0, and 0 items.
                            addedElement.TotalNodesCount = UGTree.NodeIsMailbox(addedElement) ? 1 : 0;
                            addedElement.TotalItemsCount = 0;
                            addedElement.SubnodesCountGot = true;
                            addedElement.ItemsCountGot = true;
                        }
                    }
                }
                // The root was selected before its first-level nodes came: its scope (all of
                // them, with additional mailboxes) is taken again now that they are here.
                if (ControlOwned == ControlOwned.GView && !IsDialogTree && addedElements.Any(UGTree.IsFirstLevelNode)
                    && NodeTree.SelectedNode != null && NodeTree.SelectedNode == NodeTree.GetRootNode())
                {
                    // SetSelectedNodes runs on the UI thread.
                    this.InvokeIfRequired(() => SetSelectedNodes(NodeTree.GetRootNode()));
                }
                //test54353 wrong ObjCount
                if (IsDialogTree)
                {
                    // The same lock guards _listMissCntNodes in OnItemsCntGot. Parked counts whose
                    // object id matches a node of this batch are removed and applied now through
                    // OnItemsCntGot, with the same step back of the index after removal.
                    lock (_listMissCntNodes)
                    {
                        foreach (var node in nodes)
                        {
                            for (int j = 0; j < _listMissCntNodes.Count; j++)
                            {
                                MissCntStruct missCnt = _listMissCntNodes[j];
                                if (missCnt.Obj.Id == node.Description.obj_id.Id && missCnt.Obj.RootId == node.Description.obj_id.RootId && missCnt.Obj.SubId == node.Description.obj_id.SubId)
                                {
                                    _listMissCntNodes.RemoveAt(j);
                                    j--;
                                    // to prevent dealock
                                    OnItemsCntGot(missCnt.Obj, missCnt.Count, ControlOwned.ToString());
                                }
                            }
                        }
                    }
                }
                // end test54353 
            }
            catch (Exception ex)
            {
                // nodes were not added, but event was raised => no more events would be raised => need to reset the flag
                NodeTree.SkipAfterExpandEvent = false;
                // The exception goes to CheckWebException before it is logged, and nothing is
                // rethrown.
                mPublisher.CheckWebException(ex);
                Log(LogType.FileAndUi,$"OnGetNodes Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Forwards the subnode count for the object to NodeTree.AddSubCount; no check is made here
        /// for a disposed control.
        /// </summary>
        public QueryState OnSubCntGot(ObjId obj, int count, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString())
                    return QueryState.DELEGATION_COMPLETED;
                NodeTree.AddSubCount(obj,count,true);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnSubCntGot Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Applies an item count to its node, or, when the node is not in the tree yet, parks it
        /// once (a duplicate entry is skipped). Only dialog trees take parked counts back, in
        /// OnGetNodes.
        /// </summary>
        public QueryState OnItemsCntGot(ObjId obj, int count, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString() || IsDisposed)
                    return QueryState.DELEGATION_COMPLETED;
                UGTreeNode node = NodeTree.FindNode(obj);
                if (node != null)
                {
                    NodeTree.AddItemsCount(node, count,true);
                }
                else
                {
                    MissCntStruct item = new MissCntStruct { Obj = obj, Count = count };
                    lock (_listMissCntNodes)
                    {
                        if (!_listMissCntNodes.Contains(item))
                        {
                            _listMissCntNodes.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnItemsCntGot Error: {ex.Message} {ex.StackTrace}");
            }

            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Adds a server node, gives it the server image on the UI thread, and marks its subnodes
        /// as asked and both counts as got. The server id is recorded once in ServersIdList, and a
        /// Processing placeholder is added under the node.
        /// </summary>
        public QueryState OnServerNodeGot(NodeInfo server, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString())
                    return QueryState.DELEGATION_COMPLETED;
                // to add server node at the tree start
                UGTreeNode serverNode = NodeTree.AddElement(server, FromEs);

                this.InvokeIfRequired(() =>
                {
                    serverNode.ImageIndex = serverNode.SelectedImageIndex = NodeTree.ServerImageIndex;
                });

                serverNode.ContextMenuStrip = _nodeContextMenu;
                serverNode.NodesAsked = true;
                serverNode.ItemsCountGot = true;
                serverNode.SubnodesCountGot = true;
                if (!NodeTree.ServersIdList.Contains(server.Description.Id))
                    NodeTree.ServersIdList.Add(server.Description.Id);
                NodeTree.AddProcessingNode(serverNode, ProcessingNodeStatus.Processing);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnServerNodeGot Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Works like the server case, but the mailbox id goes into TreeRootIdList, which makes
        /// OnGetNodes handle counts for the mailbox's direct children.
        /// </summary>
        public QueryState OnMailboxNodeGot(NodeInfo mailbox, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString())
                    return QueryState.DELEGATION_COMPLETED;

                UGTreeNode mailboxNode = NodeTree.AddElement(mailbox, FromEs);

                mailboxNode.ContextMenuStrip = _nodeContextMenu;
                mailboxNode.NodesAsked = true;
                mailboxNode.ItemsCountGot = true;
                mailboxNode.SubnodesCountGot = true;
                if (!NodeTree.TreeRootIdList.Contains(mailbox.Description.Id))
                    NodeTree.TreeRootIdList.Add(mailbox.Description.Id);
                NodeTree.AddProcessingNode(mailboxNode, ProcessingNodeStatus.Processing);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnMailboxNodeGot Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Installs a new tree root, selects it, and carries out a pending cancel of the opening.
        /// Source trees outside dialogs also ask for the Exchange version first.
        /// </summary>
        public QueryState OnTreeRootGot(NodeInfo root, string toElement)
        {
            try
            {
                if (toElement != ControlOwned.ToString())
                    return QueryState.DELEGATION_COMPLETED;

                if (!IsDialogTree && ControlOwned == ControlOwned.Source)
                    mPublisher.GetExchangeVersion();

                // For owner 0 with a root already in place, no new root is added; the current
                // selection, if any, is set again and the handler returns.
                if (NodeTree.GetRootNode() != null && ControlOwned == 0)
                {
                    // A reopen keeps the tree: the search scope, cleared by the open, is sent again.
                    var selected = NodeTree.SelectedNode as UGTreeNode;
                    if (selected != null)
                        this.InvokeIfRequired(() => SetSelectedNodes(selected));
                    return QueryState.DELEGATION_COMPLETED;
                }
                UGTreeNode newRootNode = NodeTree.AddElement(root, FromEs);
                if ((int) ControlOwned >= 0)
                {
                    // to be able to create restored storages while the root has calculation state 
                    if (UGController.IsEdbDllInited || UGController.IsOlrDllInited)
                        newRootNode.ContextMenuStrip = _nodeContextMenu;
                }
                // Selection is changed on the UI thread; the flags and lists below are set after
                // it.
                this.InvokeIfRequired(() =>
                                          {
                                              NodeTree.SelectedNode = newRootNode;
                                          });
                newRootNode.NodesAsked = true;
                newRootNode.ItemsCountGot = true;
                newRootNode.SubnodesCountGot = true;
                if (!NodeTree.TreeRootIdList.Contains(root.Description.Id))
                    NodeTree.TreeRootIdList.Add(root.Description.Id);
                // This overload is called without a node, unlike the server and mailbox handlers.
                NodeTree.AddProcessingNode(ProcessingNodeStatus.Processing);

                // A cancel asked for before the root arrived is carried out here. CancelOpening is
                // set and the request is cleared even if Cancel throws.
                if (_needCancelOpening)
                {
                    try
                    {
                        mPublisher.Cancel(true, false);
                    }
                    catch (Exception ex)
                    {
                        Log(LogType.FileAndUi,$"OnTreeRootGot Cancel Error: {ex.Message} {ex.StackTrace}");
                    }
                    mPublisher.CancelOpening = true;
                    _needCancelOpening = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"OnTreeRootGot Error: {ex.Message} {ex.StackTrace}");
            }
            return QueryState.DELEGATION_COMPLETED;
        }

        /// <summary>
        /// Only sets the flag; the cancel itself waits for the next OnTreeRootGot.
        /// </summary>
        private void SetNeedCancelOpening()
        {
            _needCancelOpening = true;
        }

        /// <summary>
        /// Loads data for a newly selected node, except in dialog trees or when the node is the one
        /// whose data was last loaded.
        /// </summary>
        private void NodeTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            try
            {
                if (IsDialogTree) return;
                UGTreeNode node = e.Node as UGTreeNode;
                if (node == null || node.Equals(_lastLoadedDataNode)) return;
                Log(LogType.FileOnly,"Select node " + node.FullPath);

                // to show correct panes for destination tree when user clicks a node for the first time
                if (ControlOwned == ControlOwned.Destination && e.Action != TreeViewAction.Unknown)
                {
                    // For a Destination tree and a selection made by the user (any action other
                    // than Unknown), panel 2 of the EsTree splitter is shown.
                    SplitterInfo info = new SplitterInfo
                                        {
                                            Splitter = SplitterInfo.SplitterId.EsTree,
                                            PanelNum = 2,
                                            Collapsed = false
                                        };
                    mPublisher.Notify(UGCommand.SetSplitterInfo, info, "");

                    // to show restore parameters in case of search is canceled
                    UGWorkspace wsp = (UGWorkspace)mPublisher.Request(UGCommand.GetWorkspace, -1, "");
                    // If the workspace's tree splitter still has panel 2 collapsed, the node data
                    // is not loaded.
                    if (wsp != null && wsp.TreeSplitter.Panel2Collapsed)
                        return;
                }


                // List selection indices are cleared before the new node's data is requested.
                mPublisher.Notify(UGCommand.ClearSelectedIndices, null, ControlOwned.ToString());
                GetNodeData(node);


                // The node is remembered only once its item count has arrived, so a node selected
                // earlier loads again on the next selection.
                if (node.ItemsCountGot) _lastLoadedDataNode = node;
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndUi,$"AfterSelect Error: {ex.Message} {ex.StackTrace}");
            }
        }
    }
}
