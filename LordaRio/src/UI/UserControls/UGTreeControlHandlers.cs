/*
 * Creates, renames and deletes folders in a tree of mailbox folders, and answers check-state and
 * SQL-key queries for the same tree. The label-edit handlers pick creation or rename from shared
 * flags, then start a named STA thread (CreateFolder or RenameFolder) that calls the injector and
 * sends tree changes back through InvokeIfRequired or BeginInvoke. Menu items and the Delete key
 * act on _lastContextMenuNode, so that field must point at the target node before an edit or a
 * delete thread starts. Fields such as _renameNode, _getSubLayerAfterEdit and
 * _nodeTextBeforEditting carry state from the start of an edit to its end and into the background
 * threads. Further helpers collect checked item ids, recount search nodes, keep NodeTree.NodeCache
 * in step, and pass table keys to the SQL controller.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using LordaRio.UI.Controls;
using LordaRio.UI.Common;
using LordaRio.ServiceClasses;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Enums;
using injector.eswrapper;

namespace LordaRio.UI.UserControls
{
    public partial class UGTreeControl : UGContainer
    {
        #region event handlers
        /// <summary>
        /// Unhooks AfterSelect and GotFocus and clears the selection while the label is edited, so
        /// selection and focus changes during editing do not run those handlers. AfterLabelEdit
        /// restores the saved node and hooks both handlers again, so the two methods must stay
        /// paired.
        /// </summary>
        private void NodeTree_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            NodeTree.AfterSelect -= NodeTree_AfterSelect;
            NodeTree.GotFocus -= NodeTree_GotFocus;
            _selectedNodeBeforeEdit = (UGTreeNode)NodeTree.SelectedNode;
            NodeTree.SelectedNode = null;
        }

        private void NodeTree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            try
            {
                // The saved selection is restored before AfterSelect is hooked again, so restoring
                // it does not raise that handler.
                NodeTree.SelectedNode = _selectedNodeBeforeEdit;
                NodeTree.AfterSelect += NodeTree_AfterSelect;
                NodeTree.GotFocus += NodeTree_GotFocus;
                NodeTree.LabelEdit = false; //to prevent double do of editing
                // A false _renameNode means the edited node is a new folder node still waiting for
                // its name; SetRenameFolderEditMode sets the flag for a rename.
                if (_renameNode == false)
                {
                    // A null Label means the text was not changed, so the node's current text is
                    // checked instead. Clearing the text and pressing Enter gives an empty Label,
                    // and the new node is discarded.
                    if (string.IsNullOrEmpty(e.Label != null ? e.Label : e.Node.Text))
                    {
                        // The removal is queued with BeginInvoke, so it runs after this edit event
                        // has returned.
                        BeginInvoke((MethodInvoker)(() => { e.Node.Remove(); }));
                        // Same sub-layer reload that RemoveCreatedNode performs: the parent is
                        // expanded on the destination side, marked as asked, recorded once in
                        // _requestedSubLayers and its sub-layer requested, and then the flag is
                        // cleared.
                        if (_getSubLayerAfterEdit)
                        {
                            if (ControlOwned == ControlOwned.Destination)
                            {
                                mPublisher.Notify(UGCommand.NodeExpand, _lastContextMenuNode.NodeInfo.Description.base_id, ControlOwned.ToString());
                            }
                            _lastContextMenuNode.NodesAsked = true;
                            if (!_requestedSubLayers.Contains(_lastContextMenuNode.NodeInfo.Description.obj_id))
                            {
                                _requestedSubLayers.Add(_lastContextMenuNode.NodeInfo.Description.obj_id);
                            }
                            mPublisher.GetSubLayer(_lastContextMenuNode.NodeInfo.Description.obj_id, _lastContextMenuNode.NodeInfo.ObjectSource);
                            _getSubLayerAfterEdit = false;
                        }
                        // Cancelling the edit and clearing EditedNode keeps the label from being
                        // committed to a node that is about to be removed.
                        e.CancelEdit = true; 
                        NodeTree.EditedNode = null;
                        return;
                    }

                    // The typed label wins; without one the new folder is created under the node's
                    // existing text.
                    var s = e.Node.Text;
                    if(e.Label != null)
                        s = e.Label;

                    // The injector call runs off the UI thread. CreateFolderStruct carries the
                    // parent from the context menu, the new tree node and the chosen name.
                    var createFolderThread = new Thread(CreateFolder)
                    {
                        Name = "CreateFolder"
                    };
                    createFolderThread.SetApartmentState(ApartmentState.STA);
                    createFolderThread.Start(new CreateFolderStruct(_lastContextMenuNode, (UGTreeNode)e.Node, s));
                }
                else
                {
                    // The flag is reset at once, so the next edit counts as a creation unless
                    // rename mode is set again.
                    _renameNode = false;
                    // A rename is sent only when the name changed and is not empty; leaving
                    // "Inbox" as "Inbox" sends nothing.
                    if ((_nodeTextBeforEditting != e.Label) && !string.IsNullOrEmpty(e.Label))
                    {
                        var renameFolderThread = new Thread(RenameFolder)
                        {
                            Name = "RenameFolder"
                        };
                        renameFolderThread.SetApartmentState(ApartmentState.STA);
                        renameFolderThread.Start(new RenameFolderStruct(_lastContextMenuNode.NodeInfo, e.Label));
                        // The new name is announced at once, without waiting for the background
                        // call. If that call fails, RenameFolder sends a second RenameFolder
                        // notification with _nodeTextBeforEditting.
                        mPublisher.Notify(UGCommand.RenameFolder, new RenameFolderStruct(_lastContextMenuNode.NodeInfo, e.Label), ControlOwned.ToString());
                        
                    }
                    // The edit is cancelled in every rename case, so the typed text is never
                    // committed to the node by the TreeView itself.
                    e.CancelEdit = true;
                }
                NodeTree.EditedNode = null;
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "AfterLabelEdit Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the RenameFolder thread. The injector is chosen from the node's ObjectSource,
        /// and the inner catch turns injector exceptions into a user message.
        /// </summary>
        private void RenameFolder(object obj)
        {
            try
            {
                var rfn = (RenameFolderStruct)obj;
                try
                {
                    mPublisher.GetInjector(rfn.NodeInfo.ObjectSource).RenameFolder(rfn.NodeInfo.Description.obj_id, rfn.Name);
                }
                catch (Exception e)
                {
                    string message;
                    // The exception types are compared exactly, so a subclass of either type gets
                    // the generic cannot-rename message.
                    if (e.GetType() == typeof(EswEditFolderException))
                    {
                        message = ProductManager.ReadResource("App/Strings/ESStrings/FolderAlreadyExistsError");

                        // The quoted name is inserted only when the resource text has a {0}
                        // placeholder; otherwise the text is shown as read.
                        if (message.Contains("{0}"))
                            message = string.Format(message, "\"" + rfn.Name+ "\"");
                    }
                    else
                        if (e.GetType() == typeof(EswInternalException))
                            message = ProductManager.ReadResource("App/Strings/ESStrings/CannotRenameDefaultFolder");
                        else
                            message = ProductManager.ReadResource("App/Strings/ESStrings/CannotRenameSelectedFolder");

                    mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, message, ""), "");

                    // Runs on the UI thread. It reads _nodeTextBeforEditting when it runs, not
                    // when the thread started.
                    this.InvokeIfRequired(() => {mPublisher.Notify(UGCommand.RenameFolder, new RenameFolderStruct(rfn.NodeInfo,  _nodeTextBeforEditting), ControlOwned.ToString());});

                    Log(LogType.FileAndConsole, Name + " EsWrapper RenameFolder Error: " + e.Message + " " + e.StackTrace);
                    // Returning here skips the preview refresh below, which runs only after a
                    // successful rename.
                    return;
                }

                this.InvokeIfRequired(() =>{
                    // The preview is cleared and the connection reloaded only when the renamed
                    // folder is still the selected node.
                    if (NodeTree.SelectedNode != null && ((UGTreeNode) NodeTree.SelectedNode).NodeInfo.Description.obj_id == rfn.NodeInfo.Description.obj_id)
                    {
                        mPublisher.Notify(UGCommand.ClearCurrentPreviewId, null, ControlOwned.Destination.ToString());
                        mPublisher.GetDataNodeConnection(new UGController.ConnectionThreadParams(rfn.NodeInfo.Description.obj_id, rfn.NodeInfo.ObjectSource));
                    }
                });
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "RenameFolder Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Runs on the CreateFolder thread. The icon passed to the injector is the new node's
        /// ImageIndex minus UGTree.ImageOffset, cast to IconID.
        /// </summary>
        private void CreateFolder(object obj)
        {
            try
            {
                var cfs = (CreateFolderStruct)obj;
                try
                {
                    var newNode = mPublisher.EsInjector.CreateFolder(cfs.SourceNode.NodeInfo.Description.obj_id, cfs.Name, (IconID)(cfs.CreatedNode.ImageIndex - UGTree.ImageOffset));
                    // A null result counts as failure: the new tree node is removed, and the
                    // parent sub-layer is reloaded if one was pending.
                    if (newNode != null)
                    {
                        mPublisher.AddCreatedObject(newNode.Description.obj_id, cfs.SourceNode);

                        // The tree node created for the edit is kept and given the new NodeInfo.
                        // Every asked/got flag is set and all counts are zero, so it starts out as
                        // an empty, fully loaded folder.
                        var movedNode = cfs.CreatedNode;
                        movedNode.NodeInfo = newNode;
                        movedNode.NodesAsked = true;
                        movedNode.ItemsAsked = true;
                        movedNode.AllNodesGot = true;
                        movedNode.SubnodesCountGot = true;
                        movedNode.ItemsCountGot = true;
                        movedNode.TotalItemsCount = 0;
                        movedNode.TotalNodesCount = 0;
                        movedNode.ItemsCount = 0;

                        this.InvokeIfRequired(() =>
                        {
                            movedNode.Text = UGTree.AddNodeCounter(movedNode.NodeInfo.Name, 0);
                        });
                        // Read before RemoveCreatedNode, which clears _getSubLayerAfterEdit when
                        // it is set; read afterwards, it would always be false.
                        bool needRemove = !_getSubLayerAfterEdit;
                        // With remove false, the node stays in the tree unless a sub-layer reload
                        // is pending; in that case it is removed and the parent is reloaded
                        // instead.
                        RemoveCreatedNode(cfs.CreatedNode, cfs.SourceNode, false);
                        InjectionNodeStruct ins = new InjectionNodeStruct();
                        ins.SourceNode = cfs.SourceNode;
                        ins.CreatedNode = movedNode;
                        
                        // When no reload is pending, the node is cached and announced to the
                        // destination side. _addNode and CreateFolderFromTree differ from their
                        // resting values only during that notification.
                        if (needRemove)
                        {
                            AddNodeToNodeCache(movedNode);
                          
                            _addNode = false;
                            CreateFolderFromTree = true;
                            mPublisher.Notify(UGCommand.AddNodeInTreeRoot, ins, ControlOwned.Destination.ToString());
                            _addNode = true;
                            CreateFolderFromTree = false;
                        }

                        // If the new node is already selected, AfterSelect is run by hand, because
                        // it was selected before it had folder data.
                        this.InvokeIfRequired(() =>
                        {
                            if (!_getSubLayerAfterEdit)
                                if(movedNode.IsSelected)
                                    NodeTree_AfterSelect(this, new TreeViewEventArgs(movedNode));
                        });
                    }
                    else
                    {
                        RemoveCreatedNode(cfs.CreatedNode, cfs.SourceNode, true);
                    }
                    this.InvokeIfRequired(() => { NodeTree.Invalidate(); });
                }
                catch (Exception e)
                {
                    // Any injector failure shows a warning, lets the controller check for a web
                    // exception, and removes the new node through the same path as a null result.
                    string mess = ProductManager.ReadResource("App/Strings/ESStrings/ExportFolderError");
                    mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warn, mess, ""), "");
                    mPublisher.CheckWebException(e);
                    RemoveCreatedNode(cfs.CreatedNode, cfs.SourceNode, true);
                    Log(LogType.FileAndConsole, "CreateFolder Eswrapper Error: " + e.Message + " " + e.StackTrace);
                }
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "CreateFolder Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// With remove true, the new node is always removed. With a sub-layer reload pending, it is
        /// removed if not already, and the parent is expanded (destination side), marked as asked,
        /// recorded once in _requestedSubLayers and its sub-layer requested; the pending flag is
        /// then cleared. With remove false and nothing pending, it does nothing.
        /// </summary>
        private void RemoveCreatedNode(TreeNode createdNode, UGTreeNode sourceNode, bool remove)
        {
            if (remove)
                BeginInvoke((MethodInvoker)createdNode.Remove);
            if ( _getSubLayerAfterEdit)
            {
                if (!remove)
                    BeginInvoke((MethodInvoker)createdNode.Remove);
                if (ControlOwned == ControlOwned.Destination)
                {
                    mPublisher.Notify(UGCommand.NodeExpand, sourceNode.NodeInfo.Description.base_id, ControlOwned.ToString());
                }
                sourceNode.NodesAsked = true;
                if (!_requestedSubLayers.Contains(sourceNode.NodeInfo.Description.obj_id))
                {
                    _requestedSubLayers.Add(sourceNode.NodeInfo.Description.obj_id);
                }
                mPublisher.GetSubLayer(sourceNode.NodeInfo.Description.obj_id, sourceNode.NodeInfo.ObjectSource);
                _getSubLayerAfterEdit = false;
            }
        }
        #endregion

        #region tool strip handlers
        private void renameFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetRenameFolderEditMode();
        }

        /// <summary>
        /// Prepares the context-menu node for a rename: LabelEdit is turned on, the current name is
        /// saved for comparison and rollback, and _renameNode sends the coming AfterLabelEdit down
        /// the rename path.
        /// </summary>
        private void SetRenameFolderEditMode()
        {
            try
            {
                NodeTree.LabelEdit = true;
                _nodeTextBeforEditting = _lastContextMenuNode.NodeInfo.Name;
                // The edit box starts from NodeInfo.Name rather than from the displayed text.
                _lastContextMenuNode.Text = _lastContextMenuNode.NodeInfo.Name;
                _renameNode = true;
                NodeTree.EditedNode = _lastContextMenuNode;
                _lastContextMenuNode.BeginEdit();
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, Name + " SetRenameFolderEditMode Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void deleteFolderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            InitDeleteFolderThread();
        }

        /// <summary>
        /// Asks for confirmation only when ShowRemoveFolderWarning is set; otherwise isConfirmed
        /// stays true. The form gets true when the folder has subnodes or a positive
        /// TotalItemsCount.
        /// </summary>
        private void InitDeleteFolderThread()
        {
            try
            {
                bool isConfirmed = true;
                
                if(mPublisher.ShowRemoveFolderWarning)
                {
                    if (_lastContextMenuNode.Nodes.Count > 0 || _lastContextMenuNode.TotalItemsCount > 0)
                        isConfirmed = mPublisher.ShowRemoveFolderWarningForm(true);
                    else
                        isConfirmed = mPublisher.ShowRemoveFolderWarningForm(false);

                }
                
                if (isConfirmed)
                {
                    Thread mRemoveFolderTread = new Thread(RemoveFolder)
                    {
                        Name = "RemoveFolder"
                    };
                    mRemoveFolderTread.SetApartmentState(ApartmentState.STA);
                    // The thread gets no argument: RemoveFolder reads _lastContextMenuNode when it
                    // runs, so the field must not change before then.
                    mRemoveFolderTread.Start();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, Name + " InitDeleteFolderThread Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Sends the RemoveFolder notification before calling DeleteFolder. A false result from
        /// DeleteFolder is only logged.
        /// </summary>
        private void RemoveFolder()
        {
            try
            {
                mPublisher.Notify(UGCommand.RemoveFolder, _lastContextMenuNode.NodeInfo.Description.obj_id, ControlOwned.ToString());
                if (mPublisher.EsInjector.DeleteFolder(_lastContextMenuNode.NodeInfo.Description.obj_id) == false)
                    Log(LogType.FileAndConsole, Name + " Folder not removed: " + _lastContextMenuNode.FullPath);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, Name + " RemoveFolder Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        #endregion

        /// <summary>
        /// Sets the context menu captions from resource strings; it is called from outside this
        /// file.
        /// </summary>
        public void InitializeStrings()
        {
            createFolderToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/ESStrings/NewFolder");
            refreshToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/ESStrings/RefreshMailbox");
            deleteFolderToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/ESStrings/DeleteFolder");
            renameFolderToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/ESStrings/RenameFolder");
            disconnectToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/DisconnectMailbox");
            newMailboxToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/ESStrings/NewMailbox");
            drSqlShowScriptToolStripMenuItem.Text = ProductManager.ReadResource("App/Strings/UGTreeControl/drsql/ShowSqlScript");
        }

        /// <summary>
        /// Walks the direct subnodes of node. A StateImageIndex of 1 adds the subnode's whole
        /// recursive id list in one request and does not descend. A value of 2 adds the items
        /// marked true in the search check list, then recurses. Any other value skips the subnode
        /// and its subtree.
        /// </summary>
        public void GetSearchCheckedItemsList(List<ObjId> checkedItems, UGTreeNode node)
        {
            foreach (UGTreeNode subNode in node.Nodes)
            {
                if (subNode.StateImageIndex == 1)
                {
                    var items = (List<ObjId>)mPublisher.Request(UGCommand.GetRecursiveSearchItemsIdsList, subNode, ControlOwned.ToString());
                    if (items != null)
                        checkedItems.AddRange(items);
                }
                else if (subNode.StateImageIndex == 2)
                {
                    // The check list is requested again for every subnode whose index is 2.
                    var searchNodesCheckList = (Dictionary<DataId, Dictionary<ObjId, bool>>)mPublisher.Request(UGCommand.GetSearchNodesCheckList, null, ControlOwned.ToString());
                    if (searchNodesCheckList != null)
                    {
                        if (searchNodesCheckList.ContainsKey(subNode.NodeInfo.Description.Key))
                        {
                            Dictionary<ObjId, bool> currentNodeDict = searchNodesCheckList[subNode.NodeInfo.Description.Key];
                            foreach (ObjId key in currentNodeDict.Keys)
                            {
                                if (currentNodeDict[key])
                                    checkedItems.Add(key);
                            }
                        }
                    }

                    GetSearchCheckedItemsList(checkedItems, subNode);
                }
            }
        }

        private void refreshToolStripMenuItem_Click(object sender, EventArgs e)
        {
            mPublisher.Notify(UGCommand.RefreshMailbox, _lastContextMenuNode.NodeInfo.Description.obj_id, ControlOwned.Destination.ToString());
        }

        /// <summary>
        /// Pushes search item counts down the tree. It stops at a node whose TotalItemsCount
        /// already matches the request, unless that node's Description.Id is 1. Otherwise it
        /// reports the new count, recounts the subnodes and recurses into each.
        /// </summary>
        private void AddSearchSubCount(UGTreeNode node)
        {
            if(node == null)
                return;
            // The unboxing cast needs the request to return an int; any other result throws.
            int itemsCount = (int)mPublisher.Request(UGCommand.GetSearchItemsCountForNode, node, ControlOwned.ToString());
            if ((node.TotalItemsCount == itemsCount) && (node.NodeInfo.Description.Id != 1))
                return;

            node.ItemsCountGot = false;
            OnItemsCntGot(node.NodeInfo.Description.obj_id, itemsCount, ControlOwned.ToString());
            
            node.TotalNodesCount = 0;
            foreach (UGTreeNode subNode in node.Nodes)
            {
                     // TotalNodesCount is rebuilt from zero, so it ends equal to node.Nodes.Count.
                     node.TotalNodesCount++;   
                     AddSearchSubCount(subNode);
            }

            node.AllNodesGot = true;
        }

        /// <summary>
        /// Without preview text, the search root shows the list control and loads a page of items.
        /// With preview text, the list and page navigation are hidden and the text is shown as one
        /// HTML view in the preview tab.
        /// </summary>
        private void ShowSearchRootPreview()
        {
            if(NodeTree.RootNode == null || NodeTree.RootNode.NodeInfo == null)
                return;
            
            if (string.IsNullOrEmpty(NodeTree.RootNode.NodeInfo.PreviewText))
            {
                mPublisher.Notify(UGCommand.ShowCtrl, "UGListControl", ControlOwned.ToString());
                GetSearchItemsPage(NodeTree.RootNode);
            }
            else
            {
                var dataInfo = new DataInfo
                {
                    Views = new List<Data>
                    {
                        new Data
                        {
                            Type = ViewMode.HTML,
                            StringValue = NodeTree.GetRootNode().NodeInfo.PreviewText,
                            Caption = ProductManager.ReadResource("App/Strings/TabPagesNames/SearchInfo")
                        }
                    }
                };
                mPublisher.Notify(UGCommand.HideCtrl, "UGListControl", ControlOwned.ToString());
                mPublisher.Notify(UGCommand.HidePageNavigation, null, ControlOwned.ToString());
                mPublisher.Notify(UGCommand.ShowCtrl, "UGPreviewTab", ControlOwned.ToString());
                mPublisher.Notify(UGCommand.ShowPreview, dataInfo, ControlOwned.ToString());
            }
        }

        /// <summary>
        /// Acts only when the tree has focus and a selection. _lastContextMenuNode is set to the
        /// selection, so keyboard actions reuse the menu paths. A search node in the source tree is
        /// instead removed from the tree directly, without a thread.
        /// </summary>
        public void RenameOrRemoveFolder(bool rename)
        {
            if(NodeTree.Focused)
            {
                var currentNode = (UGTreeNode)NodeTree.SelectedNode;
           
                if (currentNode != null)
                {
                 
                    if (CanRenameAndRemove(currentNode))
                    {
                        _lastContextMenuNode = currentNode;
                        if (rename)
                            SetRenameFolderEditMode();
                        else
                            InitDeleteFolderThread();
                    }
                    else if (ControlOwned == ControlOwned.Source && UGController.IsSqlDllInited && UGTree.NodeIsSearch(currentNode))
                    {
                        RemoveSearchNode(currentNode);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the node and, recursively, all its descendants from NodeCache by NodeId.
        /// AddNodeToNodeCache, by contrast, adds only the given node.
        /// </summary>
        public void RemoveNodeFromNodeCache(UGTreeNode node)
        {
            if (NodeTree.NodeCache.Contains(node.NodeId))
            {
                NodeTree.NodeCache.Remove(node.NodeId);
            }
            foreach (UGTreeNode childNode in node.Nodes)
            {
                RemoveNodeFromNodeCache(childNode);
            }
        }

        public void AddNodeToNodeCache(UGTreeNode node)
        {
            if (!NodeTree.NodeCache.Contains(node.NodeId))
            {
                NodeTree.NodeCache.Add(node);
            }
        }

        /// <summary>
        /// Returns an empty list when TotalItemsCount is zero or less. That early return also keeps
        /// the cast to ulong below from wrapping a negative count.
        /// </summary>
        public static List<ObjId> GetCheckedItemsList(UGTreeNode node, ControlOwned controlOwned, UGController controller)
        {
            
            var res = new List<ObjId>();
            if (node.TotalItemsCount <= 0)
                return res;
          
            // Used when only some items are loaded but the full id list is known. Loaded items
            // count when Checked; unloaded items count unless listed in UnselectItems. With total
            // 5, loaded 2 (one checked) and one of the three unloaded ids unselected, the result
            // has 1 + 2 = 3 ids.
            if (node.ItemsCount < (ulong)node.TotalItemsCount && node.NodeInfo.InjectionItemsList.Count == node.TotalItemsCount)
            {
                foreach (ObjId itemObjId in node.NodeInfo.InjectionItemsList)
                {
                    IdSubId idSubId = new IdSubId(itemObjId.Id, itemObjId.SubId);
                    if (node.NodeInfo.Items.ContainsKey(idSubId))
                    {
                        if (node.NodeInfo.Items[idSubId].Checked)
                            res.Add(itemObjId);
                    }
                    else
                    {
                        if (!node.NodeInfo.UnselectItems.Contains(itemObjId))
                            res.Add(itemObjId);
                    }
                }
            }
            else
            {
                // For non-positive ControlOwned values, the loaded items' Checked flags are used;
                // otherwise the controller's search check list decides.
                if (controlOwned <= 0)
                {
                    // Items is locked while it is enumerated, as CheckDelayedExportToPst also
                    // does.
                    lock (node.NodeInfo.Items)
                    {
                        foreach (var itemInfo in node.NodeInfo.Items.Values)
                        {
                            if (itemInfo.Checked)
                                res.Add(itemInfo.Description.obj_id);
                        }
                    }
                }
                else
                {
                    var searchNodesCheckList = (Dictionary<DataId, Dictionary<ObjId, bool>>)controller.Request(UGCommand.GetSearchNodesCheckList, null, controlOwned.ToString());
                    if (searchNodesCheckList != null)
                    {
                        if (searchNodesCheckList.ContainsKey(node.NodeInfo.Description.Key))
                        {
                            Dictionary<ObjId, bool> currentNodeDict = searchNodesCheckList[node.NodeInfo.Description.Key];
                            foreach (ObjId key in currentNodeDict.Keys)
                            {
                                if (currentNodeDict[key])
                                    res.Add(key);
                            }
                        }
                    }
                }
            }
            
            return res;
        }

        /// <summary>
        /// Converts each checked ObjId into an ItemId, copying Id, SubId and RootId and taking the
        /// parent ids from ObjId.Parent.
        /// </summary>
        public static List<ItemId> GetCheckedItemsIdsList(UGTreeNode node, ControlOwned controlOwned, UGController controller)
        {
            var items = new List<ItemId>();
            foreach (var itemObjId in GetCheckedItemsList(node, controlOwned, controller))
            {
                var currentItemId = new ItemId()
                {
                    Id = itemObjId.Id,
                    SubId = itemObjId.SubId,
                    RootId = itemObjId.RootId,
                    ParentId = itemObjId.Parent.Id,
                    ParentRootId = itemObjId.Parent.RootId
                };
                items.Add(currentItemId);
            }
            return items;
        }
        //обработчик нажатия клавиши Del в дереве ящиков
        private void NodeTree_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                // Delete goes through RenameOrRemoveFolder(false), so it has effect only when the
                // tree is focused and a node is selected.
                if (e.KeyCode == Keys.Delete)
                    RenameOrRemoveFolder(false);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "NodeTree_KeyDown Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Waits until every queued node has all its items loaded. Only then are the ids added to
        /// Rec, the queue cleared and Recover started. With nodes at 10 of 10 and 3 of 7, nothing
        /// happens until the second reaches 7.
        /// </summary>
        private void CheckDelayedExportToPst()
        {
            try
            {
                if (mPublisher.RequestItemsNodesList.Count == 0)
                    return;

                var readyForRecover = true;
                foreach (var info in mPublisher.RequestItemsNodesList)
                {
                    if (info.NodeInfo.Items.Count != info.TotalItemsCount)
                    {
                        readyForRecover = false;
                        break;
                    }
                }
                if (readyForRecover)
                {
                    foreach (var node in mPublisher.RequestItemsNodesList)
                    {
                        lock(node.NodeInfo.Items)
                        {
                             foreach (var itemInfo in node.NodeInfo.Items.Values)
                            {
                                 mPublisher.Rec.Items.Add(itemInfo.Description.obj_id);
                            }
                        }
                    }
                    // The queue is cleared before Recover, so a later call returns at once instead
                    // of adding the same items again.
                    mPublisher.RequestItemsNodesList.Clear();
                    mPublisher.Recover(mPublisher.Rec);
                    mPublisher.NeedSetFilter = false;
                    // Needs a selected node; without one the cast result is null, and the
                    // exception is caught and logged.
                    mPublisher.SetFilter(((UGTreeNode)NodeTree.SelectedNode).NodeInfo.Description.obj_id.Id, ((UGTreeNode)NodeTree.SelectedNode).NodeInfo.ObjectSource);
                }
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "CheckDelayedExportToPst Error: " + e.Message + " " + e.StackTrace);
            }
        }

        private void disconnectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            mPublisher.Notify(UGCommand.DisconnectEsTreeControlClick, _lastContextMenuNode.NodeInfo.Description.obj_id, ControlOwned.Destination.ToString());
        }

        /// <summary>
        /// If the search node is selected, its parent is selected after removal. The parent's
        /// TotalNodesCount is decremented and its state refreshed before that reselection.
        /// </summary>
        private void RemoveSearchNode(UGTreeNode searchNode)
        {
            if (searchNode == null)
                return;
            TreeNode nodeToSelect = null;
            if (Equals(NodeTree.SelectedNode, searchNode))
            {
                nodeToSelect = searchNode.Parent;
            }
            var parent = (UGTreeNode)searchNode.Parent;
            parent.TotalNodesCount--;
            searchNode.Remove();
            NodeTree.SetParentState(parent, true);
            if (nodeToSelect != null)
                    NodeTree.SelectedNode = nodeToSelect;
        }

        /// <summary>
        /// Always returns NoPlaceToShow. Only the first parameter whose key starts with "keys" is
        /// handled; the rest of the key is the node id, so "keys42" targets node 42. If that node
        /// is not found, the loop stops. A key whose rest is not a number makes Convert.ToUInt64
        /// throw, and the error is logged.
        /// </summary>
        private QueryState mPublisher_GotParams(ParamList paramList)
        {
            try
            {
                if (!UGController.IsSqlDllInited || IsDialogTree)
                {
                    return QueryState.NoPlaceToShow;
                }

                foreach (var param in paramList.Params)
                {
                    if (!param.Key.StartsWith("keys")) continue;
                    var nodeStr = param.Key.Substring("keys".Length);
                    var node = NodeTree.FindNode(Convert.ToUInt64(nodeStr));
                    if (node == null) break;
                    var xml = param.Value;
                    node.KeysXml = mPublisher.SqlController.ParseKeysXml(xml);
                    // The keys are stored on the node in any case, but they are loaded into the
                    // SQL controller only if the node is still selected when the delegate runs on
                    // the UI thread.
                    EmptyDel del = () =>
                    {
                        if (NodeTree.SelectedNode == node)
                        {
                            LoadXmlKeys(node);
                            mPublisher.Notify(UGCommand.EnableSearch, !node.KeysXml.IsEmpty && node.TotalItemsCount > 0, "");
                        }       
                    };
                    if (InvokeRequired)
                    {
                        Invoke(del);
                    }
                    else
                    {
                        del();
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.FileAndConsole, "GotParams Error: " + ex.Message + " " + ex.StackTrace, false);
            }
            return QueryState.NoPlaceToShow;
        }

        /// <summary>
        /// Once keys have been requested, later calls only load any non-empty keys and set the
        /// search-enabled state. The first call for a node of Type 257u marks it as requested and
        /// asks for its table keys. Nothing happens unless the SQL DLL is ready and ControlOwned is
        /// non-negative.
        /// </summary>
        public void UpdateSqlSearchState(UGTreeNode node)
        {
            if (UGController.IsSqlDllInited && ControlOwned >= 0)
            {
                if (node != null && node.KeysXmlRequested)
                {
                    if (!node.KeysXml.IsEmpty)
                    {
                        LoadXmlKeys(node);
                    }
                    mPublisher.Notify(UGCommand.EnableSearch, !node.KeysXml.IsEmpty && node.TotalItemsCount > 0, "");
                    return;
                }
                if (node != null && node.NodeInfo.Type == 257u)
                {
                    node.KeysXmlRequested = true;
                    mPublisher.GetTableKeys(node.NodeInfo.Description.obj_id);
                }
            }
        }

        public void UpdateSqlSearchState()
        {
            var node = (UGTreeNode)NodeTree.SelectedNode;
            UpdateSqlSearchState(node);
        }

        /// <summary>
        /// The steps run in order: keys are loaded, then the search node is set, then the parser
        /// rules are rebuilt, and only then is the fields change raised.
        /// </summary>
        private void LoadXmlKeys(UGTreeNode node)
        {
            mPublisher.SqlController.LoadKeysXml(node.KeysXml);
            mPublisher.SqlController.SearchNode = node.NodeInfo;
            mPublisher.SqlController.UpdateParserRules();
            mPublisher.SqlController.OnFieldsChanged();
        }
    }
}
