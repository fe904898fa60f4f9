// Stand-in for the FileDialogExtenders library: instead of hooking the native open-file dialog,
// ShowDialog builds a plain Windows Forms open-file dialog (folder path, file list, file name,
// file types, Open and Cancel) and docks the add-on control at its bottom. Only the members that
// the program's open-file dialog add-on uses.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FileDialogExtenders
{
    /// <summary>
    /// How the dialog lists files.
    /// </summary>
    public enum FolderViewMode
    {
        Details
    }

    /// <summary>
    /// Where the add-on control sits in the dialog.
    /// </summary>
    public enum AddonWindowLocation
    {
        Bottom
    }

    /// <summary>
    /// Base of an add-on control shown inside an open-file dialog.
    /// </summary>
    public class FileDialogControlBase : UserControl
    {
        #region Types

        /// <summary>
        /// A file path picked or typed in the dialog.
        /// </summary>
        public delegate void PathChangedEventHandler(IWin32Window sender, string filePath);

        /// <summary>
        /// A file type chosen in the dialog (1-based index).
        /// </summary>
        public delegate void FilterChangedEventHandler(IWin32Window sender, int index);

        /// <summary>
        /// The dialog's own controls that an add-on lines up with.
        /// </summary>
        public class DialogWrapper
        {
            private Form _dialog;

            /// <summary>
            /// The "File name" label.
            /// </summary>
            public IntPtr HLabelFileName { get; private set; }

            /// <summary>
            /// The Open button.
            /// </summary>
            public IntPtr HOkButton { get; private set; }

            /// <summary>
            /// The file name box.
            /// </summary>
            public IntPtr HComboFileName { get; private set; }

            /// <summary>
            /// Keeps the add-on at the bottom of the dialog, offset pixels above its lower edge.
            /// </summary>
            public void SetCustomControlBottomLocation(uint offset)
            {
                if (_dialog != null)
                {
                    _dialog.Padding = new Padding(0, 0, 0, (int)offset);
                }
            }

            internal void Attach(Form dialog, Control label, Control okButton, Control fileName)
            {
                _dialog = dialog;
                HLabelFileName = label?.Handle ?? IntPtr.Zero;
                HOkButton = okButton?.Handle ?? IntPtr.Zero;
                HComboFileName = fileName?.Handle ?? IntPtr.Zero;
            }
        }

        #endregion

        public FileDialogControlBase()
        {
            DlgWrapper = new DialogWrapper();
            FileDlgFilterIndex = 1;
            FileDlgCaption = string.Empty;
            FileDlgCancelCaption = string.Empty;
            FileDlgFileName = string.Empty;
        }

        #region Events

        /// <summary>
        /// Raised when a file is picked in the list.
        /// </summary>
        public event PathChangedEventHandler EventFileNameChanged;

        /// <summary>
        /// Raised when the file name is typed.
        /// </summary>
        public event PathChangedEventHandler EventFileNameTextChanged;

        /// <summary>
        /// Raised when another file type is chosen.
        /// </summary>
        public event FilterChangedEventHandler EventFilterChanged;

        /// <summary>
        /// Raised once the dialog's controls exist and are shown.
        /// </summary>
        public event EventHandler EventControlsPopulatingFinished;

        /// <summary>
        /// For Enter in the add-on. Not raised: in this dialog Enter reaches the add-on's focused
        /// button (or Open) by itself.
        /// </summary>
        public event EventHandler EventBaseEnterPressed;

        /// <summary>
        /// For the Browse hot key. Not raised: the add-on's mnemonics work by themselves here.
        /// </summary>
        public event EventHandler EventBaseBrowseHotkeyPressed;

        /// <summary>
        /// For the log path hot key. Not raised: the add-on's mnemonics work by themselves here.
        /// </summary>
        public event EventHandler EventBaseLogPathHotkeyPressed;

        #endregion

        #region Properties

        /// <summary>
        /// Title of the dialog.
        /// </summary>
        public string FileDlgCaption { get; set; }

        /// <summary>
        /// Text of the Cancel button.
        /// </summary>
        public string FileDlgCancelCaption { get; set; }

        /// <summary>
        /// Extension added to a typed name that has none.
        /// </summary>
        public string FileDlgDefaultExt { get; set; }

        /// <summary>
        /// File types: "Description|patterns|Description|patterns...", patterns split by ';'.
        /// </summary>
        public string FileDlgFilter { get; set; }

        /// <summary>
        /// The chosen file type, 1-based.
        /// </summary>
        public int FileDlgFilterIndex { get; set; }

        /// <summary>
        /// The picked file (full path) after OK.
        /// </summary>
        public string FileDlgFileName { get; set; }

        /// <summary>
        /// The folder shown first; a file path shows its folder.
        /// </summary>
        public string FileDlgInitialDirectory { get; set; }

        /// <summary>
        /// How files are listed.
        /// </summary>
        public FolderViewMode FileDlgDefaultViewMode { get; set; }

        /// <summary>
        /// Where the add-on sits.
        /// </summary>
        public AddonWindowLocation FileDlgStartLocation { get; set; }

        /// <summary>
        /// The folder the dialog shows.
        /// </summary>
        public string CurrentFolderName { get; private set; }

        /// <summary>
        /// The program's main window.
        /// </summary>
        public IntPtr MainFormHandle { get; set; }

        /// <summary>
        /// The dialog's own controls.
        /// </summary>
        protected DialogWrapper DlgWrapper { get; }

        /// <summary>
        /// The dialog window while it is shown.
        /// </summary>
        protected IntPtr FileDialogHandle { get; private set; }

        #endregion

        /// <summary>
        /// Shows the dialog with this control at its bottom. OK means FileDlgFileName names an
        /// existing file and FileDlgFilterIndex holds the chosen type.
        /// </summary>
        public DialogResult ShowDialog(IWin32Window owner)
        {
            using (var dialog = new OpenDialog(this))
            {
                try
                {
                    return dialog.ShowDialog(owner);
                }
                finally
                {
                    // The add-on outlives the dialog and is shown again next time.
                    dialog.Controls.Remove(this);
                    FileDialogHandle = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// The plain open-file dialog around an add-on.
        /// </summary>
        private class OpenDialog : Form
        {
            private readonly FileDialogControlBase _addon;
            private readonly TextBox _folder = new TextBox { Dock = DockStyle.Fill };
            private readonly ListView _files = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, MultiSelect = false, FullRowSelect = true, HideSelection = false
            };
            private readonly Label _fileNameLabel = new Label { Text = "File &name:", AutoSize = true, Anchor = AnchorStyles.Left };
            private readonly TextBox _fileName = new TextBox { Dock = DockStyle.Fill };
            private readonly ComboBox _types = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            private readonly Button _open = new Button { Text = "&Open" };
            private readonly Button _cancel = new Button { DialogResult = DialogResult.Cancel };
            private string[][] _patterns = new string[0][];

            internal OpenDialog(FileDialogControlBase addon)
            {
                _addon = addon;
                Text = string.IsNullOrEmpty(addon.FileDlgCaption) ? "Open" : addon.FileDlgCaption;
                _cancel.Text = string.IsNullOrEmpty(addon.FileDlgCancelCaption) ? "Cancel" : addon.FileDlgCancelCaption;
                Size = new Size(640, 480);
                StartPosition = FormStartPosition.CenterParent;
                ShowInTaskbar = false;
                MinimizeBox = false;
                AcceptButton = _open;
                CancelButton = _cancel;

                var up = new Button { Text = "&Up" };
                var top = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 1, AutoSize = true };
                top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                top.Controls.Add(_folder, 0, 0);
                top.Controls.Add(up, 1, 0);
                var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 3, RowCount = 2, AutoSize = true };
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                bottom.Controls.Add(_fileNameLabel, 0, 0);
                bottom.Controls.Add(_fileName, 1, 0);
                bottom.Controls.Add(_open, 2, 0);
                bottom.Controls.Add(new Label { Text = "Files of &type:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
                bottom.Controls.Add(_types, 1, 1);
                bottom.Controls.Add(_cancel, 2, 1);
                _files.Columns.Add("Name", 320);
                _files.Columns.Add("Size", 90, HorizontalAlignment.Right);
                _files.Columns.Add("Modified", 140);
                _addon.Dock = DockStyle.Bottom;
                // Docking runs from the last added control, so the add-on ends up lowest.
                Controls.Add(_files);
                Controls.Add(top);
                Controls.Add(bottom);
                Controls.Add(_addon);

                var filter = (addon.FileDlgFilter ?? string.Empty).Split('|');
                _patterns = Enumerable.Range(0, filter.Length / 2)
                    .Select(i => filter[2 * i + 1].Split(';').Select(p => p.Trim()).ToArray()).ToArray();
                for (var i = 0; i < _patterns.Length; i++)
                {
                    _types.Items.Add(filter[2 * i]);
                }
                if (_types.Items.Count > 0)
                {
                    _types.SelectedIndex = Math.Max(0, Math.Min(_types.Items.Count - 1, addon.FileDlgFilterIndex - 1));
                }
                _fileName.Text = addon.FileDlgFileName ?? string.Empty;

                up.Click += (s, e) => ShowFolder(Path.GetDirectoryName(_addon.CurrentFolderName) ?? _addon.CurrentFolderName);
                _folder.KeyDown += Folder_KeyDown;
                _files.SelectedIndexChanged += Files_SelectedIndexChanged;
                _files.ItemActivate += (s, e) => Accept();
                _fileName.TextChanged += FileName_TextChanged;
                _types.SelectedIndexChanged += Types_SelectedIndexChanged;
                _open.Click += (s, e) => Accept();
                ShowFolder(StartFolder(addon.FileDlgInitialDirectory));
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                _addon.FileDialogHandle = Handle;
                _addon.DlgWrapper.Attach(this, _fileNameLabel, _open, _fileName);
                _addon.EventControlsPopulatingFinished?.Invoke(_addon, EventArgs.Empty);
                _fileName.Focus();
            }

            private static string StartFolder(string path)
            {
                if (string.IsNullOrEmpty(path))
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                }
                if (File.Exists(path))
                {
                    return Path.GetDirectoryName(Path.GetFullPath(path));
                }
                return Directory.Exists(path) ? Path.GetFullPath(path) : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            /// <summary>
            /// Lists the folders of a folder, then its files that match the chosen type.
            /// </summary>
            private void ShowFolder(string folder)
            {
                DirectoryInfo directory;
                FileSystemInfo[] entries;
                try
                {
                    directory = new DirectoryInfo(folder);
                    entries = directory.GetFileSystemInfos();
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _addon.CurrentFolderName = directory.FullName;
                _folder.Text = directory.FullName;
                var patterns = _types.SelectedIndex >= 0 ? _patterns[_types.SelectedIndex] : new[] { "*" };
                _files.BeginUpdate();
                _files.Items.Clear();
                foreach (var entry in entries.OfType<DirectoryInfo>().OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    _files.Items.Add(new ListViewItem(new[] { entry.Name, "<DIR>", entry.LastWriteTime.ToString("g") }) { Tag = entry });
                }
                foreach (var entry in entries.OfType<FileInfo>().Where(f => patterns.Any(p => Matches(f.Name, p)))
                             .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    _files.Items.Add(new ListViewItem(new[] { entry.Name, entry.Length.ToString("N0"), entry.LastWriteTime.ToString("g") }) { Tag = entry });
                }
                _files.EndUpdate();
            }

            private static bool Matches(string name, string pattern)
            {
                var regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
            }

            private string FullPath(string name)
            {
                try
                {
                    return Path.IsPathRooted(name) ? name : Path.Combine(_addon.CurrentFolderName ?? string.Empty, name);
                }
                catch (ArgumentException)
                {
                    return name;
                }
            }

            /// <summary>
            /// Opens a typed or picked folder, or accepts an existing file.
            /// </summary>
            private void Accept()
            {
                var name = _fileName.Text.Trim();
                if ((_files.Focused || name.Length == 0) && _files.SelectedItems.Count == 1)
                {
                    name = _files.SelectedItems[0].Text;
                }
                if (name.Length == 0)
                {
                    return;
                }
                var path = FullPath(name);
                if (Directory.Exists(path))
                {
                    _fileName.Text = string.Empty;
                    ShowFolder(path);
                    return;
                }
                if (!string.IsNullOrEmpty(_addon.FileDlgDefaultExt) && !Path.HasExtension(path) && !File.Exists(path))
                {
                    path += "." + _addon.FileDlgDefaultExt.TrimStart('.');
                }
                if (!File.Exists(path))
                {
                    MessageBox.Show(this, path + Environment.NewLine + "File not found.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _addon.FileDlgFileName = path;
                _addon.FileDlgFilterIndex = _types.SelectedIndex + 1;
                DialogResult = DialogResult.OK;
            }

            private void Folder_KeyDown(object sender, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    ShowFolder(_folder.Text);
                    e.SuppressKeyPress = true;
                }
            }

            private void Files_SelectedIndexChanged(object sender, EventArgs e)
            {
                if (_files.SelectedItems.Count == 1 && _files.SelectedItems[0].Tag is FileInfo file)
                {
                    _fileName.Text = file.Name;
                    _addon.EventFileNameChanged?.Invoke(this, file.FullName);
                }
            }

            private void FileName_TextChanged(object sender, EventArgs e)
            {
                _addon.EventFileNameTextChanged?.Invoke(this, FullPath(_fileName.Text.Trim()));
            }

            private void Types_SelectedIndexChanged(object sender, EventArgs e)
            {
                if (_addon.CurrentFolderName != null)
                {
                    ShowFolder(_addon.CurrentFolderName);
                }
                _addon.EventFilterChanged?.Invoke(this, _types.SelectedIndex + 1);
            }
        }
    }
}
