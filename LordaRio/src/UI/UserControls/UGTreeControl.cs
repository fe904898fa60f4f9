/*
 * A tree user control built on UGContainer that shows NodeTree, builds its right-click menus and
 * moves mailbox items or whole nodes between trees by drag and drop. A right click passes through
 * NodeTree_NodeMouseClick, which sets which of the five search/collapse/clear items are available,
 * and NodeTree_MouseUp, which picks and shows a menu. A drag starts in NodeTree_ItemDrag, is
 * checked on every move by CanDropInNode, and ends in DoDropInNode, which hands the work to
 * mPublisher, sometimes on a new STA thread. _rtSearchNode carries the right-clicked node from
 * SetContextMenuItemsVisibility to NodeMenuItemClick, and _previousNode carries the highlighted
 * drop target between the drag handlers. CanDrag and CanDrop both return false while
 * mPublisher.StandartInjectionFlag is set, whatever was stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.Resources;
using Microsoft.API;
using AsyncClient.DataTypes.Enums;

namespace LordaRio.UI.UserControls
{
	public partial class UGTreeControl : UGContainer
	{
		/// <summary>
		/// The order matters: InitializeComponent runs before any NodeTree access, and
		/// InitializeNodeContextMenu fills _nodeContextMenu before any click handler can index its
		/// items by name.
		/// </summary>
		public UGTreeControl()
		{
			// The CanDrag setter only stores _canDrag and reads neither mPublisher nor NodeTree,
			// so it can run before InitializeComponent.
			this.CanDrag = true;
			this.ContainerName = "UGTreeControl";
			this.InitializeComponent();
			this.InitializeStrings();
			this.NodeTree.AfterExpand += this.NodeTree_AfterExpand;
			this.NodeTree.AfterCollapse += this.NodeTree_AfterCollapse;
			this.NodeTree.BeforeSelect += this.NodeTree_BeforeSelect;
			this.NodeTree.AfterSelect += this.NodeTree_AfterSelect;
			this.NodeTree.GotFocus += this.NodeTree_GotFocus;
			this.ControlFiller();
			this.NodeTree.AllowDrop = true;
			this.NodeTree.ItemDrag += this.NodeTree_ItemDrag;
			this.NodeTree.DragEnter += this.NodeTree_DragEnter;
			this.NodeTree.DragDrop += this.NodeTree_DragDrop;
			this.NodeTree.DragOver += this.NodeTree_DragOver;
			this.NodeTree.DragLeave += this.NodeTree_DragLeave;
			this.NodeTree.MouseUp += this.NodeTree_MouseUp;
			this.NodeTree.AfterLabelEdit += this.NodeTree_AfterLabelEdit;
			this.NodeTree.KeyDown += this.NodeTree_KeyDown;
			this.NodeTree.BeforeLabelEdit += this.NodeTree_BeforeLabelEdit;
			this.NodeTree.NodeMouseClick += this.NodeTree_NodeMouseClick;
			// SetColors sets the NodeTree colours, so it stays after InitializeComponent.
			SetColors();
			SetFontSetting();
			InitializeNodeContextMenu();
			this.Disposed += UGTreeControl_Disposed;
		}

		void SetColors()
		{
			this.BackColor = Colors.TreeBackColor;
			this.NodeTree.BackColor = Colors.TreeBackColor;
			this.NodeTree.ForeColor = Colors.FontColor;
		}

		void SetFontSetting()
		{
			// Keeps the current font family and replaces only the size with the shared FontSize
			// setting.
			this.Font = new System.Drawing.Font(this.Font.FontFamily, LordaRio.Resources.Common.FontSize);
		}

        void Log(LogType type, string text)
        {
            // Each entry is tagged with the control tag and the ControlOwned value, so logs from
            // several tree instances can be told apart.
            Logger.Log(type, string.Format("[UGTreeControl][{0}]{1}", ControlOwned, text), false);
        }

        /// <summary>
        /// For a right click that passes the checks, availability follows the clicked node; in
        /// every other case, including left clicks, all five items of _nodeContextMenu are hidden.
        /// Failures are logged, not rethrown.
        /// </summary>
        void NodeTree_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            try
            {
                //ControlOwned != UGControlOwned::Destination для поиска в форме размещения, чтобы контекстное меню не появлялось
                if (e.Button == MouseButtons.Right && ControlOwned >= 0 && mPublisher.CurrentState != State.ST_PARSING &&
                    (UGController.IsEdbDllInited ||
                     (UGController.IsOlrDllInited && mPublisher.EnablePstSearch)))
                {
                    // The cast throws if e.Node is not a UGTreeNode; the catch below logs it.
                    SetContextMenuItemsVisibility((UGTreeNode)(e.Node));
                }
                else
                {
                    _nodeContextMenu.Items[SearchInMailboxMenuItemName].Available = false;
                    _nodeContextMenu.Items[SearchInFolderMenuItemName].Available = false;
                    _nodeContextMenu.Items[SeparatorMenuItemName].Available = false;
                    _nodeContextMenu.Items[CollapseMenuItemName].Available = false;
                    _nodeContextMenu.Items[ClearMenuItemName].Available = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "NodeMouseClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets the availability of the five _nodeContextMenu items for a node; null stands for a
        /// right click on empty space. A fake node hides all five and stops here. NodeTree.Nodes[0]
        /// is read further down, so the tree must hold at least one node unless the fake branch
        /// returns first.
        /// </summary>
        void SetContextMenuItemsVisibility(UGTreeNode node)
        {
            if (node != null && node.IsFake)
            {
                _nodeContextMenu.Items[SearchInMailboxMenuItemName].Available = false;
                _nodeContextMenu.Items[SearchInFolderMenuItemName].Available = false;
                _nodeContextMenu.Items[SeparatorMenuItemName].Available = false;
                _nodeContextMenu.Items[CollapseMenuItemName].Available = false;
                _nodeContextMenu.Items[ClearMenuItemName].Available = false;
                return;
            }

            // Any node below the root can be searched; it is stored in _rtSearchNode for
            // NodeMenuItemClick.
            if (node != null && node.Parent != null)
            {
                _nodeContextMenu.Items[SeparatorMenuItemName].Available = true;
                _rtSearchNode = node;
                if (UGController.IsEdbDllInited)
                {
                    // Depth decides the item: a node whose parent is the root (Parent.Parent ==
                    // null) gets the mailbox search, and a grandchild or deeper gets the folder
                    // search. Either is enabled only if the node or its subnodes hold items.
                    _nodeContextMenu.Items[SearchInMailboxMenuItemName].Available = node.Parent.Parent == null;
                    _nodeContextMenu.Items[SearchInMailboxMenuItemName].Enabled = node.HasItemsIncludeSubnodes();
                    _nodeContextMenu.Items[SearchInFolderMenuItemName].Available = node.Parent.Parent != null;
                    _nodeContextMenu.Items[SearchInFolderMenuItemName].Enabled = node.HasItemsIncludeSubnodes() && !node.IsFake;
                }
                else
                {
                    // Without the EDB library only the folder search is offered, whatever the
                    // depth.
                    _nodeContextMenu.Items[SearchInMailboxMenuItemName].Available = false;
                    _nodeContextMenu.Items[SearchInMailboxMenuItemName].Enabled = false;
                    _nodeContextMenu.Items[SearchInFolderMenuItemName].Available = true;
                    _nodeContextMenu.Items[SearchInFolderMenuItemName].Enabled = node.HasItemsIncludeSubnodes() && !node.IsFake;
                }
            }
            else
            {
                // A root node or null has no search items, only collapse and clear.
                _nodeContextMenu.Items[SeparatorMenuItemName].Available = false;
                _nodeContextMenu.Items[SearchInMailboxMenuItemName].Available = false;
                _nodeContextMenu.Items[SearchInFolderMenuItemName].Available = false;
            }

            // Collapse and Clear are shown for every non-fake target; only their Enabled state
            // changes.
            _nodeContextMenu.Items[CollapseMenuItemName].Available = true;
            if (!UGController.IsEdbDllInited)
            {
                // The text is set here only, never set back in this control, so it stays the
                // folders wording once assigned.
                _nodeContextMenu.Items[CollapseMenuItemName].Text = LordaRio.Resources.UGTreeControl.CollapseAllFoldersText;
            }
            _nodeContextMenu.Items[CollapseMenuItemName].Enabled = NodeTree.ContainsCollapsedMailboxes();
            _nodeContextMenu.Items[ClearMenuItemName].Available = true;
            // Clear is enabled only when the root's StateImageIndex is above 0, the same test
            // ClearMenuItemClick makes before acting.
            _nodeContextMenu.Items[ClearMenuItemName].Enabled = NodeTree.Nodes[0].StateImageIndex > 0;

            // Applied last, so a dialog tree never shows the search items even when the branches
            // above made them available.
            if (IsDialogTree)
            {
                _nodeContextMenu.Items[SeparatorMenuItemName].Available = false;
                _nodeContextMenu.Items[SearchInMailboxMenuItemName].Available = false;
                _nodeContextMenu.Items[SearchInFolderMenuItemName].Available = false;
            }
        }

        /// <summary>
        /// These strings are the Name keys used to find items in _nodeContextMenu.Items; they must
        /// match the names given in InitializeNodeContextMenu.
        /// </summary>
        private const string SearchInMailboxMenuItemName = "mailboxMenuItem";
        private const string SearchInFolderMenuItemName = "folderMenuItem";
        private const string SeparatorMenuItemName = "separator";
        private const string CollapseMenuItemName = "collapseMenuItem";
        private const string ClearMenuItemName = "clearMenuItem";

        /// <summary>
        /// Builds the five items hidden (Available = false), so nothing shows until
        /// SetContextMenuItemsVisibility runs. Items.Clear runs first, so a repeat call replaces
        /// the items instead of adding copies.
        /// </summary>
        public void InitializeNodeContextMenu()
        {
            var searchInMailboxMenuItem = new ToolStripMenuItem(LordaRio.Resources.UGTreeControl.SearchInMailboxText)
            { Name = SearchInMailboxMenuItemName, Available = false };
            searchInMailboxMenuItem.Click += NodeMenuItemClick;
            var searchInFolderMenuItem = new ToolStripMenuItem(LordaRio.Resources.UGTreeControl.SearchInFolderText)
            { Name = SearchInFolderMenuItemName, Available = false };
            searchInFolderMenuItem.Click += NodeMenuItemClick;
            var separator = new ToolStripSeparator { Name = SeparatorMenuItemName, Available = false };
            var collapseAllMailboxesMenuItem = new ToolStripMenuItem(LordaRio.Resources.UGTreeControl.CollapseAllMailboxesText)
            { Name = CollapseMenuItemName, Available = false };
            collapseAllMailboxesMenuItem.Click += CollapseMenuItemClick;
            var clearAllSelectionsMenuItem = new ToolStripMenuItem(LordaRio.Resources.UGTreeControl.ClearAllSelectionsText)
            { Name = ClearMenuItemName, Available = false };
            clearAllSelectionsMenuItem.Click += ClearMenuItemClick;

            _nodeContextMenu.Items.Clear();
            _nodeContextMenu.Items.Add(searchInMailboxMenuItem);
            _nodeContextMenu.Items.Add(searchInFolderMenuItem);
            _nodeContextMenu.Items.Add(separator);
            _nodeContextMenu.Items.Add(collapseAllMailboxesMenuItem);
            _nodeContextMenu.Items.Add(clearAllSelectionsMenuItem);
        }

        /// <summary>
        /// Both search items share this handler and act on _rtSearchNode, the node stored by the
        /// last SetContextMenuItemsVisibility call. It selects that node, rebuilds _selectedNodes
        /// from it, then asks the publisher to open the advanced search.
        /// </summary>
        void NodeMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                NodeTree.SelectNode(_rtSearchNode, true);
                _selectedNodes.Clear();
                AddSelectedNodes(_rtSearchNode);
                // new List copies the current entries, so the published list no longer tracks
                // _selectedNodes when it is cleared on a later click.
                mPublisher.Notify(UGCommand.SetSelectedNodes, new SetSelectedNodesParams(true, new List<UGTreeNode>(_selectedNodes)));
                mPublisher.Notify(UGCommand.ShowAdvancedSearchInDefaultLocation, true);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "NodeMenuItemClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Only the direct children of the first root node are collapsed. TreeNode.Collapse leaves
        /// the expansion state of deeper nodes as it was, so they reopen as before when a parent is
        /// expanded.
        /// </summary>
        void CollapseMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                if (NodeTree.Nodes.Count > 0)
                {
                    foreach (UGTreeNode node in NodeTree.Nodes[0].Nodes)
                    {
                        if (node.IsExpanded)
                        {
                            node.Collapse();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CollapseMenuItemClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        void ClearMenuItemClick(object sender, EventArgs e)
        {
            try
            {
                // Acts only under the same condition that enabled the Clear item, and calls
                // SetNextState on the root once.
                if (NodeTree.Nodes.Count > 0 && NodeTree.Nodes[0].StateImageIndex > 0)
                {
                    NodeTree.SetNextState(NodeTree.Nodes[0]);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ClearMenuItemClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

		/// <summary>
		/// A drag starts only if every check passes: no parsing is running, the node is not a root
		/// whose first child is missing or carries one of the reserved ids, the node's own id is
		/// not reserved, the product is not DrSql, and a destination tree root exists.
		/// </summary>
		public void NodeTree_ItemDrag(object sender, ItemDragEventArgs e)
		{
			try
			{
				if (mPublisher.CurrentState == State.ST_PARSING || mPublisher.CurrentState == State.ST_PARSINGSAVING)
				{
					return;
				}
				var node = (UGTreeNode)e.Item;
				// For a root node the first child decides: if it has no children, or its first
				// child's Id is ulong.MaxValue, MaxValue - 1 or MaxValue - 2, the root cannot be
				// dragged.
				if (node.Parent == null && (node.Nodes.Count == 0 ||
				                            ((UGTreeNode)node.Nodes[0]).NodeInfo.Description.Id == ulong.MaxValue - 1 ||
				                            ((UGTreeNode)node.Nodes[0]).NodeInfo.Description.Id == ulong.MaxValue ||
				                            ((UGTreeNode)node.Nodes[0]).NodeInfo.Description.Id == ulong.MaxValue - 2))
				{
					return;
				}
				if (node.NodeInfo.Description.Id == ulong.MaxValue - 2)
				{
					return;
				}
				if (UGController.InitedDll == UGController.ProductsNames.DrSql)
				{
					return;
				}
				if (CanDrag && !mPublisher.StandardExportMode &&
					mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Destination.ToString()) != null &&
					node.NodeInfo.Description.Id != ulong.MaxValue - 1 &&
					node.NodeInfo.Description.Id != ulong.MaxValue)
				{
					// AfterSelect and GotFocus are unhooked so the temporary selection of the
					// dragged node does not run their handlers. They must be hooked back on both
					// paths, or the tree stops reacting to selection.
					NodeTree.AfterSelect -= NodeTree_AfterSelect;
					NodeTree.GotFocus -= NodeTree_GotFocus;
					try
					{
						var selectedNode = (UGTreeNode)NodeTree.SelectedNode;
						NodeTree.SelectedNode = (UGTreeNode)e.Item;
						// DoDragDrop blocks until the drop ends, so the old selection is restored
						// only after the drop work has been started.
						DoDragDrop(e.Item, DragDropEffects.Move);
						NodeTree.SelectedNode = selectedNode;
					}
					catch (Exception)
					{
						// On failure the handlers are reattached and the exception rethrown to the
						// outer catch for logging. The old selection is not restored on this path.
						NodeTree.AfterSelect += NodeTree_AfterSelect;
						NodeTree.GotFocus += NodeTree_GotFocus;
						NodeTree.Invalidate();
						throw;
					}
					NodeTree.AfterSelect += NodeTree_AfterSelect;
					NodeTree.GotFocus += NodeTree_GotFocus;
					NodeTree.Invalidate();
				}
			}
			catch (Exception ex)
            {
                Log(LogType.Error, "ItemDrag Error: " + ex.Message + " " + ex.StackTrace);
			}
		}
		/// <summary>
		/// When CanDrop is false nothing is changed. Otherwise a payload that is neither an item
		/// set nor a tree node is refused, and known payloads are judged node by node in
		/// NodeTree_DragOver.
		/// </summary>
		void NodeTree_DragEnter(object sender, DragEventArgs e)
		{
			try
			{
				if ( ! CanDrop)
				{
					return;
				}
				if ( ! e.Data.GetDataPresent(typeof(DragDropItemsStruct)) &&
				    ! e.Data.GetDataPresent(typeof(UGTreeNode)))
				{
					e.Effect = DragDropEffects.None;
				}
			}
			catch (Exception ex)
            {
                Log(LogType.Error, "DragEnter Error: " + ex.Message + " " + ex.StackTrace);
			}
		}
		void NodeTree_DragOver(object sender, DragEventArgs e)
		{
			try
			{
				if ( ! CanDrop)
				{
					return;
				}
				// The last highlighted target is reset first, so at most one node looks
				// highlighted while the cursor moves.
				if (_previousNode != null)
				{
					_previousNode.BackColor = SystemColors.HighlightText;
					_previousNode.ForeColor = SystemColors.ControlText;
				}
				Point point = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
				var tn = (UGTreeNode)NodeTree.GetNodeAt(point);
				// tn may be null over empty space; CanDropInNode then returns false, so tn is not
				// dereferenced.
				if (CanDropInNode(tn, NodeTree.TreeRootIdList, NodeTree.ServersIdList, e.Data))
				{
					e.Effect = DragDropEffects.Move;
					tn.BackColor = SystemColors.Highlight;
					tn.ForeColor = SystemColors.HighlightText;
				}
				else
				{
					e.Effect = DragDropEffects.None;
				}
				// Stored even when null or refused, so the next event resets exactly the node
				// under the cursor now.
				_previousNode = tn;


                var mp = NodeTree.PointToClient(Cursor.Position);
                // Scrolls while dragging near the edges. For example, with a tree 300 px high and
                // the cursor at Y 285, 285 + 20 > 300 sends SB_LINEDOWN. The other branch sends 0,
                // which is SB_LINEUP.
                if (mp.Y + 20 > NodeTree.Height)
                    Win32.SendMessage(NodeTree.Handle, 277u/*wM_VSCROLL*/, Win32.SB_LINEDOWN, 0);
                else if (mp.Y < (NodeTree.Top + 20))
                    Win32.SendMessage(NodeTree.Handle, 277u/*wM_VSCROLL*/, 0, 0);
			}
			catch (Exception ex)
			{
                Log(LogType.Error, "DragOver Error: " + ex.Message + " " + ex.StackTrace);
			}
		}


        /// <summary>
    	/// если в ноде, над которой сейчас бросаем драг, синяя палочка, то в эту ноду бросать нельзя
    	/// </summary>
    	/// <param name="selectedNode">нода, над которой бросаем</param>
    	/// <param name="rootNodes">список ид нод, готорые не источник, из которых тянем</param>
    	/// <param name="serversNodes">список ид нод, которые являются серверами</param>
    	/// <param name="data">тянущиеся данные</param>
        public static bool CanDropInNode(UGTreeNode selectedNode, List<UInt64> rootNodes, List<UInt64> serversNodes, IDataObject data)
        {
            // dataType is -1 for an unknown payload, 0 for a DragDropItemsStruct item set and 1
            // for a dragged UGTreeNode. The item set is tested first.
            int dataType = -1;
            if (data.GetDataPresent(typeof(DragDropItemsStruct)))
            {
                dataType = 0;
            }
            else if (data.GetDataPresent(typeof (UGTreeNode)))
            {
                dataType = 1;
            }
            if (selectedNode != null)
            {
                // Server nodes never accept a drop. Root nodes accept only a dragged node: an item
                // set on a root id gives false, a node on it gives true, and either on an ordinary
                // folder gives true.
                if ((!rootNodes.Contains(selectedNode.NodeInfo.Description.Id) || dataType == 1) && dataType != -1 && !serversNodes.Contains(selectedNode.NodeInfo.Description.Id))
                {
                    return true;
                }
            }
            return false;
        }

		void NodeTree_DragLeave(object sender, EventArgs e)
		{
			try
			{
				if ( ! CanDrop)
				{
					return;
				}
				// _previousNode keeps its reference here; the next DragOver or DragDrop resets it
				// again.
				if (_previousNode != null)
				{
					_previousNode.BackColor = SystemColors.HighlightText;
					_previousNode.ForeColor = SystemColors.ControlText;
				}
			}
			catch (Exception ex)
			{
                Log(LogType.Error, "DragLeave Error: " + ex.Message + " " + ex.StackTrace);
			}
		}
		void NodeTree_DragDrop(object sender, DragEventArgs e)
		{
			try
			{
				if ( ! CanDrop)
				{
					return;
				}
				if (_previousNode != null)
				{
					_previousNode.BackColor = SystemColors.HighlightText;
					_previousNode.ForeColor = SystemColors.ControlText;
				}
				// When the demo limitation check returns true, the drop is dropped here, after the
				// highlight is already reset.
				if (mPublisher.CheckDemoLimitations()) return;
				Point point = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
				var nodeAtPoint = (UGTreeNode)NodeTree.GetNodeAt(point);
				DoDropInNode(nodeAtPoint, e.Data);
			}
			catch (Exception ex)
			{
                Log(LogType.Error, "DragDrop Error: " + ex.Message + " " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Starts the work for a drop on tn. The node is looked up again at the drop point instead
		/// of reusing _previousNode.
		/// </summary>
		private void DoDropInNode(UGTreeNode tn, IDataObject data)
		{
			// Drops are accepted only while idle (ST_NONE) or while an injection is already running.
			// Any other state posts an error message instead.
			if (mPublisher.CurrentState != State.ST_NONE && !mPublisher.IsInjection)
			{
				var resourceMessage = ProductManager.ReadResource("App/Strings/ESStrings/OperationIsNotAvailable");
				mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error,
					resourceMessage, ""));
				return;					
			}
			// A drop on empty space does nothing.
			if (tn == null)
			{
				return;
			}

			if (data.GetDataPresent(typeof(DragDropItemsStruct)))
			{
				// Repeats the CanDropInNode rule: an item set never goes onto a root node.
				if ( ! (NodeTree.TreeRootIdList.Contains(tn.NodeInfo.Description.Id)))
				{
					var selectedItems = (DragDropItemsStruct)data.GetData(typeof(DragDropItemsStruct));
					// The items' source mailbox and the target's obj_id are checked by the
					// publisher, and nothing happens if the check fails.
					if ( ! mPublisher.CheckOriginalMailboxFromNode(selectedItems.Mailbox, tn.NodeInfo.Description.obj_id))
					{
						return;
					}
					// The publisher's message counter is reset before each item injection starts.
					mPublisher.TotalMsgCount = 0;
					mPublisher.StartItemsInjection(tn, selectedItems.ItemsList, ControlOwned.Unknown, true);
				}
			}
			else if (data.GetDataPresent(typeof(UGTreeNode)))
			{
				var draggedNode = (UGTreeNode)data.GetData(typeof(UGTreeNode));

				if (!mPublisher.CheckOriginalMailboxFromNode(draggedNode, tn.NodeInfo.Description.obj_id))
				{
					return;
				}

				var struc = new InjectionNodeStruct();
				struc.DragAndDrop = true;
				struc.SourceNode = draggedNode;
				struc.CreatedNode = tn;
				// StartInjection gets the struct as its thread argument and runs on its own STA
				// thread, so the drop handler returns without waiting for the injection.
				var objThread = new Thread(mPublisher.StartInjection)
				{
					Name = "UGTreeControl.StartInjection"
				};
				objThread.SetApartmentState(ApartmentState.STA);
				objThread.Start(struc);
			}
		}
		/// <summary>
		/// Right button only. A destination tree can show InjectionContextMenu, then
		/// _nodeContextMenu or drSqlContextMenu are tried by separate tests, so one click can reach
		/// more than one menu.
		/// </summary>
		void NodeTree_MouseUp(object sender, MouseEventArgs e)
		{
			try
			{
				if (e.Button == MouseButtons.Right)
				{
					var ugNode = (UGTreeNode)NodeTree.GetNodeAt(e.X, e.Y);

					if (ControlOwned == ControlOwned.Destination)
					{
						if (ugNode != null)
						{
							bool isEnable = false;
							_lastContextMenuNode = ugNode;
							// Only nodes whose subnode count is known, or root nodes, get the
							// injection menu.
							if (_lastContextMenuNode.SubnodesCountGot || NodeTree.TreeRootIdList.Contains(_lastContextMenuNode.NodeInfo.Description.Id))
							{
								if (NodeTree.TreeRootIdList.Contains(_lastContextMenuNode.NodeInfo.Description.Id) ||
									NodeTree.ServersIdList.Contains(_lastContextMenuNode.NodeInfo.Description.Id))
								{
									isEnable = true;
									refreshToolStripMenuItem.Visible = true;
									disconnectToolStripMenuItem.Visible = true;
									newMailboxToolStripMenuItem.Visible = ProductManager.CreateNewMailboxEnabled;
								}
								else
								{
									refreshToolStripMenuItem.Visible = false;
									disconnectToolStripMenuItem.Visible = false;
									newMailboxToolStripMenuItem.Visible = false;
								}
								// Delete and rename appear only for folders listed by
								// CanRenameAndRemove.
								if (CanRenameAndRemove(ugNode))
								{
									isEnable = true;
									deleteFolderToolStripMenuItem.Visible = true;
									renameFolderToolStripMenuItem.Visible = true;
								}
								else
								{
									deleteFolderToolStripMenuItem.Visible = false;
									renameFolderToolStripMenuItem.Visible = false;
								}
                                // Folders can be created under any non-SQL node that is not a
                                // server. For example, a non-SQL server node gets canCreateFolder
                                // false, so it may offer New mailbox instead.
                                bool canCreateFolder = ugNode.NodeInfo.ObjectSource != ObjectSourcesTypes.OST_SQL && !NodeTree.ServersIdList.Contains(_lastContextMenuNode.NodeInfo.Description.Id);
                                createFolderToolStripMenuItem.Visible = canCreateFolder;
                                // Overwrites the earlier assignment: New mailbox shows only for
                                // non-SQL nodes where a folder cannot be created and the product
                                // allows it.
                                newMailboxToolStripMenuItem.Visible = ugNode.NodeInfo.ObjectSource != ObjectSourcesTypes.OST_SQL && ProductManager.CreateNewMailboxEnabled && !canCreateFolder;
                                isEnable = canCreateFolder | isEnable;
								// The node is selected and the menu shown only if at least one
								// group of items turned out visible.
								if (isEnable)
								{
									NodeTree.SelectedNode = _lastContextMenuNode;
									InjectionContextMenu.Show(NodeTree, e.Location);
								}
							}
						}
						else if (NodeTree.TreeRootIdList.Count == 1) //Если это центральное хранилище с единственной машиной, все равно нужно, чтобы появилось контекстное меню.
						{
							refreshToolStripMenuItem.Visible = true;
							disconnectToolStripMenuItem.Visible = true;
							newMailboxToolStripMenuItem.Visible = ProductManager.CreateNewMailboxEnabled;
							deleteFolderToolStripMenuItem.Visible = false;
							renameFolderToolStripMenuItem.Visible = false;
							createFolderToolStripMenuItem.Visible = false;
							// With one machine and a click on empty space, the menu targets the
							// root node, with only the root items shown.
							_lastContextMenuNode = NodeTree.GetRootNode();
							InjectionContextMenu.Show(NodeTree, e.Location);
						}
					}
                    //ControlOwned != UGControlOwned::Destination для поиска в форме размещения, чтобы контекстное меню не появлялось
                    if (UGController.IsEdbDllInited && NodeTree.Nodes.Count > 0 && mPublisher.CurrentState != State.ST_PARSING && ControlOwned >=0)
                    {
                        // Empty space resets the items to their no-node state. For a clicked node
                        // the items keep the states last set by SetContextMenuItemsVisibility.
                        if (ugNode == null)
                        {
                            SetContextMenuItemsVisibility(null);
                        }
                        _nodeContextMenu.Show(NodeTree, e.Location);
                    }
                    else if (ugNode != null)
                    {
                        //ControlOwned != UGControlOwned::Destination для поиска в форме размещения, чтобы контекстное меню не появлялось
                        if ((ControlOwned >= 0 && UGController.IsSqlDllInited) || ugNode.NodeInfo.ObjectSource == ObjectSourcesTypes.OST_SQL)
                        {
                            // The SQL menu opens only for table or search nodes, which are also
                            // selected so its handlers see them.
                            if ((UGTree.NodeIsTable(ugNode)) || (UGTree.NodeIsSearch(ugNode)))
                            {
                                _lastContextMenuNode = ugNode;
                                NodeTree.SelectedNode = _lastContextMenuNode;
                                drSqlContextMenu.Show(NodeTree, e.Location);
                            }
                        }
                    }
				}
			}
			catch (Exception ex)
			{
                Log(LogType.Error, "MouseUp Error: " + ex.Message + " " + ex.StackTrace);
			}
		}

		/// <summary>
		/// True only when the node's obj_id is listed in mPublisher.CreatedObjectsIdsList under the
		/// node's mailbox id; a missing mailbox entry gives false.
		/// </summary>
		private bool CanRenameAndRemove(UGTreeNode node)
		{
			var mailboxId = mPublisher.GetMailboxIdFromNode(node);
			if (mPublisher.CreatedObjectsIdsList.ContainsKey(mailboxId))
			{
				if (mPublisher.CreatedObjectsIdsList[mailboxId].Contains(node.NodeInfo.Description.obj_id))
				{
					return true;
				}
			}            
            return false;
        }

		public bool CanDrag
		{
			get
			{
				// The flag wins over the stored value. The setter still records its value, and
				// that value is returned again once the flag clears.
				if (mPublisher.StandartInjectionFlag)
				{
					return false;
				}
				return this._canDrag;
			}
			set
			{
				this._canDrag = value;
			}
		}
		public bool CanDrop
		{
			get
			{
				if (mPublisher.StandartInjectionFlag)
				{
					return false;
				}
				return this._canDrop;
			}
			set
			{
				this._canDrop = value;
			}
		}
		public bool IsDialogTree
		{
			get
			{
				return this._isDialogTree;
			}
			set
			{
				this._isDialogTree = value;
				// Passed on to NodeTree.DialogTree. SetContextMenuItemsVisibility also reads the
				// field here to hide the search items.
				this.NodeTree.DialogTree = value;            
            }
        }

        public bool IsSearchInTree { get; set; }

        private readonly List<BaseId> _requestedSubLayers = new List<BaseId>();
        /// <summary>
        /// The search/collapse/clear menu built in InitializeNodeContextMenu, kept apart from
        /// InjectionContextMenu and drSqlContextMenu.
        /// </summary>
        private readonly ContextMenuStrip _nodeContextMenu = new ContextMenuStrip();
        private readonly List<UGTreeNode> _originalSelectedNodes = new List<UGTreeNode>();
		private readonly List<MissCntStruct> _listMissCntNodes = new List<MissCntStruct>();
		private readonly List<NodeInfo> _listMissNodes = new List<NodeInfo>();
		private readonly Dictionary<UGTreeNode, bool> _originalNodesExpands = new Dictionary<UGTreeNode, bool>();
		/// <summary>
		/// Rebuilt from _rtSearchNode on each search menu click; only a copy of it is published.
		/// </summary>
		private readonly SelectedNodesMap _selectedNodes = new SelectedNodesMap();
		private readonly List<UGTreeNode> _nodeList = new List<UGTreeNode>();
		/// <summary>
		/// Static, so one value is shared by every instance of the control.
		/// </summary>
		public static bool CreateFolderFromTree;
		private bool _acceptNotify = true;
		private bool _addNode = true;
		private bool _canDrag;
		private bool _canDrop;
		private bool _getSubLayerAfterEdit;
		private UGTreeNode _lastAddedNode;
		/// <summary>
		/// The node the last injection or SQL context menu was opened for; a click on empty space
		/// in a one-machine tree sets it to the root.
		/// </summary>
		private UGTreeNode _lastContextMenuNode;
		private ObjId _lastDisplayedTreeView;
		private bool _needCancelOpening;
		private bool _needGetNode = true;
		private string _nodeTextBeforEditting;
		private bool _renameNode;
		private UGTreeNode _selectedNodeBeforeEdit;
		private readonly Dictionary<ObjId, bool> _dicCheckMailboxFolderThreads = new Dictionary<ObjId, bool>();
		private bool _isDialogTree;
		/// <summary>
		/// The drop target highlighted by NodeTree_DragOver, whose colours are reset by the next
		/// DragOver, DragLeave or DragDrop.
		/// </summary>
		private TreeNode _previousNode;
		/// <summary>
		/// Set by SetContextMenuItemsVisibility for non-root nodes and read by NodeMenuItemClick;
		/// it keeps its old value when a later click targets a root or fake node.
		/// </summary>
		private UGTreeNode _rtSearchNode;
		private bool _suspendNodePreview;
		private bool _imageListGot;
		private UGTreeNode _lastRequestedPreviewNode;
		private UGTreeNode _lastLoadedDataNode;
    }
}
