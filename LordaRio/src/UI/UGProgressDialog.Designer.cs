using LordaRio.UI.Controls;

namespace LordaRio.UI
{
	partial class UGProgressDialog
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
			this.lStatusText = new System.Windows.Forms.Label();
			this.lReadSpeed = new System.Windows.Forms.Label();
			this.lTimeElapsed = new System.Windows.Forms.Label();
			this.pbProgress = new System.Windows.Forms.ProgressBar();
			this.bClose = new System.Windows.Forms.Button();
			this.cbShowDialog = new System.Windows.Forms.CheckBox();
			this.lReadSpeedValue = new System.Windows.Forms.Label();
			this.lTimeElapsedValue = new System.Windows.Forms.Label();
			this.tlpMain = new System.Windows.Forms.TableLayoutPanel();
			this.lCancelCurrentOperation = new LordaRio.UI.Controls.LinkLabelEx();
			this.tlpReports = new System.Windows.Forms.TableLayoutPanel();
			this.tlpClose = new System.Windows.Forms.TableLayoutPanel();
			this.tlpMain.SuspendLayout();
			this.tlpReports.SuspendLayout();
			this.tlpClose.SuspendLayout();
			this.SuspendLayout();
			// 
			// lStatusText
			// 
			this.lStatusText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lStatusText.AutoSize = true;
			this.lStatusText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lStatusText.Location = new System.Drawing.Point(0, 0);
			this.lStatusText.Margin = new System.Windows.Forms.Padding(0);
			this.lStatusText.MaximumSize = new System.Drawing.Size(370, 30);
			this.lStatusText.MinimumSize = new System.Drawing.Size(0, 31);
			this.lStatusText.Name = "lStatusText";
			this.lStatusText.Size = new System.Drawing.Size(370, 31);
			this.lStatusText.TabIndex = 0;
			this.lStatusText.Text = "Status Text";
			// 
			// lReadSpeed
			// 
			this.lReadSpeed.AutoSize = true;
			this.lReadSpeed.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lReadSpeed.Location = new System.Drawing.Point(0, 0);
			this.lReadSpeed.Margin = new System.Windows.Forms.Padding(0);
			this.lReadSpeed.Name = "lReadSpeed";
			this.lReadSpeed.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
			this.lReadSpeed.Size = new System.Drawing.Size(79, 18);
			this.lReadSpeed.TabIndex = 0;
			this.lReadSpeed.Text = "Read Speed:";
			// 
			// lTimeElapsed
			// 
			this.lTimeElapsed.AutoSize = true;
			this.lTimeElapsed.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lTimeElapsed.Location = new System.Drawing.Point(0, 18);
			this.lTimeElapsed.Margin = new System.Windows.Forms.Padding(0);
			this.lTimeElapsed.Name = "lTimeElapsed";
			this.lTimeElapsed.Padding = new System.Windows.Forms.Padding(0, 3, 0, 0);
			this.lTimeElapsed.Size = new System.Drawing.Size(89, 18);
			this.lTimeElapsed.TabIndex = 0;
			this.lTimeElapsed.Text = "Elapsed Time: ";
			// 
			// pbProgress
			// 
			this.pbProgress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pbProgress.Location = new System.Drawing.Point(3, 95);
			this.pbProgress.Margin = new System.Windows.Forms.Padding(3, 22, 3, 3);
			this.pbProgress.Name = "pbProgress";
			this.pbProgress.Size = new System.Drawing.Size(370, 23);
			this.pbProgress.TabIndex = 1;
			// 
			// bClose
			// 
			this.bClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.bClose.AutoSize = true;
			this.bClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.bClose.Location = new System.Drawing.Point(295, 0);
			this.bClose.Margin = new System.Windows.Forms.Padding(0);
			this.bClose.Name = "bClose";
			this.bClose.Size = new System.Drawing.Size(75, 25);
			this.bClose.TabIndex = 2;
			this.bClose.Text = "&Close";
			this.bClose.UseVisualStyleBackColor = true;
			this.bClose.Click += new System.EventHandler(this.bClose_Click);
			// 
			// cbShowDialog
			// 
			this.cbShowDialog.AutoSize = true;
			this.cbShowDialog.Checked = true;
			this.cbShowDialog.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbShowDialog.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.cbShowDialog.Location = new System.Drawing.Point(0, 0);
			this.cbShowDialog.Margin = new System.Windows.Forms.Padding(0);
			this.cbShowDialog.Name = "cbShowDialog";
			this.cbShowDialog.Padding = new System.Windows.Forms.Padding(1, 4, 0, 0);
			this.cbShowDialog.Size = new System.Drawing.Size(168, 23);
			this.cbShowDialog.TabIndex = 3;
			this.cbShowDialog.Text = "S&how the dialog next time";
			this.cbShowDialog.UseVisualStyleBackColor = true;
			this.cbShowDialog.CheckedChanged += new System.EventHandler(this.cbShowDialog_CheckedChanged);
			// 
			// lReadSpeedValue
			// 
			this.lReadSpeedValue.AutoSize = true;
			this.lReadSpeedValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lReadSpeedValue.Location = new System.Drawing.Point(89, 0);
			this.lReadSpeedValue.Margin = new System.Windows.Forms.Padding(0);
			this.lReadSpeedValue.Name = "lReadSpeedValue";
			this.lReadSpeedValue.Padding = new System.Windows.Forms.Padding(25, 3, 0, 0);
			this.lReadSpeedValue.Size = new System.Drawing.Size(124, 18);
			this.lReadSpeedValue.TabIndex = 0;
			this.lReadSpeedValue.Text = "readSpeedValue";
			// 
			// lTimeElapsedValue
			// 
			this.lTimeElapsedValue.AutoSize = true;
			this.lTimeElapsedValue.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lTimeElapsedValue.Location = new System.Drawing.Point(89, 18);
			this.lTimeElapsedValue.Margin = new System.Windows.Forms.Padding(0);
			this.lTimeElapsedValue.Name = "lTimeElapsedValue";
			this.lTimeElapsedValue.Padding = new System.Windows.Forms.Padding(25, 3, 0, 0);
			this.lTimeElapsedValue.Size = new System.Drawing.Size(135, 18);
			this.lTimeElapsedValue.TabIndex = 0;
			this.lTimeElapsedValue.Text = "elapsedTimeValue";
			// 
			// tlpMain
			// 
			this.tlpMain.AutoSize = true;
			this.tlpMain.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.tlpMain.ColumnCount = 1;
			this.tlpMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tlpMain.Controls.Add(this.lStatusText, 0, 0);
			this.tlpMain.Controls.Add(this.lCancelCurrentOperation, 0, 3);
			this.tlpMain.Controls.Add(this.tlpReports, 0, 1);
			this.tlpMain.Controls.Add(this.tlpClose, 0, 4);
			this.tlpMain.Controls.Add(this.pbProgress, 0, 2);
			this.tlpMain.Location = new System.Drawing.Point(18, 21);
			this.tlpMain.MinimumSize = new System.Drawing.Size(376, 0);
			this.tlpMain.Name = "tlpMain";
			this.tlpMain.RowCount = 5;
			this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpMain.Size = new System.Drawing.Size(376, 180);
			this.tlpMain.TabIndex = 5;
			this.tlpMain.Resize += new System.EventHandler(this.tlpMain_Resize);
			// 
			// lCancelCurrentOperation
			// 
			this.lCancelCurrentOperation.AutoSize = true;
			this.lCancelCurrentOperation.Location = new System.Drawing.Point(0, 121);
			this.lCancelCurrentOperation.Margin = new System.Windows.Forms.Padding(0);
			this.lCancelCurrentOperation.Name = "lCancelCurrentOperation";
			this.lCancelCurrentOperation.Padding = new System.Windows.Forms.Padding(1, 12, 0, 3);
			this.lCancelCurrentOperation.Size = new System.Drawing.Size(124, 28);
			this.lCancelCurrentOperation.TabIndex = 4;
			this.lCancelCurrentOperation.TabStop = true;
			this.lCancelCurrentOperation.Text = "Cancel current operation";
			this.lCancelCurrentOperation.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CancelCurrentOperation_LinkClicked);
			// 
			// tlpReports
			// 
			this.tlpReports.AutoSize = true;
			this.tlpReports.ColumnCount = 2;
			this.tlpReports.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tlpReports.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tlpReports.Controls.Add(this.lReadSpeed, 0, 0);
			this.tlpReports.Controls.Add(this.lTimeElapsed, 0, 1);
			this.tlpReports.Controls.Add(this.lReadSpeedValue, 1, 0);
			this.tlpReports.Controls.Add(this.lTimeElapsedValue, 1, 1);

			this.tlpReports.Location = new System.Drawing.Point(0, 34);
			this.tlpReports.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
			this.tlpReports.Name = "tlpReports";
			this.tlpReports.RowCount = 2;
			this.tlpReports.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpReports.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tlpReports.Size = new System.Drawing.Size(224, 36);
			this.tlpReports.TabIndex = 1;
			// 
			// tlpClose
			// 
			this.tlpClose.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
			this.tlpClose.AutoSize = true;
			this.tlpClose.ColumnCount = 2;
			this.tlpClose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tlpClose.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tlpClose.Controls.Add(this.cbShowDialog, 0, 0);
			this.tlpClose.Controls.Add(this.bClose, 1, 0);
			this.tlpClose.Location = new System.Drawing.Point(3, 152);
			this.tlpClose.Name = "tlpClose";
			this.tlpClose.RowCount = 1;
			this.tlpClose.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tlpClose.Size = new System.Drawing.Size(370, 25);
			this.tlpClose.TabIndex = 5;
			// 
			// UGProgressDialog
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.CancelButton = this.bClose;
			this.ClientSize = new System.Drawing.Size(403, 208);
			this.ControlBox = false;
			this.Controls.Add(this.tlpMain);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UGProgressDialog";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "UGProgressDialog";
			this.tlpMain.ResumeLayout(false);
			this.tlpMain.PerformLayout();
			this.tlpReports.ResumeLayout(false);
			this.tlpReports.PerformLayout();
			this.tlpClose.ResumeLayout(false);
			this.tlpClose.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label lStatusText;
		private System.Windows.Forms.Label lReadSpeed;
		private System.Windows.Forms.Label lTimeElapsed;
		private System.Windows.Forms.ProgressBar pbProgress;
		private System.Windows.Forms.Button bClose;
		public System.Windows.Forms.CheckBox cbShowDialog;
		private System.Windows.Forms.Label lReadSpeedValue;
		private System.Windows.Forms.Label lTimeElapsedValue;
		private LinkLabelEx lCancelCurrentOperation;
		private System.Windows.Forms.TableLayoutPanel tlpMain;
		private System.Windows.Forms.TableLayoutPanel tlpReports;
		private System.Windows.Forms.TableLayoutPanel tlpClose;
	}
}
