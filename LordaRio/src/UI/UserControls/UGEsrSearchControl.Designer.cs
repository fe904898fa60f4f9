namespace LordaRio.UI.UserControls
{
    partial class UGEsrSearchControl
    {
        private System.Windows.Forms.Label lblSearchIn;
        private System.Windows.Forms.Panel pNotifications;
        private System.Windows.Forms.Panel pSearchFields;

        #region Component Designer generated code

        /// <summary>
        /// The advanced search panel: "search in" row, additional mailboxes, the criteria fields
        /// (pSearchFields), messages (pNotifications) and the buttons, stacked in tableLayoutPanel1
        /// inside panel1. Labels are right-aligned to their boxes by InitializeStrings.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.bSortToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.panel1 = new System.Windows.Forms.Panel();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lblSearchIn = new System.Windows.Forms.Label();
            this.SearchInPanel = new System.Windows.Forms.Panel();
            this.tSearchIn = new LordaRio.UI.UserControls.RichTextBox50W();
            this.bSearchIn = new System.Windows.Forms.Button();
            this.cbAdditionalMailboxes = new System.Windows.Forms.CheckBox();
            this.pSearchFields = new System.Windows.Forms.Panel();
            this.lHasWords = new System.Windows.Forms.Label();
            this.tHasWords = new System.Windows.Forms.TextBox();
            this.lDoesntHave = new System.Windows.Forms.Label();
            this.tDoesntHave = new System.Windows.Forms.TextBox();
            this.lFrom = new System.Windows.Forms.Label();
            this.tFrom = new System.Windows.Forms.TextBox();
            this.lTo = new System.Windows.Forms.Label();
            this.tTo = new System.Windows.Forms.TextBox();
            this.lSubject = new System.Windows.Forms.Label();
            this.tSubject = new System.Windows.Forms.TextBox();
            this.cbHasAttach = new System.Windows.Forms.CheckBox();
            this.lDateRange = new System.Windows.Forms.Label();
            this.dateLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.dtFrom = new LordaRio.UI.Controls.UGDateTimePicker();
            this.lDateTo = new System.Windows.Forms.Label();
            this.dtTo = new LordaRio.UI.Controls.UGDateTimePicker();
            this.cbFindWholeWords = new System.Windows.Forms.CheckBox();
            this.pNotifications = new System.Windows.Forms.Panel();
            this.messagesLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.buttonsLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this.bClearAll = new System.Windows.Forms.Button();
            this.bStartSearch = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SearchInPanel.SuspendLayout();
            this.pSearchFields.SuspendLayout();
            this.dateLayoutPanel.SuspendLayout();
            this.pNotifications.SuspendLayout();
            this.buttonsLayoutPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.tableLayoutPanel1);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(8);
            this.panel1.TabIndex = 0;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoSize = true;
            this.tableLayoutPanel1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.lblSearchIn, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.SearchInPanel, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.cbAdditionalMailboxes, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.pSearchFields, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.pNotifications, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.buttonsLayoutPanel, 0, 5);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(8, 8);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 6;
            for (var i = 0; i < 6; i++)
            {
                this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            }
            this.tableLayoutPanel1.Size = new System.Drawing.Size(418, 330);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // lblSearchIn
            // 
            this.lblSearchIn.AutoSize = true;
            this.lblSearchIn.Margin = new System.Windows.Forms.Padding(3, 0, 3, 2);
            this.lblSearchIn.Name = "lblSearchIn";
            this.lblSearchIn.TabIndex = 0;
            this.lblSearchIn.Text = "Search in:";
            // 
            // SearchInPanel
            // 
            this.SearchInPanel.Controls.Add(this.tSearchIn);
            this.SearchInPanel.Controls.Add(this.bSearchIn);
            this.SearchInPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SearchInPanel.Name = "SearchInPanel";
            this.SearchInPanel.Padding = new System.Windows.Forms.Padding(1);
            this.SearchInPanel.Size = new System.Drawing.Size(412, 26);
            this.SearchInPanel.TabIndex = 1;
            // 
            // tSearchIn
            // 
            this.tSearchIn.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tSearchIn.Multiline = false;
            this.tSearchIn.Name = "tSearchIn";
            this.tSearchIn.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.tSearchIn.TabIndex = 0;
            this.tSearchIn.TabStop = false;
            // 
            // bSearchIn
            // 
            this.bSearchIn.AutoSize = true;
            this.bSearchIn.Dock = System.Windows.Forms.DockStyle.Right;
            this.bSearchIn.Name = "bSearchIn";
            this.bSearchIn.TabIndex = 1;
            this.bSearchIn.Text = "Search in...";
            this.bSearchIn.UseVisualStyleBackColor = true;
            this.bSearchIn.Click += new System.EventHandler(this.bSearchIn_Click);
            // 
            // cbAdditionalMailboxes
            // 
            this.cbAdditionalMailboxes.AutoSize = true;
            this.cbAdditionalMailboxes.MaximumSize = new System.Drawing.Size(412, 0);
            this.cbAdditionalMailboxes.Name = "cbAdditionalMailboxes";
            this.cbAdditionalMailboxes.TabIndex = 2;
            this.cbAdditionalMailboxes.Text = "Include additional mailboxes";
            this.cbAdditionalMailboxes.UseVisualStyleBackColor = true;
            this.cbAdditionalMailboxes.TextChanged += new System.EventHandler(this.cbAdditionalMailboxes_TextChanged);
            // 
            // pSearchFields
            // 
            this.pSearchFields.AutoSize = true;
            this.pSearchFields.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pSearchFields.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lHasWords, this.tHasWords, this.lDoesntHave, this.tDoesntHave, this.lFrom, this.tFrom,
            this.lTo, this.tTo, this.lSubject, this.tSubject, this.cbHasAttach, this.lDateRange,
            this.dateLayoutPanel, this.cbFindWholeWords});
            this.pSearchFields.Name = "pSearchFields";
            this.pSearchFields.TabIndex = 3;
            AddField(this.lHasWords, this.tHasWords, "HasWords", "Has words:", 3, 4);
            AddField(this.lDoesntHave, this.tDoesntHave, "DoesntHave", "Doesn't have:", 31, 5);
            AddField(this.lFrom, this.tFrom, "From", "From:", 59, 6);
            AddField(this.lTo, this.tTo, "To", "To:", 87, 7);
            AddField(this.lSubject, this.tSubject, "Subject", "Subject:", 115, 8);
            // 
            // cbHasAttach
            // 
            this.cbHasAttach.AutoSize = true;
            this.cbHasAttach.Location = new System.Drawing.Point(110, 143);
            this.cbHasAttach.Name = "cbHasAttach";
            this.cbHasAttach.TabIndex = 9;
            this.cbHasAttach.Text = "Has attachments";
            this.cbHasAttach.UseVisualStyleBackColor = true;
            // 
            // lDateRange
            // 
            this.lDateRange.AutoSize = true;
            this.lDateRange.Location = new System.Drawing.Point(3, 172);
            this.lDateRange.Name = "lDateRange";
            this.lDateRange.TabIndex = 10;
            this.lDateRange.Text = "Date range:";
            // 
            // dateLayoutPanel
            // 
            this.dateLayoutPanel.AutoSize = true;
            this.dateLayoutPanel.ColumnCount = 3;
            this.dateLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.dateLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.dateLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.dateLayoutPanel.Controls.Add(this.dtFrom, 0, 0);
            this.dateLayoutPanel.Controls.Add(this.lDateTo, 1, 0);
            this.dateLayoutPanel.Controls.Add(this.dtTo, 2, 0);
            this.dateLayoutPanel.Location = new System.Drawing.Point(107, 166);
            this.dateLayoutPanel.Name = "dateLayoutPanel";
            this.dateLayoutPanel.RowCount = 1;
            this.dateLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.dateLayoutPanel.Size = new System.Drawing.Size(302, 27);
            this.dateLayoutPanel.TabIndex = 11;
            // 
            // dtFrom
            // 
            this.dtFrom.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dtFrom.Name = "dtFrom";
            this.dtFrom.TabIndex = 0;
            // 
            // lDateTo
            // 
            this.lDateTo.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lDateTo.AutoSize = true;
            this.lDateTo.Name = "lDateTo";
            this.lDateTo.TabIndex = 1;
            this.lDateTo.Text = "to";
            // 
            // dtTo
            // 
            this.dtTo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dtTo.Name = "dtTo";
            this.dtTo.TabIndex = 2;
            // 
            // cbFindWholeWords
            // 
            this.cbFindWholeWords.AutoSize = true;
            this.cbFindWholeWords.Location = new System.Drawing.Point(110, 199);
            this.cbFindWholeWords.Name = "cbFindWholeWords";
            this.cbFindWholeWords.TabIndex = 12;
            this.cbFindWholeWords.Text = "Find whole words only";
            this.cbFindWholeWords.UseVisualStyleBackColor = true;
            // 
            // pNotifications
            // 
            this.pNotifications.AutoSize = true;
            this.pNotifications.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.pNotifications.Controls.Add(this.messagesLayoutPanel);
            this.pNotifications.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pNotifications.Name = "pNotifications";
            this.pNotifications.TabIndex = 4;
            // 
            // messagesLayoutPanel
            // 
            this.messagesLayoutPanel.AutoSize = true;
            this.messagesLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.messagesLayoutPanel.ColumnCount = 1;
            this.messagesLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.messagesLayoutPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.messagesLayoutPanel.Name = "messagesLayoutPanel";
            this.messagesLayoutPanel.RowCount = 1;
            this.messagesLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.messagesLayoutPanel.TabIndex = 0;
            // 
            // buttonsLayoutPanel
            // 
            this.buttonsLayoutPanel.AutoSize = true;
            this.buttonsLayoutPanel.ColumnCount = 2;
            this.buttonsLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.buttonsLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.buttonsLayoutPanel.Controls.Add(this.bClearAll, 0, 0);
            this.buttonsLayoutPanel.Controls.Add(this.bStartSearch, 1, 0);
            this.buttonsLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.buttonsLayoutPanel.Name = "buttonsLayoutPanel";
            this.buttonsLayoutPanel.RowCount = 1;
            this.buttonsLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.buttonsLayoutPanel.TabIndex = 5;
            // 
            // bClearAll
            // 
            this.bClearAll.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.bClearAll.AutoSize = true;
            this.bClearAll.Name = "bClearAll";
            this.bClearAll.TabIndex = 1;
            this.bClearAll.Text = "Clear all";
            this.bClearAll.UseVisualStyleBackColor = true;
            this.bClearAll.Click += new System.EventHandler(this.bClearAll_Click);
            // 
            // bStartSearch
            // 
            this.bStartSearch.Anchor = System.Windows.Forms.AnchorStyles.Right;
            this.bStartSearch.AutoSize = true;
            this.bStartSearch.Name = "bStartSearch";
            this.bStartSearch.TabIndex = 0;
            this.bStartSearch.Text = "Search";
            this.bStartSearch.UseVisualStyleBackColor = true;
            this.bStartSearch.Click += new System.EventHandler(this.bStartSearch_Click);
            // 
            // UGEsrSearchControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.panel1);
            this.Name = "UGEsrSearchControl";
            this.Size = new System.Drawing.Size(434, 354);
            this.buttonsLayoutPanel.ResumeLayout(false);
            this.buttonsLayoutPanel.PerformLayout();
            this.pNotifications.ResumeLayout(false);
            this.pNotifications.PerformLayout();
            this.dateLayoutPanel.ResumeLayout(false);
            this.dateLayoutPanel.PerformLayout();
            this.pSearchFields.ResumeLayout(false);
            this.pSearchFields.PerformLayout();
            this.SearchInPanel.ResumeLayout(false);
            this.SearchInPanel.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Places one criteria row: the box at x=110, the label right-aligned to it.
        /// </summary>
        private static void AddField(System.Windows.Forms.Label label, System.Windows.Forms.TextBox box, string name, string text, int top, int tabIndex)
        {
            box.Location = new System.Drawing.Point(110, top);
            box.Size = new System.Drawing.Size(299, 20);
            box.Name = "t" + name;
            label.Name = "l" + name;
            box.TabIndex = tabIndex;
            label.AutoSize = true;
            label.Text = text;
            label.Location = new System.Drawing.Point(106 - System.Windows.Forms.TextRenderer.MeasureText(text, label.Font).Width, top + 3);
        }

        #endregion
    }
}
