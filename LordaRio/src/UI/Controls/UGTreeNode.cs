global using NodeIconID = AsyncClient.DataTypes.Enums.IconID;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A node of the source, destination or search tree. It wraps the engine's NodeInfo (the same
    /// object, callers change it in place) and keeps the load, count and check state of the node.
    /// The check state lives in StateImageIndex: 0 unchecked, 1 checked, 2 mixed.
    /// </summary>
    public class UGTreeNode : TreeNode
    {
        #region Constructors

        /// <summary>
        /// A node showing text for the given engine node. Name keeps the text without counters.
        /// </summary>
        public UGTreeNode(string text, NodeInfo info) : base(text)
        {
            Name = text;
            NodeInfo = info;
        }

        /// <summary>
        /// A node known only by its id so far (a tree root or a search path node); its NodeInfo
        /// and text are filled in later.
        /// </summary>
        public UGTreeNode(DataId id, NodeIconID iconId, CheckState state)
            : this(string.Empty, new NodeInfo { Description = { Id = id.Id, RootId = id.RootId, SubId = id.SubId } })
        {
            NodeIconID = iconId;
            ImageIndex = SelectedImageIndex = (int)iconId + UGTree.ImageOffset;
            StateImageIndex = state == CheckState.Checked ? 1 : state == CheckState.Indeterminate ? 2 : 0;
        }

        #endregion

        #region Data

        /// <summary>The engine node this tree node shows.</summary>
        public NodeInfo NodeInfo { get; set; }

        /// <summary>The key of the node in the tree's node cache.</summary>
        public DataId NodeId => NodeInfo.Description.Key;

        /// <summary>An int key of the node, used by the maps of selected nodes.</summary>
        public int NodeIntId => NodeId.GetHashCode();

        public NodeIconID NodeIconID { get; set; }

        /// <summary>The view (source, destination, search) that owns the node.</summary>
        public ControlOwned ControlOwned { get; set; }

        public SubView CountType => NodeInfo.CountType;

        /// <summary>The mailbox GUID XML of a live-server mailbox.</summary>
        public string GuidXml { get; set; }

        /// <summary>The script that creates this SQL object.</summary>
        public string SqlScript { get; set; }

        /// <summary>The keys of this SQL table, parsed from the engine's keys XML.</summary>
        public SqlSearchController.KeysXml KeysXml { get; set; }

        /// <summary>The nodes a search root searched in.</summary>
        public List<UGTreeNode> SearchNodes { get; } = new List<UGTreeNode>();

        #endregion

        #region State flags

        public bool AllNodesGot;
        public bool NodesAsked;
        public bool ItemsAsked;
        public bool ItemsCountGot;
        public bool SubnodesCountGot;
        public bool OneItemGot;
        public bool HasPreview;
        public bool HasNextPage;
        /// <summary>True for status and placeholder nodes that stand for no engine object.</summary>
        public bool IsFake;
        public bool IsSearchScopeUserDefined;
        public bool GotWebException;
        public bool KeysXmlRequested;
        public bool WaitForPreview;
        public bool WasCollapsed;
        public bool ContextMenuAllowed = true;

        /// <summary>The check state (StateImageIndex) the node had before it became mixed.</summary>
        public int StateBeforeUnknown;

        /// <summary>The last page asked for; -1 while none was.</summary>
        public int LastRequstedPage = -1;

        #endregion

        #region Counters

        /// <summary>Items the engine reports for the node; -1 when unknown.</summary>
        public long TotalItemsCount;
        public int TotalNodesCount;
        /// <summary>Items received so far (see <see cref="AddItemInfo"/>).</summary>
        public uint ItemsCount;
        public long CheckedItemsCount;
        public long ViewedItemsCount;
        public int AdditionalItemsCount;

        public bool HasItems => TotalItemsCount > 0;

        /// <summary>Expands or collapses the node; reads whether it is expanded.</summary>
        public bool Expanded
        {
            get { return IsExpanded; }
            set
            {
                if (value)
                {
                    Expand();
                }
                else
                {
                    Collapse();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Keeps an item that arrived for this node. An item already held keeps its stored copy
        /// (and so its check state); only a new one counts towards ItemsCount.
        /// </summary>
        /// <returns>True when the item was new.</returns>
        public bool AddItemInfo(ItemInfo item)
        {
            var key = new IdSubId(item.Description.Id, item.Description.SubId);
            lock (NodeInfo.Items)
            {
                if (NodeInfo.Items.ContainsKey(key))
                {
                    return false;
                }
                NodeInfo.Items.Add(key, item);
            }
            ItemsCount++;
            return true;
        }

        /// <summary>
        /// True when the node or a node below it has items, or when subnodes are announced but not
        /// all loaded yet (they may have items).
        /// </summary>
        public bool HasItemsIncludeSubnodes()
        {
            if (TotalItemsCount > 0 || !AllNodesGot && TotalNodesCount > 0)
            {
                return true;
            }
            return Nodes.OfType<UGTreeNode>().Any(n => !n.IsFake && n.HasItemsIncludeSubnodes());
        }

        /// <summary>Compares the ids (Id, RootId, SubId) of the node and the object.</summary>
        public bool EqualsId(BaseId id)
        {
            return id != null && NodeInfo.Description.base_id == id;
        }

        public bool EqualsId(UGTreeNode node)
        {
            return node != null && EqualsId(node.NodeInfo.Description.base_id);
        }

        /// <summary>Makes this node the selected node of its tree.</summary>
        public void Select()
        {
            if (TreeView != null)
            {
                TreeView.SelectedNode = this;
            }
        }

        /// <summary>True when the given node, or a node with the given id, lies below this node.</summary>
        public bool GetNode(UGTreeNode node, DataId id)
        {
            foreach (UGTreeNode child in Nodes)
            {
                if (child == node || Equals(child.NodeId, id) || child.GetNode(node, id))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The names from the first level below the root down to this node, joined by the tree's
        /// path separator; the root itself gives its own name.
        /// </summary>
        public string FullPathNoRoot
        {
            get
            {
                if (Parent == null)
                {
                    return Name;
                }
                var names = new List<string>();
                for (TreeNode node = this; node.Parent != null; node = node.Parent)
                {
                    names.Insert(0, node.Name);
                }
                return string.Join(TreeView?.PathSeparator ?? "\\", names);
            }
        }

        #endregion
    }

    /// <summary>The placeholder shown while a refreshed node reloads.</summary>
    public class UGWaitNode : UGTreeNode
    {
        public UGWaitNode() : base(UGTreeControl.ProcessingText, new NodeInfo { Description = { Id = UGTree.Process } })
        {
            IsFake = true;
        }
    }
}
