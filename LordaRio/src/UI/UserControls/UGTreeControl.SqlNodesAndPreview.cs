/*
 * Adds SQL search results to the tree as a root with child nodes and registers each added node in
 * the publisher's SqlSearchList under its Id and SubId pair. It also decides whether a node gets a
 * preview and either requests its data or closes the preview. The preview menu handler and
 * RequestPreview share _lastRequestedPreviewNode so that a repeat request for the same node only
 * re-shows the tree preview. Small structs bundle the values for folder creation, folder renaming
 * and item removal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;
using injector.eswrapper;
using LordaRio.Resources;

namespace LordaRio.UI.UserControls
{
    public partial class UGTreeControl : UGContainer
    {
        #region Structures

        /// <summary>
        /// Immutable bundle of the source node, the created node and the name, so the three travel
        /// as one value.
        /// </summary>
        private struct CreateFolderStruct
        {
            public readonly UGTreeNode CreatedNode;
            public readonly string Name;
            public readonly UGTreeNode SourceNode;

            public CreateFolderStruct(UGTreeNode sourceNode, UGTreeNode createdNode, string name)
            {
                SourceNode = sourceNode;
                CreatedNode = createdNode;
                Name = name;
            }
        }

        /// <summary>
        /// Only the new name is stored apart; id, comment and update time are read from NodeInfo
        /// through the properties below.
        /// </summary>
        private struct RenameFolderStruct
        {
            public readonly NodeInfo NodeInfo;
            public readonly string Name;

            public RenameFolderStruct(NodeInfo nodeInfo, string name)
            {
                NodeInfo = nodeInfo;
                Name = name;
            }

            // The names under which the tree's RenameFolder notification reads the rename.
            public ObjId ObjId => NodeInfo.Description.obj_id;
            public string NewName => Name;
            public string NewComment => NodeInfo.Comment;
            public DateTime UpdateTimeLocal => NodeInfo.UpdateTimeLocal;
        }

        /// <summary>
        /// Fields are public and writable; Search is false unless set after construction.
        /// </summary>
        public struct RemoveItemStruct
        {
            public ObjId NodeId;
            public IdSubId ItemId;

            public RemoveItemStruct(ObjId nodeId, IdSubId itemId)
            {
                NodeId = nodeId;
                ItemId = itemId;
            }

            /// <summary>True when the item is removed from a search list; the senders remove items of folders.</summary>
            public bool Search;

            /// <summary>The id of the removed item, with its folder as parent.</summary>
            public ObjId ObjId => new ObjId { Id = ItemId.Id, SubId = ItemId.SubId, Parent = NodeId };
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Accepts either a RelatedSearch, which yields a root with children, or a single NodeInfo,
        /// which yields a lone root; any other object adds nothing.
        /// </summary>
        private void AddSqlSearchNodes(object obj)
        {
            try
            {
                SqlSearchController.RelatedSearch r = obj as SqlSearchController.RelatedSearch;
                if (r != null)
                {
                    NodeInfo rootNode = null;
                    // The root is the received node whose parent Id and SubId match the source
                    // node; if several match, the last one wins.
                    foreach (NodeInfo ni in r.ReceivedNodes)
                    {
                        if (ni.Description.Parent.Id == r.SourceNode.Description.Id &&
                            ni.Description.Parent.SubId == r.SourceNode.Description.SubId)
                        {
                            rootNode = ni;
                        }
                    }
                    // Without a root no node is added, so a partial tree is never built.
                    if (rootNode == null)
                    {
                        Log(LogType.FileOnly, "AddSqlSearchNodes - can't find rood node.");
                        return;
                    }
                    UGTreeNode root = NodeTree.AddDrSqlSearchNode(
                        null,
                        rootNode,
                        true,
                        false);
                    root.ControlOwned = r.ControlOwned;
                    mPublisher.SqlSearchList.Add(
                        new IdSubId(root.NodeInfo.Description.Id, root.NodeInfo.Description.SubId),
                        root);
                    // Every other received node becomes a child of the root; comparing obj_id
                    // keeps the root from being added twice.
                    foreach (NodeInfo ni in r.ReceivedNodes)
                    {
                        if (ni.Description.obj_id != rootNode.Description.obj_id)
                        {
                            UGTreeNode node = NodeTree.AddDrSqlSearchNode(
                                root,
                                ni,
                                false,
                                false);
                            node.ControlOwned = r.ControlOwned;
                            mPublisher.SqlSearchList.Add(
                                new IdSubId(node.NodeInfo.Description.Id, node.NodeInfo.Description.SubId),
                                node);

                        }
                    }
                    root.Select();
                }

                NodeInfo treeNode = obj as NodeInfo;
                if (treeNode != null)
                {
                    UGTreeNode root = NodeTree.AddDrSqlSearchNode(
                        null,
                        treeNode,
                        true,
                        true);
                    // A lone search node takes its owner from its SearchId, cast straight to
                    // ControlOwned.
                    root.ControlOwned = (ControlOwned)treeNode.SearchId;
                    mPublisher.SqlSearchList.Add(
                        new IdSubId(root.NodeInfo.Description.Id, root.NodeInfo.Description.SubId),
                        root);
                    root.Select();
                }
            }
            catch (Exception ex)
            {
                // Nodes added before a failure stay in the tree and in SqlSearchList.
                Log(LogType.FileOnly, "AddSqlSearchNodes Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void drSqlShowScriptToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                UGPreviewTab.ShowTreePreview = true;
                var drTreeNode = (UGTreeNode) NodeTree.SelectedNode;
                // Data is not requested again when this node was the last real preview request;
                // the tree preview is only switched on.
                if (_lastRequestedPreviewNode == drTreeNode)
                {
                    // already selected
                    mPublisher.Notify(UGCommand.SetTreePreview, null, ControlOwned.ToString());
                    return;
                }
                RequestPreview(drTreeNode, false);
            }
            catch (Exception ex)
            {
                Log(LogType.FileOnly, "drSqlShowScriptToolStripMenuItem_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion
        #region Properties
        // ReSharper disable once InconsistentNaming
        public static List<IconID> IconListEs = new List<IconID>();
        /// <summary>
        /// Because &amp;&amp; binds before ||, a table or search node is refused when the control
        /// is owned non-negatively with the SQL library ready, or when the node comes from
        /// SqlServer. For example, owner -1, source SqlServer, table node gives false, while any
        /// node gives true once ShowTreePreview is set.
        /// </summary>
        private bool NeedShowPreview(UGTreeNode node)
        {
            bool res = true;
            if (UGPreviewTab.ShowTreePreview)
            {
                return true;
            }
            if ((int)ControlOwned >= 0 && UGController.IsSqlDllInited || node.NodeInfo.ObjectSource == ObjectSourcesTypes.SqlServer)
            {
                if (UGTree.NodeIsTable(node)
                    || UGTree.NodeIsSearch(node))
                {
                    res = false;
                }
            }
            return res;
        }
        /// <summary>
        /// Fake requests fetch data without becoming the last requested node, so the click
        /// handler's repeat check only sees real requests.
        /// </summary>
        private void RequestPreview(UGTreeNode node, bool fake)
        {
            if (NeedShowPreview(node))
            {
                if (!fake)
                {
                    _lastRequestedPreviewNode = node;
                }
                mPublisher.GetDataNode(node.NodeInfo.Description.obj_id, true, fake, node.NodeInfo.ObjectSource);
            }
            else
            {
                // A node that needs no preview clears the current object and closes any open
                // preview.
                mPublisher.CurrentPreviewedObject = null;
                mPublisher.Notify(UGCommand.ClosePreview, null, ControlOwned.ToString());
            }
        }
        #endregion

        private void newMailboxToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // Acts on the node the context menu was opened on, not the selected node, and
            // addresses the owner's Destination.
            mPublisher.Notify(UGCommand.NewMailbox, _lastContextMenuNode.NodeInfo.Description.obj_id, ControlOwned.Destination.ToString());
        }
    }
}
