/*
 * Implements a tree control's selection, search and scope-dialog behaviour, working through the
 * shared publisher (mPublisher) for requests and notifications. Search start and finish hooks
 * snapshot check states, recompute sub-counts and update the search control. Query answers
 * read-only requests from other components, filtered by the target element name. ShowTreeDialog
 * moves this control into a modal Form and snapshots its check, expand and scroll state. It then
 * turns the checked nodes into the new selection on OK, or restores the snapshot on Cancel.
 * Further helpers attach items to nodes, walk and reset the check icons, and add a folder node
 * from the context menu.
 */
namespace LordaRio.UI.UserControls
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ComponentModel;
    using System.Drawing;
    using System.Threading;
    using System.Windows.Forms;
    using Microsoft.API;
    using Microsoft.Win32;
    using AsyncClient;
    using AsyncClient.DataTypes;
    using AsyncClient.DataTypes.Full;
    using AsyncClient.DataTypes.Enums;
    using ServiceClasses;
    using Resources;
    using UI.Common;
    using UI.Controls;
    using AsyncClient.Import.Structure;
    using System.Diagnostics;

    public partial class UGTreeControl : UGContainer
    {
        /// <summary>
        /// Merges the publisher's additional mailbox nodes into _selectedNodes, skipping any whose
        /// NodeIntId is already present, so repeated calls add no duplicates; the request's result
        /// is cast straight to List&lt;UGTreeNode&gt;.
        /// </summary>
        private void AddAdditionalMailboxes()
        {
            var collection = (List<UGTreeNode>)mPublisher.Request(UGCommand.GetAdditionalMailboxes);
            foreach (UGTreeNode mail in collection)
            {
                if (!_selectedNodes.Contains(mail.NodeIntId))
                    _selectedNodes.Add(mail);
            }
        }

        /// <summary>
        /// Uses a per-mailbox flag in _dicCheckMailboxFolderThreads: true while a check is pending,
        /// so a second call for the same mailbox returns at once. After the wait it requests the
        /// mailbox's sub-layer and clears the flag, so later calls can run again.
        /// </summary>
        public void AdditionalCheckMailboxForContent(UGTreeNode mailboxNode)
        {
            var mailboxObjId = UGTree.GetObjId(mailboxNode.NodeInfo);
            if (_dicCheckMailboxFolderThreads.ContainsKey(mailboxObjId))
            {
                if (_dicCheckMailboxFolderThreads[mailboxObjId])
                    return;
                _dicCheckMailboxFolderThreads[mailboxObjId] = true;
            }
            else
            {
                _dicCheckMailboxFolderThreads.Add(mailboxObjId, true);
            }
            // Blocks the calling thread for ten seconds; on the UI thread this would freeze the
            // window for that time.
            Thread.Sleep(10000);
            mPublisher.GetSubLayer(mailboxObjId, mailboxNode.NodeInfo.ObjectSource);
            _dicCheckMailboxFolderThreads[mailboxObjId] = false;
        }

        /// <summary>
        /// Returns the node in nodeList whose id equals the child's parent, compared with EqualsId.
        /// Returns null for a null child, a null or empty list, or no match. The child is expected
        /// to have a parent, since child.Parent is cast and used directly.
        /// </summary>
        public static UGTreeNode FindNodeParent(UGTreeNode child, ICollection<UGTreeNode> nodeList)
        {
            if (child == null || nodeList == null || nodeList.Count==0)
                return null;
            foreach (UGTreeNode node in nodeList)
            {
                if (((UGTreeNode)child.Parent).EqualsId(node))
                    return node;
            }
            return null;
        }

        /// <summary>
        /// Walks the ancestors only, not the node itself, and compares Id, SubId and Type of each
        /// Description with parentId. For a folder under mailbox M under root R, it checks M and
        /// then R, and returns false after R.
        /// </summary>
        public static bool CheckNodeParent(UGTreeNode node, ObjId parentId)
        {
            var parent = (UGTreeNode)node.Parent;
            while (parent != null)
            {
                if (parent.NodeInfo.Description.Id == parentId.Id && parent.NodeInfo.Description.SubId == parentId.SubId && parent.NodeInfo.Description.Type == parentId.Type)
                    return true;
                parent = (UGTreeNode)parent.Parent;
            }
            return false;
        }

        /// <summary>
        /// Clears the check-state snapshot before refilling it, so it holds only the tree's state
        /// at the moment the search starts.
        /// </summary>
        private void OnSearchStartedNotify()
        {
            NodeTree.OriginalNodesChecks.Clear();
            SaveNodesCheckState(NodeTree.RootNode);
        }

        /// <summary>
        /// Does nothing once the publisher asks for actions to stop. The sub-count pass is queued
        /// to the thread pool, while the status handling below runs through InvokeIfRequired.
        /// </summary>
        private void OnSearchFinishedNotify()
        {
            if(mPublisher.NeedStopActions)
                return;
            // Only BeginUpdate and EndUpdate are marshalled with InvokeIfRequired; the
            // AddSearchSubCount loop itself runs on the pool thread.
            ThreadPool.QueueUserWorkItem(x => {
                this.InvokeIfRequired(NodeTree.BeginUpdate);
                foreach (UGTreeNode top in NodeTree.Nodes)
                    AddSearchSubCount(top);
                this.InvokeIfRequired(NodeTree.EndUpdate);
            });
            MethodInvoker mi = delegate
            {
                UGTreeNode root = NodeTree.GetRootNode();
                object o = mPublisher.Request(UGCommand.GetSearchProperties,ControlOwned);
                // The search control's state is only updated when this control owns the active
                // page workspace, so a background tab's search does not overwrite the visible one.
                bool isActiveWorkspace = false;
                var activeWorkspace = (UGWorkspace) mPublisher.Request(UGCommand.GetActivePageWorkspace);
                if (activeWorkspace != null && activeWorkspace.ControlOwned == ControlOwned)
                    isActiveWorkspace = true;
                if (o != null)
                {
                    var props = (SearchProperties) o;
                    Log(LogType.File, $"OnSearchFinishedNotify props.Status={props.Status}");
                    if ((props.Status == SearchProperties.SearchStatuses.Completed) || (props.Status == SearchProperties.SearchStatuses.Cancelled))
                    {
                        if(isActiveWorkspace)
                            mPublisher.Notify(UGCommand.SetSearchControlState,props.Status);
                        Log(LogType.File, $"OnSearchFinishedNotify disabling message {ControlOwned}");
                        // The message key is int.MinValue plus ControlOwned, for example
                        // int.MinValue + 3 for control 3. It is sent for both Completed and
                        // Cancelled, whether or not the workspace is active.
                        mPublisher.Notify(UGCommand.DisableMessage, int.MinValue+ (int)ControlOwned);
                    }
                    else
                    {
                        if (isActiveWorkspace)
                            mPublisher.Notify(UGCommand.SetSearchControlState, props.Status);
                    }

                    // When properties exist, the root is expanded and, if nothing is selected,
                    // selected. The root preview is shown only when the root is selected and none
                    // of its items have been viewed.
                    root.Expand();
                    if (NodeTree.SelectedNode == null)
                        NodeTree.SelectNode(root, true);
                    if (NodeTree.SelectedNode.Equals(root) && root.ViewedItemsCount == 0)
                    {
                        ShowSearchRootPreview();
                    }
                }
                else
                {
                    // With no search properties, the active workspace's search control is told the
                    // search is Completed.
                    if (isActiveWorkspace)
                        mPublisher.Notify(UGCommand.SetSearchControlState, SearchProperties.SearchStatuses.Completed);
                }
            };
            this.InvokeIfRequired(mi);
        }

        /// <summary>
        /// Answers read-only requests by command. A non-empty toElement must match ControlOwned's
        /// string form, or the call returns null, so a broadcast query can target one control.
        /// Unknown commands return null. Each case casts obj to its expected type, and any
        /// exception, including a failed cast, is logged and turned into null.
        /// </summary>
        public override object Query(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(toElement))
                {
                    if (ControlOwned.ToString() != toElement)
                        return null;
                }
                switch (command)
                {
                    case UGCommand.FindNode:
                        {
                            var objId = (BaseId)obj;
                            return NodeTree.FindNode(objId);
                        }
                    case UGCommand.GetItemParentNodeById:
                        {
                            var notifyArgs = (NotifyArgs)obj;
                            // Requests from another workspace are ignored, so only the owning tree
                            // resolves the item's parent.
                            if (notifyArgs.WorkspaceId != WorkspaceId)
                                return null;
                            var objId = (ObjId)notifyArgs.Data;
                            return GetItemParentNodeById(objId);
                        }
                    case UGCommand.GetStateImageIndex:
                        var node = (UGTreeNode)obj;
                        return NodeTree.GetStateImageIndex(node);
                    case UGCommand.GetCheck:
                        var parent = (UGTreeNode)obj;
                        return NodeTree.GetCheck(parent);
                    case UGCommand.GetSelectedNode:
                        return NodeTree.GetSelectedNode();
                    case UGCommand.GetRootNode:
                        return NodeTree.GetRootNode();
                    case UGCommand.GetMailboxes:
                        // The first-level nodes: the mailboxes of a database, the top folders of a file.
                        var rootNode = NodeTree.GetRootNode();
                        // Returns an empty list when there is no root, and leaves out fake nodes.
                        return rootNode == null ? new List<UGTreeNode>() : rootNode.Nodes.OfType<UGTreeNode>().Where(n => !n.IsFake).ToList();
                    case UGCommand.GetNodes:
                        // A true flag is answered only by a dialog tree and false only by a
                        // non-dialog tree; a null obj is answered by any tree.
                        if (obj != null)
                        {
                            bool isRoot = (bool) obj;
                            if ((isRoot && !IsDialogTree) || (!isRoot && IsDialogTree))
                                return null;
                        }
                        return NodeTree.Nodes;
                    case UGCommand.GetTreeRootIdList:
                        {
                            return NodeTree.TreeRootIdList;
                        }
                    case UGCommand.GetServerNodesIdList:
                        {
                            return NodeTree.ServersIdList;
                        }
                    case UGCommand.GetRequestSubLayersList:
                        {
                            return _requestedSubLayers;
                        }
                    case UGCommand.GetMailboxIdFromNodeId:
                        {
                            ObjId id = (ObjId)obj;
                            UGTreeNode res = null;
                            // The lookup is marshalled with InvokeIfRequired and its result
                            // captured in res; the mailbox's obj_id is returned, or null when no
                            // mailbox node is found.
                            MethodInvoker mi = () => {
                                res = NodeTree.GetMailboxNodeFromObjId(id);
                            };
                            this.InvokeIfRequired(mi);
                            return res?.NodeInfo.Description.obj_id;
                        }
                    case UGCommand.GetExpandedOrCheckedMailboxes:
                        {
                            var res = new List<UGTreeNode>();
                            // Fills res with the expanded or checked mailboxes under each tree
                            // root id, on the UI thread through InvokeIfRequired.
                            MethodInvoker mi = () => {
                                NodeTree.TreeRootIdList.ForEach(treeRoot =>
                                {
                                    GetExpandedOrCheckedMailboxes(treeRoot, res);
                                });
                            };
                            this.InvokeIfRequired(mi);
                            return res;
                        }
                    case UGCommand.GetNodeById:
                        {
                            // Dialog trees do not answer id lookups, so only the main tree
                            // resolves a node by its numeric id.
                            if (IsDialogTree)
                                return null;
                            var id = (ulong)obj;
                            return NodeTree.FindNode(id);
                        }
                    case UGCommand.GetNodeIcon:
                        {
                            var node1 = (UGTreeNode)obj;
                            // Guards the image index: with 5 images, index 4 returns an image and
                            // index 5 returns null.
                            if(NodeTree.ImageList.Images.Count > node1.ImageIndex)
                                return NodeTree.ImageList.Images[node1.ImageIndex];
                            return null;
                        }
                    default:
                        return null;
                }
            }
            catch(Exception ex)
            {
                Log(LogType.FileAndCon, "Query Error: " + command.ToString() + " "+ ex.Message + " " + ex.StackTrace);
                return null;
            }
        }

        private void CheckElement(ItemInfo itemInfo)
        {
            // Finds the node that owns the item, then copies the Checked flag onto the cached
            // entry keyed by Id and SubId; items not in the cache are left alone.
            UGTreeNode parentNode = GetItemParentNodeById(itemInfo.Description);
            if (parentNode != null)
            {
                var nodeInfo = parentNode.NodeInfo;
                var subId = new IdSubId
                {
                    Id = itemInfo.Description.Id,
                    SubId = itemInfo.Description.SubId
                };
                // Locks the Items collection itself; other code that touches Items must lock the
                // same object for the update to be serialized.
                lock (nodeInfo.Items)
                {
                    if (nodeInfo.Items.ContainsKey(subId))
                    {
                        nodeInfo.Items[subId].Checked = itemInfo.Checked;                    
                    }
                }

            }
        }

        /// <summary>
        /// Attaches the item only when its parent id equals the found node's own id, so an item
        /// resolved to some other node is dropped.
        /// </summary>
        private void AddItemToNode(ItemInfo item)
        {
            UGTreeNode parentNode = GetItemParentNodeById(item.Description);
            if (parentNode != null)
            {
                var nodeInfo = parentNode.NodeInfo;
                if (nodeInfo != null && item.Description.obj_id.Parent.Id == nodeInfo.Description.obj_id.Id)
                    parentNode.AddItemInfo(item);
            }
        }

        /// <summary>
        /// Runs before the selection changes, so SelectedNode is still the node being left; that
        /// node is marked as fully viewed. Skipped when ControlOwned is zero or negative, and
        /// errors are logged only.
        /// </summary>
        private void NodeTree_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            try
            {
                if (ControlOwned <= 0)
                    return;
                MethodInvoker mi = delegate
                {
                    var node = (UGTreeNode) NodeTree.SelectedNode;
                    if (node == null)
                        return;
                    UpdateViewedItemsCount(node);
                };
                this.InvokeIfRequired(mi);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndCon, "BeforeSelect Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Marks every item of the node as viewed: with a total of 42, the viewed count becomes 42,
        /// the additional count 0, and the sub-count display is refreshed with 42.
        /// </summary>
        private void UpdateViewedItemsCount(UGTreeNode node)
        {
            if (node == null)
                return;
            node.ViewedItemsCount = node.TotalItemsCount;
            node.AdditionalItemsCount = 0;
            NodeTree.AddSubCount(node, (int)node.TotalItemsCount, false);
        }

        public UGTreeNode GetItemParentNodeById(ObjId objId)
        {
            // Holds NodesLockObj so the lookup cannot interleave with tree changes made under the
            // same lock.
            lock (NodeTree.NodesLockObj)
            {
                return NodeTree.FindParentNodeById(objId);
            }
        }

        /// <summary>
        /// Returns null both for a null node and for a root, which has no parent.
        /// </summary>
        internal UGTreeNode GetParentItem(UGTreeNode node)
        {
            if (node != null && node.Parent != null)
            {
                return (UGTreeNode)node.Parent;
            }
            return null;
        }

        public UGTreeNode GetRootItem()
        {
            return NodeTree.GetRootNode();
        }

        public UGTree GetTree()
        {
            return NodeTree;
        }

        /// <summary>
        /// Runs after a hierarchy is fetched; unowned and dialog trees finish at once. If a waiting
        /// item is queued for obj and belongs to this control's search, it is re-announced as
        /// found, and the root is then expanded on the UI thread. Completed is returned in every
        /// case, including after a logged error.
        /// </summary>
        private QueryState AfterGetHierarchy(ObjId obj, string fullPath, List<NodeInfo> nodes)
        {
            try
            {
                if (ControlOwned == 0 || IsDialogTree)
                    return QueryState.Completed;
                var waitem = mPublisher.Request(UGCommand.GetWaitingItemPos, obj);
                if (waitem != null)
                {
                    var index = (int)waitem;
                    if (index != -1)
                    {
                        var itemInfo = (ItemInfo)mPublisher.Request(UGCommand.GetWaitingItem, index);
                        if (itemInfo.SearchId != (int)ControlOwned)
                            return QueryState.Completed; // it mean that this group we search in another control
                        mPublisher.Notify(UGCommand.OnSearchItemFound, itemInfo);
                    }
                }
                this.InvokeIfRequired(new MethodInvoker(() =>
                {
                    UGTreeNode parentNode = GetRootItem();
                    if (parentNode != null)
                        parentNode.Expand();
                }));
            }
            catch(Exception ex)
            {
                Log(LogType.FileAndCon, "AfterGetHierarchy Error: " + ex.Message + " " + ex.StackTrace);
            }
            return QueryState.Completed;
        }

        public void ClearSelectedNodes()
        {
            _selectedNodes.Clear();
            // The publisher receives a copy of the now empty selection rather than the live
            // collection.
            mPublisher.Notify(UGCommand.SetSelectedNodes, new SetSelectedNodesParams(true, new List<UGTreeNode>(_selectedNodes)));
        }

        /// <summary>
        /// Runs only when the tree is used for search scope. This control is placed inside a new
        /// Form, and AfterSelect is detached so clicks in the dialog do not run the selection
        /// handler. The scroll position and the check and expand states are saved, and the current
        /// selection is applied as checks. The root and its partially checked children are
        /// expanded.
        /// </summary>
        public void ShowTreeDialog()
        {
            if(!IsSearchInTree)
                return;
            var dlg = new Form {AutoScaleMode = AutoScaleMode.Dpi};
            dlg.FormClosing += dlg_FormClosing;
            CreateTreeDialogAppearance(dlg);
            NodeTree.AfterSelect -= NodeTree_AfterSelect;
            var hpos = Win32.GetScrollPos(NodeTree.Handle, Win32.SB_VERT);
            NodeTree.OriginalNodesChecks.Clear();
            SaveNodesCheckState(GetRootItem());
            // LightMode and RememberChecks stay changed for the whole time the dialog is open;
            // RememberChecks is turned back on at the end.
            NodeTree.LightMode = true;
            _originalNodesExpands.Clear();
            SaveNodesExpandState(GetRootItem());
            NodeTree.RememberChecks = false;
            SetDialogNodesChecks(_selectedNodes);
            if (NodeTree != null && NodeTree.GetRootNode() != null)
            {
                NodeTree.RootNode.Expand();
                foreach (UGTreeNode child in NodeTree.GetRootNode().Nodes)
                {
                    if(child.StateImageIndex == (int)NodeStateIcon.Partial)
                        child.Expand();
                }
            }

            NodeTree.StopHookMouseWheel = true;

            // Centres the dialog over the first open form, using its centre point minus half the
            // dialog's size.
            var parentForDialog = Application.OpenForms[0];
            var parentCenter = new Point(parentForDialog.Left + parentForDialog.Width / 2, parentForDialog.Top + parentForDialog.Height / 2);
            var dlgLocation = new Point(parentCenter.X - dlg.Width / 2, parentCenter.Y - dlg.Height / 2);
            dlg.Location = dlgLocation;
            // This copy of the selection is what Cancel restores and what OK compares against.
            var originalNodesList = new SelectedNodesMap();
            foreach (UGTreeNode node in _selectedNodes)
                originalNodesList.Add(node);
            var search = (UGSearchControl)mPublisher.Request(UGCommand.GetSearchControl);
            // Saved so Cancel can undo a change made with the additional-mailboxes checkbox inside
            // the dialog.
            bool isAdditionalMailboxesChecked = search.IncludeAdditionalMailboxes;
            TabStop = true;
            // TabStop is on only while the modal dialog is shown.
            var res = dlg.ShowDialog();
            TabStop = false;
            search.PreventCloseOnLoseFocus = false;
            NodeTree.StopHookMouseWheel = false;
            // On OK, the selection is rebuilt from the checked nodes. An unchanged set with a
            // scope that is not user defined is sent as SetSelectedNodes; anything else is sent as
            // SetSelectedNodesUserDefined. The check icons are then cleared.
            if (res == DialogResult.OK)
            {
                _selectedNodes.Clear();
                var list = new List<UGTreeNode>();
                GetSelectedNodes(GetRootItem(), ref list);
                AddSelectedNodes(list);
                if (CompareNodeLists(originalNodesList, _selectedNodes) && !search.IsScopeUserDefined)
                    mPublisher.Notify(UGCommand.SetSelectedNodes, new SetSelectedNodesParams(false, new List<UGTreeNode>(_selectedNodes)));
                else
                    mPublisher.Notify(UGCommand.SetSelectedNodesUserDefined, new SetSelectedNodesParams(false, new List<UGTreeNode>(_selectedNodes)));
                ResetNodesCheckState(GetRootItem());
            }
            else
            {
                search.IncludeAdditionalMailboxes = isAdditionalMailboxesChecked;
                _selectedNodes.Clear();
                foreach (UGTreeNode node in originalNodesList)
                    _selectedNodes.Add(node);
                ResetNodesCheckState(GetRootItem());
                RestoreNodesChecks();
            }
            // Handlers, scroll position and check tracking are restored on both paths, after the
            // dialog has closed.
            _acceptNotify = true;
            NodeTree.RememberChecks = true;
            Win32.SetScrollPos(NodeTree.Handle, Win32.SB_VERT, hpos, true);
            NodeTree.AfterSelect += NodeTree_AfterSelect;
            GetRootItem().Expand();
        }

        /// <summary>
        /// Compares the two sets regardless of order, using NodeIntId: {A,B} against {B,A} is true,
        /// while {A,B} against {A,C} is false because C's id does not match.
        /// </summary>
        private bool CompareNodeLists(SelectedNodesMap list1, SelectedNodesMap list2)
        {
            if(list1.Count != list2.Count)
                return false;
            foreach (UGTreeNode node in list1)
            {
                if (!list2.Contains(node.NodeIntId))
                    return false;
            }
            return true;
        }

        private void CreateTreeDialogAppearance(Form dlg)
        {
            // Builds a fixed 550 by 500 dialog, widened to 650 at a 1.5 scale factor. This control
            // is added at the top, with OK and Cancel below it and an optional checkbox.
            dlg.Font = new Font(Font.FontFamily, Resources.Common.FontSize);
            dlg.Height = 500;
            dlg.Width = 550;
            if(Program.ScaleFactor == (float)1.5)
                dlg.Width = 650;
            dlg.Text = ProductManager.ReadResource("App/Strings/SearchStrings/SearchIn").Replace("&", "");
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.Manual;
            dlg.ShowInTaskbar = false;
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            dlg.AutoSize = true;
            dlg.Controls.Add(this);
            // Leaves 84 pixels (55 + 6 + 23) below the tree for the buttons: with a height of 500
            // the tree is 416 high.
            Height = dlg.Height - 55 - 6 - 23;
            Dock = DockStyle.Top;
            ///controls
            var bOk = new Button {Text = Dialogs.Ok, AutoSize = true, BackColor = Colors.ButtonBackColor};
            bOk.Click += TreeDlg_bOk_Click;
            var bCancel = new Button {Text = Dialogs.Cancel, AutoSize = true, BackColor = Colors.ButtonBackColor};
            bCancel.Click += TreeDlg_bCancel_Click;
            dlg.Controls.Add(bCancel);
            dlg.Controls.Add(bOk);
            // Cancel sits 21 pixels from the right edge, for example left 454 for a 75-pixel
            // button in a 550-wide form. It is raised 40 pixels plus its own height from the
            // bottom, then moved 5 pixels down at 120 DPI or 10 at 144 DPI.
            bCancel.Left = dlg.Width - 6 - bCancel.Width - 15;
            bCancel.Top = dlg.Height - 20 - bCancel.Height - 20;
            if (Program.DpiX == 120)
                bCancel.Top += 5;
            else
            {
                if(Program.DpiX == 144)
                    bCancel.Top += 10;
            }
            bOk.Left = bCancel.Left - 6 - bOk.Width;
            bOk.Top = bCancel.Top;
            bOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            // If OK would start left of the form, the form is widened by that overflow plus 10
            // pixels.
            if (bOk.Left < 0)
                dlg.Width += Math.Abs(bOk.Left) + 10;

            // The checkbox starts from the publisher's stored state and sits 6 pixels under the
            // tree, as wide as the gap up to OK. Its text depends on IsEdbDllInited. At 1.25 and
            // 1.5 scale it and the form get 10 or 30 extra pixels, and the buttons then move to 10
            // pixels below it.
            if (mPublisher.ShowAdditionalMailboxesOption)
            {
                var additionalCheckBox = new CheckBox
                {
                    Checked = (bool)mPublisher.Request(UGCommand.GetAdditionalMailboxesState)
                };
                additionalCheckBox.CheckedChanged += cbAdditionalMailboxes_CheckedChanged;
                additionalCheckBox.Text = UGController.IsEdbDllInited
                    ? Resources.UGSearchControl.AdditionalMailboxesCheckboxText
                    : Resources.UGSearchControl.AdditionalMailboxesCheckboxTextPst;
                dlg.Controls.Add(additionalCheckBox);
                additionalCheckBox.Top = Bottom + 6;
                additionalCheckBox.Left = 4;
                additionalCheckBox.Size = new Size(bOk.Left - additionalCheckBox.Left - 4,
                                                   dlg.ClientSize.Height - additionalCheckBox.Top - 4);
                additionalCheckBox.AutoSize = true;
                if(Program.ScaleFactor == 1.25)
                {
                    additionalCheckBox.Height += 10;
                    dlg.Height += 10;
                }
                if (Program.ScaleFactor == 1.5)
                {
                    additionalCheckBox.Height += 30;
                    dlg.Height += 30;
                }
                bOk.Top = bCancel.Top = additionalCheckBox.Top + additionalCheckBox.Height + 10;
            }

            // An empty label placed 10 pixels below the button tops; since the form has AutoSize
            // on, it takes part in the form's sizing.
            dlg.Controls.Add(new Label
            {
                Top = bCancel.Top + 10,
            });

            // Enter triggers OK and Escape triggers Cancel.
            dlg.AcceptButton = bOk;
            dlg.CancelButton = bCancel;
            dlg.BackColor = Colors.FormBackColor;
        }

        private void cbAdditionalMailboxes_CheckedChanged(object sender, EventArgs e)
        {
            // Captures the current checks as the selection before the publisher adds or removes
            // the additional mailboxes. The check icons are then cleared and applied again from
            // that selection, by base_id, on the changed tree.
            _selectedNodes.Clear();
            var list = new List<UGTreeNode>();
            GetSelectedNodes(GetRootItem(), ref list);
            AddSelectedNodes(list);
            _originalSelectedNodes.Clear();
            _originalSelectedNodes.AddRange(_selectedNodes);
            var chbox = (CheckBox)sender;
            mPublisher.Notify(chbox.Checked ? UGCommand.AddAdditionalMailboxesToTree : UGCommand.RemoveAdditionalMailboxesFromTree, _originalSelectedNodes);
            ResetNodesCheckState(NodeTree.RootNode);
            SetDialogNodesChecks(_selectedNodes);
        }

        private void SetDialogNodesChecks(ICollection<UGTreeNode> selectedNodes)
        {
            // Looks up each selected node in this tree by base_id, so nodes from an earlier tree
            // state still map to current nodes. Each found node is checked together with its whole
            // subtree, and its ancestors are recomputed. Nodes that are not found are skipped, and
            // an empty collection clears every check.
            foreach (UGTreeNode node in selectedNodes)
            {
                var parentNode = NodeTree.FindNode(node.NodeInfo.Description.base_id);
                if (parentNode != null)
                {
                    parentNode.StateImageIndex = (int)NodeStateIcon.Checked;
                    SetChildStates(parentNode, parentNode.StateImageIndex);
                    NodeTree.SetParentState(parentNode, false);
                }
            }
            if(selectedNodes.Count == 0)
                ResetNodesCheckState(NodeTree.GetRootNode());
        }

        private void TreeDlg_bOk_Click(object sender, EventArgs e)
        {
            // Assumes the button's direct parent is the dialog form, as set up in
            // CreateTreeDialogAppearance.
            var parentForm = (Form)((Button)sender).Parent;
            parentForm.DialogResult = DialogResult.OK;
            parentForm.Close();
        }

        private void TreeDlg_bCancel_Click(object sender, EventArgs e)
        {
            var parentForm = (Form)((Button)sender).Parent;
            parentForm.DialogResult = DialogResult.Cancel;
            parentForm.Close();
        }

        private void dlg_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Sets WaitHandle on the tree and pumps pending window messages before the form
            // closes.
            NodeTree.WaitHandle = true;
            Application.DoEvents();
        }

        /// <summary>
        /// Collects the smallest set of nodes that covers the checks. A checked root yields only
        /// the root. A checked child is added without descending into it, a partial child is
        /// searched recursively, and unchecked children are ignored. For a partial root with
        /// mailbox A checked and mailbox B partial holding a checked folder F, the result is {A,
        /// F}.
        /// </summary>
        private void GetSelectedNodes(UGTreeNode root, ref List<UGTreeNode> list)
        {
            if(root == null)
                return;
            if (root.Parent == null)
            {
                if(root.StateImageIndex == (int)NodeStateIcon.Checked)
                {
                    list.Add(root);
                    return;
                }
            }
            foreach (UGTreeNode child in root.Nodes)
            {
                if (child.StateImageIndex == (int)NodeStateIcon.Checked)
                {
                    if(!list.Contains(child))
                        list.Add(child);
                }
                if (child.StateImageIndex == (int)NodeStateIcon.Partial)
                    GetSelectedNodes(child, ref list);
            }
        }

        /// <summary>
        /// The root records itself, and every other node is recorded by its parent's loop, so each
        /// node appears once, in pre-order.
        /// </summary>
        private void SaveNodesCheckState(UGTreeNode node)
        {
            if(node == null)
                return;
            if(node.Parent == null)
                NodeTree.OriginalNodesChecks.Add(node, node.StateImageIndex);
            foreach (UGTreeNode child in node.Nodes)
            {
                NodeTree.OriginalNodesChecks.Add(child, child.StateImageIndex);
                SaveNodesCheckState(child);
            }
        }

        /// <summary>
        /// Same walk as SaveNodesCheckState for expansion state; any error is logged and the rest
        /// of the walk is abandoned.
        /// </summary>
        private void SaveNodesExpandState(UGTreeNode node)
        {
            if (node == null)
                return;
            try
            {
                if (node.Parent == null)
                    _originalNodesExpands.Add(node, node.IsExpanded);
                foreach (UGTreeNode child in node.Nodes)
                {
                    _originalNodesExpands.Add(child, child.IsExpanded);
                    SaveNodesExpandState(child);
                }
            }
            catch(Exception ex)
            {
                Log(LogType.FileAndCon, "SaveNodesExpandState Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets every node in the subtree to Unchecked, except nodes showing the NoChild icon,
        /// which keep it.
        /// </summary>
        public void ResetNodesCheckState(UGTreeNode node)
        {
            if(node == null)
                return;
            if (node.StateImageIndex != (int) NodeStateIcon.NoChild)
                node.StateImageIndex = (int)NodeStateIcon.Unchecked;
            foreach (UGTreeNode child in node.Nodes)
                ResetNodesCheckState(child);
        }

        /// <summary>
        /// Does nothing unless checkbox processing is enabled. The first pass writes every saved
        /// icon back to the current node with the same base_id. The second pass runs only after all
        /// icons are restored and downgrades a Checked node to Partial if any direct child is not
        /// Checked. For example, a folder saved as Checked that now has an unchecked subfolder
        /// becomes Partial.
        /// </summary>
        private void RestoreNodesChecks()
        {
            if (!NodeTree.EnableCheckBoxProcessing)
                return;
            foreach (var originalNodesCheck in NodeTree.OriginalNodesChecks)
            {
                var nodeInTree = NodeTree.FindNode(originalNodesCheck.Key.NodeInfo.Description.base_id);
                if (nodeInTree != null)
                    nodeInTree.StateImageIndex = originalNodesCheck.Value;
            }
            foreach (var originalNodesCheck in NodeTree.OriginalNodesChecks)
            {
                var nodeInTree = NodeTree.FindNode(originalNodesCheck.Key.NodeInfo.Description.base_id);
                if (nodeInTree != null && nodeInTree.StateImageIndex == (int)NodeStateIcon.Checked)
                {
                    foreach (UGTreeNode child in nodeInTree.Nodes)
                    {
                        if (child.StateImageIndex != (int)NodeStateIcon.Checked)
                        {
                            nodeInTree.StateImageIndex = (int)NodeStateIcon.Partial;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pushes only the Checked state down the subtree; any other state returns at once without
        /// touching the children.
        /// </summary>
        private void SetChildStates(UGTreeNode node, int state)
        {
            if (state != (int)NodeStateIcon.Checked)
                return;
            foreach (UGTreeNode child in node.Nodes)
            {
                child.StateImageIndex = state;
                SetChildStates(child, state);
            }
        }

        /// <summary>
        /// Replays AfterSelect for the current selection. When called off the UI thread it is
        /// posted with BeginInvoke, so the caller does not wait for it.
        /// </summary>
        public void OnAfterSelect()
        {
            EmptyDel callback = delegate
            {
                NodeTree_AfterSelect(this, new TreeViewEventArgs(NodeTree.SelectedNode));
            };
            if (InvokeRequired)
                BeginInvoke(callback);
            else
                callback();
        }

        private void createFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Acts only for menu items whose Tag is an IconID, which also sets the new node's
            // icon, offset by ImageOffset. If the target is collapsed, has not yet requested its
            // children and has some, a sub-layer fetch is flagged for after the edit.
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem item = (ToolStripMenuItem)sender;
                if (item.Tag is IconID)
                {
                    if(!_lastContextMenuNode.IsExpanded && !_lastContextMenuNode.NodesAsked && _lastContextMenuNode.TotalNodesCount > 0)
                        _getSubLayerAfterEdit = true;
                    // AfterExpand is detached only while the node is inserted and is attached
                    // again below; AfterSelect is detached and stays detached here.
                    NodeTree.AfterExpand -= NodeTree_AfterExpand;
                    NodeTree.AfterSelect -= NodeTree_AfterSelect;
                    NodeTree.LabelEdit = true;
                    var node = new UGTreeNode(createFolderToolStripMenuItem.Text + " " + item.Name, new NodeInfo()) ;
                    _lastContextMenuNode.Nodes.Add(node);
                    node.ImageIndex = (int)(IconID)item.Tag + UGTree.ImageOffset;
                    node.SelectedImageIndex = (int)(IconID)item.Tag + UGTree.ImageOffset;
                    // A child with the id built from ulong.MaxValue - 1 is looked up among the
                    // target's children and removed if present, before the new node is selected
                    // and opened for label editing.
                    ObjId newObject = NodeTree.CreateObjId(ulong.MaxValue - 1);
                    UGTreeNode nnn = NodeTree.FindNode(newObject, _lastContextMenuNode.Nodes);
                    nnn?.Remove();
                    NodeTree.SelectedNode = node;
                    NodeTree.EditedNode = node;
                    node.BeginEdit();
                    NodeTree.AfterExpand += NodeTree_AfterExpand;
                }
            }
        }
    }
}
