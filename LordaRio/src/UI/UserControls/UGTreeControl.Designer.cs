#region Using Directives

using System.ComponentModel;
using System.Windows.Forms;

#endregion

namespace LordaRio.UI.UserControls
{
    partial class UGTreeControl
    {
        private System.ComponentModel.IContainer components;
        private ContextMenuStrip InjectionContextMenu;
        public LordaRio.UI.Controls.UGTree NodeTree;
        private ImageList CheckBoxStateList;
        private ImageList ProcessImagelist;
        private ToolStripMenuItem createFolderToolStripMenuItem;
        private ToolStripMenuItem renameFolderToolStripMenuItem;
        private ToolStripMenuItem deleteFolderToolStripMenuItem;
        private ToolStripMenuItem refreshToolStripMenuItem;
        private ToolStripMenuItem disconnectToolStripMenuItem;
        private ContextMenuStrip drSqlContextMenu;
        private ToolStripMenuItem drSqlShowScriptToolStripMenuItem;
        private ToolStripMenuItem newMailboxToolStripMenuItem;

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.NodeTree = new LordaRio.UI.Controls.UGTree();
            this.CheckBoxStateList = new System.Windows.Forms.ImageList(this.components);
            this.ProcessImagelist = new System.Windows.Forms.ImageList(this.components);
            this.InjectionContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.createFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.renameFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.refreshToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.newMailboxToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disconnectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.drSqlContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.drSqlShowScriptToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.InjectionContextMenu.SuspendLayout();
            this.drSqlContextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // NodeTree
            // 
            this.NodeTree.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.NodeTree.CheckedItemsCount = 0;
            this.NodeTree.ControlOwned = LordaRio.UI.ControlOwned.Main;
            this.NodeTree.DialogTree = false;
            this.NodeTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.NodeTree.DrawMode = System.Windows.Forms.TreeViewDrawMode.OwnerDrawText;
            this.NodeTree.EditedNode = null;
            this.NodeTree.EnableCheckBoxProcessing = true;
            this.NodeTree.FromES = false;
            this.NodeTree.HideSelection = false;
            this.NodeTree.LightMode = false;
            this.NodeTree.Location = new System.Drawing.Point(2, 4);
            this.NodeTree.Name = "NodeTree";
            this.NodeTree.RootGuidRequested = false;
            this.NodeTree.Size = new System.Drawing.Size(280, 280);
            this.NodeTree.Sorted = true;
            this.NodeTree.StopHookMouseWheel = false;
            this.NodeTree.TabIndex = 0;
            this.NodeTree.WaitHandle = false;
            // 
            // CheckBoxStateList
            // 
            this.CheckBoxStateList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.CheckBoxStateList.ImageSize = new System.Drawing.Size(16, 16);
            this.CheckBoxStateList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // ProcessImagelist
            // 
            this.ProcessImagelist.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.ProcessImagelist.ImageSize = new System.Drawing.Size(16, 16);
            this.ProcessImagelist.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // InjectionContextMenu
            // 
            this.InjectionContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.createFolderToolStripMenuItem,
            this.renameFolderToolStripMenuItem,
            this.deleteFolderToolStripMenuItem,
            this.refreshToolStripMenuItem,
            this.newMailboxToolStripMenuItem,
            this.disconnectToolStripMenuItem});
            this.InjectionContextMenu.Name = "InjectionContextMenu";
            this.InjectionContextMenu.Size = new System.Drawing.Size(153, 158);
            // 
            // createFolderToolStripMenuItem
            // 
            this.createFolderToolStripMenuItem.Name = "createFolderToolStripMenuItem";
            this.createFolderToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.createFolderToolStripMenuItem.Text = "New Folder";
            this.createFolderToolStripMenuItem.Click += new System.EventHandler(this.createFolderToolStripMenuItem_Click);
            // 
            // renameFolderToolStripMenuItem
            // 
            this.renameFolderToolStripMenuItem.Name = "renameFolderToolStripMenuItem";
            this.renameFolderToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.renameFolderToolStripMenuItem.Text = "Rename folder";
            this.renameFolderToolStripMenuItem.Visible = false;
            this.renameFolderToolStripMenuItem.Click += new System.EventHandler(this.renameFolderToolStripMenuItem_Click);
            // 
            // deleteFolderToolStripMenuItem
            // 
            this.deleteFolderToolStripMenuItem.Name = "deleteFolderToolStripMenuItem";
            this.deleteFolderToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.deleteFolderToolStripMenuItem.Text = "Delete folder";
            this.deleteFolderToolStripMenuItem.Visible = false;
            this.deleteFolderToolStripMenuItem.Click += new System.EventHandler(this.deleteFolderToolStripMenuItem_Click);
            // 
            // refreshToolStripMenuItem
            // 
            this.refreshToolStripMenuItem.Name = "refreshToolStripMenuItem";
            this.refreshToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.refreshToolStripMenuItem.Text = "Refresh";
            this.refreshToolStripMenuItem.Click += new System.EventHandler(this.refreshToolStripMenuItem_Click);
            // 
            // newMailboxToolStripMenuItem
            // 
            this.newMailboxToolStripMenuItem.Name = "newMailboxToolStripMenuItem";
            this.newMailboxToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.newMailboxToolStripMenuItem.Text = "New Mailbox";
            this.newMailboxToolStripMenuItem.Click += new System.EventHandler(this.newMailboxToolStripMenuItem1_Click);
            // 
            // disconnectToolStripMenuItem
            // 
            this.disconnectToolStripMenuItem.Name = "disconnectToolStripMenuItem";
            this.disconnectToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.disconnectToolStripMenuItem.Text = "Disconnect";
            this.disconnectToolStripMenuItem.Click += new System.EventHandler(this.disconnectToolStripMenuItem_Click);
            // 
            // drSqlContextMenu
            // 
            this.drSqlContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.drSqlShowScriptToolStripMenuItem});
            this.drSqlContextMenu.Name = "DrSqlContextMenu";
            this.drSqlContextMenu.Size = new System.Drawing.Size(108, 26);
            // 
            // drSqlShowScriptToolStripMenuItem
            // 
            this.drSqlShowScriptToolStripMenuItem.Name = "drSqlShowScriptToolStripMenuItem";
            this.drSqlShowScriptToolStripMenuItem.Size = new System.Drawing.Size(107, 22);
            this.drSqlShowScriptToolStripMenuItem.Text = "Delete";
            this.drSqlShowScriptToolStripMenuItem.Click += new System.EventHandler(this.drSqlShowScriptToolStripMenuItem_Click);
            // 
            // UGTreeControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.Controls.Add(this.NodeTree);
            this.DoubleBuffered = true;
            this.Name = "UGTreeControl";
            this.Padding = new System.Windows.Forms.Padding(2, 4, 0, 1);
            this.Size = new System.Drawing.Size(282, 285);
            this.InjectionContextMenu.ResumeLayout(false);
            this.drSqlContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
