namespace LordaRio.UI.UserControls
{
    partial class PageNavigationControl
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PageNavigationControl));
            this.ugToolStrip = new System.Windows.Forms.ToolStrip();
            this.tbFirst = new System.Windows.Forms.ToolStripButton();
            this.tbPrev = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.lPage = new System.Windows.Forms.ToolStripLabel();
            this.lPageNum = new System.Windows.Forms.ToolStripLabel();
            this.tPageNum = new System.Windows.Forms.ToolStripTextBox();
            this.lNextNum = new System.Windows.Forms.ToolStripLabel();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.tbNext = new System.Windows.Forms.ToolStripButton();
            this.tbLast = new System.Windows.Forms.ToolStripButton();
            this.tbRefresh = new System.Windows.Forms.ToolStripButton();
            this.lItemsOnPage = new System.Windows.Forms.ToolStripLabel();
            this.tItemsOnPage = new System.Windows.Forms.ToolStripTextBox();
            this.fakeTextBox = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.ugToolStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // ugToolStrip
            // 
            this.ugToolStrip.AutoSize = false;
            this.ugToolStrip.BackColor = System.Drawing.SystemColors.Control;
            this.ugToolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.ugToolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tbFirst,
            this.tbPrev,
            this.toolStripSeparator1,
            this.lPage,
            this.lPageNum,
            this.tPageNum,
            this.lNextNum,
            this.toolStripSeparator2,
            this.tbNext,
            this.tbLast,
            this.tbRefresh,
            this.lItemsOnPage,
            this.tItemsOnPage});
            this.ugToolStrip.Location = new System.Drawing.Point(0, 0);
            this.ugToolStrip.Name = "ugToolStrip";
            this.ugToolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.ugToolStrip.Size = new System.Drawing.Size(562, 27);
            this.ugToolStrip.TabIndex = 0;
            this.ugToolStrip.Text = "toolStrip1";
            // 
            // tbFirst
            // 
            this.tbFirst.AutoSize = false;
            this.tbFirst.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbFirst.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbFirst.Name = "tbFirst";
            this.tbFirst.Size = new System.Drawing.Size(26, 22);
            this.tbFirst.Text = "First Page (Alt+Up)";
            this.tbFirst.Click += new System.EventHandler(this.tbFirst_Click);
            // 
            // tbPrev
            // 
            this.tbPrev.AutoSize = false;
            this.tbPrev.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbPrev.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbPrev.Name = "tbPrev";
            this.tbPrev.Size = new System.Drawing.Size(26, 22);
            this.tbPrev.Text = "Previous Page (Alt+Left)";
            this.tbPrev.Click += new System.EventHandler(this.tbPrev_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 27);
            // 
            // lPage
            // 
            this.lPage.Name = "lPage";
            this.lPage.Size = new System.Drawing.Size(33, 24);
            this.lPage.Text = "Page";
            // 
            // lPageNum
            // 
            this.lPageNum.Name = "lPageNum";
            this.lPageNum.Size = new System.Drawing.Size(13, 24);
            this.lPageNum.Text = "1";
            // 
            // tPageNum
            // 
            this.tPageNum.AutoSize = false;
            this.tPageNum.BackColor = System.Drawing.SystemColors.Control;
            this.tPageNum.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tPageNum.Name = "tPageNum";
            this.tPageNum.ReadOnly = true;
            this.tPageNum.Size = new System.Drawing.Size(35, 23);
            this.tPageNum.Text = "1";
            this.tPageNum.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // lNextNum
            // 
            this.lNextNum.Name = "lNextNum";
            this.lNextNum.Size = new System.Drawing.Size(27, 24);
            this.lNextNum.Text = "of 1";
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 27);
            // 
            // tbNext
            // 
            this.tbNext.AutoSize = false;
            this.tbNext.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbNext.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbNext.Name = "tbNext";
            this.tbNext.Size = new System.Drawing.Size(26, 22);
            this.tbNext.Text = "Next Page (Alt+Right)";
            this.tbNext.Click += new System.EventHandler(this.tbNext_Click);
            // 
            // tbLast
            // 
            this.tbLast.AutoSize = false;
            this.tbLast.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbLast.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbLast.Name = "tbLast";
            this.tbLast.Size = new System.Drawing.Size(26, 22);
            this.tbLast.Text = "Last Page (Alt+Down)";
            this.tbLast.Click += new System.EventHandler(this.tbLast_Click);
            // 
            // tbRefresh
            // 
            this.tbRefresh.AutoSize = false;
            this.tbRefresh.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.tbRefresh.Image = ((System.Drawing.Image)(resources.GetObject("tbRefresh.Image")));
            this.tbRefresh.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.tbRefresh.Name = "tbRefresh";
            this.tbRefresh.Size = new System.Drawing.Size(26, 22);
            this.tbRefresh.Text = "Refresh";
            this.tbRefresh.Click += new System.EventHandler(this.tbRefresh_Click);
            // 
            // lItemsOnPage
            // 
            this.lItemsOnPage.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.lItemsOnPage.Name = "lItemsOnPage";
            this.lItemsOnPage.Size = new System.Drawing.Size(107, 24);
            this.lItemsOnPage.Text = "messages per page";
            // 
            // tItemsOnPage
            // 
            this.tItemsOnPage.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.tItemsOnPage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tItemsOnPage.Name = "tItemsOnPage";
            this.tItemsOnPage.Size = new System.Drawing.Size(50, 27);
            this.tItemsOnPage.Text = "100";
            this.tItemsOnPage.TextBoxTextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.tItemsOnPage.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tItemsOnPage_KeyPress);
            // 
            // fakeTextBox
            // 
            this.fakeTextBox.Location = new System.Drawing.Point(129, 31);
            this.fakeTextBox.Name = "fakeTextBox";
            this.fakeTextBox.ReadOnly = true;
            this.fakeTextBox.Size = new System.Drawing.Size(100, 20);
            this.fakeTextBox.TabIndex = 1;
            this.fakeTextBox.TabStop = false;
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Location = new System.Drawing.Point(0, 25);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(562, 10);
            this.panel1.TabIndex = 4;
            // 
            // PageNavigationControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.fakeTextBox);
            this.Controls.Add(this.ugToolStrip);
            this.Name = "PageNavigationControl";
            this.Size = new System.Drawing.Size(562, 57);
            this.ugToolStrip.ResumeLayout(false);
            this.ugToolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStrip ugToolStrip;
        private System.Windows.Forms.ToolStripButton tbFirst;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripLabel lNextNum;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripButton tbPrev;
        private System.Windows.Forms.ToolStripButton tbNext;
        private System.Windows.Forms.ToolStripButton tbLast;
        private System.Windows.Forms.TextBox fakeTextBox;
        private System.Windows.Forms.ToolStripLabel lPage;
        private System.Windows.Forms.ToolStripButton tbRefresh;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ToolStripLabel lPageNum;
        private System.Windows.Forms.ToolStripTextBox tPageNum;
        private System.Windows.Forms.ToolStripLabel lItemsOnPage;
        private System.Windows.Forms.ToolStripTextBox tItemsOnPage;
    }
}
