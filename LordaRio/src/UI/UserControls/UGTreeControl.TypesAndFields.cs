using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// The members that the other parts of the tree control call.
    /// </summary>
    public partial class UGTreeControl : UGContainer
    {
        #region Types

        /// <summary>State image index of a tree node check box.</summary>
        private enum UGTreeControlState
        {
            UNCHECKED = 0,
            CHECKED = 1,
            HALF = 2
        }

        /// <summary>Progress marks of a status message; BUSY steps the "getting items" progress by one.</summary>
        private enum XmlStatusMark
        {
            BUSY = -4
        }

        /// <summary>Compares two objects by the value of one named property or field.</summary>
        private class FieldEqualityComparer<T> : EqualityComparer<T>
        {
            private readonly string _name;

            public FieldEqualityComparer(string name)
            {
                _name = name;
            }

            public override bool Equals(T x, T y)
            {
                return Equals(GetValue(x), GetValue(y));
            }

            public override int GetHashCode(T obj)
            {
                var value = GetValue(obj);
                return value == null ? 0 : value.GetHashCode();
            }

            private object GetValue(T obj)
            {
                if (obj == null)
                    return null;
                var property = typeof(T).GetProperty(_name);
                return property != null ? property.GetValue(obj, null) : typeof(T).GetField(_name).GetValue(obj);
            }
        }

        #endregion

        #region Fields and properties

        private UGTreeNode _noSearchResultsNode;
        private Label _lbElementsCount;

        /// <summary>The export-mode toggle of a live source tree.</summary>
        public CheckBox ExportModeButton { get; } = new CheckBox { Appearance = Appearance.Button };

        /// <summary>Caption before the number of checked elements, e.g. "Checked elements (".</summary>
        private static string ElementsCount
        {
            get { return ProductManager.ReadResource("App/Strings/UGTreeControl/ElementsCount"); }
        }

        /// <summary>The line under the tree with the number of checked elements; hidden while empty.</summary>
        private Label lbElementsCount
        {
            get
            {
                if (_lbElementsCount == null)
                {
                    _lbElementsCount = new Label { Dock = DockStyle.Bottom, AutoSize = true, Visible = false };
                    _lbElementsCount.TextChanged += (s, e) => _lbElementsCount.Visible = _lbElementsCount.Text.Length > 0;
                    Controls.Add(_lbElementsCount);
                }
                return _lbElementsCount;
            }
        }

        /// <summary>The status node of a search that found nothing; one per tree.</summary>
        private UGTreeNode NoSearchResultsNode
        {
            get
            {
                return _noSearchResultsNode ?? (_noSearchResultsNode = new UGTreeNode(NoSearchResultsNodeText,
                    new NodeInfo { Description = { obj_id = NodeTree.CreateObjId(UGTree.NoSearchResults) } })
                    { IsFake = true, ImageIndex = 1, SelectedImageIndex = 1 });
            }
        }

        /// <summary>True while the search shown in this tree is running.</summary>
        private bool IsSearchInProgress
        {
            get
            {
                var props = mPublisher.Request(UGCommand.GetSearchProperties, (int)ControlOwned) as SearchProperties;
                return props != null && props.Status == SearchProperties.SearchStatuses.InProgress;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Empties the tree and forgets what was learnt about the shown source, so the next root
        /// starts a new tree.
        /// </summary>
        private void Clear()
        {
            foreach (UGTreeNode node in NodeTree.Nodes)
            {
                RemoveNodeFromNodeCache(node);
            }
            NodeTree.Nodes.Clear();
            NodeTree.RootNode = null;
            NodeTree.TreeRootIdList.Clear();
            NodeTree.ServersIdList.Clear();
            NodeTree.ClearCheckedCount();
            _requestedSubLayers.Clear();
            _listMissNodes.Clear();
            _selectedNodes.Clear();
            _lastLoadedDataNode = null;
            lbElementsCount.Text = "";
        }

        /// <summary>Adds the node at the top level of the tree as one of its roots.</summary>
        private void addSearchRootNode(UGTreeNode node)
        {
            if (!NodeTree.TreeRootIdList.Contains(node.NodeInfo.Description.Id))
            {
                NodeTree.TreeRootIdList.Add(node.NodeInfo.Description.Id);
            }
            NodeTree.ControlAdd(null, new List<UGTreeNode> { node }, false);
        }

        /// <summary>Makes the node the root of this search tree.</summary>
        private void AddSearchRoot(UGTreeNode node)
        {
            addSearchRootNode(node);
            NodeTree.RootNode = node;
            SetControlCaption();
        }

        /// <summary>Shows the number of checked elements under the tree.</summary>
        private void SetControlCaption()
        {
            long count = NodeTree.ConstructCheckedElementsCnt();
            lbElementsCount.Text = count == 0 ? "" : ElementsCount + count + ")";
        }

        /// <summary>Checks the node with the id for export, or takes the check off.</summary>
        private void DoExport(ObjId id, bool export)
        {
            NodeTree.SetNodeState(NodeTree.FindNode(id), export);
        }

        /// <summary>Checks the whole root: everything is to be saved.</summary>
        private void OnCheckRoot()
        {
            NodeTree.SetNodeState(NodeTree.GetRootNode(), true);
        }

        /// <summary>The engine started a recovery by itself: it recovers the whole source.</summary>
        private void OnStartRecoveryNotifyGot()
        {
            OnCheckRoot();
        }

        /// <summary>The engine session ended: the tree cannot load more, which its root shows.</summary>
        private void OnLogOutNotify()
        {
            NodeTree.AddProcessingNode(ProcessingNodeStatus.ConnectionBreak);
        }

        /// <summary>Parsing still runs: the source root shows its processing node again.</summary>
        private void OnAddProcessingNode()
        {
            if (ControlOwned == ControlOwned.Source)
            {
                NodeTree.AddProcessingNode(ProcessingNodeStatus.Processing);
            }
        }

        /// <summary>A page move shows the new search results of the selected node as viewed.</summary>
        private void OnUpdatePageNavigation()
        {
            UpdateViewedItemsCount(NodeTree.GetSelectedNode());
        }

        /// <summary>WaitCallback: keeps the check of a list item in its node's loaded items.</summary>
        private void SetNodeItemCheck(object state)
        {
            CheckElement((ItemInfo)state);
        }

        /// <summary>Width of the icon drawn before a node text; the same for either direction.</summary>
        private int GetRecoverIconWidth(ControlOwned direction)
        {
            return NodeTree.ImageList == null ? 0 : NodeTree.ImageList.ImageSize.Width;
        }

        /// <summary>The time a search was made, as it follows the search caption.</summary>
        private static string GetTimestamp(DateTime time)
        {
            return " (" + time.ToString("g") + ")";
        }

        /// <summary>Adds the mailboxes of the tree root with the id that are expanded or checked.</summary>
        private void GetExpandedOrCheckedMailboxes(ulong rootId, List<UGTreeNode> res)
        {
            var root = NodeTree.FindNode(rootId);
            if (root == null)
                return;
            var nodes = new List<UGTreeNode> { root };
            foreach (UGTreeNode child in root.Nodes)
                nodes.Add(child);
            foreach (var node in nodes)
            {
                if (UGTree.NodeIsMailbox(node) && (node.IsExpanded || node.StateImageIndex > 0) && !res.Contains(node))
                    res.Add(node);
            }
        }

        #endregion
    }
}
