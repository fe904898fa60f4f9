namespace LordaRio.UI.UserForms
{
    partial class SqlInjectionForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmbDestination = new System.Windows.Forms.ComboBox();
            this.lDestination = new System.Windows.Forms.Label();
            this.btStart = new System.Windows.Forms.Button();
            this.btCancel = new System.Windows.Forms.Button();
            this.tlpMain = new System.Windows.Forms.TableLayoutPanel();
            this.dgvTables = new System.Windows.Forms.DataGridView();
            this.colTableName = new LordaRio.UI.Controls.TextAndImageColumn();
            this.colTableNewName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colStatus = new LordaRio.UI.Controls.TextAndImageColumn();
            this.colRemove = new System.Windows.Forms.DataGridViewLinkColumn();
            this.tlpButtons = new System.Windows.Forms.TableLayoutPanel();
            this.cbUnselectExported = new System.Windows.Forms.CheckBox();
            this.tlpModes = new System.Windows.Forms.TableLayoutPanel();
            this.rbToOriginal = new System.Windows.Forms.RadioButton();
            this.rbToSeparated = new System.Windows.Forms.RadioButton();
            this.rbSchemeOnly = new System.Windows.Forms.RadioButton();
            this.lInfo = new System.Windows.Forms.LinkLabel();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.textAndImageColumn1 = new LordaRio.UI.Controls.TextAndImageColumn();
            this.tlpMain.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTables)).BeginInit();
            this.tlpButtons.SuspendLayout();
            this.tlpModes.SuspendLayout();
            this.SuspendLayout();
            // 
            // cmbDestination
            // 
            this.cmbDestination.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cmbDestination.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDestination.FormattingEnabled = true;
            this.cmbDestination.Location = new System.Drawing.Point(3, 16);
            this.cmbDestination.Name = "cmbDestination";
            this.cmbDestination.Size = new System.Drawing.Size(662, 21);
            this.cmbDestination.TabIndex = 0;
            this.cmbDestination.SelectionChangeCommitted += new System.EventHandler(this.cmbDestination_SelectedIndexChanged);
            this.cmbDestination.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cmbDestination_KeyDown);
            // 
            // lDestination
            // 
            this.lDestination.AutoSize = true;
            this.lDestination.Location = new System.Drawing.Point(3, 0);
            this.lDestination.Name = "lDestination";
            this.lDestination.Size = new System.Drawing.Size(110, 13);
            this.lDestination.TabIndex = 0;
            this.lDestination.Text = "Destination database:";
            // 
            // btStart
            // 
            this.btStart.AutoSize = true;
            this.btStart.Location = new System.Drawing.Point(510, 3);
            this.btStart.Name = "btStart";
            this.btStart.Size = new System.Drawing.Size(75, 23);
            this.btStart.TabIndex = 1;
            this.btStart.Text = "Start";
            this.btStart.UseVisualStyleBackColor = true;
            this.btStart.Click += new System.EventHandler(this.btStart_Click);
            // 
            // btCancel
            // 
            this.btCancel.AutoSize = true;
            this.btCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btCancel.Location = new System.Drawing.Point(591, 3);
            this.btCancel.Margin = new System.Windows.Forms.Padding(3, 3, 2, 3);
            this.btCancel.Name = "btCancel";
            this.btCancel.Size = new System.Drawing.Size(75, 23);
            this.btCancel.TabIndex = 2;
            this.btCancel.Text = "Cancel";
            this.btCancel.UseVisualStyleBackColor = true;
            // 
            // tlpMain
            // 
            this.tlpMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tlpMain.AutoSize = true;
            this.tlpMain.ColumnCount = 1;
            this.tlpMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpMain.Controls.Add(this.dgvTables, 0, 3);
            this.tlpMain.Controls.Add(this.lDestination, 0, 0);
            this.tlpMain.Controls.Add(this.cmbDestination, 0, 1);
            this.tlpMain.Controls.Add(this.tlpButtons, 0, 5);
            this.tlpMain.Controls.Add(this.tlpModes, 0, 4);
            this.tlpMain.Controls.Add(this.lInfo, 0, 2);
            this.tlpMain.Location = new System.Drawing.Point(12, 9);
            this.tlpMain.Name = "tlpMain";
            this.tlpMain.RowCount = 6;
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tlpMain.Size = new System.Drawing.Size(668, 376);
            this.tlpMain.TabIndex = 0;
            // 
            // dgvTables
            // 
            this.dgvTables.AllowUserToAddRows = false;
            this.dgvTables.AllowUserToDeleteRows = false;
            this.dgvTables.AllowUserToResizeRows = false;
            this.dgvTables.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgvTables.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.dgvTables.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.Disable;
            this.dgvTables.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.Single;
            this.dgvTables.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvTables.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colTableName,
            this.colTableNewName,
            this.colStatus,
            this.colRemove});
            this.dgvTables.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvTables.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.dgvTables.Location = new System.Drawing.Point(3, 86);
            this.dgvTables.Margin = new System.Windows.Forms.Padding(3, 0, 3, 3);
            this.dgvTables.MultiSelect = false;
            this.dgvTables.Name = "dgvTables";
            this.dgvTables.RowHeadersVisible = false;
            this.dgvTables.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dgvTables.Size = new System.Drawing.Size(662, 209);
            this.dgvTables.TabIndex = 2;
            this.dgvTables.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvTables_CellContentClick);
            this.dgvTables.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dgvTables_CellFormatting);
            this.dgvTables.CellPainting += new System.Windows.Forms.DataGridViewCellPaintingEventHandler(this.dgvTables_CellPainting);
            this.dgvTables.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvTables_CellValueChanged);
            this.dgvTables.EditingControlShowing += new System.Windows.Forms.DataGridViewEditingControlShowingEventHandler(this.dgvTables_EditingControlShowing);
            this.dgvTables.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dgvTables_KeyDown);
            // 
            // colTableName
            // 
            this.colTableName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colTableName.FillWeight = 80F;
            this.colTableName.HeaderText = "Source table name";
            this.colTableName.Image = null;
            this.colTableName.Name = "colTableName";
            this.colTableName.ReadOnly = true;
            this.colTableName.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colTableName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colTableNewName
            // 
            this.colTableNewName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colTableNewName.HeaderText = "Export to";
            this.colTableNewName.Name = "colTableNewName";
            this.colTableNewName.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colTableNewName.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colStatus
            // 
            this.colStatus.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.colStatus.FillWeight = 60F;
            this.colStatus.HeaderText = "Status";
            this.colStatus.Image = null;
            this.colStatus.Name = "colStatus";
            this.colStatus.ReadOnly = true;
            this.colStatus.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colStatus.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // colRemove
            // 
            this.colRemove.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.colRemove.HeaderText = "Remove";
            this.colRemove.Name = "colRemove";
            this.colRemove.Width = 53;
            // 
            // tlpButtons
            // 
            this.tlpButtons.AutoSize = true;
            this.tlpButtons.ColumnCount = 3;
            this.tlpButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpButtons.Controls.Add(this.btCancel, 2, 0);
            this.tlpButtons.Controls.Add(this.btStart, 1, 0);
            this.tlpButtons.Controls.Add(this.cbUnselectExported, 0, 0);
            this.tlpButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpButtons.Location = new System.Drawing.Point(0, 341);
            this.tlpButtons.Margin = new System.Windows.Forms.Padding(0, 3, 0, 6);
            this.tlpButtons.Name = "tlpButtons";
            this.tlpButtons.RowCount = 1;
            this.tlpButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpButtons.Size = new System.Drawing.Size(668, 29);
            this.tlpButtons.TabIndex = 4;
            // 
            // cbUnselectExported
            // 
            this.cbUnselectExported.AutoSize = true;
            this.cbUnselectExported.Dock = System.Windows.Forms.DockStyle.Left;
            this.cbUnselectExported.Location = new System.Drawing.Point(3, 3);
            this.cbUnselectExported.Name = "cbUnselectExported";
            this.cbUnselectExported.Padding = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.cbUnselectExported.Size = new System.Drawing.Size(212, 23);
            this.cbUnselectExported.TabIndex = 0;
            this.cbUnselectExported.Text = "&Unselect successfully exported objects";
            this.cbUnselectExported.UseVisualStyleBackColor = true;
            // 
            // tlpModes
            // 
            this.tlpModes.AutoSize = true;
            this.tlpModes.ColumnCount = 3;
            this.tlpModes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpModes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpModes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tlpModes.Controls.Add(this.rbToOriginal, 0, 0);
            this.tlpModes.Controls.Add(this.rbToSeparated, 1, 0);
            this.tlpModes.Controls.Add(this.rbSchemeOnly, 2, 0);
            this.tlpModes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpModes.Location = new System.Drawing.Point(3, 312);
            this.tlpModes.Margin = new System.Windows.Forms.Padding(3, 14, 3, 3);
            this.tlpModes.Name = "tlpModes";
            this.tlpModes.RowCount = 1;
            this.tlpModes.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpModes.Size = new System.Drawing.Size(662, 23);
            this.tlpModes.TabIndex = 3;
            // 
            // rbToOriginal
            // 
            this.rbToOriginal.AutoSize = true;
            this.rbToOriginal.Checked = true;
            this.rbToOriginal.Location = new System.Drawing.Point(3, 3);
            this.rbToOriginal.Name = "rbToOriginal";
            this.rbToOriginal.Size = new System.Drawing.Size(197, 17);
            this.rbToOriginal.TabIndex = 0;
            this.rbToOriginal.TabStop = true;
            this.rbToOriginal.Text = "Export to original (create if not exists)";
            this.rbToOriginal.UseVisualStyleBackColor = true;
            this.rbToOriginal.CheckedChanged += new System.EventHandler(this.ModeCheckChange);
            // 
            // rbToSeparated
            // 
            this.rbToSeparated.AutoSize = true;
            this.rbToSeparated.Location = new System.Drawing.Point(213, 3);
            this.rbToSeparated.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.rbToSeparated.Name = "rbToSeparated";
            this.rbToSeparated.Size = new System.Drawing.Size(117, 17);
            this.rbToSeparated.TabIndex = 1;
            this.rbToSeparated.TabStop = true;
            this.rbToSeparated.Text = "Export to separated";
            this.rbToSeparated.UseVisualStyleBackColor = true;
            this.rbToSeparated.CheckedChanged += new System.EventHandler(this.ModeCheckChange);
            // 
            // rbSchemeOnly
            // 
            this.rbSchemeOnly.AutoSize = true;
            this.rbSchemeOnly.Location = new System.Drawing.Point(343, 3);
            this.rbSchemeOnly.Margin = new System.Windows.Forms.Padding(10, 3, 3, 3);
            this.rbSchemeOnly.Name = "rbSchemeOnly";
            this.rbSchemeOnly.Size = new System.Drawing.Size(86, 17);
            this.rbSchemeOnly.TabIndex = 2;
            this.rbSchemeOnly.TabStop = true;
            this.rbSchemeOnly.Text = "Scheme only";
            this.rbSchemeOnly.UseVisualStyleBackColor = true;
            this.rbSchemeOnly.CheckedChanged += new System.EventHandler(this.ModeCheckChange);
            // 
            // lInfo
            // 
            this.lInfo.AutoSize = true;
            this.lInfo.Location = new System.Drawing.Point(3, 56);
            this.lInfo.Margin = new System.Windows.Forms.Padding(3, 16, 3, 0);
            this.lInfo.MinimumSize = new System.Drawing.Size(0, 30);
            this.lInfo.Name = "lInfo";
            this.lInfo.Size = new System.Drawing.Size(25, 30);
            this.lInfo.TabIndex = 1;
            this.lInfo.TabStop = true;
            this.lInfo.Text = "Info";
            this.lInfo.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lInfo_LinkClicked);
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.HeaderText = "Source table name";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            this.dataGridViewTextBoxColumn1.ReadOnly = true;
            this.dataGridViewTextBoxColumn1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.dataGridViewTextBoxColumn1.Width = 221;
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.dataGridViewTextBoxColumn2.HeaderText = "Export to";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            this.dataGridViewTextBoxColumn2.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.dataGridViewTextBoxColumn2.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // textAndImageColumn1
            // 
            this.textAndImageColumn1.HeaderText = "Status";
            this.textAndImageColumn1.Image = null;
            this.textAndImageColumn1.Name = "textAndImageColumn1";
            this.textAndImageColumn1.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.textAndImageColumn1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.textAndImageColumn1.Width = 50;
            // 
            // SqlInjectionForm
            // 
            this.AcceptButton = this.btStart;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btCancel;
            this.ClientSize = new System.Drawing.Size(692, 385);
            this.Controls.Add(this.tlpMain);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(700, 400);
            this.Name = "SqlInjectionForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Export into live SQL Server";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SqlInjectionForm_FormClosed);
            this.Shown += new System.EventHandler(this.SqlInjectionForm_Shown);
            this.tlpMain.ResumeLayout(false);
            this.tlpMain.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvTables)).EndInit();
            this.tlpButtons.ResumeLayout(false);
            this.tlpButtons.PerformLayout();
            this.tlpModes.ResumeLayout(false);
            this.tlpModes.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox cmbDestination;
        private System.Windows.Forms.Label lDestination;
        private System.Windows.Forms.Button btStart;
        private System.Windows.Forms.Button btCancel;
        private System.Windows.Forms.TableLayoutPanel tlpMain;
        private System.Windows.Forms.TableLayoutPanel tlpButtons;
        private System.Windows.Forms.TableLayoutPanel tlpModes;
        private System.Windows.Forms.RadioButton rbToOriginal;
        private System.Windows.Forms.RadioButton rbToSeparated;
        private System.Windows.Forms.RadioButton rbSchemeOnly;
        private System.Windows.Forms.DataGridView dgvTables;
        private LordaRio.UI.Controls.TextAndImageColumn colTableName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTableNewName;
        private LordaRio.UI.Controls.TextAndImageColumn colStatus;
        private System.Windows.Forms.DataGridViewLinkColumn colRemove;
        private System.Windows.Forms.CheckBox cbUnselectExported;
        private System.Windows.Forms.LinkLabel lInfo;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private LordaRio.UI.Controls.TextAndImageColumn textAndImageColumn1;
    }
}
