/*
 * Adds a panel below the file-open dialog holding an auto-start check box and a log-files path row
 * made of a label, a text box and a Browse button. The base class raises events for the native
 * dialog. File name and filter changes decide whether the log path row is enabled, and key events
 * are routed to the Browse button and the text box. The end of control population lines the panel
 * up with the dialog's own file name label and combo box. Check box changes are passed on through
 * CheckStateChanged, and callers read the chosen folder through LogFilesPath.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LordaRio;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Common;
using LordaRio.UI.UserControls;
using FileDialogExtenders;
using Win32Types;

namespace orui_classic.src.WELVATOR.UserControls.FileDlgExtenders;

public class CustomOpenFileDialog : FileDialogControlBase
{
    private bool _locationInitialized;

    private System.ComponentModel.IContainer components;

    private TableLayoutPanel tlpMain;

    private CheckBox cbAutoStart;

    private TextBox tbLogPath;

    private Button bBrowse;

    private Label lLogPath;

    private Panel pLogPath;

    public delegate void CheckedChanged(bool isChecked);

    public event CheckedChanged CheckStateChanged;

    public string LogFilesPath => tbLogPath.Text;

    private bool NeedCheckFilesForLogs => true;

    public CustomOpenFileDialog(IntPtr mainFormHandle, bool showAutoStartCheckBox)
    {
        InitializeComponent();
        this.MainFormHandle = mainFormHandle;
        cbAutoStart.Visible = showAutoStartCheckBox;
        lLogPath.Visible = tbLogPath.Visible = bBrowse.Visible = UGController.LogsTypesList.Count > 0;
        // The log path row is shown only when at least one log type is known. If neither it nor
        // the check box is visible, the panel height drops to 0.
        if (!showAutoStartCheckBox && UGController.LogsTypesList.Count == 0)
        {
            Height = 0;
        }
        else
        {
            Height = tlpMain.Height + 1;
        }

        // The row starts disabled until a file name or filter enables it.
        this.EnableLogsPath(enable: false);
        InitializeStrings();
    }

    /// <summary>
    /// Initialize all localizable strings of dialog
    /// </summary>
    public void InitializeStrings()
    {
        cbAutoStart.Text = GetString("StartRecoveryAutomatically");
        lLogPath.Text = GetString("SelectLogsFilesPath");
        bBrowse.Text = GetString("Browse");
        FileDlgCancelCaption = GetString("Cancel");
        FileDlgCaption = GetString("FileCaption");
    }

    /// <summary>
    /// Builds keys under the OpenFileDialog section; for example, "Browse" reads
    /// "App/Strings/OpenFileDialog/Browse".
    /// </summary>
    private string GetString(string path)
    {
        return ProductManager.ReadResource(string.Format("App/Strings/{0}/{1}", "OpenFileDialog", path));
    }

    private void Log(LogType type, string text)
    {
        Logger.Log(type, string.Format("[{0}]{1}", "CustomOpenFileDialog", text), writeFile: false);
    }

    private void cbAutoStart_CheckedChanged(object sender, EventArgs e)
    {
        // Raised on every check box change, including one made by ResetCheckState when the box was
        // checked.
        if (this.CheckStateChanged != null)
        {
            this.CheckStateChanged(cbAutoStart.Checked);
        }
    }

    public void ResetCheckState()
    {
        cbAutoStart.Checked = false;
    }

    private void CustomOpenFileDialog_EventFileNameChanged(IWin32Window sender, string filePath)
    {
        try
        {
            if (NeedCheckFilesForLogs)
            {
                // Runs for both committed and typed file name changes, since InitializeComponent
                // subscribes this handler to both events.
                bool enable = UGController.CanHaveLogsFiles(filePath);
                this.EnableLogsPath(enable);
            }
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "EventFileNameChanged Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Enable or disable logs path controls
    /// </summary>
    public void EnableLogsPath(bool enable)
    {
        lLogPath.Enabled = enable;
        tbLogPath.Enabled = enable;
        bBrowse.Enabled = enable;
    }

    private void bBrowse_Click(object sender, EventArgs e)
    {
        try
        {
            string selectedEntry = SelectLogsFolderDialog(CurrentFolderName, base.Handle);
            // An empty result, as from cancelling, keeps the previous path in the text box.
            if (!string.IsNullOrEmpty(selectedEntry))
            {
                tbLogPath.Text = selectedEntry;
            }
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "bBrowse_Click Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Select folder dialog to select logs files path
    /// </summary>
    public static string SelectLogsFolderDialog(string initPath, IntPtr handle)
    {
        UGFolderBrowser folderBrowser = new UGFolderBrowser();
        string caption = ProductManager.ReadResource("App/Strings/OpenFileDialog/SelectLogsFolderCaption");
        string description = ProductManager.ReadResource("App/Strings/OpenFileDialog/SelectLogsFolderText");
        return folderBrowser.SelectFolder(caption, initPath, handle, description, UGController.PstEncodings.None, false);
    }

    /// <summary>
    /// Press "Enter" when button is focused
    /// </summary>
    private void CustomOpenFileDialog_EventBaseEnterPressed(object sender, EventArgs e)
    {
        // Enter moves on to Browse only while that button has focus.
        if (bBrowse.Focused)
        {
            bBrowse.PerformClick();
        }
    }

    /// <summary>
    /// Press "Browse" button when its hot key is pressed
    /// </summary>
    private void CustomOpenFileDialog_EventBaseBrowseHotkeyPressed(object sender, EventArgs e)
    {
        bBrowse.PerformClick();
    }

    /// <summary>
    /// Focus "LogsPath" textbox when its hot key is pressed and it is not focused
    /// </summary>
    private void CustomOpenFileDialog_EventBaseLogPathHotkeyPressed(object sender, EventArgs e)
    {
        if (!tbLogPath.Focused)
        {
            tbLogPath.Focus();
        }
    }

    private void CustomOpenFileDialog_EventControlsPopulatingFinished(object sender, EventArgs e)
    {
        try
        {
            RECT rectAutoStart = default(RECT);
            // Positions come from the native controls' screen rectangles, converted to the
            // dialog's client coordinates, so the panel lines up with the file name label and
            // combo box.
            NativeMethods.GetWindowRect(base.DlgWrapper.HLabelFileName, ref rectAutoStart);
            POINT pointLabelFileName;
            pointLabelFileName.x = rectAutoStart.left;
            pointLabelFileName.y = rectAutoStart.top;
            NativeMethods.ScreenToClient(base.FileDialogHandle, ref pointLabelFileName);
            // The left padding puts the check box at the file name label's x, less the check box's
            // own left margin, plus one pixel.
            tlpMain.Padding = new Padding(pointLabelFileName.x - cbAutoStart.Margin.Left + 1, tlpMain.Margin.Top, tlpMain.Margin.Right, tlpMain.Margin.Bottom);
            lLogPath.Size = new Size(lLogPath.Width, (int)rectAutoStart.Height);
            RECT rectButtonOk = default(RECT);
            NativeMethods.GetWindowRect(base.DlgWrapper.HOkButton, ref rectButtonOk);
            POINT pointButtonOk;
            pointButtonOk.x = rectButtonOk.left;
            pointButtonOk.y = rectButtonOk.top;
            NativeMethods.ScreenToClient(base.FileDialogHandle, ref pointButtonOk);
            bBrowse.AutoSize = true;
            // Browse may grow with its text up to half the span from the text box's left edge to
            // its own right edge. A height of 0 leaves the height unlimited.
            bBrowse.MaximumSize = new Size((bBrowse.Right - tbLogPath.Left) / 2, 0);
            RECT rectFileNameText = default(RECT);
            NativeMethods.GetWindowRect(base.DlgWrapper.HComboFileName, ref rectFileNameText);
            POINT pointFileNameText;
            pointFileNameText.x = rectFileNameText.left;
            pointFileNameText.y = rectFileNameText.top;
            NativeMethods.ScreenToClient(base.FileDialogHandle, ref pointFileNameText);
            tbLogPath.Location = new Point(pointFileNameText.x - pLogPath.Margin.Left - tlpMain.Padding.Left, tbLogPath.Location.Y);
            // The text box and button together take the combo's width. The box is the combo width
            // less the button width and 5 pixels, and the button's right edge meets the combo's
            // right edge once the panel margin and table padding are taken off.
            tbLogPath.Size = new Size((int)rectFileNameText.Width - bBrowse.Width - 5, (int)rectFileNameText.Height);
            bBrowse.Location = new Point(pointFileNameText.x + (int)rectFileNameText.Width - bBrowse.Width - (pLogPath.Margin.Left + tlpMain.Padding.Left) + 1, bBrowse.Location.Y);
            // Capping the label width at the gap between the file name label and the combo, with
            // AutoEllipsis on, shortens long text instead of letting it run into the text box
            // column.
            lLogPath.MaximumSize = new Size(rectFileNameText.left - rectAutoStart.left, (int)rectAutoStart.Height + 2);
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "EventControlsPopulatingFinished Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    public void ClearLogsPath()
    {
        try
        {
            tbLogPath.Text = string.Empty;
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "ClearLogsPath Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    private void CustomOpenFileDialog_EventFilterChanged(IWin32Window sender, int index)
    {
        try
        {
            // The row is enabled only for filter indices listed in
            // ServiceButtons.LogsFilterIndexis.
            this.EnableLogsPath(ServiceButtons.LogsFilterIndexis.Contains(index));
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "EventFilterChanged Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    public void ResetLogsPathEnableState()
    {
        try
        {
            this.EnableLogsPath(enable: true);
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "ResetLogsPathEnableState Error: " + ex.Message + " " + ex.StackTrace);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        try
        {
            // The flag limits this call to the first paint; later paints go straight to the base.
            if (!_locationInitialized)
            {
                _locationInitialized = true;
                base.DlgWrapper.SetCustomControlBottomLocation(0u);
            }
        }
        catch (Exception ex)
        {
            Log(LogType.Error, "OnPaint Error: " + ex.Message + " " + ex.StackTrace);
        }

        base.OnPaint(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the check box in row 0 and the log path panel in row 1 of a top-docked table. The
    /// English texts set here are replaced by InitializeStrings in the constructor. The
    /// subscriptions at the end connect the base class dialog events to the handlers above.
    /// </summary>
    private void InitializeComponent()
    {
        tlpMain = new TableLayoutPanel();
        pLogPath = new Panel();
        bBrowse = new Button();
        tbLogPath = new TextBox();
        lLogPath = new Label();
        cbAutoStart = new CheckBox();
        tlpMain.SuspendLayout();
        pLogPath.SuspendLayout();
        SuspendLayout();

        tlpMain.AutoSize = true;
        tlpMain.ColumnCount = 1;
        tlpMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        tlpMain.Controls.Add(pLogPath, 0, 1);
        tlpMain.Controls.Add(cbAutoStart, 0, 0);
        tlpMain.Dock = DockStyle.Top;
        tlpMain.Location = new Point(0, 0);
        tlpMain.Name = "tlpMain";
        tlpMain.RowCount = 2;
        tlpMain.RowStyles.Add(new RowStyle());
        tlpMain.RowStyles.Add(new RowStyle());
        tlpMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        tlpMain.Size = new Size(555, 53);
        tlpMain.TabIndex = 0;

        pLogPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        pLogPath.AutoSize = true;
        pLogPath.Controls.Add(bBrowse);
        pLogPath.Controls.Add(tbLogPath);
        pLogPath.Controls.Add(lLogPath);
        pLogPath.Location = new Point(3, 25);
        pLogPath.Margin = new Padding(3, 2, 3, 3);
        pLogPath.Name = "pLogPath";
        pLogPath.Size = new Size(549, 25);
        pLogPath.TabIndex = 1;

        bBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bBrowse.AutoSize = true;
        bBrowse.Location = new Point(463, -1);
        bBrowse.Margin = new Padding(3, 3, 0, 3);
        bBrowse.Name = "bBrowse";
        bBrowse.Size = new Size(86, 23);
        bBrowse.TabIndex = 2;
        bBrowse.Text = "&Browse";
        bBrowse.UseVisualStyleBackColor = true;
        bBrowse.Click += bBrowse_Click;

        tbLogPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        tbLogPath.Location = new Point(118, 1);
        tbLogPath.Margin = new Padding(4, 5, 3, 3);
        tbLogPath.Name = "tbLogPath";
        tbLogPath.Size = new Size(327, 20);
        tbLogPath.TabIndex = 1;

        lLogPath.AutoEllipsis = true;
        lLogPath.AutoSize = true;
        lLogPath.Location = new Point(-3, 4);
        lLogPath.Margin = new Padding(0, 5, 3, 0);
        lLogPath.Name = "lLogPath";
        lLogPath.Size = new Size(73, 13);
        lLogPath.TabIndex = 0;
        lLogPath.Text = "Log files path:";

        cbAutoStart.AutoSize = true;
        cbAutoStart.Location = new Point(4, 3);
        cbAutoStart.Margin = new Padding(4, 3, 3, 3);
        cbAutoStart.Name = "cbAutoStart";
        cbAutoStart.Size = new Size(202, 17);
        cbAutoStart.TabIndex = 0;
        cbAutoStart.Text = "Start recovery of the file &automatically";
        cbAutoStart.UseVisualStyleBackColor = true;
        cbAutoStart.CheckedChanged += cbAutoStart_CheckedChanged;

        Controls.Add(tlpMain);
        FileDlgCaption = "";
        FileDlgDefaultExt = "";
        FileDlgDefaultViewMode = FolderViewMode.Details;
        FileDlgStartLocation = AddonWindowLocation.Bottom;
        Name = "CustomOpenFileDialog";
        Size = new Size(555, 55);
        EventFileNameChanged += CustomOpenFileDialog_EventFileNameChanged;
        EventFileNameTextChanged += CustomOpenFileDialog_EventFileNameChanged;
        EventFilterChanged += CustomOpenFileDialog_EventFilterChanged;
        EventControlsPopulatingFinished += CustomOpenFileDialog_EventControlsPopulatingFinished;
        EventBaseEnterPressed += CustomOpenFileDialog_EventBaseEnterPressed;
        EventBaseBrowseHotkeyPressed += CustomOpenFileDialog_EventBaseBrowseHotkeyPressed;
        EventBaseLogPathHotkeyPressed += CustomOpenFileDialog_EventBaseLogPathHotkeyPressed;
        tlpMain.ResumeLayout(false);
        tlpMain.PerformLayout();
        pLogPath.ResumeLayout(false);
        pLogPath.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
