/*
 * A TreeView subclass shows a hierarchy of NodeInfo records as UGTreeNode items, indexes them in
 * NodeCache, and keeps a three-way check state in each node's StateImageIndex (0 unchecked, 1
 * checked, 2 mixed). Nodes arrive through AddElement, AddProcessingNode and AddDrSqlSearchNode,
 * which may run off the UI thread: ControlAdd sets icons and cache entries first, then marshals
 * insertion, counters and inherited checks onto the UI thread. Placeholder children carrying the
 * reserved ids Process, FakeElem or NoSearchResults stand in while real children load, and are
 * removed when those children arrive. Mouse clicks and the Space key go through SetNextState or
 * SetNodeState, which push a state down with SetChildStates, report it with SendNodeCheckState and
 * recompute ancestors with SetParentState. Running totals of checked nodes, folders, mailboxes and
 * items live in properties and are sent to the controller given to SetController, which the
 * notifying paths expect to be set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using Microsoft.API;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using MyVisualStyleApp;
using Control = System.Windows.Forms.Control;

namespace LordaRio.UI.Controls
{
    public class UGTree : TreeView
    {
        /// <summary>
        /// Standard Win32 TreeView values used by HideCheckBox: TVM_SETITEM is TV_FIRST + 63
        /// (0x113F), and sending it with mask TVIF_STATE, stateMask TVIS_STATEIMAGEMASK and state 0
        /// clears the item's state image, so no check box is drawn for it.
        /// </summary>
        private const int TVIF_STATE = 0x8;
        private const int TVIS_STATEIMAGEMASK = 0xF000;
        private const int TV_FIRST = 0x1100;
        private const int TVM_SETITEM = TV_FIRST + 63;
        /// <summary>
        /// Key-to-node index behind the FindNode lookups. ControlAdd and AddDrSqlSearchNode add to
        /// it and RemoveNodeFromCache removes whole subtrees. The fake children that AddSubCount
        /// and ControlAdd's per-child loop insert straight into node.Nodes are not put here, so
        /// only the FindNode overload that walks a TreeNodeCollection can reach them.
        /// </summary>
        public readonly NodeMap NodeCache = new NodeMap();
        /// <summary>
        /// Held inside AddSubCount's delegate so the test for an empty child list and the insertion
        /// of the fake child happen as one step.
        /// </summary>
        private readonly object _lockObj = new object();       
        public readonly Dictionary<UGTreeNode, int> OriginalNodesChecks = new Dictionary<UGTreeNode, int>();

        /// <summary>
        /// Last placeholder created by AddProcessingNode. DeleteRootProcessingNode removes it once
        /// real children are inserted under the same parent.
        /// </summary>
        private UGTreeNode _rootProcessingNode;
        /// <summary>
        /// Ids of nodes that ControlAdd expands right after insertion; only the first node of each
        /// inserted batch is tested against this list.
        /// </summary>
        public readonly List<ulong> TreeRootIdList = new List<ulong>();
        /// <summary>
        /// Membership list read by NodeIsServer, matched against Description.Id.
        /// </summary>
        public readonly List<ulong> ServersIdList = new List<ulong>();
        /// <summary>
        /// The theme handle is opened once by CreateStateImageList and reused by later calls;
        /// _isThemeOpened is set after the themed images are built.
        /// </summary>
        private bool _isThemeOpened = false;
        private IntPtr _themePtr = IntPtr.Zero;

        /// <summary>
        /// Reserved ids at the top of the ulong range (MaxValue, MaxValue - 1, MaxValue - 2) mark
        /// placeholder nodes, and code throughout compares Description.Id against them to tell
        /// placeholders from real objects. Root (1) is the id that IsFirstLevelNode and ControlAdd
        /// expect on the top node.
        /// </summary>
        public const ulong Process = ulong.MaxValue;
        public const ulong FakeElem = 0xFFFFFFFFFFFFFFFE;
        public const ulong NoSearchResults = 0xFFFFFFFFFFFFFFFD;
        public const ulong Root = 1;

        /// <summary>
        /// Added to every NodeInfo.IconId to get an ImageList index. Because it is static, every
        /// UGTree instance shares the same value.
        /// </summary>
        public static int ImageOffset = 0;

        private UGController mPublisher;

        /// <summary>
        /// Compared with ordered operators (&gt; Source, &gt;= Source) as well as equality, so the
        /// declaration order of the ControlOwned values affects which trees get refresh
        /// notifications, stop checks and in-place relabelling.
        /// </summary>
        public ControlOwned ControlOwned { get; set; }

        /// <summary>
        /// Node under the pointer at mouse down. OnMouseClick ignores a release over a different
        /// node, so pressing on one row and releasing on another toggles nothing.
        /// </summary>
        public TreeNode MouseDownNode;
        public int ServerImageIndex;
        /// <summary>
        /// Switches several behaviours: label clicks toggle checks only in a dialog tree, Tab moves
        /// focus to the form's second control, and ListFillCompleted and guid requests are skipped.
        /// </summary>
        public bool DialogTree { get; set; }
        public UGTreeNode RootNode;

        /// <summary>
        /// When false, SendNodeCheckState returns at once, and SetParentState skips its top-node
        /// branch that rebuilds the checked totals.
        /// </summary>
        public bool RememberChecks = true;
        public UGTreeNode EditedNode { get; set; }
        /// <summary>
        /// When true, OnMouseClick returns right after base processing, so mouse clicks never
        /// change check states.
        /// </summary>
        public bool FromES { get; set; }

        /// <summary>
        /// In LightMode the check setters skip SendNodeCheckState and use SetParentStateLight in
        /// place of SetParentState, and AddItemsCount does not copy the item total into
        /// CheckedItemsCount for checked nodes.
        /// </summary>
        public bool LightMode { get; set; }

        public bool RootGuidRequested { get; set; }

        /// <summary>
        /// These totals are rebuilt from scratch by SetParentState's top-node branch
        /// (ClearCheckedCount, then FillCheckedElementsList). ControlAdd, AddSubCount and
        /// AddDrSqlSearchNode also add to them one at a time. ConstructCheckedElementsCnt copies
        /// them into the FillCheckedElementsCount payload.
        /// </summary>
        public int CheckedFoldersCount { get; private set; }

        public int CheckedItemsCount { get; set; }

        public int CheckedMailboxesCount { get; private set; }

        public int CheckedNodesCount { get; private set; }

        public int CheckObjectsCount { get; private set; }

        public int ThirdStateMailboxesCount { get; private set; }

        public bool StopHookMouseWheel { get; set; }

        /// <summary>
        /// Set to true only for the span of the programmatic Sort in SortTree and the Expand and
        /// select in AddDrSqlSearchNode, then reset to false.
        /// </summary>
        public bool SkipAfterExpandEvent;

        /// <summary>
        /// Gate for SetNextState, SetNodeState and UnselectExportedNode, which do nothing while it
        /// is false. EnableCheckboxes sets it.
        /// </summary>
        public bool EnableCheckBoxProcessing { get; set; }

        /// <summary>
        /// LockCheckObj serialises the three state-changing entry points. NodesLockObj is held by
        /// AddItemsCount around AddSubCount when lockNodes is true.
        /// </summary>
        public readonly object LockCheckObj = new object();
        public readonly object NodesLockObj = new object();
        /// <summary>
        /// While true, the private Invoke overloads spin on a worker thread before marshalling.
        /// OnHandleCreated resets it to false.
        /// </summary>
        public bool WaitHandle { get; set; }

        public delegate void EmptyDel();

        /// <summary>
        /// AllPaintingInWmPaint with OptimizedDoubleBuffer, together with the swallowed
        /// WM_ERASEBKGND in WndProc and WS_EX_COMPOSITED in OnHandleCreated, makes painting happen
        /// in one buffered pass. OwnerDrawText sends label drawing to OnDrawNode. Sorted with
        /// NodeSorter makes each Nodes.Add insert at the sorter's position rather than at the end.
        /// </summary>
        public UGTree()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DrawMode = TreeViewDrawMode.OwnerDrawText;
            TreeViewNodeSorter = new NodeSorter();
            Sorted = true;
        }

        /// <summary>
        /// Prefixes each message with the tree's ControlOwned value, so output from trees with
        /// different ControlOwned values can be told apart.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[UGTree][{0}]{1}", ControlOwned, text), false);
        }

        /// <summary>
        /// On a worker thread this spins while WaitHandle is true, then blocks in Control.Invoke
        /// until the UI thread has run the delegate. On the UI thread Control.Invoke runs it
        /// inline. The cast to Delegate selects Control.Invoke(Delegate) rather than calling this
        /// overload again.
        /// </summary>
        private void Invoke(EmptyDel del)
        {
            if (InvokeRequired)
            {
                while (WaitHandle)
                {
                    // ignored;
                }
            }

            Invoke((Delegate) del);
        }

        /// <summary>
        /// Same wait-then-marshal path for MethodInvoker delegates. Here too the cast to Delegate
        /// keeps the call from recursing into this overload.
        /// </summary>
        private void Invoke(MethodInvoker del)
        {
            if (InvokeRequired)
            {
                while (WaitHandle)
                {
                    // ignored;
                }
            }

            Invoke((Delegate) del);
        }

        /// <summary>
        /// The WaitHandle reset and the composited style are applied in a try block, so a failure
        /// is logged and base.OnHandleCreated still runs.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            try
            {
                WaitHandle = false;
                var dwExStyle = Win32.GetWindowLong(this.Handle, Constants.GWL_EXSTYLE);
                dwExStyle |= 0x02000000; // WS_EX_COMPOSITED
                Win32.SetWindowLong(this.Handle, Constants.GWL_EXSTYLE, dwExStyle);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnHandleCreated Error: " + ex.Message + " " + ex.StackTrace);
            }

            base.OnHandleCreated(e);
        }

        /// <summary>
        /// Every node in the top-level Nodes collection has a null Parent, so this returns the
        /// first top-level node, or null when the tree is empty.
        /// </summary>
        public UGTreeNode GetRootNode()
        {
            foreach (UGTreeNode node in this.Nodes)
            {
                if (node.Parent == null)
                {
                    return node;
                }
            }
            return null;
        }

        public void SetController(UGController controller)
        {
            mPublisher = controller;
        }

        /// <summary>
        /// Disabling drops the state images and clears the native state image of the top node and
        /// its direct children only; deeper nodes are not touched. Enabling rebuilds the images. In
        /// both cases the processing flag is set last.
        /// </summary>
        public void EnableCheckboxes(bool enable)
        {
            if (!enable)
            {
                StateImageList = null;

                var rootNode = GetRootNode();
                if (rootNode != null)
                {
                    HideCheckBox(rootNode);
                    foreach (UGTreeNode node in rootNode.Nodes)
                    {
                        HideCheckBox(node);
                    }
                }
            }            
            else
            {
                CreateStateImageList();
            }
            EnableCheckBoxProcessing = enable;
        }

        /// <summary>
        /// Wraps the list overload. It returns null when the list result is null or empty, and
        /// otherwise the first node, which can be an existing node with the same id.
        /// </summary>
        public UGTreeNode AddElement(NodeInfo node, bool fromEs = false)
        {
            var result = AddElement(new List<NodeInfo> { node }, fromEs);
            return result == null || result.Count == 0 ? null : result[0];
        }

        /// <summary>
        /// All nodes in a batch are treated as children of the first node's parent. The one
        /// exception is a single node whose Parent equals a default ObjId: it becomes the top node
        /// and RootNode. Any other batch whose parent is not cached is logged and rejected with
        /// null.
        /// </summary>
        public List<UGTreeNode> AddElement(List<NodeInfo> nodes, bool fromEs = false)
        {
            var newNodes = new List<UGTreeNode>();
            if (nodes == null || nodes.Count == 0)
            {
                return null;
            }

            // The parent is looked up from nodes[0] only, through NodeCache, so a parent that is
            // not cached stops the whole batch.
            var parentNode = FindNode(nodes[0].Description.Parent);
            if (parentNode == null && !(nodes.Count == 1 && nodes[0].Description.Parent == new ObjId()))
            {
                Log(LogType.Error, "The parent node is not found: " + nodes[0].Name);
                return null;
            }

            foreach (var node in nodes)
            {
                // ReSharper disable once PossibleNullReferenceException
                var newNode = new UGTreeNode(node.Name, node);
                // Outside the fromEs path the node starts with state image 0 (unchecked); with
                // fromEs the default StateImageIndex is kept.
                if (!fromEs)
                {
                    newNode.StateImageIndex = 0;
                }

                // A node whose id is already cached is not added again. A single-node call returns
                // the existing node, while inside a batch the duplicate is skipped and the rest go
                // on.
                var nodeWithSameId = FindNode(node.Description.obj_id);
                if (nodeWithSameId != null)
                {
                    if (nodes.Count != 1)
                    {
                        continue;
                    }
                    return new List<UGTreeNode> {nodeWithSameId};
                }

                // Top-node case: inserted at the top level through ControlAdd, recorded as
                // RootNode and returned at once.
                if (nodes.Count == 1 && nodes[0].Description.Parent == new ObjId())
                {
                    newNodes.Add(newNode);
                    ControlAdd(null, newNodes, false);
                    RootNode = newNode;
                    return newNodes;
                }

                // ReSharper disable once PossibleNullReferenceException
                newNode.Checked = parentNode.Checked;
                // When a Process node arrives and the parent has exactly one child, that child is
                // rewritten in place (image, name, text, NoFolderNode, id) instead of adding a
                // row, and the parent is marked fully loaded. The returned newNode is never
                // inserted. The rewrite runs on the UI thread.
                if (newNode.NodeInfo.Description.Id == Process && parentNode.Nodes.Count == 1)
                {
                    MethodInvoker del = () =>
                    {
                        parentNode.Nodes[0].ImageIndex = newNode.NodeInfo.IconId + ImageOffset;
                        parentNode.Nodes[0].SelectedImageIndex = newNode.NodeInfo.IconId + ImageOffset;
                        ((UGTreeNode)parentNode.Nodes[0]).NodeInfo.Name = newNode.NodeInfo.Name;
                        parentNode.Nodes[0].Text = newNode.Text;
                        parentNode.AllNodesGot = true;
                        ((UGTreeNode)parentNode.Nodes[0]).NodeInfo.NoFolderNode = newNode.NodeInfo.NoFolderNode;

                        ((UGTreeNode)parentNode.Nodes[0]).NodeInfo.Description.obj_id = newNode.NodeInfo.Description; //To process node
                    };

                    if (InvokeRequired)
                        Invoke(del);
                    else
                        del();

                    newNodes.Add(newNode);
                    return newNodes;
                }
                newNodes.Add(newNode);
            }

            // Real children are inserted first. RemoveFakeNode then queues the placeholder's
            // removal with BeginInvoke, so the removal runs after the insertion that ControlAdd
            // has already carried out.
            ControlAdd(parentNode, newNodes, false);
            RemoveFakeNode(parentNode);          
            return newNodes;
        }   

        /// <summary>
        /// Searches only the parent's direct children (no recursion), matching base_id against an
        /// ObjId whose Id is FakeElem and whose other fields are default. The removal is queued, so
        /// callers return before the node is gone.
        /// </summary>
        private void RemoveFakeNode(UGTreeNode parent)
        {
            var objId = this.CreateObjId(FakeElem);
            var processingNode = this.FindNode(objId, parent.Nodes, false);
            if (processingNode != null)
            {
                BeginInvoke((MethodInvoker) processingNode.Remove);
            }
        }

        /// <summary>
        /// Nodes with ObjectsCount below 0 are skipped. For others the count goes to the counter
        /// named by CountType and the other counter gets 0. For example, SubNode with ObjectsCount
        /// 5 calls AddSubCount(node, 5, true) and then AddItemsCount(node, 0, false).
        /// </summary>
        public void AddCounters(List<UGTreeNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.NodeInfo.ObjectsCount >= 0)
                {
                    if (node.NodeInfo.CountType == SubView.SubNode)
                    {
                        AddSubCount(node, node.NodeInfo.ObjectsCount, true);
                        AddItemsCount(node, 0, false);
                    }
                    else if (node.NodeInfo.CountType == SubView.Item)
                    {
                        AddSubCount(node, 0, true);
                        AddItemsCount(node, node.NodeInfo.ObjectsCount, false);
                    }
                }
            }
        }

        /// <summary>
        /// Looks the node up by id through NodeCache and does nothing when it isn't cached.
        /// </summary>
        public void AddSubCount(BaseId obj, int count, bool isSubnodesCount)
        {
            var node = FindNode(obj);
            if (node != null)
            {
                AddSubCount(node, count, isSubnodesCount);
            }
        }


        /// <summary>
        /// With isSubnodesCount it records TotalNodesCount, updates AllNodesGot, may raise the
        /// checked-object total, and adds or removes the fake child. In both modes it then rebuilds
        /// the counter in the label when the count kind matches CountType.
        /// </summary>
        public void AddSubCount(UGTreeNode node, int count, bool isSubnodesCount)
        {
            if (isSubnodesCount)
            {
                var oldCount = node.TotalNodesCount;
                node.TotalNodesCount = count;
                if (node.NodeInfo.CountType != SubView.None)
                {
                    // Example: a total of 3 with 3 loaded children sets AllNodesGot; a total of 3
                    // with 1 child clears it; a total of 0 leaves the flag as it was.
                    if (node.TotalNodesCount == node.Nodes.Count && node.TotalNodesCount > 0)
                    {
                        node.AllNodesGot = true;
                    }
                    else
                    {
                        if (node.TotalNodesCount > 0)
                        {
                            node.AllNodesGot = false;
                        }
                    }
                    // A checked first-level node, while the Sql library is initialised, adds the
                    // new count to CheckObjectsCount and reports the totals. The oldCount != count
                    // test means a repeated call with the same count adds nothing; going from 0 to
                    // 12 adds 12.
                    if (node.StateImageIndex == 1 && UGController.IsSqlDllInited && IsFirstLevelNode(node) && count > 0 &&
                        oldCount != count)
                    {
                        CheckObjectsCount += count;
                        var fFillCheckElemCount = ConstructCheckedElementsCnt();

                        MethodInvoker del = () => mPublisher.Notify(UGCommand.FillCheckedElementsCount, fFillCheckElemCount, "");
                        if (InvokeRequired)
                            Invoke(del);
                        else
                            del();
                    }                   
                }
                // A node with a positive count and no children gets a fake child carrying
                // ProcessingText, which gives it an expand button before its real children load.
                MethodInvoker addFakeDel = () =>
                {
                    lock (_lockObj)
                    {
                        if (count > 0 && node.Nodes.Count == 0)
                        {
                            var newElem = CreateFakeNodeInfo(node.NodeInfo.Description.obj_id);
                            var processingNode = new UGTreeNode(UGTreeControl.ProcessingText, newElem);
                            node.Nodes.Add(processingNode);
                        }
                    }
                };
                if (InvokeRequired)
                    Invoke(addFakeDel);
                else
                    addFakeDel();

                // With a count of 0 the fake child is removed, and the node can no longer be
                // expanded.
                if (count == 0)
                {
                    RemoveFakeNode(node);
                }

                node.SubnodesCountGot = true;
            }
            // For an Item-typed node, a subnode-count call returns here, so only item counts
            // appear in its label.
            if (node.NodeInfo.CountType != SubView.None)
            {
                if (isSubnodesCount)
                {
                    if (node.NodeInfo.CountType == SubView.Item)
                    {
                        return;
                    }
                }
                string text = AddNodeCounter(node.NodeInfo.Name, count);
                var isSelected = false;
                // IsSelected is read through the private Invoke, so on a worker thread this waits
                // for the UI thread before the label decision is made.
                Invoke(new MethodInvoker(() => isSelected = node.IsSelected));
                // A selected node with both viewed and additional counts is labelled from its Name
                // property as "Name (viewed+additional)". For example, 1200 viewed and 35 more in
                // en-US give "Name (1,200+35)", which OnDrawNode later splits into three coloured
                // parts.
                if (node.AdditionalItemsCount > 0 && node.ViewedItemsCount > 0 && isSelected)
                {
                    text = string.Format("{0} ({1}+{2})",
                        node.Name,
                        node.ViewedItemsCount.ToString("N0", CultureInfo.CurrentCulture),
                        node.AdditionalItemsCount.ToString("N0", CultureInfo.CurrentCulture));
                }

                var itemSubviewType = node.NodeInfo.CountType == SubView.Item;
                var subnodeSubviewType = node.NodeInfo.CountType == SubView.SubNode;
                // The text is applied only when the call kind matches CountType: subnode counts
                // for SubNode nodes, item counts for Item nodes.
                if (isSubnodesCount && subnodeSubviewType || !isSubnodesCount && itemSubviewType)
                {
                    ModifyNodeText(node, text);
                }
            }
        }

        /// <summary>
        /// The label update for Item nodes can run under NodesLockObj. Counts, notifications and
        /// AllNodesGot-style flags are then updated outside the lock.
        /// </summary>
        public void AddItemsCount(UGTreeNode node, int count, bool lockNodes = true)
        {
            if (node.NodeInfo.CountType == SubView.Item)
            {
                if (lockNodes)
                {
                    lock (NodesLockObj)
                    {
                        AddSubCount(node, count, false);
                    }
                }
                else
                {
                    AddSubCount(node, count, false);
                }
            }

            // For trees ranked above Source, a selected node with additional items enables the
            // page refresh. The test runs on the UI thread.
            if (ControlOwned > ControlOwned.Source)
            {
                MethodInvoker del = () =>
                {
                    if (node.IsSelected && node.AdditionalItemsCount > 0)
                    {
                        mPublisher.Notify(UGCommand.EnablePageRefresh, true, ControlOwned.ToString());
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }

            // Stores the total and reports it with ItemsCountGot. When every item of the selected
            // node is loaded (ItemsCount equals the positive total) outside a dialog tree, it also
            // reports ListFillCompleted.
            if (node.NodeInfo.CountType != SubView.None)
            {
                node.TotalItemsCount = count;
                mPublisher.Notify(UGCommand.ItemsCountGot, new ItemsCountNotifyArgs(node, count), ControlOwned.ToString());

                if (node.TotalItemsCount == node.ItemsCount && node == GetSelectedNode() && !DialogTree
                    && node.TotalItemsCount > 0)
                {
                    mPublisher.Notify(UGCommand.ListFillCompleted, null, ControlOwned.ToString());
                }

                // A checked node outside LightMode counts all of its items as checked, matching
                // what SendNodeCheckState does when a node is checked.
                if (node.StateImageIndex == 1 && !LightMode)
                {
                    node.CheckedItemsCount = node.TotalItemsCount;
                }
            }
            node.ItemsCountGot = true;
        }

        /// <summary>
        /// Adds counter to node text.
        /// </summary>
        /// <param name="text">Node name</param>
        /// <param name="count">Counter</param>
        /// <returns>Node text with included counter</returns>
        public static string AddNodeCounter(string text, int count)
        {            
            // Example: ("Name", 1234) gives "Name (1,234)" in en-US and "Name (1.234)" in de-DE.
            // OnDrawNode relies on the counter following NodeInfo.Name directly.
            return text + string.Format(" ({0})", count.ToString("N0", CultureInfo.CurrentCulture)) ;
        }

        /// <summary>
        /// Gives the placeholder the FakeElem id. Its Parent is taken from par.Parent, and
        /// ControlAdd builds the same value to recognise fake nodes by comparing obj_id.
        /// </summary>
        public NodeInfo CreateFakeNodeInfo(ObjId par)
        {
            var objId = this.CreateObjId(FakeElem);
            var nodeInfo = new NodeInfo { Description = { obj_id = objId } };
            nodeInfo.Description.Parent = par.Parent;
            return nodeInfo;
        }

        public UGTreeNode AddProcessingNode(ProcessingNodeStatus status)
        {
            return AddProcessingNode(RootNode, status);
        }

        /// <summary>
        /// The status picks the caption. NoSearchResults is added only under an empty parent, and
        /// null is returned otherwise. The placeholder is flagged IsFake, so ControlAdd's stop
        /// check lets it through, and it is remembered as _rootProcessingNode so the next real
        /// insertion under that parent removes it.
        /// </summary>
        public UGTreeNode AddProcessingNode(UGTreeNode rootNode, ProcessingNodeStatus status)
        {
            if (rootNode != null)
            {
                ObjId id = this.CreateObjId(Process);
                var nodeInfo = new NodeInfo {Description = {obj_id = id}};
                UGTreeNode node;
                if (status == ProcessingNodeStatus.Processing)
                {
                    node = new UGTreeNode(UGTreeControl.ProcessingText, nodeInfo);
                }
                else if (status == ProcessingNodeStatus.Ndr)
                {
                    node = new UGTreeNode(UGTreeControl.NdrText, nodeInfo);
                }
                else if (status == ProcessingNodeStatus.NoMoreMemory)
                {
                    node = new UGTreeNode(UGTreeControl.NoMoreMemoryTextLight, nodeInfo);
                }
                else if (status == ProcessingNodeStatus.ConnectionBreak)
                {
                    node = new UGTreeNode(UGTreeControl.ConnectionBreakNodeText, nodeInfo);
                }
                else if (status == ProcessingNodeStatus.NoSearchResults)
                {
                    if (rootNode.Nodes.Count > 0)
                    {
                        return null;
                    }
                    node = new UGTreeNode(UGTreeControl.NoSearchResultsNodeText, nodeInfo);
                }
                else
                {
                    node = new UGTreeNode(UGTreeControl.NodeCanceledText, nodeInfo);
                }

                // Image 0 marks the in-progress placeholder and image 1 marks every other status.
                if (status == ProcessingNodeStatus.Processing)
                {
                    node.ImageIndex = 0;
                    node.SelectedImageIndex = 0;
                }
                else
                {
                    node.ImageIndex = 1;
                    node.SelectedImageIndex = 1;
                }

                node.IsFake = true;
                // process is true here, so this insertion never marks the parent as fully loaded.
                ControlAdd(rootNode, node, true);
                _rootProcessingNode = node;

                EmptyDel del = () =>
                {
                    BeginUpdate();
                    rootNode.Expand();
                    EndUpdate();
                };
                // Uses the private Invoke unconditionally; it ends in Control.Invoke from any
                // thread, and the expansion is wrapped in BeginUpdate and EndUpdate.
                Invoke(del);
                return node;
            }
            return null;
        }

        /// <summary>
        /// Clears the top node's children only when its sole child is a placeholder (FakeElem,
        /// Process or NoSearchResults) not captioned NdrText, so an Ndr placeholder stays. A Source
        /// tree skips this while the controller's NeedStopActions is set.
        /// </summary>
        public void DeleteProcessingNode()
        {
            if (RootNode != null && RootNode.Nodes.Count == 1 && RootNode.Nodes[0].Text != UGTreeControl.NdrText )
            {
                // ReSharper disable PossibleNullReferenceException
                if (((UGTreeNode) RootNode.Nodes[0]).NodeInfo.Description.Id == FakeElem 
                    || ((UGTreeNode)RootNode.Nodes[0]).NodeInfo.Description.Id == Process
                    || ((UGTreeNode) RootNode.Nodes[0]).NodeInfo.Description.Id == NoSearchResults)
                {
                    if (!mPublisher.NeedStopActions || ControlOwned != ControlOwned.Source)
                    {
                        Invoke(new MethodInvoker(() => RootNode.Nodes.Clear()));    
                    }
                }
            }
        }

        /// <summary>
        /// Called from ControlAdd's UI delegate before children are inserted under the top node, or
        /// under a mailbox in a Destination tree. It uses the same placeholder and stop rules as
        /// DeleteProcessingNode.
        /// </summary>
        private void DeleteRootProcessingNode(UGTreeNode parent)
        {
            if (parent != null && _rootProcessingNode != null && parent.Nodes.Count > 0 && parent.Nodes.Contains(_rootProcessingNode) &&
                _rootProcessingNode.Text != UGTreeControl.NdrText)
            {
                // ReSharper disable PossibleNullReferenceException
                if (_rootProcessingNode.NodeInfo.Description.Id == FakeElem
                    || _rootProcessingNode.NodeInfo.Description.Id == Process
                    || _rootProcessingNode.NodeInfo.Description.Id == NoSearchResults)
                {
                    if (!mPublisher.NeedStopActions || ControlOwned != ControlOwned.Source)
                    {
                        Invoke(new MethodInvoker(() => _rootProcessingNode.Remove()));
                    }
                }
            }
        }

        /// <summary>
        /// Only Id is set; RootId, SubId and the other fields keep their defaults, which the
        /// placeholder comparisons depend on.
        /// </summary>
        public ObjId CreateObjId(ulong id)
        {
            ObjId objId = new ObjId();
            objId.Id = id;            
            return objId;
        }

        private void ControlAdd(
            UGTreeNode parent,            
            UGTreeNode node,
            bool process)
        {
                        ControlAdd(parent, new List<UGTreeNode> { node }, process);
        }

        /// <summary>
        /// The work splits in two. A pass on the calling thread checks for a stop, sets icons and
        /// the "..." suffix, and fills the cache. The UI delegate then inserts the nodes, sets
        /// completion, counters and inherited checks. After that come guid requests and
        /// TotalNodesCount upkeep for parents without counters.
        /// </summary>
        public void ControlAdd(
            UGTreeNode parent,
            List<UGTreeNode> nodes,
            bool process)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return;
            }

            foreach (var node in nodes)
            {
               // For trees ranked Source or above, a stop request ends the whole call at the first
               // non-fake node. Nothing is inserted, but nodes earlier in the list are already in
               // NodeCache.
               if (ControlOwned >= ControlOwned.Source &&
                   mPublisher.NeedStopActions && !node.IsFake)
               {
                    return;
               }
                
               // Placeholders keep the images they were given. Example: IconId 4 with ImageOffset
               // 2 gives index 6. IconId -10 maps to the last image in the ImageList, and any
               // other negative IconId leaves the image unchanged.
               if (node.NodeInfo.Description.obj_id.Id != CreateObjId(Process).Id && 
                   node.NodeInfo.Description.obj_id !=
                   CreateFakeNodeInfo(node.NodeInfo.Description.obj_id).Description.obj_id)
                {
                    if (node.NodeInfo.IconId >= 0)
                    {
                        node.ImageIndex = node.NodeInfo.IconId + ImageOffset;
                        node.SelectedImageIndex = node.ImageIndex;
                    }
                    else if (node.NodeInfo.IconId == -10)
                    {
                        node.ImageIndex = ImageList.Images.Count - 1;
                        node.SelectedImageIndex = node.ImageIndex;
                    }
                }
                // An unknown count (-1) on a counted node is shown as a "..." suffix. The EndsWith
                // test stops a node that is added again from collecting a second suffix.
                if (node.NodeInfo.ObjectsCount == -1 && node.NodeInfo.CountType != SubView.None && !node.Text.EndsWith("..."))
                {
                    node.Text += "...";
                }

                // When a key is already cached, the first node stays in the cache and the new one
                // is inserted into the tree without a cache entry.
                if (!NodeCache.Contains(node.NodeId))
                {
                    NodeCache.Add(node);
                }
            }
            MethodInvoker del = () =>
            {
                try
                {
                    // The placeholder is removed before the real nodes go in, while the parent is
                    // still known to hold it.
                    if (NodeIsRoot(parent) || (ControlOwned == ControlOwned.Destination && NodeIsMailbox(parent)))
                    {
                        DeleteRootProcessingNode(parent);
                    }

                    var scrollPos = Win32.GetScrollPos(Handle, Orientation.Horizontal);

                    // With no parent only nodes[0] is placed at the top level; any further nodes
                    // in the list are cached but not inserted.
                    if (parent == null)
                    {
                        Nodes.Add(nodes[0]);
                    }
                    else if (nodes.Count == 1)
                    {
                        // ReSharper disable once PossibleNullReferenceException
                        parent.Nodes.Add(nodes[0]);
                    }
                    else
                    {
                        // A batch is sorted with the generic sorter and added in one AddRange,
                        // instead of one sorted insertion per node.
                        nodes.Sort(new NodeSorter<UGTreeNode>());
                        parent.Nodes.AddRange(nodes.ToArray());
                    }

                    // Fake children are left out of the comparison. Example: TotalNodesCount 4 and
                    // children [fake, A, B, C, D] give 5 - 1 = 4, so the parent is marked
                    // complete, and a Destination tree re-sorts the whole tree.
                    if (parent != null && (parent.Nodes.Count - FakeNodesCount(parent) == parent.TotalNodesCount) && !process)
                    {
                        parent.AllNodesGot = true;
                        if (ControlOwned == ControlOwned.Destination)
                        {
                            SortTree();
                        }
                    }

                    // Runs on the UI thread, so the InvokeRequired tests inside AddSubCount and
                    // AddItemsCount take their direct branches.
                    AddCounters(nodes);

                    // Prevent tree jump after add element.
                    Win32.SetScrollPos(Handle, Orientation.Horizontal, scrollPos, true);

                    foreach (var node in nodes)
                    {
                        // In a Source tree with the Edb library initialised, each real child of
                        // the Root-id node gets a fake Processing child, so it shows an expand
                        // button before its own children are requested.
                        if (ControlOwned == ControlOwned.Source && node.NodeInfo.Description.Id != Process
                                && node.NodeInfo.Description.Id != Root
                            && parent != null && parent.NodeInfo.Description.Id == Root
                            && UGController.IsEdbDllInited)
                        {
                            var processingNode = new UGTreeNode(UGTreeControl.ProcessingText, CreateFakeNodeInfo(node.NodeInfo.Description.obj_id));
                            node.Nodes.Add(processingNode);
                        }
                        // Placeholders are skipped by their base_id. A checked parent checks the
                        // child. A mixed parent gives the child the parent's StateBeforeUnknown
                        // (its state before it became mixed). An unchecked parent leaves the
                        // child's own state.
                        if (parent != null)
                        {
                            if (node.NodeInfo.Description.base_id.Id != FakeElem)
                            {
                                var state = parent.StateImageIndex;
                                if (state == 1)
                                {
                                    node.StateImageIndex = 1;
                                }
                                else if (state == 2)
                                {
                                    node.StateImageIndex = parent.StateBeforeUnknown;
                                }
                                if (node.StateImageIndex == 1)
                                {
                                    // Each newly checked mailbox adds one to
                                    // CheckedMailboxesCount. A checked child of a Root-typed
                                    // parent counts as a folder only when the Edb library is not
                                    // initialised. Every increment is reported at once.
                                    if (NodeIsMailbox(node))
                                    {
                                        CheckedMailboxesCount++;
                                        mPublisher.Notify(UGCommand.FillCheckedElementsCount, ConstructCheckedElementsCnt(), "");
                                    }
                                    else if (NodeIsRoot(parent))
                                    {
                                        if (!UGController.IsEdbDllInited)
                                        {
                                            CheckedFoldersCount++;
                                            mPublisher.Notify(UGCommand.FillCheckedElementsCount, ConstructCheckedElementsCnt(), "");
                                        }
                                    }
                                }
                            }
                        }                      
                    }

                    // Inserting under a checked parent in a remembering Source tree asks the
                    // controller for the active page, and tells it that something is checked only
                    // when that page is Source.
                    if (parent != null && parent.StateImageIndex == 1 && RememberChecks 
                        && ControlOwned == ControlOwned.Source)
                    {
                        var val = (ControlOwned)mPublisher.Request(UGCommand.GetActivePageControlOwned, null, "");
                        if (val == ControlOwned.Source)
                        {
                            mPublisher.Notify(UGCommand.CheckStateInform, true, "");
                        }
                    }

                    // Only the first node of the batch is looked up in TreeRootIdList and
                    // expanded.
                    if (TreeRootIdList.Contains(nodes[0].NodeInfo.Description.Id))
                    {
                        nodes[0].Expand();
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "ControlAdd error inside delegate 'add'. " + ex.Message + "  " + ex.StackTrace);
                }
            };

            if (InvokeRequired)
                Invoke(del);
            else
                del();

            // Runs after insertion and is decided by nodes[0] alone. On the first call it requests
            // guids for RootNode as well as for the node, then sets RootGuidRequested, so later
            // batches request only their own nodes until the flag is cleared.
            if (NodeIsMailbox(nodes[0]) && UGController.IsEdbDllInited && ControlOwned == ControlOwned.Source && !DialogTree
                && nodes[0].NodeInfo.Description.Id != Process && nodes[0].NodeInfo.Description.Id != FakeElem)
            {   
               foreach (var node in nodes)
               {
                    if (RootGuidRequested)
                    {
                        mPublisher.RequestGuidsByRoot(node);
                    }
                    else
                    {
                        mPublisher.RequestGuidsByRoot(RootNode);
                        mPublisher.RequestGuidsByRoot(node);
                        RootGuidRequested = true;
                    }
               }
            }

            // A top-level parent with CountType None has no server count, so its total grows with
            // each insertion. A single real node adds 1, a single placeholder adds 0, and a batch
            // adds its full length; for example, a total of 2 plus a batch of 3 gives 5.
            if (parent != null && parent.NodeInfo.CountType == SubView.None)
            {
                if (parent.Parent == null)
                {
                    if (nodes.Count == 1)
                    {
                        if (nodes[0].NodeInfo.Description.Id != FakeElem && nodes[0].NodeInfo.Description.Id != Process)
                        {
                            parent.TotalNodesCount += 1;
                        }
                    }
                    else
                    {
                        parent.TotalNodesCount += nodes.Count;
                    }
                }
            }            
        }

        /// <summary>
        /// Calculates count of processing nodes.
        /// Backup skips path specific nodes.
        /// </summary>
        /// <param name="node">Parent node.</param>
        /// <returns>Count of fake nodes.</returns>
        private int FakeNodesCount(UGTreeNode node)
        {
            if (node == null)
            {
                return 0;
            }

            var count = 0;
            foreach (UGTreeNode child in node.Nodes)
            {
                // Example: children [fake, A, B] with NoFolderNode false give 1. A placeholder
                // whose NodeInfo has NoFolderNode set is counted as a real child.
                if ((child.NodeInfo.Description.obj_id.Id == FakeElem 
                    || child.NodeInfo.Description.obj_id.Id == Process) && !child.NodeInfo.NoFolderNode)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Nothing happens when the text is unchanged, when there is no controller, or in a Source
        /// tree while stopping. The work runs on the UI thread, and a failure is logged and
        /// rethrown.
        /// </summary>
        private void ModifyNodeText(UGTreeNode node, string text)
        {
            EmptyDel del = () =>
            {
                try
                {
                    if (string.Equals(node.Text, text, StringComparison.CurrentCulture))
                    {
                        return;
                    }
                    var allowModify = false;

                    if (node.IsSelected)
                    {
                        allowModify = true;
                    }
                    else
                    {
                        if (IsChildNodeSelected(node))
                        {
                            allowModify = true;
                        }
                    }

                    // A selected node, an ancestor of the selected node, and any node in a tree
                    // ranked above Source are relabelled in place. Any other node is taken out and
                    // added back so the sorted collection places it by its new text; a node in the
                    // selected branch is never removed here.
                    if (allowModify || ControlOwned > ControlOwned.Source)
                    {
                        node.Text = text;
                    }
                    else
                    {
                        var par = node.Parent;
                        if (par != null)
                        {
                            // Inside an update Mono renumbers the rows from the top when it ends;
                            // its own renumbering after a sorted remove or add below a collapsed
                            // node starts from a stale row and draws later nodes over earlier ones.
                            BeginUpdate();
                            node.Remove();
                            node.Text = text;
                            par.Nodes.Add(node);
                            EndUpdate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log(LogType.Error, "ModifyNodeText error: " + ex.Message + "; " + ex.StackTrace);
                    // When the call came from a worker thread, Control.Invoke passes this rethrown
                    // exception back to that caller.
                    throw;
                }
            };
            if (mPublisher != null && (!mPublisher.NeedStopActions || ControlOwned != ControlOwned.Source))
            {       
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }
        }

        /// <summary>
        /// A depth-first search of the whole subtree below parent, not counting parent itself; it
        /// stops at the first selected node.
        /// </summary>
        private bool IsChildNodeSelected(UGTreeNode parent)
        {
            foreach (UGTreeNode node in parent.Nodes)
            {
                if (node.IsSelected)
                {
                    return true;
                }

                if (IsChildNodeSelected(node))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds only cached nodes. A key with no entry gives null.
        /// </summary>
        public UGTreeNode FindNode(BaseId nodeId)
        {
            var key = nodeId.Key;
            if (NodeCache.Contains(key))
            {
                return NodeCache[key];
            }
            return null;
        }

        /// <summary>
        /// A linear scan of the cache comparing obj_id.Id alone, so when the same Id appears under
        /// different roots the first node in enumeration order is returned.
        /// </summary>
        public UGTreeNode FindNode(ulong nodeId)
        {
            foreach (UGTreeNode treeNode in NodeCache)
            {
                if (treeNode.NodeInfo.Description.obj_id.Id == nodeId)
                {
                    return treeNode;
                }
            }

            return null;
        }      

        /// <summary>
        /// Compares base_id Id, RootId and SubId in pre-order and bypasses the cache, so it can
        /// find uncached fake children. With useRecursion false only the given collection is
        /// checked; the nested call always recurses.
        /// </summary>
        public UGTreeNode FindNode(BaseId nodeId, TreeNodeCollection nodes, bool useRecursion = true)
        {
            foreach (UGTreeNode node in nodes)
            {
                if (node.NodeInfo.Description.base_id.Id == nodeId.Id && node.NodeInfo.Description.base_id.RootId == nodeId.RootId &&
                    node.NodeInfo.Description.base_id.SubId == nodeId.SubId)
                {
                    return node;
                }

                if (useRecursion)
                {
                    var findNode = FindNode(nodeId, node.Nodes);
                    if (findNode != null)
                    {
                        return findNode;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the cached node for id.Parent, giving null when that key is not cached.
        /// </summary>
        public UGTreeNode FindParentNodeById(ObjId id)
        {
            var binaryKey = id.Parent.Key;
            if (NodeCache.Contains(binaryKey))
            {
                return NodeCache[binaryKey];
            }
            return null;
        }

        /// <summary>
        /// Returns ObjId that will be used to fill NodeInfo.Description.obj_id field.
        /// </summary>
        /// <param name="node">Node info.</param>
        /// <returns></returns>
        public static ObjId GetObjId(NodeInfo node)
        {
                return node.Description.obj_id;
        }

        /// <summary>
        /// The TVITEM is copied into unmanaged memory for SendMessage and freed in finally, even
        /// when the send throws. A disposed tree skips the send.
        /// </summary>
        public void HideCheckBox(UGTreeNode node)
        {
            //Hide checkbox for first level treeview items
            var item = new TVITEM {hItem = node.Handle, mask = TVIF_STATE, stateMask = TVIS_STATEIMAGEMASK, state = 0x0};
            var ptrItem = Marshal.AllocHGlobal(Marshal.SizeOf(item));
            try
            {
                Marshal.StructureToPtr(item, ptrItem, false);
                if (!IsDisposed)
                {
                    Win32.SendMessage(Handle, TVM_SETITEM, IntPtr.Zero, ptrItem);    
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptrItem);
            }
        }

        /// <summary>
        /// Builds three 16x16 state images in the order unchecked, checked, mixed, matching state
        /// indices 0, 1 and 2: themed ones while a theme handle is open, else the standard ones.
        /// </summary>
        public void CreateStateImageList()
        {
            if (Application.RenderWithVisualStyles)
            {
                if (NativeMethods.IsThemeActive() == NativeMethods.IS_THEME_ACTIVE)
                {
                    if (_themePtr == IntPtr.Zero)
                    {
                        // Opened once and kept, so later rebuilds reuse the same theme handle.
                        _themePtr = NativeMethods.OpenThemeData(this.Handle, NativeMethods.BUTTON);
                    }
                }
            }
            // With no theme handle (always so off Windows) the standard images are used.
            if (Application.RenderWithVisualStyles && _themePtr != IntPtr.Zero)
            {
                StateImageList = new ImageList
                                 {
                                     ColorDepth = ColorDepth.Depth32Bit,
                                     ImageSize = new Size(16,16),
                                     TransparentColor = Color.Transparent
                                 };
                var bmp = new Bitmap(StateImageList.ImageSize.Width, StateImageList.ImageSize.Height);

                using (Graphics graphics = Graphics.FromImage(bmp))
                {                    
                    Rectangle rectChkBox = new Rectangle(0, 0, bmp.Width, bmp.Height);
                    RECT rectEx = new RECT(rectChkBox);
                    StateImageList.Images.Clear();
                    IntPtr ptrHdc = graphics.GetHdc();
                    NativeMethods.DrawThemeBackground(_themePtr, ptrHdc, NativeMethods.BP_CHECKBOX, NativeMethods.CBS_UNCHECKEDHOT, ref rectEx, ref rectEx);
                    graphics.ReleaseHdc(ptrHdc);
                    StateImageList.Images.Add(bmp);
                    ptrHdc = graphics.GetHdc();
                    NativeMethods.DrawThemeBackground(_themePtr, ptrHdc, NativeMethods.BP_CHECKBOX, NativeMethods.CBS_CHECKEDHOT, ref rectEx, ref rectEx);
                    graphics.ReleaseHdc(ptrHdc);
                    StateImageList.Images.Add(bmp);                    
                    ptrHdc = graphics.GetHdc();
                    NativeMethods.DrawThemeBackground(_themePtr, ptrHdc, NativeMethods.BP_CHECKBOX, NativeMethods.CBS_MIXEDHOT, ref rectEx, ref rectEx);
                    graphics.ReleaseHdc(ptrHdc);
                    // Update the image list with images for the 3 states
                    StateImageList.Images.Add(bmp);
                }                
                // Set only after the three themed images have been drawn and added.
                _isThemeOpened = true;
            }
            else // Standard style
            {
                StateImageList = new ImageList
                                 {
                                     ColorDepth = ColorDepth.Depth32Bit,
                                     ImageSize = new Size(16, 16),
                                     TransparentColor = Color.Transparent
                                 };
                StateImageList.Images.Add(Images.CheckboxUnchecked);
                StateImageList.Images.Add(Images.CheckboxChecked);
                StateImageList.Images.Add(Images.CheckboxMixed);
            }
        }

        /// <summary>
        /// Exceptions from base message handling are logged and swallowed, so a message that throws
        /// is dropped instead of reaching the application loop.
        /// </summary>
        protected override void WndProc(ref Message messg)
        {
            try
            {
                if (messg.Msg == 20) // WM_ERASEBKGND message
                {
                    return;
                }
                base.WndProc(ref messg);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "WndProc error. " + ex.Message + "  " + ex.StackTrace);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            MouseDownNode = GetNodeAt(e.Location);
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Base runs first so click handlers see the event. The hit test uses the current cursor
        /// position, and the node it finds must match MouseDownNode.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            try
            {
                base.OnMouseClick(e);
                if (FromES)
                {
                    return;
                }

                var position = new TV_HITTESTINFO();
                position.pt = this.PointToClient(Control.MousePosition);
                var node = this.GetNodeAt(position.pt); 
                if (node != MouseDownNode)
                {
                    return;
                }

                Win32.SendMessage(Handle, TreeViewMessages.TVM_HITTEST, 0, ref position);

                // && binds tighter than ||. A hit on the state icon toggles in any tree with any
                // button, while a hit on the label toggles only in a dialog tree with the left
                // button.
                if ((position.flags & TVHITTESTINFOFLAGS.TVHT_ONITEMSTATEICON) == TVHITTESTINFOFLAGS.TVHT_ONITEMSTATEICON
                    || (position.flags & TVHITTESTINFOFLAGS.TVHT_ONITEMLABEL) == TVHITTESTINFOFLAGS.TVHT_ONITEMLABEL
                   && DialogTree && e.Button == MouseButtons.Left)
                {
                    if (node != null && mPublisher != null)
                    {
                        Log(LogType.Trace, string.Format("Check changed: {0}", node.FullPath));
                        // Toggles the clicked node first. With Shift held, the range from the last
                        // clicked node is then checked, and the clicked node becomes the new range
                        // anchor.
                        SetNextState(node);

                        if ((ModifierKeys & Keys.Shift) == Keys.Shift)
                        {
                            SetStateForShiftNodes(node);
                        }

                        _lastChangedNode = node;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Anchor for Shift-click ranges. It is set only by mouse clicks, so Space toggles don't
        /// move it.
        /// </summary>
        TreeNode _lastChangedNode;

        /// <summary>
        /// First unchecks the tree's first top-level node and, through SetChildStates, everything
        /// below it; when that node is already unchecked the call changes nothing. Then each
        /// sibling from node to the anchor is checked, walking by NextNode or PrevNode.
        /// </summary>
        private void SetStateForShiftNodes(TreeNode node)
        {
            if (_lastChangedNode != null)
            {
                SetNodeState(node.TreeView.Nodes[0], false);

                // Index is a position among siblings. Example: anchor at index 2 and clicked node
                // at 5 walks 5, 4, 3, 2, checking each one; a null neighbour ends the walk early.
                if (node.Index <= _lastChangedNode.Index)
                {
                    var currnode = node;
                    while (currnode.Index <= _lastChangedNode.Index)
                    {
                        SetNodeState(currnode, true);
                        currnode = currnode.NextNode;
                        if (currnode == null)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    var currnode = node;
                    while (currnode.Index >= _lastChangedNode.Index)
                    {
                        SetNodeState(currnode, true);
                        currnode = currnode.PrevNode;
                        if (currnode == null)
                        {
                            break;
                        }
                    }
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            try
            {
                // Space toggles the selected node. Tab reaches this handler because IsInputKey
                // claims it.
                if (e.KeyCode == Keys.Space)
                {
                    SetNextState(SelectedNode);
                }
                else if (e.KeyCode == Keys.Tab && mPublisher != null)
                {
                    // In a non-dialog Destination tree, Tab goes to the item list when the
                    // controller reports it visible (expanding the panel first if collapsed).
                    // Otherwise focus goes to the tree of the active page.
                    if (ControlOwned == ControlOwned.Destination && !DialogTree)
                    {
                        if ((bool)mPublisher.Request(UGCommand.IsEsItemListVisible, null, ""))
                        {
                            var collapsed = (bool)mPublisher.Request(UGCommand.ListViewPanelCollapsed, null, ControlOwned.ToString());
                            mPublisher.Notify(collapsed ? UGCommand.ExpandListPanel : UGCommand.FocusItemsList, null, ControlOwned.ToString());
                        }
                        else
                        {
                            var val = (ControlOwned)mPublisher.Request(UGCommand.GetActivePageControlOwned, null, "");
                            mPublisher.Notify(UGCommand.FocusTree, null, val.ToString());
                        }
                    }
                    else
                    {
                        if (!DialogTree)
                        {
                            var val = (bool)mPublisher.Request(UGCommand.ListViewPanelCollapsed, null, ControlOwned.ToString());
                            mPublisher.Notify(val ? UGCommand.ExpandListPanel : UGCommand.FocusItemsList, null, ControlOwned.ToString());
                        }
                        else
                        {
                            // A dialog tree hands focus to the form's second control, when the
                            // form has more than one.
                            var form = FindForm();
                            if (form != null && form.Controls.Count > 1)
                            {
                                form.Controls[1].Focus();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnKeyDown Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Counters accumulate across calls, so callers clear them first, as SetParentState does. A
        /// checked node records its id and is counted as a whole without visiting its children. A
        /// mixed node counts items and then recurses. An unchecked node adds nothing.
        /// </summary>
        public void FillCheckedElementsList(Recover rec, UGTreeNode node, bool save = false)
        {
            if (node.StateImageIndex == 1)
            {
                rec.Items.Add(node.NodeInfo.Description.obj_id);
                CheckedNodesCount += 1;
                // Without the Sql library, a checked node is counted by type. A checked Root-typed
                // node adds its mailbox children when the Edb library is initialised, and
                // otherwise its TotalNodesCount as folders.
                if (!UGController.IsSqlDllInited)
                {  
                    if (NodeIsMailbox(node))
                    {
                        CheckedMailboxesCount++;
                    }
                    else if (NodeIsFolder(node))
                    {
                        CheckedFoldersCount++;
                    }
                    else if (NodeIsRoot(node))
                    {
                        if (UGController.IsEdbDllInited)
                        {
                            CheckedMailboxesCount += GetMailboxesCount(node);
                        }
                        else
                        {
                            CheckedFoldersCount += node.TotalNodesCount;
                        }
                    }
                }
                else if (ControlOwned == ControlOwned.Source)
                {
                    // With the Sql library in a Source tree, the top node adds each child's
                    // TotalNodesCount, a first-level node adds its own TotalNodesCount, and any
                    // deeper node adds 1.
                    if (node.Parent == null)
                    {
                        foreach (UGTreeNode childNode in node.Nodes)
                        {
                            CheckObjectsCount += childNode.TotalNodesCount;
                        }
                    }
                    else
                    {
                        if (IsFirstLevelNode(node))
                        {
                            CheckObjectsCount += node.TotalNodesCount;
                        }
                        else
                        {
                            CheckObjectsCount++;
                        }
                    }
                }
                else
                {
                    // Otherwise every descendant id is added to rec.Items; the count returned by
                    // CalculateSqlSearchTab is not used here.
                    CalculateSqlSearchTab(rec, node);
                }
            }
            else if (node.StateImageIndex == 2)
            {
                // Mixed mailboxes are counted separately from fully checked ones.
                if (NodeIsMailbox(node))
                {
                    ThirdStateMailboxesCount++;
                }
                // For a mixed node whose items are all checked but not loaded: with save, the node
                // is queued and its items are requested with a reset filter. Without save, its
                // CheckedItemsCount is added as is.
                if (AllNotRequestedItemsCheckInUnknownNodeState(node))
                {
                    if (save)
                    {
                        mPublisher.RequestItemsNodesList.Add(node);
                        mPublisher.NeedSetFilter = false;
                        mPublisher.SetFilter(0, node.NodeInfo.ObjectSource);
                        mPublisher.GetItems(node.NodeInfo.Description.obj_id, ObjectSourcesTypes.Access);
                    }
                    else
                    {
                        CheckedItemsCount += (int)node.CheckedItemsCount;
                    }
                }
                else if (UGController.IsSqlDllInited && ControlOwned == ControlOwned.Source && node.StateBeforeUnknown == 1)
                {
                    // A mixed node that was checked before counts its total minus the unchecked
                    // loaded items, and records those items as exclusions.
                    CheckedItemsCount += CalculateUnknownCheckItemsCount(node, rec.ExcludeItems);
                }
                else
                {
                    CheckedItemsCount += CalculateCheckItemsCount(node, rec.Items);
                }

                // Children are visited only below mixed nodes, because checked nodes were counted
                // as a whole above.
                foreach (var childNode in node.Nodes)
                {
                    FillCheckedElementsList(rec, (UGTreeNode)childNode, save);
                }
            }
        }

        /// <summary>
        /// Returns the number of checked items for a mixed node and appends their ids. A node with
        /// CheckedItemsCount 0 returns 0 without touching the list.
        /// </summary>
        private int CalculateCheckItemsCount(UGTreeNode node, List<ObjId> ids)
        {
            if (node.CheckedItemsCount == 0)
            {
                return 0;
            }

            // A Source tree takes the checked list straight from UGTreeControl, appends every id,
            // and returns its length.
            if (ControlOwned == ControlOwned.Source)
            {
                var checkList = UserControls.UGTreeControl.GetCheckedItemsList(node, ControlOwned, mPublisher);
                ids.AddRange(checkList);
                return checkList.Count;
            }
            // Other trees start from the loaded checked ids, then add checked search entries for
            // this node that are not already there. Example: 3 loaded ids plus 2 checked entries,
            // one of them already present, give 4. The shared dictionary is locked while it is
            // read.
            var itemList = UserControls.UGTreeControl.GetCheckedItemsIdsList(node, ControlOwned, mPublisher);
            var count = itemList.Count;
                if (mPublisher != null)
                {
                    var checkList =
                        (Dictionary<DataId, Dictionary<ObjId, bool>>)
                            mPublisher.Request(UGCommand.GetSearchNodesCheckList, null, ControlOwned.ToString());
                    if (checkList == null)
                    {
                        return count;
                    }
                    lock (checkList)
                    {


                        DataId key = new DataId()
                        {
                            Id = node.NodeInfo.Description.obj_id.Id,
                            SubId = node.NodeInfo.Description.obj_id.SubId,
                            RootId = node.NodeInfo.Description.obj_id.RootId
                        };
                        if (checkList.ContainsKey(key))
                        {
                            Dictionary<ObjId, bool> checkItems = checkList[key];
                            foreach (ObjId objId in checkItems.Keys)
                            {
                                if (checkItems[objId])
                                {
                                    if (!itemList.Contains(UGController.ConstructItemIdFromObjId(objId)))
                                    {
                                        ++count;
                                        ids.Add(objId);
                                        itemList.Add(UGController.ConstructItemIdFromObjId(objId));
                                    }
                                }
                            }
                        }
                    }
                }
            return count;
        }

        /// <summary>
        /// Example: a total of 50 with 3 loaded unchecked items returns 47 and appends those 3 ids
        /// to excludeList. A negative total is treated as 0 before the subtraction.
        /// </summary>
        private int CalculateUnknownCheckItemsCount(UGTreeNode node, List<ObjId> excludeList)
        {
            var uncheckedList = new List<ObjId>();
            lock (node.NodeInfo.Items)
            {
                foreach (var delItem in node.NodeInfo.Items.Values)
                {
                    if (!delItem.Checked)
                    {
                        uncheckedList.Add(delItem.Description.obj_id);
                    }
                }
            }

            excludeList.AddRange(uncheckedList);
            return Math.Max((int) node.TotalItemsCount, 0) - uncheckedList.Count;
        }

        /// <summary>
        /// Pre-order walk that adds every descendant id and counts it. For example, two children
        /// with one child each give 4.
        /// </summary>
        private int CalculateSqlSearchTab(Recover rec, UGTreeNode node)
        {
            var count = 0;
            foreach (UGTreeNode child in node.Nodes)
            {
                rec.Items.Add(child.NodeInfo.Description.obj_id);
                count++;
                count += CalculateSqlSearchTab(rec, child);
            }   
            return count;         
        }

        public void SetParentState(UGTreeNode sender, bool setThisNodeState = false)
        {
            if (sender == null)
            {
                return;
            }
            // For the top node this is the last step upward. It tells trees ranked Source or above
            // whether anything is checked, rebuilds every total by walking from the top (only when
            // checked or mixed), and reports the totals. The Recover object is filled only for the
            // counts and then dropped.
            if (RememberChecks && sender.Parent == null)
            {
                if (sender.StateImageIndex > 0)
                {                    
                    if (ControlOwned >= ControlOwned.Source)
                    {
                        mPublisher.Notify(UGCommand.CheckStateInform, true, "");     
                    }                    
                    ClearCheckedCount();
                    var rec = new Recover();
                    FillCheckedElementsList(rec, sender);
                }
                else
                {
                    ClearCheckedCount();
                    if (ControlOwned >= ControlOwned.Source)
                    {
                        mPublisher.Notify(UGCommand.CheckStateInform, false, "");
                    }
                }

                var flChkElems = ConstructCheckedElementsCnt();
                mPublisher.Notify(UGCommand.FillCheckedElementsCount, flChkElems, "");
                return;
            }

            UGTreeNode node;
            // Normally the parent of sender is re-evaluated; with setThisNodeState, sender itself
            // is.
            if (!setThisNodeState)
            {
                node = sender.Parent as UGTreeNode;
            }
            else
            {
                node = sender;
            }

            if (node == null)
            {
                return;
            }

            // Example: child states [1, 2, 0] give allChildsChecked false and oneChildChecked
            // true. An empty child list leaves allChildsChecked true.
            var allChildsChecked = true;
            var oneChildChecked = false;

            foreach (TreeNode treenode in node.Nodes)
            {
                if (treenode.StateImageIndex == 0 || treenode.StateImageIndex == 2)
                {
                    allChildsChecked = false;
                }
                if (treenode.StateImageIndex != 0)
                {
                    oneChildChecked = true;
                }
            }
            // A leaf with its items count received takes its state from items: 10 of 10 gives
            // checked, 3 of 10 gives mixed (saving the prior state), and 0 gives unchecked. 0 of 0
            // counts as all checked.
            if (node.Nodes.Count == 0 && node.ItemsCountGot)
            {
                if (node.CheckedItemsCount == node.TotalItemsCount)
                {
                    allChildsChecked = true;
                    oneChildChecked = false;
                    MethodInvoker del = () => node.StateImageIndex = 1;
                    if (InvokeRequired)
                        Invoke(del);
                    else
                        del();
                }
                else if (node.CheckedItemsCount > 0 && node.CheckedItemsCount < node.TotalItemsCount)
                {
                    oneChildChecked = true;
                    allChildsChecked = false;
                    MethodInvoker del = () =>
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    };
                    if (InvokeRequired)
                        Invoke(del);
                    else
                        del();
                }
                else
                {
                    oneChildChecked = false;
                    allChildsChecked = false;
                    MethodInvoker del = () => node.StateImageIndex = 0;
                    if (InvokeRequired)
                        Invoke(del);
                    else
                        del();
                }
            }

            // A sole FakeElem child means the real children are not loaded yet, so neither flag
            // may count it as checked.
            if (node.Nodes.Count == 1)
            {
                var childNode = node.Nodes[0] as UGTreeNode;
                if (childNode != null && childNode.NodeInfo.Description.Id == FakeElem)
                {
                    allChildsChecked = false;
                    oneChildChecked = false;
                }
            }

            // A top node takes a plain three-way result from the flags and is not reported through
            // SendNodeCheckState. The recursive call then lands in the rebuild branch above, or
            // returns.
            if (node.Parent == null)
            {
                MethodInvoker del = () =>
                {
                    if (allChildsChecked)
                    {
                        node.StateImageIndex = 1;
                    }
                    else if (oneChildChecked)
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                    else
                    {
                        node.StateImageIndex = 0;
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();

                // Go up the tree recursively by visiting each parent node.
                SetParentState(node, false);
            }
            else if (allChildsChecked && node.TotalNodesCount != 0)
            {
                // With every child checked, the node is checked only when its items all count as
                // checked (or its total is unknown after the count arrived) and all children are
                // loaded. Otherwise it becomes mixed.
                MethodInvoker del = () =>
                {
                    if ((node.CheckedItemsCount == node.TotalItemsCount ||
                        (node.TotalItemsCount == -1 && node.ItemsCountGot)) && node.AllNodesGot)
                    {
                        node.StateImageIndex = 1;
                    }
                    else
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                    if (!allChildsChecked && node.ItemsCount != node.TotalItemsCount)
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }
            else if (!oneChildChecked
                     && (node.CheckedItemsCount == 0 || 
                     node.CheckedItemsCount == -1))
            {
                // Nothing checked below and no checked items (0, or -1 for unknown) makes the node
                // unchecked.
                MethodInvoker del = () => node.StateImageIndex = 0;
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }
            else if (allChildsChecked || !node.AllNodesGot)
            {
                // Reached when every child is checked but TotalNodesCount is 0, or when not all
                // children are loaded. The same rule applies, and it also marks the node mixed
                // when loaded and total item counts differ.
                MethodInvoker del = () =>
                {
                    if ((node.CheckedItemsCount == node.TotalItemsCount || 
                         (node.TotalItemsCount == -1 && node.ItemsCountGot)) &&
                        node.AllNodesGot)
                    {
                        node.StateImageIndex = 1;
                    }
                    else
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                    if (!allChildsChecked && node.ItemsCount != node.TotalItemsCount)
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }
            else
            {
                // Any remaining case is mixed when a child or an item is checked, and unchecked
                // otherwise.
                MethodInvoker del = () =>
                {
                    if (oneChildChecked || node.CheckedItemsCount > 0)
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                    else
                    {
                        node.StateImageIndex = 0;
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }
            
            // A mixed result is not sent, because SendNodeCheckState returns for state 2 unless
            // useUnknownState is set. Checked and unchecked results are reported before the walk
            // moves up.
            SendNodeCheckState(node, node.StateImageIndex);

            // Go up the tree recursively by visiting each parent node.
            SetParentState(node, false);
        }

        /// <summary>
        /// LightMode version of SetParentState. It has no leaf-item step, no fake-child test and no
        /// rebuild of totals, and sends nothing to the controller. It climbs until a node has no
        /// parent.
        /// </summary>
        private void SetParentStateLight(UGTreeNode sender)
        {
            if (sender == null)
            {
                return;
            }

            var node = sender.Parent as UGTreeNode;

            if (node == null)
            {
                return;
            }

            var allChildsChecked = true;
            var oneChildChecked = false;

            foreach (TreeNode treenode in node.Nodes)
            {
                if (treenode.StateImageIndex == 0 || treenode.StateImageIndex == 2)
                {
                    allChildsChecked = false;
                }
                if (treenode.StateImageIndex != 0)
                {
                    oneChildChecked = true;
                }
            }
                
            if (allChildsChecked || !node.AllNodesGot)
            {
                MethodInvoker del = () =>
                {
                    if ((node.CheckedItemsCount == node.TotalItemsCount ||
                        (node.TotalItemsCount == -1 && node.ItemsCountGot)) && node.AllNodesGot)
                    {
                        node.StateImageIndex = 1;
                    }
                    else
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                    if (!allChildsChecked && node.ItemsCount != node.TotalItemsCount)
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }
            else
            {
                MethodInvoker del = () =>
                {
                    if (oneChildChecked || node.CheckedItemsCount > 0)
                    {
                        node.StateBeforeUnknown = node.StateImageIndex;
                        node.StateImageIndex = 2;
                    }
                    else
                    {
                        node.StateImageIndex = 0;
                    }
                };
                if (InvokeRequired)
                    Invoke(del);
                else
                    del();
            }

            SetParentStateLight(node);
        }

        /// <summary>
        /// Fake nodes and their subtrees are left alone. A child with state -1 (no check box) keeps
        /// it, but its own descendants still receive the new state.
        /// </summary>
        private void SetChildStates(TreeNode parent, int checkState)
        {
            foreach (var o in parent.Nodes)
            {
                var child = o as UGTreeNode;
                // ReSharper disable once PossibleNullReferenceException
                if (!child.IsFake)
                {
                    if (child.StateImageIndex != -1)
                    {
                        child.StateImageIndex = checkState;                        
                    }
                    SetChildStates(child, checkState);                    
                }                
            }
        }

        /// <summary>
        /// Unlike SetNextState, the children are not changed. The node becomes mixed (with
        /// StateBeforeUnknown 0) if any child has a state above 0, and unchecked otherwise. For
        /// example, a checked node with children [1, 0] becomes mixed.
        /// </summary>
        public void UnselectExportedNode(UGTreeNode node)
        {
            lock (LockCheckObj)
            {
                if (EnableCheckBoxProcessing)
                {
                    if (StateImageList == null)
                    {
                        return;
                    }
                    if (node == null)
                    {
                        return;
                    }
                    if (node.StateImageIndex == 0)
                    {
                        return; //non changed
                    }
                    // A node that turned mixed from unchecked has nothing checked to clear, so it
                    // is left as is.
                    if (node.StateImageIndex == 2 && node.StateBeforeUnknown == 0)
                    {
                        return; // unknown as unchecked was make no sense
                    }

                    var partchecked = false;
                    foreach (UGTreeNode child in node.Nodes)
                    {
                        if (child.StateImageIndex > 0)
                        {
                            partchecked = true;
                            break;
                        }
                    }

                    var oldState = node.StateImageIndex;
                    var newState = 0;

                    if (partchecked)
                    {
                        node.StateImageIndex = 2;
                        node.StateBeforeUnknown = 0;
                        newState = 2;
                    }
                    else
                    {
                        node.StateImageIndex = 0;
                    }

                    if (ControlOwned > ControlOwned.Source && !UGController.IsSqlDllInited)
                    {
                        SetStateForSearchNode(node, oldState, newState);
                    }
                    // useUnknownState is true, so a mixed result is reported too.
                    // SendNodeCheckState treats it as not checked and clears the node's and
                    // descendants' item checks.
                    SendNodeCheckState(node, newState, true);
                    SetParentState(node);
                }
            }
        }

        /// <summary>
        /// The clicked state is set first and the rest follows in order: search counters (which
        /// need the old state), children, notification (outside LightMode), then ancestors.
        /// </summary>
        public void SetNextState(TreeNode node)
        {
            lock (LockCheckObj)
            {
                if (EnableCheckBoxProcessing)
                {
                    if (StateImageList == null)
                    {
                        return;
                    }

                    if (node == null)
                    {
                        return;
                    }

                    var oldState = node.StateImageIndex;
                    var newState = 1;
                    // Toggle rule: 0 becomes 1, while 1 and 2 both become 0. So clicking a mixed
                    // node clears it and everything below it.
                    if (oldState != 0)
                    {
                        newState = 0;
                    }
                    node.StateImageIndex = newState;

                    if (ControlOwned > ControlOwned.Source && !UGController.IsSqlDllInited)
                    {
                        SetStateForSearchNode(node, oldState, newState);
                    }
                    SetChildStates(node,newState);
                    if (!LightMode)
                    {
                        SendNodeCheckState((UGTreeNode) node, newState);                        
                    }
                    if (!LightMode)
                    {
                        SetParentState(node as UGTreeNode);
                    }
                    else
                    {
                        SetParentStateLight(node as UGTreeNode);
                    }
                }
            }
        }

        /// <summary>
        /// Sets an explicit state. When the node already has it, nothing runs: no cascade, no
        /// notification, no parent update.
        /// </summary>
        public void SetNodeState(TreeNode node, bool isChecked)
        {
            lock (LockCheckObj)
            {
                if (EnableCheckBoxProcessing)
                {
                    if (StateImageList == null)
                    {
                        return;
                    }

                    if (node == null)
                    {
                        return;
                    }

                    var oldState = node.StateImageIndex;
                    var newState = isChecked ? 1 : 0;
                    if (oldState != newState)
                    {
                        node.StateImageIndex = newState;

                        if (ControlOwned > ControlOwned.Source && !UGController.IsSqlDllInited)
                        {
                            SetStateForSearchNode(node, oldState, newState);
                        }
                        SetChildStates(node, newState);
                        if (!LightMode)
                        {
                            SendNodeCheckState((UGTreeNode) node, newState);
                        }
                        if (!LightMode)
                        {
                            SetParentState(node as UGTreeNode);
                        }
                        else
                        {
                            SetParentStateLight(node as UGTreeNode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks every ancestor adjusting CheckedItemsCount by this node's items. Example: total 20
        /// with 5 checked while mixed; checking adds 15 to each ancestor and unchecking subtracts
        /// 5. From an unchecked or checked node the change is the full 20. A new state of 2 changes
        /// nothing.
        /// </summary>
        private void SetStateForSearchNode(TreeNode node, int oldState, int newState)
        {
            var parentNode = (UGTreeNode)node.Parent;
            var currNode = (UGTreeNode) node;

            while (parentNode != null)
            {
                if (oldState != 2)
                {
                    if (newState == 1)
                    {
                        parentNode.CheckedItemsCount += currNode.TotalItemsCount;
                    }
                    if (newState == 0)
                    {
                        parentNode.CheckedItemsCount -= currNode.TotalItemsCount;
                    }
                }
                else
                {
                    if (newState == 1)
                    {
                        parentNode.CheckedItemsCount += currNode.TotalItemsCount - currNode.CheckedItemsCount;
                    }
                    if (newState == 0)
                    {
                        parentNode.CheckedItemsCount -= currNode.CheckedItemsCount;
                    }
                }
                parentNode = (UGTreeNode) parentNode.Parent;
            }
        }

        private void SendNodeCheckState(UGTreeNode parentNode, int state, bool useUnknownState = false)
        {
            if (!RememberChecks)
            {
                return;
            }

            // Mixed states are reported only when the caller asks for it, and then check is false,
            // so they are handled like unchecked.
            if ((state == 2 && !useUnknownState) || parentNode == null)
            {
                return;
            }

            var check = state == 1;
            var nodes = new List<UGTreeNode> { parentNode };
            nodes.AddRange(GetChildList(parentNode));
            var checkList = new List<NodeCheckChangedEnum>();
            // The node and each non-fake descendant get item counts matching the new state, and
            // any loaded item whose Checked differs is flipped and recorded by its key; two items
            // with the same Description.Key would make Dictionary.Add throw.
            foreach (UGTreeNode node in nodes)
            {
                if (check)
                {
                    node.NodeInfo.UnselectItems.Clear();
                    node.CheckedItemsCount = node.TotalItemsCount;
                }
                else
                {
                    node.CheckedItemsCount = 0;
                }
                var changedItems = new Dictionary<DataId, ObjId>();                
                lock (node.NodeInfo.Items)
                {

                    foreach (IdSubId innerObj in node.NodeInfo.Items.Keys)
                    {
                        ItemInfo item = node.NodeInfo.Items[innerObj];
                                                
                        if (!Equals(item.Checked, check))
                        {
                            item.Checked = check;
                            changedItems.Add(item.Description.Key, item.Description.obj_id);
                        }
                    }
                }
                var nodeCheckChangedEnum = new NodeCheckChangedEnum
                {
                            ObjId = node,
                            State = state,
                            ChangedItems = changedItems
                };
                checkList.Add(nodeCheckChangedEnum);
            }
            // All entries go out in one notification; each carries the state of the node that
            // started the change.
            mPublisher.Notify(UGCommand.NodeCheckChanged, checkList, ControlOwned.ToString());            
        }

        /// <summary>
        /// Example: 5 of 5 gives 1; 4 of 5 gives 0; 0 of 0 gives 0, because both counts must be
        /// positive.
        /// </summary>
        public int GetCheck(UGTreeNode node)
        {
            if (node != null)
            {
                if (node.CheckedItemsCount == node.TotalItemsCount && node.CheckedItemsCount > 0 && node.TotalItemsCount > 0)
                {
                    return 1;
                }
            }
            return 0;
        }

        public int GetStateImageIndex(UGTreeNode node)
        {
            if (node != null)
            {
                return node.StateImageIndex;
            }
            return 0;
        }

        /// <summary>
        /// With resetSelection, the selection is cleared first, so selecting the node that is
        /// already selected still goes through a fresh selection.
        /// </summary>
        public void SelectNode(UGTreeNode node, bool resetSelection = true)
        {
            if (resetSelection)
            {
                SelectedNode = null;
            }
            SelectedNode = node;
        }

        /// <summary>
        /// Records the expanded flag of every node with children, recreates the native handle,
        /// restores those flags, then selects the node. An id that is not cached does nothing.
        /// </summary>
        public void SelectNode(BaseId nodeId)
        {
            var node = FindNode(nodeId);
            if (node != null)
            {

                var treeState = GetTreeState(Nodes);
                RecreateHandle();
                RestoreTreeState(Nodes, treeState);
                SelectedNode = node;
            }
        }

        /// <summary>
        /// Flattens the whole tree into one map. Only nodes that have children are recorded.
        /// </summary>
        private Dictionary<TreeNode, bool> GetTreeState(TreeNodeCollection nodes)
        {
            var treeState = new Dictionary<TreeNode, bool>();
            for (var i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Nodes.Count > 0)
                {
                    treeState.Add(nodes[i], nodes[i].IsExpanded);
                    foreach (KeyValuePair<TreeNode, bool> keyValuePair in GetTreeState(nodes[i].Nodes))
                    {
                        treeState.Add(keyValuePair.Key, keyValuePair.Value);
                    }
                }
            }
            return treeState;
        }

        /// <summary>
        /// Nodes missing from the map keep their current state, but their subtrees are still
        /// visited.
        /// </summary>
        private void RestoreTreeState(TreeNodeCollection nodes, Dictionary<TreeNode, bool> treeState)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Nodes.Count > 0)
                {

                    if (treeState.ContainsKey(nodes[i]))
                    {
                        if (treeState[nodes[i]])
                        {
                            nodes[i].Expand();
                        }
                        else
                        {
                            nodes[i].Collapse();
                        }
                    }
                    RestoreTreeState(nodes[i].Nodes, treeState);
                }
            }
        }

        /// <summary>
        /// Reads the selection through the private Invoke, so a worker thread blocks until the UI
        /// thread answers.
        /// </summary>
        public UGTreeNode GetSelectedNode()
        {
            UGTreeNode res = null;
            MethodInvoker del = () => res = (UGTreeNode) SelectedNode;
            Invoke(del);
            return res;
        }

        /// <summary>
        /// Drops loaded items recursively. ItemsCount is reset only where items existed; tree
        /// structure, totals and NodeCache are left unchanged.
        /// </summary>
        public void ClearAllNodesCache(UGTreeNode rootNode)
        {
            if (rootNode != null && rootNode.NodeInfo != null)
            {
                if (rootNode.NodeInfo.Items.Count > 0)
                {
                    // ReSharper disable once PossibleNullReferenceException
                    rootNode.NodeInfo.Items.Clear();
                    rootNode.ItemsCount = 0;
                }
                if (rootNode.Nodes.Count > 0)
                {
                    foreach (var treenode in rootNode.Nodes)
                    {
                        var node = (UGTreeNode) treenode;                       
                        ClearAllNodesCache(node);
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the check of hItem's parent from its child nodes, hItem included, and its items.
        /// Without bFromList, hItem's own entry is read inverted, so the result reflects the state
        /// hItem is about to take.
        /// </summary>
        public void SetTreeCheckBoxes(UGTreeNode hItem, bool nRoot, bool bFromList)
        {
            if (hItem != null)
            {
                if (nRoot && hItem.Parent != null)
                {
                    var check = true;
                    var mixed = false;
                    bool found;
                    foreach (UGTreeNode treenode in hItem.Parent.Nodes)
                    {
                        // From the list, every child is read as it is: any checked child sets
                        // mixed, and any unchecked one clears check.
                        if (bFromList)
                        {
                            found = treenode.Checked;

                            if (!found)
                            {
                                check = false;
                            }
                            if (found)
                            {
                                mixed = true;
                            }
                        }
                        else
                        {
                            // Example without bFromList: sibling A checked and hItem unchecked.
                            // hItem is read as checked, so check stays true and mixed is set, and
                            // the parent ends up checked.
                            found = treenode.Checked;
                            if ((!found && hItem != treenode) ||
                                (found && hItem == treenode))
                            {
                                check = false;
                            }

                            if ((!found && hItem == treenode) ||
                                (found && hItem != treenode))
                            {
                                mixed = true;
                            }
                        }
                    }

                    // The parent's loaded items join the vote: a checked item sets mixed and an
                    // unchecked one clears check.
                    if (hItem.Parent != null)
                    {
                        // ReSharper disable once PossibleNullReferenceException
                        var items = ((UGTreeNode) hItem.Parent).NodeInfo;
                        if (items != null)
                        {
                            lock (items.Items)
                            {
                                foreach (var delItem in items.Items.Values)
                                {
                                    if (delItem.Checked)
                                    {
                                        mixed = true;
                                    }
                                    else
                                    {
                                        check = false;
                                    }
                                }
                            }
                        }
                        // Nothing checked sets Checked false and everything checked sets it true;
                        // anything else gives the mixed image with the prior state saved.
                        // SetParentState then recomputes from state images and carries on up.
                        if (!mixed || check)
                        {
                            hItem.Parent.Checked = check;
                        }
                        else
                        {
                            ((UGTreeNode) hItem.Parent).StateBeforeUnknown = hItem.Parent.StateImageIndex;
                            hItem.Parent.StateImageIndex = 2;
                        }
                        // Go up the tree recursively by visiting each parent node
                        SetParentState(hItem);
                    }

                    
                }
            }
        }

        /// <summary>
        /// Claiming Tab as an input key makes it arrive at OnKeyDown instead of moving focus to the
        /// next control.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            if (keyData == Keys.Tab)
            {
                return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnDrawNode(DrawTreeNodeEventArgs e)
        {
            try
            {
                var node = (UGTreeNode)e.Node;
                // Nothing is drawn for rows that are hidden or being edited.
                if (!node.IsVisible || node.IsEditing || (EditedNode != null && EditedNode == node))
                {
                    return;
                }
                
                // A node counts as selected when it has the focused state or a Highlight back
                // colour; a selected row in a tree without focus is drawn in the unfocused colours
                // instead.
                var selected = (e.State & TreeNodeStates.Focused) != 0 || node.BackColor == SystemColors.Highlight;

                var unfocused = !selected && (e.State & TreeNodeStates.Selected) != 0 && !Focused;

                var masterName = node.Text;
                var itemsCount = string.Empty;
                var additionalItems = string.Empty;

                // Example: Text "Name (1,200+35)" with NodeInfo.Name "Name" splits into "Name",
                // "(1,200" and "+35", and the ")" is drawn separately. "Name (12)" gives "(12)",
                // and a "Name..." label gives "...". Placeholders are drawn whole.
                if (node.Text.Length > node.NodeInfo.Name.Length && node.NodeInfo.Description.Id != FakeElem && 
                    node.NodeInfo.Description.Id != Process && node.NodeInfo.Description.Id != NoSearchResults)
                {
                    var name = node.NodeInfo.Name;
                    masterName = node.Text.Substring(0, name.Length);
                    itemsCount = node.Text.Substring(name.Length);

                    itemsCount = itemsCount.TrimStart(' ');

                    if (itemsCount.IndexOf('+') != -1)
                    {
                        additionalItems = itemsCount.Substring(itemsCount.IndexOf('+'));
                        additionalItems = additionalItems.TrimEnd(')');
                        itemsCount = itemsCount.Substring(0, itemsCount.IndexOf('+'));
                    }
                }

                // The highlight covers only the measured width of the parts, not the full bounds
                // of the row.
                Rectangle rect = e.Bounds;
                rect.Width = TextRenderer.MeasureText(masterName, e.Node.TreeView.Font).Width + TextRenderer.MeasureText(itemsCount, e.Node.TreeView.Font).Width;
                if (!string.IsNullOrEmpty(additionalItems))
                {
                    rect.Width = rect.Width + TextRenderer.MeasureText(additionalItems, e.Node.TreeView.Font).Width;
                }

                if (selected)
                {
                    e.Graphics.FillRectangle(SystemBrushes.Highlight, rect);
                }
                else if (unfocused)
                {
                    e.Graphics.FillRectangle(SystemBrushes.ControlDark, rect);
                }

                Color masternameColor = e.Node.TreeView.ForeColor;
                Color itemscountColor = SystemColors.GrayText;
                Color additionalItemsColor = Color.DarkGreen;

                if (selected | unfocused)
                {                    
                    masternameColor = SystemColors.HighlightText;                    
                    itemscountColor = SystemColors.HighlightText;
                    if (!unfocused)
                    {
                        additionalItemsColor = Color.LightGreen;
                    }
                }


                TextRenderer.DrawText(e.Graphics, masterName, e.Node.TreeView.Font, e.Bounds.Location, masternameColor, TextFormatFlags.NoPrefix);
                
                #region Render

                if (!string.IsNullOrEmpty(itemsCount))
                {
                    // Each later part is moved left (3 px, then 6 px) to take up the padding
                    // TextRenderer adds to each measured width, so the parts join up.
                    var itemscountStart = e.Bounds.Location;
                    itemscountStart.X = itemscountStart.X + 
                        (TextRenderer.MeasureText(masterName, e.Node.TreeView.Font, 
                        new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix).Width - 3);
                    
                    TextRenderer.DrawText(e.Graphics, itemsCount, e.Node.TreeView.Font, itemscountStart, itemscountColor);
                    if (!string.IsNullOrEmpty(additionalItems))
                    {
                        itemscountStart.X = itemscountStart.X + (TextRenderer.MeasureText(itemsCount, e.Node.TreeView.Font).Width - 6);
                        TextRenderer.DrawText(e.Graphics, additionalItems, e.Node.TreeView.Font, itemscountStart, additionalItemsColor);

                        itemscountStart.X = itemscountStart.X + (TextRenderer.MeasureText(additionalItems, e.Node.TreeView.Font).Width - 6);
                        TextRenderer.DrawText(e.Graphics, ")", e.Node.TreeView.Font, itemscountStart, itemscountColor);
                    }
                }                
                #endregion
            }
            catch
            {
                // Any failure while drawing falls back to the default rendering of the node.
                e.DrawDefault = true;
            }            
        }

        /// <summary>
        /// True only when the parent's Description.Id is Root (1); null and top-level nodes give
        /// false.
        /// </summary>
        public static bool IsFirstLevelNode(UGTreeNode node)
        {
            if (node == null || node.Parent == null)
            {
                return false;
            }
            // ReSharper disable once PossibleNullReferenceException
            return ((UGTreeNode) node.Parent).NodeInfo.Description.Id == Root;
        }

        /// <summary>
        /// Like the Folder, Root, Table and Search tests below, this compares obj_id.Type with one
        /// ObjectType value and returns false for a null node.
        /// </summary>
        public static bool NodeIsMailbox(UGTreeNode node)
        {
            if (node != null && node.NodeInfo.Description.obj_id.Type == (uint) ObjectType.MailBox)
            {
                return true;
            }
            return false;
        }

        public static bool NodeIsFolder(UGTreeNode node)
        {
            if (node != null && node.NodeInfo.Description.obj_id.Type == (uint) ObjectType.Folder)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Membership test of Description.Id in ServersIdList.
        /// </summary>
        public bool NodeIsServer(UGTreeNode node)
        {
            if (ServersIdList.Contains(node.NodeInfo.Description.Id))
            {
                return true;
            }
            return false;
        }

        public static bool NodeIsRoot(UGTreeNode node)
        {
            if (node != null && node.NodeInfo.Description.obj_id.Type == (uint) ObjectType.Root)
            {
                return true;
            }
            return false;
        }

        public static bool NodeIsTable(UGTreeNode node)
        {
            if (node != null && node.NodeInfo.Description.obj_id.Type == (uint) ObjectType.Table)
            {
                return true;
            }
            return false;
        }

        public static bool NodeIsSearch(UGTreeNode node)
        {
            return NodeIsSearch(node.NodeInfo);
        }

        public static bool NodeIsSearch(NodeInfo node)
        {
            if (node != null && node.Description.obj_id.Type == (uint) ObjectType.Search)
            {
                return true;
            }
            return false;
        }

        public static bool NodeIsTableOrSearch(UGTreeNode node)
        {
            if (node == null)
            {
                return false;
            }

            return NodeIsTable(node) || NodeIsSearch(node);
        }

        /// <summary>
        /// Example: ItemsCount 0, mixed after being checked, total 40, injection list of 0, and 40
        /// checked items gives true. FillCheckedElementsList then requests or counts the items
        /// instead of listing them.
        /// </summary>
        public static bool AllNotRequestedItemsCheckInUnknownNodeState(UGTreeNode node)
        {
            if (node.ItemsCount == 0 && node.StateImageIndex == 2 && node.StateBeforeUnknown == 1 &&
                node.TotalItemsCount > 0 && node.NodeInfo.InjectionItemsList.Count != node.TotalItemsCount &&
                node.CheckedItemsCount == node.TotalItemsCount)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Counts mailbox children one level down only.
        /// </summary>
        private int GetMailboxesCount(UGTreeNode node)
        {
            var mailboxesCount = 0;
            foreach (UGTreeNode child in node.Nodes)
            {
                if (NodeIsMailbox(child))
                {
                    mailboxesCount++;
                }
            }
            return mailboxesCount;
        }

        /// <summary>
        /// Resets all six totals, including the publicly settable CheckedItemsCount.
        /// </summary>
        public void ClearCheckedCount()
        {
            CheckedItemsCount = 0;
            CheckedNodesCount = 0;
            CheckedFoldersCount = 0;
            CheckedMailboxesCount = 0;
            ThirdStateMailboxesCount = 0;
            CheckObjectsCount = 0;
        }

        public CheckedElementsCnt ConstructCheckedElementsCnt()
        {
            return new CheckedElementsCnt
            {
                CheckedNodes = CheckedNodesCount,
                CheckedItemes = CheckedItemsCount,
                CheckedMailboxes = CheckedMailboxesCount,
                CheckedFolders = CheckedFoldersCount,
                ThirdstateMailboxes = ThirdStateMailboxesCount,
                CheckObjects = CheckObjectsCount
            };
        }

        /// <summary>
        /// Returns true as soon as one child of the first top-level node is expanded, and false
        /// when none is or the tree is empty. Deeper levels are not examined.
        /// </summary>
        public bool ContainsCollapsedMailboxes()
        {
            if (Nodes.Count > 0)
            {
                foreach (TreeNode child in Nodes[0].Nodes)
                {
                    if (child.IsExpanded)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Pre-order list of descendants, not including parentNode. Fake nodes are left out
        /// together with their subtrees.
        /// </summary>
        private static IEnumerable<UGTreeNode> GetChildList(UGTreeNode parentNode)
        {
            var list = new List<UGTreeNode>();
            foreach (UGTreeNode childNode in parentNode.Nodes)
            {
                if (!childNode.IsFake)
                {
                    list.Add(childNode);
                    list.AddRange(GetChildList(childNode));
                }
            }
            return list;
        }

        /// <summary>
        /// Adds one node with the table-search icon, checked by default. Without a parent it is
        /// allowed only as a top node, and an id that is already cached returns the existing node.
        /// </summary>
        public UGTreeNode AddDrSqlSearchNode(UGTreeNode parentNode, NodeInfo node, bool rootNode = false, bool selectNode = true)
        {
            if (parentNode == null && !rootNode)
            {
                Log(LogType.Error, "AddDrSqlSearchNode error: can't find parent node.");
                return null;
            }
            var newNode = new UGTreeNode(node.Name, node)
                          {
                              StateImageIndex = 0,
                          };

            var nodeWithSameId = FindNode(node.Description.obj_id);
            if (nodeWithSameId != null)
            {
                Log(LogType.Error, "AddDrSqlSearchNode error: node already exists.");
                return nodeWithSameId;
            }
            // For a top node Checked is false and parentNode is never read.
            newNode.Checked = !rootNode && parentNode.Checked;

            // IndexOfKey returns -1 when the image key is missing, and that value is assigned as
            // is.
            newNode.ImageIndex = newNode.SelectedImageIndex =
                                          ImageList.Images.IndexOfKey("Options/Customization/Icons/Tree/TableSearch");

            newNode.SubnodesCountGot = true;
            newNode.TotalNodesCount = 0;
            // The engine sends the number of rows found with the node.
            if (node.ObjectsCount >= 0)
                newNode.TotalItemsCount = node.ObjectsCount;
            newNode.StateImageIndex = 1;

            if (!NodeCache.Contains(newNode.NodeId))
            {
                NodeCache.Add(newNode);
            }

            // On the UI thread, the parent is expanded and the new node selected while
            // SkipAfterExpandEvent is set. The parent's total grows by one and it is marked fully
            // loaded, and a checked parent adds one to CheckObjectsCount.
            MethodInvoker del = () =>
            {
                if (parentNode != null)
                {
                    parentNode.Nodes.Add(newNode);
                }
                else
                {
                    Nodes.Add(newNode);
                }
                if (parentNode != null)
                {
                    SkipAfterExpandEvent = true;
                    parentNode.Expand();
                    if (selectNode)
                    {
                        SelectedNode = newNode;
                    }
                    SkipAfterExpandEvent = false;
                    parentNode.TotalNodesCount += 1;
                    parentNode.AllNodesGot = true;
                }

                if (parentNode != null && parentNode.StateImageIndex == 1)
                {
                    newNode.StateImageIndex = 1;
                    CheckObjectsCount++;
                    mPublisher.Notify(UGCommand.FillCheckedElementsCount, ConstructCheckedElementsCnt(), "");
                }
            };

            if (InvokeRequired)
                Invoke(del);
            else
                del();
            return newNode;
        }

        /// <summary>
        /// Sort re-orders every node with the tree's sorter. The top visible node and the vertical
        /// scroll position are saved before and put back after, with SkipAfterExpandEvent raised
        /// during the sort.
        /// </summary>
        public void SortTree()
        {
            var scrollPos = Win32.GetScrollPos(Handle, Orientation.Vertical);

            var topNode = TopNode;
            SkipAfterExpandEvent = true;
            Sort();
            SkipAfterExpandEvent = false;
            TopNode = topNode;

            Win32.SetScrollPos(Handle, Orientation.Vertical, scrollPos, false);
        }

        #region Members for the tree control

        /// <summary>
        /// Holds the hidden check box images between DetachStateImageList and AttachStateImageList.
        /// </summary>
        private ImageList _detachedStateImageList;

        /// <summary>When set, the next CheckSelection expands the selected node (used once).</summary>
        public bool ExpandNewlySelectedNode { get; set; }

        /// <summary>Hides the check boxes, keeping their images for AttachStateImageList.</summary>
        public void DetachStateImageList()
        {
            // ?? keeps a list detached earlier when the tree currently has none, so a second
            // detach does not lose the images.
            _detachedStateImageList = StateImageList ?? _detachedStateImageList;
            StateImageList = null;
        }

        public void AttachStateImageList()
        {
            // The detached list takes priority and is kept after attaching. A new list is built
            // only when neither exists.
            if (_detachedStateImageList != null)
            {
                StateImageList = _detachedStateImageList;
            }
            else if (StateImageList == null)
            {
                CreateStateImageList();
            }
        }

        /// <summary>Selects the root when the selected node left the tree; expands it when asked.</summary>
        public void CheckSelection()
        {
            // The selection is treated as lost when it is null or the node now belongs to another
            // tree or none. It falls back to RootNode only if that is still in this tree; the
            // expand flag is cleared in every case.
            if (SelectedNode == null || SelectedNode.TreeView != this)
            {
                SelectedNode = RootNode != null && RootNode.TreeView == this ? RootNode : null;
            }
            if (ExpandNewlySelectedNode && SelectedNode != null)
            {
                SelectedNode.Expand();
            }
            ExpandNewlySelectedNode = false;
        }

        /// <summary>Collapses every node below node, and node itself when includeNode is set.</summary>
        public void CollapseSubtree(UGTreeNode node, bool includeNode)
        {
            // Collapse(false) also collapses the child's descendants, so every level below node
            // closes. node itself collapses only when includeNode is set.
            foreach (TreeNode child in node.Nodes)
            {
                child.Collapse(false);
            }
            if (includeNode)
            {
                node.Collapse();
            }
        }

        /// <summary>The mailbox that holds the node with the id (the node itself when it is one).</summary>
        public UGTreeNode GetMailboxNodeFromObjId(ObjId id)
        {
            // Walks up from the cached node, itself included, and returns the first mailbox found.
            // It returns null when the id is not cached or no ancestor is a mailbox.
            for (var node = FindNode(id); node != null; node = node.Parent as UGTreeNode)
            {
                if (NodeIsMailbox(node))
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>Drops the loaded item with the id from its node.</summary>
        public void RemoveItemFromNodeCache(ObjId id)
        {
            // The item is located in its parent node's Items by (Id, SubId). ItemsCount drops only
            // when something was removed and it is still positive, so it never goes below zero;
            // TotalItemsCount is unchanged.
            var node = FindNode(id.Parent);
            if (node == null)
            {
                return;
            }
            lock (node.NodeInfo.Items)
            {
                if (node.NodeInfo.Items.Remove(new IdSubId(id.Id, id.SubId)) && node.ItemsCount > 0)
                {
                    node.ItemsCount--;
                }
            }
        }

        /// <summary>Removes the node with the id, and its subtree, from the tree and the cache.</summary>
        public void RemoveNode(ObjId id)
        {
            // Cache entries for the subtree go first, then the node leaves the tree, and RootNode
            // is cleared if it was the node removed.
            var node = FindNode(id);
            if (node == null)
            {
                return;
            }
            RemoveNodeFromCache(node);
            node.Remove();
            if (node == RootNode)
            {
                RootNode = null;
            }
        }

        /// <summary>Removes the node and its subtree from the cache.</summary>
        public void RemoveNodeFromCache(UGTreeNode node)
        {
            // Recurses through node.Nodes, so every cached descendant's key is removed as well.
            NodeCache.Remove(node.NodeId);
            foreach (UGTreeNode child in node.Nodes)
            {
                RemoveNodeFromCache(child);
            }
        }

        #endregion

        private void InitializeComponent()
        {
            SuspendLayout();
            LineColor = Color.Black;
            ResumeLayout(false);
        }
    }
}
