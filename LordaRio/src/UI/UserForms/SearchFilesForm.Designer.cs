namespace LordaRio.UI.UserForms
{
    partial class SearchFilesForm
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lSelectSource;
        private SearchListView lvDrives;
        private System.Windows.Forms.Button bStartSearch;
        private System.Windows.Forms.ColumnHeader driveHeader;
        private System.Windows.Forms.Button bAddFolder;
        private System.Windows.Forms.ContextMenuStrip ListViewContextMenu;
        private System.Windows.Forms.ToolStripMenuItem removeItemToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem copyVolumeToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel tlpMain;
        private System.Windows.Forms.Label lFileTypes;
        private System.Windows.Forms.TableLayoutPanel tlpApps;
        private System.Windows.Forms.Label lCustomMatch;
        private System.Windows.Forms.TableLayoutPanel tlpFooter;
        private System.Windows.Forms.Label lStatus;
        private System.Windows.Forms.Button bOpenFile;
        private System.Windows.Forms.Button bExit;
        private System.Windows.Forms.Label lFoundFiles;
        private System.Windows.Forms.TableLayoutPanel tlpFilter;
        private System.Windows.Forms.Label lFilter;
        private orui_classic.src.WELVATOR.UGControls.ToolTipComboBox cbFilter;
        private System.Windows.Forms.ProgressBar pbSearchProgress;
        private LordaRio.UI.Controls.FileSearchListView lvFoundFiles;
        private System.Windows.Forms.ColumnHeader columnFile;
        private System.Windows.Forms.ColumnHeader columnSize;
        private System.Windows.Forms.ColumnHeader columnDateCreated;
        private System.Windows.Forms.ColumnHeader columnDateModified;
        private System.Windows.Forms.ColumnHeader columnType;
        private System.Windows.Forms.CheckBox cbIncludeUnmounted;
        private System.Windows.Forms.ContextMenuStrip FoundedFilesContextMenu;
        private System.Windows.Forms.ToolStripMenuItem openFileLocationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openFileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem openWithLogsToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel tlpIncludeUnmounted;
        private LordaRio.UI.Controls.CueTextBox tCustomMatch;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lSelectSource = new System.Windows.Forms.Label();
            this.bStartSearch = new System.Windows.Forms.Button();
            this.bAddFolder = new System.Windows.Forms.Button();
            this.ListViewContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeItemToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.copyVolumeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tlpMain = new System.Windows.Forms.TableLayoutPanel();
            this.lFileTypes = new System.Windows.Forms.Label();
            this.tlpApps = new System.Windows.Forms.TableLayoutPanel();
            this.lCustomMatch = new System.Windows.Forms.Label();
            this.tlpFilter = new System.Windows.Forms.TableLayoutPanel();
            this.lFilter = new System.Windows.Forms.Label();
            this.tlpIncludeUnmounted = new System.Windows.Forms.TableLayoutPanel();
            this.cbIncludeUnmounted = new System.Windows.Forms.CheckBox();
            this.lFoundFiles = new System.Windows.Forms.Label();
            this.pbSearchProgress = new System.Windows.Forms.ProgressBar();
            this.tlpFooter = new System.Windows.Forms.TableLayoutPanel();
            this.bExit = new System.Windows.Forms.Button();
            this.bOpenFile = new System.Windows.Forms.Button();
            this.lStatus = new System.Windows.Forms.Label();
            this.FoundedFilesContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.openFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openWithLogsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileLocationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.lvFoundFiles = new LordaRio.UI.Controls.FileSearchListView();
            this.columnFile = new System.Windows.Forms.ColumnHeader();
            this.columnSize = new System.Windows.Forms.ColumnHeader();
            this.columnDateCreated = new System.Windows.Forms.ColumnHeader();
            this.columnDateModified = new System.Windows.Forms.ColumnHeader();
            this.columnType = new System.Windows.Forms.ColumnHeader();
            this.lvDrives = new SearchListView();
            this.driveHeader = new System.Windows.Forms.ColumnHeader();
            this.tCustomMatch = new LordaRio.UI.Controls.CueTextBox();
            this.cbFilter = new orui_classic.src.WELVATOR.UGControls.ToolTipComboBox();
            this.ListViewContextMenu.SuspendLayout();
            this.tlpMain.SuspendLayout();
            this.tlpApps.SuspendLayout();
            this.tlpFilter.SuspendLayout();
            this.tlpIncludeUnmounted.SuspendLayout();
            this.tlpFooter.SuspendLayout();
            this.FoundedFilesContextMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // lSelectSource
            // 
            this.lSelectSource.AutoSize = true;
            this.lSelectSource.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lSelectSource.Location = new System.Drawing.Point(3, 0);
            this.lSelectSource.Name = "lSelectSource";
            this.lSelectSource.Size = new System.Drawing.Size(75, 13);
            this.lSelectSource.TabIndex = 1;
            this.lSelectSource.Text = "Select source:";
            // 
            // bStartSearch
            // 
            this.bStartSearch.AutoSize = true;
            this.bStartSearch.Enabled = false;
            this.bStartSearch.Location = new System.Drawing.Point(514, 3);
            this.bStartSearch.Margin = new System.Windows.Forms.Padding(3, 3, 10, 3);
            this.bStartSearch.Name = "bStartSearch";
            this.bStartSearch.Size = new System.Drawing.Size(170, 23);
            this.bStartSearch.TabIndex = 16;
            this.bStartSearch.Text = "&Start search";
            this.bStartSearch.UseVisualStyleBackColor = true;
            this.bStartSearch.Click += new System.EventHandler(this.bStartSearch_Click);
            // 
            // bAddFolder
            // 
            this.bAddFolder.AutoSize = true;
            this.bAddFolder.Location = new System.Drawing.Point(3, 147);
            this.bAddFolder.Name = "bAddFolder";
            this.bAddFolder.Size = new System.Drawing.Size(133, 23);
            this.bAddFolder.TabIndex = 8;
            this.bAddFolder.Text = "&Add location to search";
            this.bAddFolder.UseVisualStyleBackColor = true;
            this.bAddFolder.Click += new System.EventHandler(this.bAddFolder_Click);
            // 
            // ListViewContextMenu
            // 
            this.ListViewContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeItemToolStripMenuItem,
            this.copyVolumeToolStripMenuItem});
            this.ListViewContextMenu.Name = "InjectionContextMenu";
            this.ListViewContextMenu.Size = new System.Drawing.Size(146, 48);
            // 
            // removeItemToolStripMenuItem
            // 
            this.removeItemToolStripMenuItem.Name = "removeItemToolStripMenuItem";
            this.removeItemToolStripMenuItem.Size = new System.Drawing.Size(145, 22);
            this.removeItemToolStripMenuItem.Text = "Delete";
            this.removeItemToolStripMenuItem.Click += new System.EventHandler(this.removeItemToolStripMenuItem_Click);
            // 
            // copyVolumeToolStripMenuItem
            // 
            this.copyVolumeToolStripMenuItem.Name = "copyVolumeToolStripMenuItem";
            this.copyVolumeToolStripMenuItem.Size = new System.Drawing.Size(145, 22);
            this.copyVolumeToolStripMenuItem.Text = "Copy volume";
            this.copyVolumeToolStripMenuItem.Click += new System.EventHandler(this.copyVolumeToolStripMenuItem_Click);
            // 
            // tlpMain
            // 
            this.tlpMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpMain.ColumnCount = 3;
            this.tlpMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpMain.Controls.Add(this.lvFoundFiles, 0, 4);
            this.tlpMain.Controls.Add(this.lSelectSource, 0, 0);
            this.tlpMain.Controls.Add(this.lvDrives, 0, 1);
            this.tlpMain.Controls.Add(this.bAddFolder, 0, 2);
            this.tlpMain.Controls.Add(this.lFileTypes, 2, 0);
            this.tlpMain.Controls.Add(this.tlpApps, 2, 1);
            this.tlpMain.Controls.Add(this.tlpFilter, 1, 3);
            this.tlpMain.Controls.Add(this.tlpIncludeUnmounted, 1, 2);
            this.tlpMain.Controls.Add(this.lFoundFiles, 0, 3);
            this.tlpMain.Controls.Add(this.pbSearchProgress, 0, 5);
            this.tlpMain.Controls.Add(this.tlpFooter, 0, 6);
            this.tlpMain.Location = new System.Drawing.Point(3, 7);
            this.tlpMain.Name = "tlpMain";
            this.tlpMain.RowCount = 7;
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.Size = new System.Drawing.Size(796, 451);
            this.tlpMain.TabIndex = 0;
            // 
            // lFileTypes
            // 
            this.lFileTypes.AutoSize = true;
            this.lFileTypes.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lFileTypes.Location = new System.Drawing.Point(600, 0);
            this.lFileTypes.Name = "lFileTypes";
            this.lFileTypes.Size = new System.Drawing.Size(119, 13);
            this.lFileTypes.TabIndex = 5;
            this.lFileTypes.Text = "File types by application";
            // 
            // tlpApps
            // 
            this.tlpApps.AutoSize = true;
            this.tlpApps.ColumnCount = 1;
            this.tlpApps.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpApps.Controls.Add(this.tCustomMatch, 0, 1);
            this.tlpApps.Controls.Add(this.lCustomMatch, 0, 1);
            this.tlpApps.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpApps.Location = new System.Drawing.Point(600, 16);
            this.tlpApps.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
            this.tlpApps.Name = "tlpApps";
            this.tlpApps.RowCount = 2;
            this.tlpApps.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpApps.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.tlpApps.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tlpApps.Size = new System.Drawing.Size(196, 125);
            this.tlpApps.TabIndex = 6;
            // 
            // lCustomMatch
            // 
            this.lCustomMatch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lCustomMatch.AutoSize = true;
            this.lCustomMatch.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lCustomMatch.Location = new System.Drawing.Point(0, 89);
            this.lCustomMatch.Margin = new System.Windows.Forms.Padding(0, 0, 0, 3);
            this.lCustomMatch.MaximumSize = new System.Drawing.Size(0, 60);
            this.lCustomMatch.Name = "lCustomMatch";
            this.lCustomMatch.Size = new System.Drawing.Size(77, 13);
            this.lCustomMatch.TabIndex = 6;
            this.lCustomMatch.Text = "Custom match:";
            // 
            // tlpFilter
            // 
            this.tlpFilter.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpFilter.ColumnCount = 2;
            this.tlpMain.SetColumnSpan(this.tlpFilter, 2);
            this.tlpFilter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpFilter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpFilter.Controls.Add(this.lFilter, 0, 0);
            this.tlpFilter.Controls.Add(this.cbFilter, 1, 0);
            this.tlpFilter.Location = new System.Drawing.Point(139, 173);
            this.tlpFilter.Margin = new System.Windows.Forms.Padding(0);
            this.tlpFilter.Name = "tlpFilter";
            this.tlpFilter.RowCount = 1;
            this.tlpFilter.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpFilter.Size = new System.Drawing.Size(657, 28);
            this.tlpFilter.TabIndex = 9;
            // 
            // lFilter
            // 
            this.lFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.lFilter.AutoSize = true;
            this.lFilter.Location = new System.Drawing.Point(423, 6);
            this.lFilter.Margin = new System.Windows.Forms.Padding(3, 6, 3, 0);
            this.lFilter.Name = "lFilter";
            this.lFilter.Size = new System.Drawing.Size(32, 13);
            this.lFilter.TabIndex = 12;
            this.lFilter.Text = "Filter:";
            // 
            // tlpIncludeUnmounted
            // 
            this.tlpIncludeUnmounted.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpIncludeUnmounted.ColumnCount = 1;
            this.tlpMain.SetColumnSpan(this.tlpIncludeUnmounted, 2);
            this.tlpIncludeUnmounted.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpIncludeUnmounted.Controls.Add(this.cbIncludeUnmounted, 0, 0);
            this.tlpIncludeUnmounted.Location = new System.Drawing.Point(142, 147);
            this.tlpIncludeUnmounted.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
            this.tlpIncludeUnmounted.Name = "tlpIncludeUnmounted";
            this.tlpIncludeUnmounted.RowCount = 1;
            this.tlpIncludeUnmounted.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpIncludeUnmounted.Size = new System.Drawing.Size(654, 23);
            this.tlpIncludeUnmounted.TabIndex = 13;
            // 
            // cbIncludeUnmounted
            // 
            this.cbIncludeUnmounted.AutoSize = true;
            this.cbIncludeUnmounted.Location = new System.Drawing.Point(20, 3);
            this.cbIncludeUnmounted.Margin = new System.Windows.Forms.Padding(20, 3, 8, 3);
            this.cbIncludeUnmounted.Name = "cbIncludeUnmounted";
            this.cbIncludeUnmounted.Size = new System.Drawing.Size(80, 17);
            this.cbIncludeUnmounted.TabIndex = 12;
            this.cbIncludeUnmounted.Text = "checkBox1";
            this.cbIncludeUnmounted.UseVisualStyleBackColor = true;
            // 
            // lFoundFiles
            // 
            this.lFoundFiles.AutoSize = true;
            this.lFoundFiles.Location = new System.Drawing.Point(3, 179);
            this.lFoundFiles.Margin = new System.Windows.Forms.Padding(3, 6, 3, 0);
            this.lFoundFiles.Name = "lFoundFiles";
            this.lFoundFiles.Size = new System.Drawing.Size(61, 13);
            this.lFoundFiles.TabIndex = 10;
            this.lFoundFiles.Text = "Found files:";
            // 
            // pbSearchProgress
            // 
            this.pbSearchProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpMain.SetColumnSpan(this.pbSearchProgress, 3);
            this.pbSearchProgress.Location = new System.Drawing.Point(3, 392);
            this.pbSearchProgress.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
            this.pbSearchProgress.Name = "pbSearchProgress";
            this.pbSearchProgress.Size = new System.Drawing.Size(785, 18);
            this.pbSearchProgress.TabIndex = 10;
            // 
            // tlpFooter
            // 
            this.tlpFooter.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpFooter.ColumnCount = 5;
            this.tlpMain.SetColumnSpan(this.tlpFooter, 3);
            this.tlpFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpFooter.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpFooter.Controls.Add(this.bStartSearch, 3, 0);
            this.tlpFooter.Controls.Add(this.bExit, 4, 0);
            this.tlpFooter.Controls.Add(this.bOpenFile, 0, 0);
            this.tlpFooter.Controls.Add(this.lStatus, 1, 0);
            this.tlpFooter.Location = new System.Drawing.Point(3, 416);
            this.tlpFooter.Name = "tlpFooter";
            this.tlpFooter.RowCount = 1;
            this.tlpFooter.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpFooter.Size = new System.Drawing.Size(790, 32);
            this.tlpFooter.TabIndex = 7;
            // 
            // bExit
            // 
            this.bExit.AutoSize = true;
            this.bExit.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bExit.Location = new System.Drawing.Point(697, 3);
            this.bExit.Margin = new System.Windows.Forms.Padding(3, 3, 4, 3);
            this.bExit.Name = "bExit";
            this.bExit.Size = new System.Drawing.Size(89, 23);
            this.bExit.TabIndex = 17;
            this.bExit.Text = "Exit";
            this.bExit.UseVisualStyleBackColor = true;
            // 
            // bOpenFile
            // 
            this.bOpenFile.AutoSize = true;
            this.bOpenFile.Location = new System.Drawing.Point(3, 3);
            this.bOpenFile.Name = "bOpenFile";
            this.bOpenFile.Size = new System.Drawing.Size(75, 23);
            this.bOpenFile.TabIndex = 14;
            this.bOpenFile.Text = "Open file";
            this.bOpenFile.UseVisualStyleBackColor = true;
            // 
            // lStatus
            // 
            this.lStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lStatus.AutoSize = true;
            this.lStatus.Location = new System.Drawing.Point(84, 8);
            this.lStatus.Margin = new System.Windows.Forms.Padding(3, 0, 3, 11);
            this.lStatus.Name = "lStatus";
            this.lStatus.Size = new System.Drawing.Size(104, 13);
            this.lStatus.TabIndex = 6;
            this.lStatus.Text = "Search in progress...";
            // 
            // FoundedFilesContextMenu
            // 
            this.FoundedFilesContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openFileToolStripMenuItem,
            this.openWithLogsToolStripMenuItem,
            this.openFileLocationToolStripMenuItem});
            this.FoundedFilesContextMenu.Name = "FoundedFilesContextMenu";
            this.FoundedFilesContextMenu.Size = new System.Drawing.Size(169, 70);
            // 
            // openFileToolStripMenuItem
            // 
            this.openFileToolStripMenuItem.Name = "openFileToolStripMenuItem";
            this.openFileToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.openFileToolStripMenuItem.Text = "Open";
            this.openFileToolStripMenuItem.Click += new System.EventHandler(this.openFileToolStripMenuItem_Click);
            // 
            // openWithLogsToolStripMenuItem
            // 
            this.openWithLogsToolStripMenuItem.Name = "openWithLogsToolStripMenuItem";
            this.openWithLogsToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.openWithLogsToolStripMenuItem.Text = "Open with logs";
            this.openWithLogsToolStripMenuItem.Click += new System.EventHandler(this.openWithLogsToolStripMenuItem_Click);
            // 
            // openFileLocationToolStripMenuItem
            // 
            this.openFileLocationToolStripMenuItem.Name = "openFileLocationToolStripMenuItem";
            this.openFileLocationToolStripMenuItem.Size = new System.Drawing.Size(168, 22);
            this.openFileLocationToolStripMenuItem.Text = "Open file location";
            this.openFileLocationToolStripMenuItem.Click += new System.EventHandler(this.openFileLocationToolStripMenuItem_Click);
            // 
            // lvFoundFiles
            // 
            this.lvFoundFiles.AllowColumnReorder = true;
            this.lvFoundFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvFoundFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnFile,
            this.columnSize,
            this.columnDateCreated,
            this.columnDateModified,
            this.columnType});
            this.tlpMain.SetColumnSpan(this.lvFoundFiles, 3);
            this.lvFoundFiles.FullRowSelect = true;
            this.lvFoundFiles.HideSelection = false;
            this.lvFoundFiles.Location = new System.Drawing.Point(3, 204);
            this.lvFoundFiles.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
            this.lvFoundFiles.MultiSelect = false;
            this.lvFoundFiles.Name = "lvFoundFiles";
            this.lvFoundFiles.ShowItemToolTips = true;
            this.lvFoundFiles.Size = new System.Drawing.Size(785, 182);
            this.lvFoundFiles.TabIndex = 11;
            this.lvFoundFiles.UseCompatibleStateImageBehavior = false;
            this.lvFoundFiles.View = System.Windows.Forms.View.Details;
            this.lvFoundFiles.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lvFoundFiles_MouseClick);
            // 
            // columnFile
            // 
            this.columnFile.Text = "File";
            this.columnFile.Width = 250;
            // 
            // columnSize
            // 
            this.columnSize.Text = "Size";
            this.columnSize.Width = 70;
            // 
            // columnDateCreated
            // 
            this.columnDateCreated.Text = "Date created";
            this.columnDateCreated.Width = 135;
            // 
            // columnDateModified
            // 
            this.columnDateModified.Text = "Date modified";
            this.columnDateModified.Width = 135;
            // 
            // columnType
            // 
            this.columnType.Text = "Type";
            this.columnType.Width = 150;
            // 
            // lvDrives
            // 
            this.lvDrives.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvDrives.CheckBoxes = true;
            this.lvDrives.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.driveHeader});
            this.tlpMain.SetColumnSpan(this.lvDrives, 2);
            this.lvDrives.FullRowSelect = true;
            this.lvDrives.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.lvDrives.HideSelection = false;
            this.lvDrives.Location = new System.Drawing.Point(3, 16);
            this.lvDrives.Name = "lvDrives";
            this.lvDrives.ShowItemToolTips = true;
            this.lvDrives.Size = new System.Drawing.Size(591, 125);
            this.lvDrives.TabIndex = 2;
            this.lvDrives.UseCompatibleStateImageBehavior = false;
            this.lvDrives.View = System.Windows.Forms.View.Details;
            this.lvDrives.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvDrives_ItemChecked);
            this.lvDrives.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lvDrives_MouseClick);
            this.lvDrives.Resize += new System.EventHandler(this.lvDrives_Resize);
            // 
            // driveHeader
            // 
            this.driveHeader.Text = "Drives";
            this.driveHeader.Width = 300;
            // 
            // tCustomMatch
            // 
            this.tCustomMatch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tCustomMatch.Cue = "Example: *.edb;*.ost";
            this.tCustomMatch.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.tCustomMatch.Location = new System.Drawing.Point(0, 105);
            this.tCustomMatch.Margin = new System.Windows.Forms.Padding(0, 0, 8, 0);
            this.tCustomMatch.Name = "tCustomMatch";
            this.tCustomMatch.Size = new System.Drawing.Size(188, 20);
            this.tCustomMatch.TabIndex = 8;
            // 
            // cbFilter
            // 
            this.cbFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbFilter.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.cbFilter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFilter.FormattingEnabled = true;
            this.cbFilter.Items.AddRange(new object[] {
            "1",
            "2",
            "3"});
            this.cbFilter.Location = new System.Drawing.Point(461, 3);
            this.cbFilter.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
            this.cbFilter.Name = "cbFilter";
            this.cbFilter.Size = new System.Drawing.Size(188, 21);
            this.cbFilter.TabIndex = 13;
            // 
            // SearchFilesForm
            // 
            this.AcceptButton = this.bStartSearch;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.bExit;
            this.ClientSize = new System.Drawing.Size(801, 470);
            this.Controls.Add(this.tlpMain);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(800, 438);
            this.Name = "SearchFilesForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Search for EDBs. Select source";
            this.Load += new System.EventHandler(this.SearchEdbForm_Load);
            this.ListViewContextMenu.ResumeLayout(false);
            this.tlpMain.ResumeLayout(false);
            this.tlpMain.PerformLayout();
            this.tlpApps.ResumeLayout(false);
            this.tlpApps.PerformLayout();
            this.tlpFilter.ResumeLayout(false);
            this.tlpFilter.PerformLayout();
            this.tlpIncludeUnmounted.ResumeLayout(false);
            this.tlpIncludeUnmounted.PerformLayout();
            this.tlpFooter.ResumeLayout(false);
            this.tlpFooter.PerformLayout();
            this.FoundedFilesContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
