namespace LordaRio.UI.UserControls
{
    partial class UGWorkspace
    {
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ReleaseSearchEntries();
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.splitTree = new System.Windows.Forms.SplitContainer();
            this.ugTreeControl = new LordaRio.UI.UserControls.UGTreeControl();
            this.splitPreview = new System.Windows.Forms.SplitContainer();
            this.ugListControl = new LordaRio.UI.UserControls.UGListControl();
            this.ugPreviewTab = new LordaRio.UI.UserControls.UGPreviewTab();
            this.pageNavigationControl = new LordaRio.UI.UserControls.PageNavigationControl();
            this.InfoPanel = new System.Windows.Forms.Panel();
            this.InfoLable = new System.Windows.Forms.Label();
            this.splitTree.Panel1.SuspendLayout();
            this.splitTree.Panel2.SuspendLayout();
            this.splitTree.SuspendLayout();
            this.splitPreview.Panel1.SuspendLayout();
            this.splitPreview.Panel2.SuspendLayout();
            this.splitPreview.SuspendLayout();
            this.InfoPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitTree
            // 
            this.splitTree.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.splitTree.CausesValidation = false;
            this.splitTree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitTree.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitTree.ForeColor = System.Drawing.SystemColors.ControlText;
            this.splitTree.Location = new System.Drawing.Point(0, 0);
            this.splitTree.Name = "splitTree";
            // 
            // splitTree.Panel1
            // 
            this.splitTree.Panel1.Controls.Add(this.ugTreeControl);
            this.splitTree.Panel1MinSize = 100;
            // 
            // splitTree.Panel2
            // 
            this.splitTree.Panel2.BackColor = System.Drawing.SystemColors.Window;
            this.splitTree.Panel2.Controls.Add(this.splitPreview);
            this.splitTree.Panel2.Controls.Add(this.pageNavigationControl);
            this.splitTree.Size = new System.Drawing.Size(968, 745);
            this.splitTree.SplitterDistance = 300;
            this.splitTree.SplitterWidth = 1;
            this.splitTree.TabIndex = 1;
            this.splitTree.TabStop = false;
            // 
            // ugTreeControl
            // 
            this.ugTreeControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ugTreeControl.BackColor = System.Drawing.SystemColors.Window;
            this.ugTreeControl.CanDrag = true;
            this.ugTreeControl.CanDrop = false;
            this.ugTreeControl.ControlOwned = LordaRio.UI.ControlOwned.Main;
            this.ugTreeControl.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.ugTreeControl.IsDialogTree = false;
            this.ugTreeControl.IsSearchInTree = false;
            this.ugTreeControl.Location = new System.Drawing.Point(-1, -2);
            this.ugTreeControl.Name = "ugTreeControl";
            this.ugTreeControl.Padding = new System.Windows.Forms.Padding(2, 4, 0, 1);
            this.ugTreeControl.Size = new System.Drawing.Size(302, 749);
            this.ugTreeControl.TabIndex = 11;
            // 
            // splitPreview
            // 
            this.splitPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.splitPreview.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.splitPreview.Location = new System.Drawing.Point(0, 0);
            this.splitPreview.Margin = new System.Windows.Forms.Padding(0);
            this.splitPreview.Name = "splitPreview";
            this.splitPreview.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitPreview.Panel1
            // 
            this.splitPreview.Panel1.BackColor = System.Drawing.SystemColors.Window;
            this.splitPreview.Panel1.Controls.Add(this.ugListControl);
            // 
            // splitPreview.Panel2
            // 
            this.splitPreview.Panel2.BackColor = System.Drawing.SystemColors.Window;
            this.splitPreview.Panel2.Controls.Add(this.ugPreviewTab);
            this.splitPreview.Size = new System.Drawing.Size(668, 718);
            this.splitPreview.SplitterDistance = 395;
            this.splitPreview.SplitterWidth = 1;
            this.splitPreview.TabIndex = 0;
            this.splitPreview.TabStop = false;
            // 
            // ugListControl
            // 
            this.ugListControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ugListControl.BackColor = System.Drawing.SystemColors.Control;
            this.ugListControl.ControlOwned = LordaRio.UI.ControlOwned.Main;
            this.ugListControl.ForeColor = System.Drawing.SystemColors.ControlText;
            this.ugListControl.Location = new System.Drawing.Point(-3, 0);
            this.ugListControl.Name = "ugListControl";
            this.ugListControl.Padding = new System.Windows.Forms.Padding(2, 0, 4, 0);
            this.ugListControl.Size = new System.Drawing.Size(675, 396);
            this.ugListControl.TabIndex = 20;
            this.ugListControl.TabStop = false;
            this.ugListControl.Visible = false;
            // 
            // ugPreviewTab
            // 
            this.ugPreviewTab.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ugPreviewTab.BackColor = System.Drawing.SystemColors.Window;
            this.ugPreviewTab.ControlOwned = LordaRio.UI.ControlOwned.Main;
            this.ugPreviewTab.Location = new System.Drawing.Point(-2, -3);
            this.ugPreviewTab.Name = "ugPreviewTab";
            this.ugPreviewTab.Size = new System.Drawing.Size(672, 324);
            this.ugPreviewTab.TabIndex = 30;
            // 
            // pageNavigationControl
            // 
            this.pageNavigationControl.BackColor = System.Drawing.SystemColors.Control;
            this.pageNavigationControl.ControlOwned = LordaRio.UI.ControlOwned.Main;
            this.pageNavigationControl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pageNavigationControl.ItemsOnPage = 100;
            this.pageNavigationControl.Location = new System.Drawing.Point(0, 717);
            this.pageNavigationControl.Margin = new System.Windows.Forms.Padding(0);
            this.pageNavigationControl.Name = "pageNavigationControl";
            this.pageNavigationControl.Size = new System.Drawing.Size(667, 28);
            this.pageNavigationControl.TabIndex = 32;
            this.pageNavigationControl.TabStop = false;
            // 
            // InfoPanel
            // 
            this.InfoPanel.BackColor = System.Drawing.SystemColors.Menu;
            this.InfoPanel.Controls.Add(this.InfoLable);
            this.InfoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.InfoPanel.Location = new System.Drawing.Point(0, 0);
            this.InfoPanel.Name = "InfoPanel";
            this.InfoPanel.Size = new System.Drawing.Size(968, 745);
            this.InfoPanel.TabIndex = 1;
            this.InfoPanel.SizeChanged += new System.EventHandler(this.InfoPanel_SizeChanged);
            // 
            // InfoLable
            // 
            this.InfoLable.AutoSize = true;
            this.InfoLable.Location = new System.Drawing.Point(8, 12);
            this.InfoLable.MaximumSize = new System.Drawing.Size(180, 0);
            this.InfoLable.Name = "InfoLable";
            this.InfoLable.Size = new System.Drawing.Size(180, 78);
            this.InfoLable.TabIndex = 0;
            this.InfoLable.Text = "No Exchange server attached.\r\n\r\nAttach a server to enable drag-and-drop injection of messages and folders from source mail store into live Exchange.\r\n";
            // 
            // UGWorkspace
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.splitTree);
            this.Controls.Add(this.InfoPanel);
            this.Name = "UGWorkspace";
            this.Size = new System.Drawing.Size(968, 745);
            this.splitTree.Panel1.ResumeLayout(false);
            this.splitTree.Panel2.ResumeLayout(false);
            this.splitTree.ResumeLayout(false);
            this.splitPreview.Panel1.ResumeLayout(false);
            this.splitPreview.Panel2.ResumeLayout(false);
            this.splitPreview.ResumeLayout(false);
            this.InfoPanel.ResumeLayout(false);
            this.InfoPanel.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitTree;
        private LordaRio.UI.UserControls.UGTreeControl ugTreeControl;
        private System.Windows.Forms.SplitContainer splitPreview;
        private LordaRio.UI.UserControls.UGListControl ugListControl;
        private LordaRio.UI.UserControls.UGPreviewTab ugPreviewTab;
        private LordaRio.UI.UserControls.PageNavigationControl pageNavigationControl;
        public System.Windows.Forms.Panel InfoPanel;
        public System.Windows.Forms.Label InfoLable;
    }
}
