/*
 * Reacts to tree selection, expand and collapse by driving the list, paging, preview and selection
 * views through publisher notifications and requests. GetNodeData is the main path for a selected
 * node: it sets status and the list's current node, requests items or a first page, requests a
 * preview, and finally rebuilds the selection set through SetSelectedNodes. The expand handler
 * requests each node's sub-layer once, or again after a web exception, and records it in
 * _requestedSubLayers. _selectedNodes is shared by all of these methods and holds at most one
 * entry per NodeIntId, since every addition goes through AddSelectedNodes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;
using LordaRio.Resources;
using System.ComponentModel;

using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;

using static LordaRio.UI.UGController;

namespace LordaRio.UI.UserControls
{
    public partial class UGTreeControl : UGContainer
    {
        private void GetNodeData(UGTreeNode node)
        {
            if (node == null)
            {
                Log(LogType.FileAndConsole, "GetNodeData node is null");
                return;
            }

            Log(LogType.FileAndConsole, "GetNodeData " + node);

            // Fake nodes get no item, preview or selection work at all; only the call is logged.
            if (node.IsFake)
            {
                Log(LogType.FileAndConsole, "GetNodeData returned");
                return;
            }

            // Items are announced when some are expected or the count is not known yet; a node
            // whose count is known to be zero skips this notice.
            if (node.TotalItemsCount > 0 || !node.ItemsCountGot)
            {
                mPublisher.Notify(UGCommand.GettingNodeItems, null, ControlOwned.ToString());
            }

            // Controls other than GView and Destination, outside dialog trees, clear the preview
            // tab and request a preview by obj_id here; GView and Destination do this later, in
            // the preview block near the end.
            if (ControlOwned != ControlOwned.GView && ControlOwned != ControlOwned.Destination && !IsDialogTree && !node.IsFake)
            {
                mPublisher.Notify(UGCommand.ClearCtrl, "UGPreviewTab", ControlOwned.ToString());
                mPublisher.Notify(UGCommand.GettingPreviewNode, node.NodeInfo.Description.obj_id, ControlOwned.ToString());
            }

            var objId = UGTree.GetObjId(node.NodeInfo);

            // An Id of UInt64.MaxValue never sets a filter, even when the publisher asks for one.
            if (mPublisher.NeedSetFilter && objId.Id != UInt64.MaxValue)
            {
                mPublisher.SetFilter(objId.Id, node.NodeInfo.ObjectSource);
            }

            Log(LogType.FileAndConsole, "node.node_info.ListMode=" + node.NodeInfo.ListMode);

            if (node.NodeInfo.ListMode != ListMode.ListModeUndefined)
            {
                if (ControlOwned <= ControlOwned.GView)
                {
                    // This is the same as TotalItemsCount > 0 || !ItemsCountGot. For example,
                    // total 0 with the count already known shows the -1, -1 status, while an
                    // unknown count shows the 0 to 100 range.
                    if (node.TotalItemsCount > 0 || node.TotalItemsCount <= 0 && !node.ItemsCountGot)
                    {
                        var s = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, 0, 100, UGStatusBar.StGetItemsText);
                        mPublisher.SetStatus(s);
                    }
                    else
                    {
                        var s = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, -1, -1, UGStatusBar.StGetItemsText);
                        mPublisher.SetStatus(s);
                    }
                }

                mPublisher.Notify(UGCommand.SetListCurNode, node, ControlOwned.ToString());

                if (ControlOwned == ControlOwned.GView || ControlOwned == ControlOwned.Destination)
                {
                    // Portion mode is skipped here because its pages are fetched in the portion
                    // block below. For example, 3 loaded of 10 marks ItemsAsked and requests the
                    // items, and the preview block later reads that flag.
                    if (node.ItemsCount != node.TotalItemsCount && node.NodeInfo.ListMode != ListMode.ListModePortion)
                    {
                        node.ItemsAsked = true;
                        Log(LogType.FileAndConsole, $"Request items for node \"{node.NodeInfo.Name}\"");

                        mPublisher.GetItems(objId, node.NodeInfo.ObjectSource);
                    }
                }
                // With all items loaded (say 10 of 10) and the count confirmed, the list is told
                // it is complete and no request is needed.
                if (node.ItemsCount == node.TotalItemsCount && node.ItemsCountGot)
                {
                    mPublisher.Notify(UGCommand.ListFillCompleted, null, ControlOwned.ToString());
                }
            }
            else
            {
                mPublisher.Notify(UGCommand.SetListCurNode, node, ControlOwned.ToString());
            }
            if (node.NodeInfo.ListMode == ListMode.ListModePortion)
            {
                if (ControlOwned <= ControlOwned.GView || IsSqlDllInited)
                {
                    var dynamicallyLoad = DynamicallyLoadItemsInPortionMode(node.NodeInfo.ObjectSource);
                    // Without dynamic loading the list is paged: it is cleared, and the navigation
                    // is shown, bound to this node, reset and left disabled. With dynamic loading
                    // the navigation is hidden.
                    if (!dynamicallyLoad)
                    {
                        mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
                        mPublisher.Notify(UGCommand.ShowPageNavigation, null, ControlOwned.ToString());
                        mPublisher.Notify(UGCommand.SetPageNavigationNode, node, ControlOwned.ToString());
                        mPublisher.Notify(UGCommand.ResetPageNavigation, null, ControlOwned.ToString());
                        mPublisher.Notify(UGCommand.DisablePageNavigation, null, ControlOwned.ToString());
                    }
                    else
                    {
                        mPublisher.Notify(UGCommand.HidePageNavigation, null, ControlOwned.ToString());
                    }

                    if (HasItems(node))
                    {
                        // A node that has never requested a page (-1) always fetches page one.
                        // Paged lists outside Destination fetch it again on every selection.
                        // Otherwise the items already held are reported as complete.
                        if (node.LastRequstedPage == -1 ||
                            (!dynamicallyLoad && ControlOwned != ControlOwned.Destination))
                        {
                            mPublisher.GetItemsFirstPage(objId, node.NodeInfo.ObjectSource);
                        }
                        else
                        {
                            mPublisher.Notify(UGCommand.ListFillCompleted, null, ControlOwned.ToString());
                        }
                    }
                    else
                    {
                        mPublisher.Notify(UGCommand.NoItemsForPreview, null, ControlOwned.ToString());
                    }
                }
                else
                {
                    // Without SQL, on other controls, a node with Id 1 shows the search root
                    // preview and any other node loads its first search page.
                    if (node.NodeInfo.Description.Id != 1UL)
                    {
                        GetSearchItemsPage(node);
                    }
                    else
                    {
                        ShowSearchRootPreview();
                    }
                }
            }
            else
            {
                mPublisher.Notify(UGCommand.HidePageNavigation, null, ControlOwned.ToString());
            }

            if (ControlOwned == ControlOwned.GView || ControlOwned == ControlOwned.Destination 
                                                    || IsSqlDllInited)
            {
                mPublisher.Notify(UGCommand.GettingPreviewNode, objId, ControlOwned.ToString());
                node.WaitForPreview = true;
                Log(LogType.FileAndConsole, $"GetNodeData: mPublisher.GetDataNode obj={node.NodeInfo.Description.Id:X}");
                // The preview is skipped only when items were requested, the total is positive and
                // FromEs is set.
                if (!node.ItemsAsked || node.TotalItemsCount <= 0 || !FromEs)
                {
                    RequestPreview(node, false);
                }
                mPublisher.Notify(UGCommand.SaveTreePreview, objId, ControlOwned.ToString());
                // _needGetNode is false only while Focus() runs, so code that reads it during that
                // focus change sees false; it is set back to true right after.
                _needGetNode = false;

                Focus();
                _needGetNode = true;
            }
            UpdateSqlSearchState(node);

            SetSelectedNodes(node);

            if (ControlOwned == ControlOwned.GView && IsSqlDllInited)
            {
                mPublisher.Notify(UGCommand.ClearSearchFields, null, "");
            }
        }

        /// <summary>
        /// Reports whether a portion-mode node is worth fetching. Table nodes need a positive
        /// total. Search nodes count as having items until their first page is requested
        /// (LastRequstedPage -1) and after that only if ItemsCount is nonzero. Any other node is
        /// assumed to have items.
        /// </summary>
        private bool HasItems(UGTreeNode node)
        {
            if (UGTree.NodeIsTable(node))
            {
                return node.TotalItemsCount > 0;
            }
            if (UGTree.NodeIsSearch(node))
            {
                if (node.LastRequstedPage == -1)
                {
                    return true;
                }
                return node.ItemsCount != 0;
            }
            return true;
        }

        /// <summary>
        /// Resets the paging state for a search node and asks for page one through a notification
        /// carrying the workspace. ViewedItemsCount starts at the full total and
        /// AdditionalItemsCount at zero.
        /// </summary>
        private void GetSearchItemsPage(UGTreeNode node)
        {
            mPublisher.Notify(UGCommand.ClearList, null, ControlOwned.ToString());
            mPublisher.Notify(UGCommand.SetPageNavigationNode, node, ControlOwned.ToString());
            mPublisher.Notify(UGCommand.ResetPageNavigation, null, ControlOwned.ToString());
            mPublisher.Notify(UGCommand.DisablePageNavigation, null, ControlOwned.ToString());

            node.ViewedItemsCount = node.TotalItemsCount;
            node.AdditionalItemsCount = 0;

            mPublisher.Notify(UGCommand.GetItemsFirstPage, new NotifyArgs(WorkspaceId, node), ControlOwned.ToString());
        }

        /// <summary>
        /// Rebuilds _selectedNodes from the active node and publishes it, only for controls ordered
        /// at or above GView.
        /// </summary>
        private void SetSelectedNodes(UGTreeNode activeNode)
        {
            if (ControlOwned >= ControlOwned.GView)
            {
                // With the SQL DLL loaded, only nodes of type 0x101 change the selection.
                if (IsSqlDllInited && activeNode.NodeInfo.Type != 0x101)
                {
                    return;
                }

                // A node with its own search scope replaces the selection with its SearchNodes. A
                // user-defined scope is published through its own command, and the method ends
                // there.
                if (activeNode.SearchNodes.Count > 0)
                {
                    _selectedNodes.Clear();
                    AddSelectedNodes(activeNode.SearchNodes);
                    if (activeNode.IsSearchScopeUserDefined)
                    {
                        mPublisher.Notify(UGCommand.SetSelectedNodesUserDefined,
                            new SetSelectedNodesParams(true,
                                new List<UGTreeNode>(_selectedNodes)), "");
                        return;
                    }
                }
                else
                {
                    _selectedNodes.Clear();
                    // The Id UInt64.MaxValue - 2 takes the selection from the parent's SearchNodes
                    // instead of the node itself, with the same user-defined early return.
                    if (activeNode.NodeInfo.Description.Id != UInt64.MaxValue - 2)
                    {
                        AddSelectedNodes(activeNode);
                    }
                    else
                    {
                        if (activeNode.Parent is UGTreeNode node)
                        {
                            AddSelectedNodes(node.SearchNodes);
                            if (node.IsSearchScopeUserDefined)
                            {
                                mPublisher.Notify(UGCommand.SetSelectedNodesUserDefined,
                                    new SetSelectedNodesParams(true,
                                        new List<UGTreeNode>(_selectedNodes)), "");
                                return;
                            }
                        }
                    }
                }
                // In GView a root node (no parent) always publishes an empty selection, because
                // Nodes.Count is never negative.
                if (ControlOwned == ControlOwned.GView && activeNode.Parent == null && activeNode.Nodes.Count > -1)
                {
                    _selectedNodes.Clear();
                }

                mPublisher.Notify(UGCommand.SetSelectedNodes,
                    new SetSelectedNodesParams(true, new List<UGTreeNode>(_selectedNodes)), "");
            }
        }

        /// <summary>
        /// Requests a node's children on expand, only for GView, Destination and dialog trees, and
        /// only while NodeTree is not suppressing the event. Any exception is logged and not
        /// rethrown.
        /// </summary>
        protected void NodeTree_AfterExpand(object sender, TreeViewEventArgs e)
        {
            try
            {
                if (NodeTree.SkipAfterExpandEvent)
                {
                    return;
                }

                if (ControlOwned != ControlOwned.GView && ControlOwned != ControlOwned.Destination &&
                    !IsDialogTree)
                {
                    return;
                }


                if (e.Node is UGTreeNode node)
                {
                    Log(LogType.FileAndConsole, @"Expand node " + e.Node.FullPath);

                    var objId = UGTree.GetObjId(node.NodeInfo);
                    // Tree roots are never requested here. Other nodes are requested once, and
                    // again only if the last attempt set GotWebException.
                    if (!NodeTree.TreeRootIdList.Contains(objId.Id))
                    {
                        if (!node.NodesAsked || node.GotWebException)
                        {
                            node.NodesAsked = true;
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                mPublisher.Notify(UGCommand.NodeExpand,
                                                    node.NodeInfo.Description.base_id, ControlOwned.ToString());
                            }

                            // The id is copied into a new BaseId before it is recorded, so
                            // _requestedSubLayers gets an entry only if an equal one is not
                            // already there.
                            BaseId tmpId = new BaseId
                            {
                                Id = objId.Id,
                                RootId = objId.RootId,
                                SubId = objId.SubId,
                                Type = objId.Type
                            };

                            if (!_requestedSubLayers.Contains(tmpId))
                            {
                                _requestedSubLayers.Add(tmpId);
                            }

                            mPublisher.GetSubLayer(objId, node.NodeInfo.ObjectSource);
                        }
                    }
                    // With additional mailboxes enabled, expanding a first-level node adds it to
                    // the selection and triggers the mailbox addition.
                    if (UGTree.IsFirstLevelNode(node) && (bool)mPublisher.Request(UGCommand.GetAdditionalMailboxesState,
                        null, ""))
                    {
                        AddSelectedNodes(node);
                        mPublisher.Notify(UGCommand.AddAdditionalMailboxes, null, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.ConsoleAndFile, $@"AfterExpand Error: {ex.Message} {ex.StackTrace}");
            }
        }
        /// <summary>
        /// Marks the node as collapsed. With additional mailboxes enabled, it drops a first-level
        /// node from the selection unless that node is the tree's current selection, and publishes
        /// the smaller set with a false flag.
        /// </summary>
        protected void NodeTree_AfterCollapse(object sender, TreeViewEventArgs e)
        {
            var node = (UGTreeNode)e.Node;
            node.WasCollapsed = true;
            if (UGTree.IsFirstLevelNode(node) &&
                (bool)mPublisher.Request(UGCommand.GetAdditionalMailboxesState, null, "") &&
                _selectedNodes.Contains(node.NodeIntId) && node != NodeTree.SelectedNode)
            {
                _selectedNodes.Remove(node.NodeIntId);
                mPublisher.Notify(UGCommand.SetSelectedNodes,
                    new SetSelectedNodesParams(false, new List<UGTreeNode>(_selectedNodes)), "");
            }
        }
        /// <summary>
        /// Adds one node unless it is null, fake or already present; presence is checked by
        /// NodeIntId, so duplicates are never added.
        /// </summary>
        private void AddSelectedNodes(UGTreeNode node)
        {
            if (node == null || node.IsFake)
            {
                return;
            }
            if (!_selectedNodes.Contains(node.NodeIntId))
            {
                _selectedNodes.Add(node);
            }
        }

        /// <summary>
        /// Null or empty lists add nothing; otherwise each node goes through the single-node
        /// overload and its checks.
        /// </summary>
        private void AddSelectedNodes(List<UGTreeNode> nodes)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return;
            }
            foreach (var node in nodes)
            {
                AddSelectedNodes(node);
            }
        }
    }
}
