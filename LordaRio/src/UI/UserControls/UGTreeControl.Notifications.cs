/*
 * Routes commands from the shared publisher into this tree control and keeps the tree, its
 * check-state images and its counters in step with them. Notification filters each call by the
 * accept flag and the target element, then switches on the command and casts the obj payload to
 * the type that command expects. Changes to the tree or its labels are mostly wrapped in Invoke,
 * BeginInvoke or InvokeIfRequired, while lookups, counters and several publisher requests run on
 * the calling thread. Many cases send follow-up commands back through mPublisher, such as status,
 * splitter, selection and check changes, so one notification can start others, including ones this
 * control receives itself. Commands with no case here go to the base container, and an exception
 * from any case is caught and written to the debug log.
 */
#region usings
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;
using Logger = LordaRio.ServiceClasses.Logger;

#endregion


namespace LordaRio.UI.UserControls
{
    public partial class UGTreeControl : UGContainer
    {
        #region Public Methods

        /// <summary>
        /// Handles one publisher command. An empty toElement means the command is for every
        /// receiver; a non-empty one must equal ControlOwned.ToString(). The payload type depends
        /// on the command, and a payload of the wrong type throws in that case's cast and ends in
        /// the catch below.
        /// </summary>
        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            // Because && binds tighter than ||, the call is dropped when notifications are
            // switched off, or when it is addressed to another owner. Example: toElement "Main"
            // reaching a tree whose ControlOwned prints "Destination" returns at once.
            if (!_acceptNotify || !string.IsNullOrEmpty(toElement) && ControlOwned.ToString() != toElement)
                return;

            // One try covers every case, so a failure in a case skips the rest of that case, gets
            // logged at DEBUG level and is not passed on to the sender.
            try
            {
                switch (command)
                {
                // obj is a container name. Null or empty clears every tree that receives the
                // command, and any other value clears only the tree whose ContainerName matches.
                // BeginInvoke queues Clear on the UI thread and does not wait for it.
                case UGCommand.ClearCtrl:
                    var name = (string)obj;
                    if (string.IsNullOrEmpty(name) || string.Equals(name, ContainerName))
                    {
                        if (InvokeRequired)
                        {
                            BeginInvoke(new EmptyDel(Clear));
                        }
                        else
                        {
                            Clear();
                        }
                    }
                    break;
                // Invoke waits for the UI thread, so the tree uses the publisher's main image list
                // before this notification returns.
                case UGCommand.SetImageList:
                    EmptyDel setImageList = () =>
                    {
                        NodeTree.ImageList = mPublisher.MainImageList;
                    };
                    if (InvokeRequired)
                    {
                        Invoke(setImageList);
                    }
                    else
                    {
                        setImageList();
                    }
                    break;
                // This case adds nothing to the tree. When the added item's parent node is shown
                // in this tree and the item is not marked Deleted, it posts a busy "getting items"
                // status tagged with this control's owner. Dialog trees ignore the command.
                case UGCommand.ListItemAdded:
                    {
                        if (IsDialogTree)
                        {
                            return;
                        }
                        var item = (ItemInfo)obj;
                        var node = NodeTree.FindNode(item.Description.obj_id.Parent);
                        if (node != null && item.Description.DataState != DataState.Deleted)
                        {
                            var args = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, -1, (int)XmlStatusMark.BUSY, UGStatusBar.StGetItemsText, false, (int)ControlOwned);
                            mPublisher.SetStatus(args);
                        }
                    }
                    break;
                // obj carries a node id and a signed count of items whose check changed. The count
                // is added to the node's CheckedItemsCount, and for owners above zero to every
                // ancestor's count as well. The node's tri-state image is then worked out again
                // from its children and its own count.
                case UGCommand.ItemCheckChanged:
                    {
                        var fileCheckedInfo = (ObjCount)obj;
                        // A tree with no workspace (id -1) keeps no check counts, so the command
                        // is skipped.
                        if (WorkspaceId == -1)
                        {
                            break;
                        }

                        var node = NodeTree.FindNode(fileCheckedInfo.ObjId);
                        if (node != null)
                        {
                            // The image index before the change is kept so that the steps below
                            // can tell whether the node's check state has changed.
                            var currentImg = node.StateImageIndex;
                            node.CheckedItemsCount += fileCheckedInfo.Count;

                            var currentNode = (UGTreeNode)node.Parent;
                            if (ControlOwned > 0)
                            {
                                while (currentNode != null)
                                {
                                    currentNode.CheckedItemsCount += fileCheckedInfo.Count;
                                    currentNode = (UGTreeNode)currentNode.Parent;
                                }
                            }

                            // allChildsChecked starts true and is cleared by any UNCHECKED or HALF
                            // child. oneChildChecked starts false and is set by any child that is
                            // not UNCHECKED. A node with no child nodes keeps allChildsChecked
                            // true. Example: children CHECKED and HALF give false/true, which
                            // gives HALF.
                            bool allChildsChecked = true, oneChildChecked = false;
                            foreach (TreeNode childNode in node.Nodes)
                            {
                                if (childNode.StateImageIndex == (int)UGTreeControlState.UNCHECKED ||
                                    childNode.StateImageIndex == (int)UGTreeControlState.HALF)
                                {
                                    allChildsChecked = false;
                                }

                                if (childNode.StateImageIndex != (int)UGTreeControlState.UNCHECKED)
                                {
                                    oneChildChecked = true;
                                }
                            }

                            // Items checked directly in this node count as checked content even
                            // when none of its child nodes is checked. Example: no children and a
                            // count of 3 gives true/true, which gives CHECKED; a count of 0 gives
                            // UNCHECKED.
                            if (node.CheckedItemsCount > 0)
                            {
                                oneChildChecked = true;
                            }

                            // Previously checked node has got child nodes, but reload tree has removed it.
                            // To fix this let's uncheck the node.
                            if (node.AllNodesGot == false && node.Nodes.Count == 1)
                            {
                                // When subnodes are not all loaded and the only child has this
                                // particular id, both flags are cleared, so the delegate below
                                // takes its last branch.
                                var childNode = node.Nodes[0] as UGTreeNode;
                                if (childNode != null && childNode.NodeInfo.Description.obj_id.Id == 0xFFFFFFFFFFFFFFFE)
                                {
                                    allChildsChecked = false;
                                    oneChildChecked = false;
                                }
                            }

                            // Sets the state image and NodeInfo.CheckedState together so the
                            // display and the model agree: both flags true gives CHECKED, all
                            // children checked with nothing checked gives UNCHECKED, and any other
                            // mix gives HALF.
                            MethodInvoker InvokeMethod = delegate
                            {
                                if (allChildsChecked && oneChildChecked)
                                {
                                    node.StateImageIndex = (int)UGTreeControlState.CHECKED;
                                    node.NodeInfo.CheckedState = CheckState.Checked;
                                }
                                else if (allChildsChecked && !oneChildChecked)
                                {
                                    node.StateImageIndex = (int)UGTreeControlState.UNCHECKED;
                                    node.NodeInfo.CheckedState = CheckState.Unchecked;
                                }
                                else
                                {
                                    node.StateImageIndex = (int)UGTreeControlState.HALF;
                                    node.NodeInfo.CheckedState = CheckState.Indeterminate;
                                }
                            };

                            // A disposed tree leaves the whole notification here, so neither the
                            // image nor the tree-wide counters are updated.
                            if (NodeTree.IsDisposed)
                                return;

                            InvokeIfRequired(InvokeMethod);
                            // Only when the image is unchanged does the tree-wide
                            // CheckedItemsCount take the delta, and the label is rebuilt from
                            // ConstructCheckedElementsCnt. The label is empty at zero, and
                            // otherwise shows ElementsCount, the number and a closing bracket.
                            // Example: 12 shows ElementsCount + "12)".
                            if (currentImg == node.StateImageIndex)
                            {
                                NodeTree.CheckedItemsCount += (int)fileCheckedInfo.Count;
                                long checkedElementsCount = NodeTree.ConstructCheckedElementsCnt();
                                MethodInvoker InvokeCheckedCountMethod = delegate
                                {
                                    lbElementsCount.Text = (checkedElementsCount == 0) ? "" : ElementsCount + checkedElementsCount + ")";
                                };

                                InvokeIfRequired(InvokeCheckedCountMethod);
                            }
                            // A changed state is passed up to the parents through SetParentState.
                            // An unchanged node is remembered in _nodeList, and the Contains check
                            // keeps it from being added twice.
                            if (currentImg != node.StateImageIndex)
                            {
                                NodeTree.SetParentState(node, false);
                            }
                            else if (!_nodeList.Contains(node))
                            {
                                _nodeList.Add(node);
                            }
                        }
                    }
                    break;
                // Fills the Recover payload with the elements checked under the root node, and
                // does nothing when the tree has no root. Search tabs (owner above zero) without
                // the SQL library use the search list walk; otherwise the checked counts are reset
                // first and the full walk collects the elements.
                case UGCommand.GetCheckedElementsForRecover:
                    {
                        if (IsDialogTree)
                        {
                            return;
                        }
                        var items = (Recover)obj;

                        if (NodeTree.GetRootNode() != null)
                        {
                            if (ControlOwned > 0 && !UGController.IsSqlDllInited)
                            {
                                GetSearchCheckedItemsList(items.Items, NodeTree.GetRootNode());
                            }
                            else
                            {
                                NodeTree.ClearCheckedCount();
                                NodeTree.FillCheckedElementsList(items, NodeTree.GetRootNode(), true);
                            }
                        }
                    }
                    break;
                // The Notify code picks the handler. Session, timeout and data-changed codes run
                // the logout handler on the UI thread. DirectAccessFinished calls this method
                // again with ClearCtrl and a null name, which clears this tree if notifications
                // are still accepted.
                case UGCommand.DspchNotifyGot:
                    var notify = (Notify)obj;
                    if (notify.Code == NotifyCode.DataChanged || notify.Code == NotifyCode.NcSessionIsNotEstablished ||
                        notify.Code == NotifyCode.RequestTimeout)
                    {
                        InvokeIfRequired(OnLogOutNotify);
                    }

                    if (notify.Code == NotifyCode.StartRecovery)
                    {
                        InvokeIfRequired(OnStartRecoveryNotifyGot);
                    }

                    if (notify.Code == NotifyCode.DirectAccessFinished)
                    {
                        Notification(UGCommand.ClearCtrl, null);
                    }

                    break;
                // Same action as DeleteProcessingNode further down; both commands remove the
                // tree's processing node.
                case UGCommand.DeleteProcessing:
                    NodeTree.DeleteProcessingNode();
                    break;
                // Queued with BeginInvoke, so the sender does not wait for the root check to
                // finish.
                case UGCommand.TreeCheckRoot:
                    if (InvokeRequired)
                    {
                        BeginInvoke(new EmptyDel(OnCheckRoot));
                    }
                    else
                    {
                        OnCheckRoot();
                    }
                    break;
                // obj is a bool. False detaches the state image list, which hides the check boxes,
                // and true attaches it again. The disposed check runs on the UI thread just before
                // the tree is touched.
                case UGCommand.EnableTreeCheckBoxes:
                    var enable = (bool)obj;

                    InvokeIfRequired(() =>
                    {
                        if (NodeTree.IsDisposed)
                            return;

                        if (!enable)
                        {
                            NodeTree.DetachStateImageList();
                        }
                        else
                        {
                            NodeTree.AttachStateImageList();
                        }
                    });
                    break;
                // Search results are shared across workspaces, so an item is added only when the
                // result's workspace id equals this tree's.
                case UGCommand.GotSearchItem:
                    var searchItemGot = (NotifyArgs)obj;
                    if (searchItemGot.WorkspaceId == WorkspaceId)
                    {
                        var itemInfo = (ItemInfo)searchItemGot.Data;
                        AddItemToNode(itemInfo);
                    }
                    break;
                case UGCommand.SearchItemChecked:
                    CheckElement((ItemInfo)obj);
                    break;
                // The lookup and the selection both run on the UI thread, and an id that is not in
                // the tree changes nothing.
                case UGCommand.SelectNode:
                    var nodeId = (BaseId)obj;
                    InvokeIfRequired(() =>
                    {
                        var node = NodeTree.FindNode(nodeId);
                        if (node != null)
                        {
                            NodeTree.SelectedNode = node;
                        }
                    });
                    break;
                // Posts the "Ready" status once the selected node has all its items or is in mass
                // mode. NodeTree.Invoke waits, so currentNode has been read by the time it is
                // tested below.
                case UGCommand.ListFillCompleted:
                    {
                        UGTreeNode currentNode = null;
                        NodeTree.Invoke(new MethodInvoker(
                            () =>
                            {
                                currentNode = NodeTree.GetSelectedNode();
                            }));

                        if (currentNode != null)
                        {
                            if (currentNode.ItemsCount == currentNode.TotalItemsCount || currentNode.NodeInfo.ListMode == ListMode.massMode)
                            {
                                SearchProperties searchProperties = (SearchProperties)mPublisher.Request(UGCommand.GetSearchProperties,  (int)ControlOwned, "");
                                // Owners of zero or below all report under slave id 0.
                                int slaveId = ControlOwned > 0 ? (int)ControlOwned : 0;

                                var status = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, -1, -1, UGStatusBar.ReadyText, false, slaveId);

                                // A search tab (owner above zero) with no search properties and no
                                // SQL library gets no Ready status. Example: owner 2, properties
                                // null, library not inited, so nothing is posted.
                                if (searchProperties != null || ControlOwned <= 0 || (ControlOwned > 0 && UGController.IsSqlDllInited))
                                {
                                    mPublisher.SetStatus(status);
                                }
                            }
                        }
                    }
                    break;
                case UGCommand.AddProcessingNode:
                    InvokeIfRequired(OnAddProcessingNode);
                    break;
                // Only the first SetPublisher is acted on, while mPublisher is still null. The
                // base handles it and the tree receives the same object as its controller; later
                // ones are dropped.
                case UGCommand.SetPublisher:
                    if (mPublisher == null)
                    {
                        base.Notification(command, obj);
                        NodeTree.SetController((UGController)obj);
                    }
                    break;
                // For a preview-page node, swaps the preview tab for the list control in this
                // owner's view. When the node has no items it also tells that view there is
                // nothing to preview.
                case UGCommand.SetNodePreview:
                    {
                        var id = (BaseId)obj;
                        var theNode = NodeTree.FindNode(id);
                        if (theNode != null && theNode.NodeInfo.CountType == SubView.PreviewPage)
                        {
                            mPublisher.Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.ToString());
                            mPublisher.Notify(UGCommand.ShowCtrl, "UGListControl", ControlOwned.ToString());

                            if (theNode.TotalItemsCount == 0)
                            {
                                mPublisher.Notify(UGCommand.NoItemsForPreview, null, ControlOwned.ToString());
                            }
                        }
                    }
                    break;
                case UGCommand.SaveLastDisplayedTreeView:
                    _lastDisplayedTreeView = (ObjId)obj;
                    break;
                case UGCommand.CollapsListPanel:
                    {
                        var n = NodeTree.GetSelectedNode();
                        if (n != null && n.ItemsCount <= 0)
                        {
                            var info = new SplitterInfo { Splitter = SplitterInfo.SplitterId.Preview };
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                info.Splitter = SplitterInfo.SplitterId.EsPreview;
                            }
                            info.PanelNum = 1;
                            info.Collapsed = true;

                            mPublisher.Notify(UGCommand.SetSplitterInfo, info, ControlOwned.ToString());
                            mPublisher.Notify(UGCommand.ClearGetitemsStatus);
                        }
                    }
                    break;
                case UGCommand.DeleteProcessingNode:
                    NodeTree.DeleteProcessingNode();
                    break;
                // The filter at the top lets an addressed command through only to the matching
                // owner, so this dialog opens only in the Main tree and only when the command is
                // addressed to it.
                case UGCommand.ShowTreeDialog:
                    if (toElement == ControlOwned.Main.ToString())
                    {
                        ShowTreeDialog();
                    }
                    break;

                case UGCommand.ClearSearchFields:
                    ClearSelectedNodes();
                    break;

                case UGCommand.SetNeedCancelOpening:
                    SetNeedCancelOpening();
                    break;

                case UGCommand.SetTreeCheckBoxes:
                    var treeCheckBoxesStr = (TreeCheckBoxesStruct)obj;
                    NodeTree.SetTreeCheckBoxes(treeCheckBoxesStr.HItem, treeCheckBoxesStr.NRoot, treeCheckBoxesStr.BFromList);
                    break;

                // Runs on a thread-pool thread and returns at once. Errors raised there happen
                // outside this method's try/catch.
                case UGCommand.SetNodeItemCheck:
                    ThreadPool.QueueUserWorkItem(SetNodeItemCheck, obj);
                    break;

                // Only for this tree's workspace. The as-cast drops a payload that is not a tree
                // node, and the root is added on the UI thread.
                case UGCommand.AddSearchRoot:
                    var addSearchRootArgs = (NotifyArgs)obj;

                    if (addSearchRootArgs.WorkspaceId == WorkspaceId)
                    {
                        var node = addSearchRootArgs.Data as UGTreeNode;
                        if (node != null)
                        {
                            this.InvokeIfRequired(
                                () =>
                                {
                                    AddSearchRoot(node);
                                });
                        }
                    }
                    break;

                case UGCommand.AddSqlSearchNodes:
                    AddSqlSearchNodes(obj);
                    break;

                // Marks the node as having asked for its subnodes; an unknown id is ignored.
                case UGCommand.NodeExpand:
                    var noteId = (BaseId)obj;
                    var noded = NodeTree.FindNode(noteId);

                    if (noded != null)
                    {
                        noded.NodesAsked = true;
                    }

                    break;

                // Removes a mailbox node and the bookkeeping kept for it: its entry in the
                // publisher's created-objects list, its root id, its cache entries and the node
                // itself. If its server node is then left with no children and is a listed server,
                // the server goes the same way. With no roots left, RootNode is set to null.
                case UGCommand.RemoveMailboxNode:
                    var mBoxID = (BaseId)obj;

                    var mboxNode = NodeTree.FindNode(mBoxID, NodeTree.Nodes, true);

                    if (mboxNode != null)
                    { 
                        // The ContainsKey and Contains guards let a mailbox that was never
                        // registered in these lists be removed without error.
                        if (mPublisher.CreatedObjectsIdsList.ContainsKey(mboxNode.NodeInfo.Description.obj_id))
                            mPublisher.CreatedObjectsIdsList.Remove(mboxNode.NodeInfo.Description.obj_id);

                        if (NodeTree.TreeRootIdList.Contains(mBoxID.Id))
                            NodeTree.TreeRootIdList.Remove(mBoxID.Id);

                        RemoveNodeFromNodeCache(mboxNode);
                        mboxNode.Remove();
                        // The mailbox's Description.Parent is still read after Remove, and the
                        // server node is looked up in the tree by that id.
                        UGTreeNode serverNode = NodeTree.FindNode(mboxNode.NodeInfo.Description.Parent);

                        if (serverNode != null && serverNode.Nodes.Count == 0 && NodeTree.ServersIdList.Contains(serverNode.NodeInfo.Description.Id))
                        {
                            NodeTree.ServersIdList.Remove(serverNode.NodeInfo.Description.Id);
                            RemoveNodeFromNodeCache(serverNode);
                            serverNode.Remove();
                        }

                        if (NodeTree.TreeRootIdList.Count == 0)
                            NodeTree.RootNode = null;
                    }
                    break;

                // Does nothing while _addNode is off. Without a SourceNode it adds a new top-level
                // root; with one it inserts the created node under its parent.
                case UGCommand.AddNodeInTreeRoot:
                    if (!_addNode)
                        break;
                    var insStr = (InjectionNodeStruct)obj;
                    // A folder or SQL object made in a live server goes under its parent; another
                    // destination tree (the export dialog's) gets its own copy of the node.
                    if (insStr.SourceNode != null)
                    {
                        // The parent is found by base_id. A WinForms TreeNode can sit in only one
                        // TreeView, so the created node itself goes into its own tree and any
                        // other tree gets a new node with the same text and NodeInfo. Nothing is
                        // added when the parent is not found.
                        var createdParent = NodeTree.FindNode(insStr.SourceNode.NodeInfo.Description.base_id, NodeTree.Nodes);
                        if (createdParent != null)
                            NodeTree.ControlAdd(createdParent, new List<UGTreeNode> { insStr.SourceNode.TreeView == NodeTree ? insStr.CreatedNode : new UGTreeNode(insStr.CreatedNode.Text, insStr.CreatedNode.NodeInfo) }, false);
                        break;
                    }
                    // Builds a computer-icon root on the UI thread, with no context menu. It is
                    // added only when its id is not yet in TreeRootIdList, so a repeated
                    // notification adds nothing.
                    this.InvokeIfRequired(
                         () =>
                         {
                             var rNode = new UGTreeNode(insStr.HItem, NodeIconID.Computer, insStr.NodeCheckedState);
                             rNode.ContextMenuAllowed = false;
                             rNode.Expand();

                             if (!NodeTree.TreeRootIdList.Contains(insStr.ObjectId.Id))
                             {
                                 // The root gets a fresh description with no data and no parent,
                                 // and CountType Subnodes, so it lists child nodes rather than
                                 // items.
                                 var treeDescription = new TreeDescription();
                                 treeDescription.obj_id = insStr.ObjectId;
                                 treeDescription.DataState = DataState.NoData;
                                 treeDescription.Parent = null;
                                 var nnfo = new NodeInfo();
                                 nnfo.Description = treeDescription;
                                 nnfo.CountType = SubView.Subnodes;
                                 rNode.NodeInfo = nnfo;
                                 // The shown text is cut to the tree width minus the recover
                                 // icon's width for this direction, so the name and icon fit on
                                 // one row.
                                 rNode.Text = Utils.PruneString(insStr.RootName, NodeTree.Font, NodeTree.Width - GetRecoverIconWidth(insStr.Direction));

                                 addSearchRootNode(rNode);
                                 SetControlCaption();
                             }
                         });
                    break;
                // Under the nodes lock, mirrors the payload node's ancestry as search roots. The
                // walk stops at the node whose Parent is null, so that top node is left out.
                // Example: with A over B over C and C given, the list is C, B, which is reversed
                // to B, C.
                case UGCommand.AddSearchNode:
                    lock (NodeTree.NodesLockObj)
                    {
                        var node = (UGTreeNode)obj;
                        var nodeList = new List<UGTreeNode>();
                        while (node.Parent != null)
                        {
                            nodeList.Add(node);
                            node = (UGTreeNode)node.Parent;
                        }
                        nodeList.Reverse();
                        foreach (var sr in nodeList)
                        {
                            // Each node gets a copy of its NodeInfo switched to mass mode and
                            // preview-page counting, so the source node's info is left unchanged.
                            var info = new NodeInfo(sr.NodeInfo);
                            info.ListMode = ListMode.massMode;
                            info.CountType = SubView.PreviewPage;

                            var cachedTreeNode = NodeTree.NodeCache.Contains(sr.NodeId);

                            UGTreeNode topNode = null;

                            // Nodes already in the node cache are skipped, so a repeated search
                            // node adds nothing.
                            if (!cachedTreeNode)
                            {
                                this.InvokeIfRequired(
                                    () =>
                                    {
                                        // An existing tree node is reused; otherwise a new one is
                                        // made with an indeterminate check state.
                                        topNode = NodeTree.FindNode(sr.NodeId)
                                             ?? new UGTreeNode(sr.NodeId, sr.NodeIconID, CheckState.Indeterminate);
                                        topNode.ContextMenuAllowed = false;
                                        topNode.NodeInfo = info;
                                    });

                                // The node request runs on the calling thread between the two UI
                                // steps. The second step then checks again that the node is
                                // missing before adding it, and expands it.
                                OnGetNode(info, true, ControlOwned.ToString());


                                this.InvokeIfRequired(
                                    () =>
                                    {
                                        if (NodeTree.FindNode(topNode.NodeId) == null)
                                        {
                                            addSearchRootNode(topNode);

                                            topNode.Expand();
                                        }
                                    });

                            }

                            // When this path reaches the node added last, that node takes the
                            // source node's GuidXml, but only when the GuidXml is not empty.
                            if (_lastAddedNode != null && !string.IsNullOrEmpty(sr.GuidXml) && _lastAddedNode.NodeInfo.Description.obj_id == info.Description.obj_id)
                            {
                                _lastAddedNode.GuidXml = sr.GuidXml;
                            }
                        }
                    }
                    break;

                // The shared placeholder node is added only if it is not already in the tree, so
                // repeats add nothing and the caption is updated only once.
                case UGCommand.AddNoSearchResultsNode:
                    {
                        this.InvokeIfRequired(
                            () =>
                            {
                                if (!NodeTree.Nodes.Contains(NoSearchResultsNode))
                                {
                                    NoSearchResultsNode.ContextMenuAllowed = false;
                                    NodeTree.Nodes.Add(NoSearchResultsNode);
                                    SetControlCaption();
                                }
                            });
                    }
                    break;

                // Searches two levels only. If a top-level node matches, each of its children is
                // refreshed and the scan stops. Otherwise every matching child of each top-level
                // node is refreshed and the scan goes on.
                case UGCommand.RefreshMailbox:

                    if (IsDialogTree) return;

                    var mailboxBaseId = (BaseId)obj;
                    foreach (UGTreeNode node in NodeTree.Nodes)
                    {
                        if (node.EqualsId(mailboxBaseId))
                        {
                            foreach (UGTreeNode subnode in node.Nodes)
                            {
                                mPublisher.RefreshMailbox(subnode);
                            }
                            break;
                        }
                        foreach (UGTreeNode mailbox in node.Nodes)
                        {
                            if (mailbox.EqualsId(mailboxBaseId))
                            {
                                mPublisher.RefreshMailbox(mailbox);
                            }
                        }
                    }
                    break;

                case UGCommand.NewMailbox:

                    if (IsDialogTree) return;

                    var folderObjId = (ObjId)obj;
                    mPublisher.CreateMailboxForm(folderObjId);
                    break;
                // Start is handled on the UI thread, while finish runs directly on the calling
                // thread.
                case UGCommand.SearchStarted:
                    InvokeIfRequired(OnSearchStartedNotify);
                    break;
                case UGCommand.SearchFinished:
                    OnSearchFinishedNotify();
                    break;
                // After the folder is removed, an empty tree also has its count label blanked and
                // the whole control cleared.
                case UGCommand.RemoveFolder:
                    {
                        var id = (ObjId)obj;

                        this.InvokeIfRequired(
                            () =>
                            {
                                NodeTree.RemoveNode(id);

                                if (NodeTree.Nodes.Count == 0)
                                {
                                    lbElementsCount.Text = "";
                                }

                                if (NodeTree.Nodes.Count == 0)
                                    Clear();
                            });
                        break;
                    }
                // The shown text is cut to the tree width, while NodeInfo keeps the full new name
                // along with the comment and update time.
                case UGCommand.RenameFolder:
                    {
                        var rfs = (RenameFolderStruct)obj;

                        this.InvokeIfRequired(
                            () =>
                            {
                                var node = NodeTree.FindNode(rfs.ObjId);

                                if (node != null)
                                {
                                    node.Text = Utils.PruneString(rfs.NewName, NodeTree.Font, NodeTree.Width);
                                    node.NodeInfo.Name = rfs.NewName;
                                    node.NodeInfo.Comment = rfs.NewComment;
                                    node.NodeInfo.UpdateTimeLocal = rfs.UpdateTimeLocal;
                                }
                            });
                        break;
                    }
                // The item always leaves the node cache, and selection is always checked again at
                // the end. For a non-search removal, the list row is removed only when the parent
                // node is found, is not in mass mode and its data is not being updated.
                case UGCommand.RemoveItem:
                    var ris = (RemoveItemStruct)obj;
                    this.InvokeIfRequired(
                        () =>
                        {
                            NodeTree.RemoveItemFromNodeCache(ris.ObjId);
                            var node = NodeTree.FindNode(ris.ObjId.Parent);

                            if ((!ris.Search || (ris.Search && node != null && node.NodeInfo.ListMode == ListMode.massMode && node.NodeInfo.SearchQuery != null)) &&
                                node != null && node.NodeInfo.ListMode != ListMode.massMode && node.NodeInfo.Description.DataState != DataState.Update)
                            {
                                // Removes only the first row whose id matches, then tells the tree
                                // to expand the node it selects next.
                                var itemCollection = new ItemCollection(NodeTree);
                                foreach (ListViewItem item in itemCollection)
                                {
                                    var p = (UGListItem)item;
                                    if (p.ItemInfo.Description.obj_id.Id == ris.ObjId.Id)
                                    {
                                        item.Remove();
                                        NodeTree.ExpandNewlySelectedNode = true;
                                        break;
                                    }
                                }
                            }
                            NodeTree.CheckSelection();
                        });
                    break;
                case UGCommand.RemoveNodeFromNodeCache:
                    {
                        var node = (UGTreeNode)obj;
                        RemoveNodeFromNodeCache(node);
                    }
                    break;
                // Clears SubnodesCountGot on the node when it is found; an unknown id is ignored.
                case UGCommand.ResetSubnodesCountGotFlag:
                    {
                        var nodeBaseId = (BaseId)obj;
                        UGTreeNode node = NodeTree.FindNode(nodeBaseId);
                        if (node != null)
                        {
                            node.SubnodesCountGot = false;
                        }
                    }
                    break;
                // Runs on the UI thread and does nothing when the tree has no root. A node under
                // the root, a tree root, a box or box-root id, or the root itself has its check
                // and hard check cleared.
                case UGCommand.UnselectExportedNode:
                    {
                        var node = (UGTreeNode)obj;
                        this.InvokeIfRequired(
                            () =>
                            {
                                if (NodeTree.RootNode == null)
                                    return;

                                var rootId = NodeTree.RootNode.NodeInfo.Description.obj_id;
                                var isChild = NodeTree.RootNode.GetNode(node, node.NodeId);
                                var isTreeRoot = node.NodeInfo.IsTreeRoot;
                                var isEqual = NodeTree.RootNode.NodeInfo.Description.obj_id == node.NodeInfo.Description.obj_id;

                                if (isChild || isTreeRoot || node.NodeInfo.Description.obj_id.ThisAppliedTo().BaseId.IsBoxOrBoxRoot || isEqual)
                                {
                                    node.NodeInfo.CheckedState = CheckState.Unchecked;
                                    node.NodeInfo.HardChecked = false;

                                    // For a box or the root itself, the root's state image also
                                    // goes back to index 0, except when the root counts subnodes.
                                    // DoExport is then called again for the root with false.
                                    if (node.NodeInfo.Description.obj_id.ThisAppliedTo().BaseId.IsBoxOrBoxRoot || isEqual)
                                    {
                                        var rootNode = NodeTree.RootNode;
                                        if (rootNode != null)
                                        {
                                            if (rootNode.CountType != SubView.Subnodes)
                                                rootNode.StateImageIndex = 0;

                                            DoExport(rootNode.NodeInfo.Description.obj_id, false);
                                        }

                                        return;
                                    }
                                }
                            });
                    }
                    break;
                // Unchecks one exported item. A loaded item is unchecked in place under the items
                // lock; one not loaded yet is added to UnselectItems.
                case UGCommand.UnselectExportedItem:
                    {
                        var itemId = (ObjId)obj;
                        var node = NodeTree.FindNode(itemId.Parent);
                        if (node != null)
                        {
                            var items = node.NodeInfo.Items;
                            lock (items)
                            {
                                var bId = new IdSubId { Id = itemId.Id, SubId = itemId.SubId };
                                if (node.NodeInfo.Items.ContainsKey(bId))
                                {
                                    node.NodeInfo.Items[bId].Checked = false;
                                }
                                else
                                {
                                    node.NodeInfo.UnselectItems.Add(itemId);
                                }
                            }

                            // When the parent shows any state image above index 0, an
                            // ItemCheckChanged with count -1 is sent for it. That case lowers its
                            // checked counts by one and works out its image again.
                            if (node.StateImageIndex > 0)
                            {
                                var resend = new ObjCount {ObjId = new ObjId() {Id = itemId.Parent.Id, RootId = itemId.Parent.RootId, SubId = itemId.Parent.SubId, Type = itemId.Parent.Type}, Count = -1};
                                mPublisher.Notify(UGCommand.ItemCheckChanged, resend, ControlOwned.ToString());
                            }
                        }
                    }
                    break;
                // Four commands share one handler. It runs only for owners of zero or above, and
                // only in the active page's tree or a dialog tree. The selection list is replaced
                // by a copy of the payload's nodes, and then the additional mailboxes are added.
                case UGCommand.SetSelectedNodes:
                case UGCommand.SetSelectedNodesUserDefined:
                case UGCommand.SetSelectedNodesInfo:
                case UGCommand.SetAdditionalNodes:
                    if (ControlOwned >= 0)
                    {
                        var activeControlOwned = (ControlOwned)mPublisher.Request(UGCommand.GetActivePageControlOwned);
                        if (ControlOwned == activeControlOwned || IsDialogTree)
                        {
                            var selectedNodes = new List<UGTreeNode>(((SetSelectedNodesParams)obj).SelectedNodes);
                            _selectedNodes.Clear();
                            AddSelectedNodes(selectedNodes);
                            AddAdditionalMailboxes();
                        }
                    }
                    break;
                // Found through the node cache key. A total of zero or below becomes 1 and any
                // other total goes up by one. Example: -1 becomes 1, and the text becomes the name
                // followed by " (1)".
                case UGCommand.IncItemsCount:
                    {
                        var key = ((ObjId)obj).Key;
                        if (NodeTree.NodeCache.Contains(key))
                        {
                            var node = NodeTree.NodeCache[key];
                            if (node.TotalItemsCount <= 0)
                            {
                                node.TotalItemsCount = 1;
                            }
                            else
                            {
                                node.TotalItemsCount += 1;
                            }
                            MethodInvoker InvokeMethod = delegate
                            {
                                node.Text = Utils.PruneString(node.NodeInfo.Name + (node.TotalItemsCount > 0 ? " (" + node.TotalItemsCount + ")" : ""),
                                                     NodeTree.Font, NodeTree.Width);
                            };

                            InvokeIfRequired(InvokeMethod);
                        }
                    }
                    break;

                // Under the nodes lock, check boxes are switched on if their processing is off.
                // The found count is then raised by one on the item's parent node and on every
                // ancestor; no parent node means no change.
                case UGCommand.UpdateFoundCountForNode:
                    {
                        var id = (ObjId)obj;
                        lock (NodeTree.NodesLockObj)
                        {
                            if (!NodeTree.EnableCheckBoxProcessing)
                            {
                                mPublisher.Notify(UGCommand.EnableTreeCheckBoxes, true, ControlOwned.ToString());
                            }

                            for (UGTreeNode node = GetItemParentNodeById(id); node != null; node = (UGTreeNode)node.Parent)
                            {
                                ++node.AdditionalItemsCount;
                            }
                        }
                    }
                    break;
                case UGCommand.GetItemsFirstPage:
                    {
                        var notifyArgs = (NotifyArgs)obj;
                        UGTreeNode node = (UGTreeNode)notifyArgs.Data;
                        UpdateViewedItemsCount(node);
                    }
                    break;
                // Drops the data object onto the currently selected node; dialog trees ignore it.
                case UGCommand.DoDropInNode:
                    {
                        if (IsDialogTree)
                        {
                            return;
                        }

                        var files = (IDataObject)obj;
                        UGTreeNode dstNode = NodeTree.GetSelectedNode();
                        DoDropInNode(dstNode, files);
                        break;
                    }
                // Keeps the selected first-level nodes in step with check changes while additional
                // mailboxes are enabled. State 0 removes a node unless it is the selected node,
                // and any other state adds it once. The resulting list is always broadcast, and
                // this tree also gets it through the selected-nodes case.
                case UGCommand.NodeCheckChanged:
                    if (!_isDialogTree)
                    {
                        var nodesChangeInfo = (List<NodeCheckChangedEnum>) obj;
                        bool additionalBoxesState = (bool)mPublisher.Request(UGCommand.GetAdditionalMailboxesState);
                        foreach (var info in nodesChangeInfo)
                        {
                            UGTreeNode node = info.ObjId;
                            if (node != null && UGTree.IsFirstLevelNode(node))
                            {
                                if (additionalBoxesState)
                                {
                                    if (info.State == 0)
                                    {
                                        if (_selectedNodes.Contains(node.NodeIntId) && (!node.IsSelected))
                                        {
                                            _selectedNodes.Remove(node.NodeIntId);
                                        }
                                    }
                                    else
                                    {
                                        if (!_selectedNodes.Contains(node.NodeIntId))
                                        {
                                            _selectedNodes.Add(node);
                                        }
                                    }
                                }
                            }
                        }
                        mPublisher.Notify(UGCommand.SetSelectedNodes, new SetSelectedNodesParams(false, new List<UGTreeNode>(_selectedNodes)));
                    }
                    break;
                // Sets the search root's caption from the workspace's query. Name is set at once,
                // while the shown text is set on the UI thread. During a search it is the caption
                // and obj, the found count. A finished mass-mode search gets the creation
                // timestamp, and otherwise the text is left as it is.
                case UGCommand.UpdateSearchTabFoundCount:
                    {
                        var wsObj = mPublisher.Request(UGCommand.GetWorkspace, (int)ControlOwned, "");
                        if (wsObj != null)
                        {
                            var workspace = (UGWorkspace) wsObj;
                            var nodeText = UGSearchControl.GetSearchQueryCaption(workspace.SearchQuery, (int)ControlOwned, true);

                            NodeTree.RootNode.NodeInfo.Name = nodeText;
                            NodeTree.RootNode.Name = nodeText;

                            this.InvokeIfRequired(
                                () =>
                                {
                                    if (IsSearchInProgress)
                                    {
                                        NodeTree.RootNode.Text = nodeText + " " + obj;
                                    }
                                    else if (NodeTree.RootNode.NodeInfo.SearchQuery != null && NodeTree.RootNode.NodeInfo.SearchQuery.ListMode == ListMode.massMode)
                                    {
                                        NodeTree.RootNode.Text = nodeText + GetTimestamp(NodeTree.RootNode.NodeInfo.Description.TimeCreated);
                                    }
                                });
                        }
                    }
                    break;
                case UGCommand.UpdatePageNavigation:
                    InvokeIfRequired(OnUpdatePageNavigation);
                    break;
                // Rebuilds the context menu and the create-folder submenu from the current folder
                // types. Each type name is run through ParseString first. The image index is the
                // icon id plus ImageOffset, and IconListEs is rebuilt with each icon id once.
                case UGCommand.ReinitializeMenu:
                    {
                        InitializeNodeContextMenu();

                        IconListEs = new List<IconID>();

                        var folderTypes = injector.eswrapper.ESWrapper.GetFoldersTypeIcon();

                        foreach (var each in folderTypes)
                        {
                            each.mFolderType = Utils.ParseString(each.mFolderType, false, false);
                        }

                        createFolderToolStripMenuItem.DropDownItems.Clear();
                        foreach (var type in folderTypes)
                        {
                            var itemTool = new ToolStripMenuItem(type.mFolderType, NodeTree.ImageList.Images[(int)type.mIconID + UGTree.ImageOffset],
                                                                 createFolderToolStripMenuItem_Click, type.mFolderType) { Tag = type.mIconID };
                            createFolderToolStripMenuItem.DropDownItems.Add(itemTool);

                            if (!IconListEs.Contains(type.mIconID))
                            {
                                IconListEs.Add(type.mIconID);
                            }
                        }
                        break;
                    }
                // Passes the selected node's id to the client; nothing is sent when no node is
                // selected.
                case UGCommand.LanguageChanged:
                    if (!_isDialogTree)
                    {
                        var node = NodeTree.GetSelectedNode();

                        if (node != null)
                        {
                            mPublisher.Client.LanguageChanged(node.NodeInfo.Description.obj_id);
                        }
                    }
                    break;
                // A null obj reloads whatever is selected; a node in obj reloads only if it is the
                // selected one. The preview is told to refresh first, and the tree is reloaded on
                // the UI thread.
                case UGCommand.ReloadCurrentNodeData:
                    if (!_isDialogTree)
                    {
                        var selectedNodeInfo = NodeTree.GetSelectedNode();
                        if (obj == null || ((UGTreeNode)obj).Equals(selectedNodeInfo))
                        {
                            if (selectedNodeInfo != null)
                            {
                                mPublisher.Notify(UGCommand.NeedRefreshPreview);
                                InvokeIfRequired(() =>
                                {
                                    // For the root, children whose Key is not in SearchResultBoxes
                                    // are removed. A null list is first created empty, and then
                                    // every child is removed.
                                    if (NodeTree.RootNode == NodeTree.GetSelectedNode())
                                    {
                                        List<UGTreeNode> toRemove = new List<UGTreeNode>();
                                        foreach (var child in selectedNodeInfo.Nodes)
                                        {
                                            UGTreeNode childNode = (UGTreeNode)child;
                                            EqualityComparer<UGTreeNode> comparer = new FieldEqualityComparer<UGTreeNode>("Key");
                                            if (selectedNodeInfo.NodeInfo.SearchResultBoxes == null)
                                            {
                                                selectedNodeInfo.NodeInfo.SearchResultBoxes = new List<UGTreeNode>();
                                            }

                                            if (!selectedNodeInfo.NodeInfo.SearchResultBoxes.Contains(childNode, comparer))
                                            {
                                                toRemove.Add(childNode);
                                            }
                                        }

                                        foreach (var child in toRemove)
                                        {
                                            NodeTree.RemoveNodeFromCache(child);
                                            child.Remove();
                                        }

                                        // Setting SelectedNode to null first turns the next
                                        // assignment into a real selection change, so the node is
                                        // selected again and reloaded with AllNodesGot false.
                                        selectedNodeInfo.AllNodesGot = false;
                                        NodeTree.SelectedNode = null;
                                        NodeTree.SelectedNode = selectedNodeInfo;
                                    }
                                    else
                                    {
                                        // Each child's subnode-count flag is reset through the
                                        // publisher. Nodes whose Expanded flag is false get it
                                        // set, and their AllNodesGot value is saved before their
                                        // subtrees are collapsed.
                                        foreach (TreeNode node in selectedNodeInfo.Nodes)
                                        {
                                            mPublisher.Request(UGCommand.ResetSubnodesCountGotFlag, node.Name);
                                        }

                                        var _expandNodes = new Dictionary<UGTreeNode, bool>();
                                        if (!selectedNodeInfo.Expanded)
                                        {
                                            selectedNodeInfo.Expanded = true;
                                            _expandNodes.Add(selectedNodeInfo, selectedNodeInfo.AllNodesGot);
                                        }
                                        NodeTree.CollapseSubtree(selectedNodeInfo, false);
                                        if (selectedNodeInfo.Nodes.Count > 0)
                                        {
                                            for (int i = 0; i < selectedNodeInfo.Nodes.Count; i++)
                                            {
                                                UGTreeNode child = (UGTreeNode)selectedNodeInfo.Nodes[i];
                                                if (!child.Expanded)
                                                {
                                                    child.Expanded = true;
                                                    _expandNodes.Add(child, child.AllNodesGot);
                                                }
                                                NodeTree.CollapseSubtree(child, false);
                                            }
                                        }
                                        else
                                        {
                                            // A node with no children gets a wait placeholder
                                            // while its data is fetched again.
                                            selectedNodeInfo.Nodes.Add(new UGWaitNode());
                                        }

                                        selectedNodeInfo.AllNodesGot = false;
                                        NodeTree.SelectedNode = null;
                                        NodeTree.SelectedNode = selectedNodeInfo;
                                        mPublisher.RefreshNode(selectedNodeInfo);

                                        // After the refresh request, each node whose flag was
                                        // changed gets its saved AllNodesGot value back.
                                        for (int i = 0; i < _expandNodes.Count; i++)
                                        {
                                            KeyValuePair<UGTreeNode, bool> node = _expandNodes.ElementAt(i);
                                            node.Key.AllNodesGot = node.Value;
                                        }
                                    }
                                });
                            }
                        }
                    }
                    break;

                // Clears the node caches starting from the root; a tree with no root is left
                // alone.
                case UGCommand.ClearAllNodesCache:
                    if (NodeTree.RootNode != null)
                    {
                        NodeTree.ClearAllNodesCache(NodeTree.RootNode);
                    }
                    break;

                default:
                    base.Notification(command, obj);
                    break;
                }
            }
            catch (Exception ex)
            {
                // The log line holds the command name, the exception message and the stack trace,
                // so the failing case can be found.
                Log(LogType.DEBUG, "Notification Error: " + command.ToString() + " " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion
    }
}
