/*
 * Shows progress for a long operation in an owned window with status text, a progress bar, read
 * speed, elapsed time and a variable set of report rows. The two UpdateStatus overloads are the
 * main entry points. Each resets any close countdown, marks the dialog as needing display and
 * updates the status label; the extended overload also rebuilds and fills the report rows through
 * InitializeReport, InitializeTableReports and FillReport. SetController must be called before the
 * localized strings, the show-next-time checkbox and the cancel link reach the controller.
 * StartCloseAnimation counts down on the Close button and then hides the dialog through
 * CloseDialog, which raises DialogHidden, while the tlpMain resize handler keeps the form fitted
 * to its layout panel.
 */
using AsyncClient.DataTypes.Full;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.ComponentModel;
using System.Diagnostics;
using LordaRio.ServiceClasses;
using Control = System.Windows.Forms.Control;
using LordaRio.UI.Controls;

namespace LordaRio.UI
{
	public partial class UGProgressDialog : Form
	{
		/// <summary>
		/// Mirrors the show-next-time checkbox; the extended UpdateStatus copies it back onto the
		/// checkbox on every call.
		/// </summary>
		public bool ShowDialogChecked { get; set; }

		/// <summary>
		/// Set by CloseDialog and cleared when a plain status update shows the dialog again; while
		/// true, WndProc drops one message kind and plain status updates are ignored unless the
		/// form is visible.
		/// </summary>
		public bool IsHidden { get; set; }

		/// <summary>
		/// Becomes true on the first status update that gets past the early returns and is never
		/// reset here.
		/// </summary>
		public bool NeedShow { get; private set; }

		private UGController _controller;

		public Control ControlFocusedBeforeDialog { get; set; }

		/// <summary>
		/// Remembers that the status label shows the ready text, so InitializeStrings can reapply
		/// that text after a language change.
		/// </summary>
		private bool _statusReadyText;

		private const string ZeroCountText = "0";

		/// <summary>
		/// True while an injection update is in progress; it makes the progress bar and read-speed
		/// labels toggle only on the transition, not on every update.
		/// </summary>
		private bool _saveToEs;

		/// <summary>
		/// Seconds left in the close countdown, shown on the Close button.
		/// </summary>
		private int _timerTick;

		private Timer _closeTimer;

		/// <summary>
		/// Upper limit in pixels for the status label's widening in CheckStatusTextWidth.
		/// </summary>
		private const int MaxStatusLableWidth = 1000;

		private bool _skipSetMaxSizeStatus;

		public bool NeedActivate = true;

		protected override void WndProc(ref Message m)
		{
			try
			{
				// While the dialog is hidden by the user, messages with this ID are swallowed
				// instead of reaching base processing; every other message passes through.
				if (IsHidden && m.Msg == 0x18)
				{
					return;
				}

				base.WndProc(ref m);
			}
			catch (Exception e)
			{
				// Exceptions from message handling are logged rather than rethrown, so a failure
				// here does not take down the message loop.
				Log(LogType.Error, "UGProgressDialog WndProc call Exception: " + e.Message + " " + e.StackTrace);
			}
		}

		#region Strings

		#region Resource Strings
		private string _speedKbUnits = "KB/s";
		private string _speedBUnits = "B/s";
		private string _speedNaText = "N/A";
		private string _closeText = "&Close";
		private string _readSpeedText = "";
		private string _elapsedTimeText = "";
		#endregion

		public void InitializeStrings()
		{
			_readSpeedText = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/ReadSpeed");
			lReadSpeed.Text = _readSpeedText;

			_elapsedTimeText = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/ElapsedTime");
			lTimeElapsed.Text = _elapsedTimeText;

			// Without a controller only the two report captions are localized; the rest is applied
			// later when SetController calls this again.
			if (_controller == null)
			{
				return;
			}

			cbShowDialog.Text = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/ShowDialogNextTime");
			Text = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/Caption");
			// The localized caption is kept in _closeText so the countdown and ResetCloseTimer can
			// rebuild the button text from it.
			bClose.Text = _closeText = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/CloseButton");

			_speedKbUnits = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/SpeedKBUnits");
			_speedBUnits = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/SpeedBUnits");
			_speedNaText = UI.Common.ProductManager.ReadResource("App/Strings/UGProgressDialog/SpeedNA");

			lCancelCurrentOperation.Text = Common.ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelCurrentOperation");

			// Dynamic report captions that came with an XmlPath are re-read so they follow the
			// current language.
			foreach (var t in _reportRows)
			{
				if (!string.IsNullOrEmpty(t.XmlPath))
				{
					t.TextLable.Text = Utils.ParseString(t.XmlPath, false, false);
				}
			}

			if (_statusReadyText)
			{
				lStatusText.Text = Resources.UGStatusBar.ReadyText;
			}
		}
		#endregion

		public UGProgressDialog()
		{
			InitializeComponent();
			IsHidden = false;
			ShowDialogChecked = true;
			SetColors();
			InitConstControls();
		}

		private void SetColors()
		{
			BackColor = Resources.Colors.FormBackColor;

			bClose.BackColor = Resources.Colors.ButtonBackColor;
			lCancelCurrentOperation.LinkColor = Resources.Colors.LinkColor;
		}

		private void Log(LogType type, string text)
		{
			Logger.Log(type, string.Format("[UGProgressDialog]{0}", text), false);
		}

		public void SetController(UGController controller)
		{
			_controller = controller;
			InitializeStrings();
		}

		public void UpdateStatus(UGStatusInfo info)
		{
			if (info == null)
			{
				return;
			}

			// Any new status cancels a pending close countdown, even when the update is then
			// ignored.
			ResetCloseTimer();

			// A dialog the user closed stays hidden for plain updates until it is made visible by
			// other means.
			if ((IsHidden) && !Visible)
			{
				return;
			}

			if (GettingFileInformationStatus(info))
			{
				return;
			}

			if (!NeedShow)
			{
				NeedShow = true;
			}

			// Plain status messages carry no progress value, so the bar is shown full.
			pbProgress.Value = pbProgress.Maximum;
			// The ready text is rendered bold and every other status regular; a new Font is
			// created on each call.
			lStatusText.Font = (info.Text == Resources.UGStatusBar.ReadyText)
				? new Font("Microsoft Sans Serif", 9F, FontStyle.Bold)
				: new Font("Microsoft Sans Serif", 9F);
			lStatusText.Text = info.Text;
			CheckStatusTextWidth();

			_statusReadyText = lStatusText.Text == Resources.UGStatusBar.ReadyText;
			if (!lReadSpeed.Visible && !info.Injection)
				SetReadSpeedVisibility(true);

			bClose.Enabled = true;
			IsHidden = false;

			// With a minimized owner the labels are updated but the dialog is not shown or
			// activated.
			if ((Owner != null) && Owner.WindowState == FormWindowState.Minimized)
			{
				return;
			}

			try
			{
				if (Visible == false)
				{
					// The dialog is centred over the main form obtained from the controller and
					// shown as an owned window, then the controller is told to bring its update
					// form to the front.
					var mainForm = (DbMainForm)_controller.Request(UGCommand.GetMainForm, null, "");
					CenterDialog(mainForm);
					Show(mainForm);
					_controller.Notify(UGCommand.BringToFrontUpdateForm, null, "");
				}
			}
			catch (Exception e)
			{
				Log(LogType.Error, "UpdateStatus Error: " + e.Message + " " + e.StackTrace);
			}
			if (NeedActivate)
				Activate();
		}

		/// <summary>
		/// Handles the getting-file-information parse message specially: it shows the text, hides
		/// read speed and zeroes every report value, and returns true so UpdateStatus skips showing
		/// the dialog.
		/// </summary>
		private bool GettingFileInformationStatus(UGStatusInfo info)
		{
			if (info.Priority == StatusMessagePriority.MP_PARSE && info.Text == Resources.UGStatusBar.StGetFileText)
			{
				MethodInvoker mi = delegate
				{
					lStatusText.Font = new Font("Microsoft Sans Serif", 9F);
					lStatusText.Text = info.Text;
					_statusReadyText = lStatusText.Text == Resources.UGStatusBar.ReadyText;
					SetReadSpeedVisibility(false);
					for (var i = 0; i < _reportRows.Count; i++)
					{
						_reportRows[i].ValueLabel.Text = ZeroCountText;
					}
				};

				// Invoke marshals the update to the UI thread when called from a worker thread.
				if (InvokeRequired)
				{
					Invoke(mi);
				}
				else
				{
					mi();
				}

				return true;
			}

			return false;
		}

		public void SetCreateMailboxStatus()
		{
			MethodInvoker mi = delegate
			{
				ClearReportsTable();
				lStatusText.Font = new Font("Microsoft Sans Serif", 9F);
				lStatusText.Text = UI.Common.ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/CreatingMailboxProgress");
				SetReadSpeedVisibility(false);
				lReadSpeedValue.Text = "";
				ResetCloseTimer();
			};
			if (InvokeRequired)
				Invoke(mi);
			else
				mi();
		}

		/// <summary>
		/// Holds the four designer-created speed and time labels of tlpReports;
		/// InitializeTableReports keeps these and removes every other control.
		/// </summary>
		private readonly List<Control> _constControls = new List<Control>();

		private void InitConstControls()
		{
			foreach (Control control in tlpReports.Controls)
			{
				_constControls.Add(control);
			}
		}

		/// <summary>
		/// One dynamic report row: its description, used to detect changes, its two labels and the
		/// optional resource path for its caption.
		/// </summary>
		private struct ReportRowStruct
		{
			public string Description;
			public Label TextLable;
			public string XmlPath;
			public Label ValueLabel;
		}

		public void UpdateStatus(UGStatusInfoEx info)
		{
			if (info == null)
			{
				return;
			}

			ResetCloseTimer();

			// Injection hides the progress bar and read speed on entry and restores both on exit;
			// the flag stops this from repeating on every update.
			if (info.Injection && !_saveToEs)
			{
				pbProgress.Visible = false;
				SetReadSpeedVisibility(false);
				_saveToEs = true;
			}
			else if (_saveToEs && !info.Injection)
			{
				pbProgress.Visible = true;
				SetReadSpeedVisibility(true);
				_saveToEs = false;
			}

			if (!NeedShow)
			{
				NeedShow = true;
			}
			cbShowDialog.Checked = ShowDialogChecked;
			lStatusText.Font = (info.Text == Resources.UGStatusBar.ReadyText)
				? new Font("Microsoft Sans Serif", 9F, FontStyle.Bold)
				: new Font("Microsoft Sans Serif", 9F);
			lStatusText.Text = info.Text;
			CheckStatusTextWidth();

			_statusReadyText = lStatusText.Text == Resources.UGStatusBar.ReadyText;

			if (!lReadSpeed.Visible && !info.Injection)
				SetReadSpeedVisibility(true);

			// Read speed is in bytes per second: uint.MaxValue means unknown, for example 5000
			// gives 5000 / 1024 = 4 by integer division, shown as "4 KB/s", and 1024 stays "1,024
			// B/s" in a culture that groups with commas.
			if (info.ReadSpeed == uint.MaxValue)
				lReadSpeedValue.Text = _speedNaText;
			else if (info.ReadSpeed > 1024)
				lReadSpeedValue.Text = string.Format(CultureInfo.CurrentCulture, "{0:N0} " + _speedKbUnits, info.ReadSpeed / 1024);
			else
				lReadSpeedValue.Text = string.Format(CultureInfo.CurrentCulture, "{0:N0} " + _speedBUnits, info.ReadSpeed);

			pbProgress.Maximum = info.ProgressRange;
			// The value is clamped to the range, so value 150 with range 100 shows 100.
			pbProgress.Value = info.ProgressValue < info.ProgressRange ? info.ProgressValue : info.ProgressRange;

			InitializeReport(info.Report);
			FillReport(info.Report);
		}

		/// <summary>
		/// Checks whether the text of the status is fully displayed, 
		/// if not, extends the text area of the dialog
		/// </summary>
		private void CheckStatusTextWidth()
		{
			try
			{
				// Widens in steps of 100 from the current maximum width until the wrapped text
				// fits the label height, capping at 1000: from 370 the widths tried are 370, 470
				// and so on up to 970, then 1000.
				int maxTextWidth = lStatusText.MaximumSize.Width;
				while (maxTextWidth < MaxStatusLableWidth)
				{
					if (TextRenderer.MeasureText(
							lStatusText.Text,
							lStatusText.Font,
							new Size(maxTextWidth, lStatusText.MaximumSize.Height),
							TextFormatFlags.WordBreak
						).Height <= lStatusText.MaximumSize.Height)
					{
						break;
					}

					maxTextWidth = Math.Min(maxTextWidth + 100, MaxStatusLableWidth);
				}

				// This flag makes tlpMain_Resize leave the label's maximum size alone if a resize
				// fires while the new width is applied.
				_skipSetMaxSizeStatus = true;
				lStatusText.MaximumSize = new Size(maxTextWidth, lStatusText.MaximumSize.Height);
				_skipSetMaxSizeStatus = false;
			}
			catch (Exception e)
			{
				Log(LogType.Error, "CheckStatusTextWidth Error: " + e.Message + " " + e.StackTrace);
			}
		}

		private readonly List<ReportRowStruct> _reportRows = new List<ReportRowStruct>();

		private void InitializeReport(List<ReportRow> report)
		{
			bool isReportRulesChanged = false;
			// The rows are rebuilt only when the row count or any description differs; an
			// identical layout keeps the existing labels and FillReport only updates their text.
			if (report.Count == _reportRows.Count)
			{
				for (var i = 0; i < report.Count; i++)
				{
					if (report[i].Description != _reportRows[i].Description)
					{
						isReportRulesChanged = true;
						break;
					}
				}
			}
			else
			{
				isReportRulesChanged = true;
			}

			if (!isReportRulesChanged)
			{
				return;
			}

			ClearReportsList();

			foreach (ReportRow row in report)
			{
				// New labels copy font, padding and margin from the read-speed pair so the dynamic
				// rows line up with the fixed ones.
				var label = new Label
				{
					Font = lReadSpeed.Font,
					AutoSize = true,
					Padding = lReadSpeed.Padding,
					Margin = lReadSpeed.Margin
				};

				var label2 = new Label
				{
					Font = lReadSpeed.Font,
					AutoSize = true,
					Padding = lReadSpeedValue.Padding,
					Margin = lReadSpeedValue.Margin
				};

				var rowStruct = new ReportRowStruct
				{
					Description = row.Description,
					TextLable = label,
					XmlPath = row.XmlPath,
					ValueLabel = label2
				};

				_reportRows.Add(rowStruct);
				InitializeTableReports();
			}
		}

		private void InitializeTableReports()
		{
			// The fixed labels occupy two rows per column pair; with the four designer labels this
			// is 4 / 2 + 0 = 2 rows.
			int labelsRowsCount = _constControls.Count / 2 + _constControls.Count % 2;
			tlpReports.SuspendLayout();
			for (int i = 0; i < tlpReports.Controls.Count; i++)
			{
				Control control = tlpReports.Controls[i];
				if (_constControls.Contains(control))
				{
					continue;
				}

				// Decrementing i after removal avoids skipping the control that shifts into this
				// index.
				tlpReports.Controls.Remove(control);
				i--;
			}

			// Rows are grown to report rows plus the fixed rows; with 3 report rows the table gets
			// 5 rows, report rows in 0 to 2, speed in 3 and time in 4.
			for (int i = tlpReports.RowCount; i < _reportRows.Count + labelsRowsCount; i++)
			{
				tlpReports.RowCount++;
				tlpReports.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			}

			// The fixed speed and time rows are moved below the dynamic report rows.
			tlpReports.SetRow(lReadSpeed, _reportRows.Count);
			tlpReports.SetRow(lReadSpeedValue, _reportRows.Count);
			tlpReports.SetRow(lTimeElapsed, _reportRows.Count + 1);
			tlpReports.SetRow(lTimeElapsedValue, _reportRows.Count + 1);

			int k = 0;
			foreach(ReportRowStruct rowStruct in _reportRows)
			{
				tlpReports.Controls.Add(rowStruct.TextLable, 0, k);
				tlpReports.Controls.Add(rowStruct.ValueLabel, 1, k);

				k++;
			}

			// Extra rows left from a longer earlier report are removed from the bottom so the
			// panel can shrink.
			for (int i = tlpReports.RowCount; i > _reportRows.Count + labelsRowsCount; i--)
			{
				tlpReports.RowCount--;
				tlpReports.RowStyles.RemoveAt(i - 1);
			}

			tlpReports.ResumeLayout(false);
			tlpReports.PerformLayout();
		}

		private void FillReport(List<ReportRow> report)
		{
			// Indexes report by position, so it relies on InitializeReport having made _reportRows
			// match the report's length.
			for (int i = 0; i < _reportRows.Count; i++)
			{
				_reportRows[i].TextLable.Text = report[i].Description;
				_reportRows[i].ValueLabel.Text = report[i].Number.ToString("N0", CultureInfo.CurrentCulture);
			}
		}

		/// <summary>
		/// Empties the row list and relayouts the table, which drops all dynamic labels and moves
		/// speed and time back to the top rows.
		/// </summary>
		public void ClearReportsTable()
		{
			ClearReportsList();
			InitializeTableReports();
		}

		public void ClearReportsList()
		{
			_reportRows.Clear();
		}

		private void CenterDialog(DbMainForm parentForm)
		{
			// The parent's horizontal centre minus half the dialog width: with Left 100 and Right
			// 900 the centre is 500, so a 400-wide dialog gets x = 300; y is computed the same
			// way.
			var x = parentForm.Right - (parentForm.Right - parentForm.Left) / 2 - Width / 2;
			var y = parentForm.Bottom - (parentForm.Bottom - parentForm.Top) / 2 - Height / 2;

			Location = new Point(x, y);
		}

		public void UpdateTime(TimeSpan span)
		{
			MethodInvoker mi = delegate 
			{
				lTimeElapsed.Text = _elapsedTimeText;
				// Hours come from TotalHours so spans over a day keep counting: 26 h 5 min 3 s
				// shows "26:05:03".
				lTimeElapsedValue.Text = string.Format("{0:d2}:{1:d2}:{2:d2}", (int)span.TotalHours, span.Minutes, span.Seconds);
			};
			if (InvokeRequired)
				Invoke(mi);
			else
				mi();
		}

		private void bClose_Click(object sender, EventArgs e)
		{
			try
			{
				Log(LogType.Info, "Close");
				CloseDialog();
			}
			catch (Exception exception)
			{
				Log(LogType.Error, "bClose_Click Error: " + exception.Message + " " + exception.StackTrace);
			}
		}

		private void CloseDialog()
		{
			// The previously focused control is recorded only when focus is outside this dialog,
			// so focus can later be returned there instead of to the dialog.
			var focusedControl = UGController.GetFocusedControl();
			if (!ContainsFocus)
			{
				ControlFocusedBeforeDialog = focusedControl;
			}

			Hide();
			IsHidden = true;

			DialogHidden(this, new EventArgs());
		}

		/// <summary>
		/// Starts with an empty handler so it can be raised without a null check.
		/// </summary>
		public event EventHandler DialogHidden = delegate { };

		private void cbShowDialog_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				// The designer sets Checked before a controller exists, so changes without a
				// controller are not forwarded.
				if (_controller == null)
				{
					return;
				}

				Log(LogType.Info, "cbShowDialog_CheckedChanged");
				ShowDialogChecked = cbShowDialog.Checked;
				_controller.Notify(UGCommand.EnableProgressDialog, cbShowDialog.Checked, "");
			}
			catch (Exception exception)
			{
				Log(LogType.Error, "cbShowDialog_CheckedChanged Error: " + exception.Message + " " + exception.StackTrace);
			}
		}

		public void SetInitializingStatus()
		{
			ClearReportsTable();
			lStatusText.Font = new Font("Microsoft Sans Serif", 9F);
			lStatusText.Text = Resources.UGStatusBar.Initializing;
			SetReadSpeedVisibility(false);
			lReadSpeedValue.Text = "";
			pbProgress.Value = 0;
			ResetCloseTimer();
		}

		private void SetReadSpeedVisibility(bool state)
		{
			lReadSpeed.Visible = lReadSpeedValue.Visible = state;
		}

		private void CancelCurrentOperation_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			_controller.Notify(UGCommand.CancelCurrentOperation, null, "");
		}

		public void SetCancelEnableState(bool state)
		{
			lCancelCurrentOperation.Visible = state;
		}


		public void StartCloseAnimation()
		{
			try
			{
				// A countdown of three one-second ticks; the button shows "Close (3)" at once and
				// then counts down on each tick.
				_closeTimer = new Timer { Enabled = true, Interval = 1000 };
				_timerTick = 3;
				SetBtCloseText();
				_closeTimer.Tick += CloseTimer_Tick;
				_closeTimer.Start();
			}
			catch (Exception exception)
			{
				Log(LogType.Error, "StartCloseAnimation Error: " + exception.Message + " " + exception.StackTrace);
			}
		}

		private void CloseTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				_timerTick--;
				SetBtCloseText();

				// At zero the timer is disabled and the caption restored; the dialog is then
				// closed if it is visible or its owner is minimized.
				if (_timerTick == 0)
				{
					ResetCloseTimer();

					if (Visible || (Owner != null) && (Owner.WindowState == FormWindowState.Minimized))
					{
						CloseDialog();
					}
				}
			}
			catch (Exception exception)
			{
				Log(LogType.Error, "CloseTimer_Tick Error: " + exception.Message + " " + exception.StackTrace);
			}
		}

		private void SetBtCloseText()
		{
			try
			{
				MethodInvoker mi = delegate 
				{
					// _closeText can carry a mnemonic ampersand, which is kept in the counted
					// caption.
					bClose.Text = string.Format(_closeText + @" ({0})", _timerTick);
				};
				if(InvokeRequired)
					Invoke(mi);
				else
					mi();
			}
			catch (Exception exception)
			{
				Log(LogType.Error, "SetBtCloseText Error: " + exception.Message + " " + exception.StackTrace);
			}
		}

		private void ResetCloseTimer()
		{
			try
			{
				// Does nothing before the first countdown; otherwise it stops the timer and puts
				// back the plain caption.
				if (_closeTimer != null)
				{
					_closeTimer.Enabled = false;
					MethodInvoker mi = delegate 
					{
						bClose.Text = _closeText;
					};
					if (InvokeRequired)
						Invoke(mi);
					else
						mi();
				}
			}
			catch (Exception exception)
			{
				Log(LogType.Error, "ResetCloseTimer Error: " + exception.Message + " " + exception.StackTrace);
			}
		}

		private void tlpMain_Resize(object sender, EventArgs e)
		{
			try
			{
				SetFormSize();
				if (!_skipSetMaxSizeStatus)
				{
					// Lets the status label grow to the panel width minus 6 but never narrower
					// than before, with room for two lines of the current font.
					lStatusText.MaximumSize = new Size(Math.Max(lStatusText.MaximumSize.Width, tlpMain.Width - 6), lStatusText.Font.Height * 2 + 2);
				}
			}
			catch(Exception ex)
			{
				Log(LogType.Error, "tlpMain_Resize error: " + ex.Message + " " + ex.StackTrace);
			}
		}

		private void SetFormSize()
		{
			try
			{
				// Keeps the panel's left offset on both sides and adds the title bar and border
				// height plus 5 pixels: a 376-wide panel at x 18 gives a width of 412.
				this.Size = new Size(tlpMain.Width + 2 * tlpMain.Location.X, tlpMain.Height + tlpMain.Location.Y + (this.Height - this.ClientSize.Height) + 5);
			}
			catch(Exception ex)
			{
				Log(LogType.Error, "SetFormSize error: " + ex.Message + " " + ex.StackTrace);
			}
		}
	}
}
