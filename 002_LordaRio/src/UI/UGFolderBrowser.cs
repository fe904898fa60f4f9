using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.UI.Common;

namespace LordaRio.UI
{
    /// <summary>
    /// Folder choice for saving and searching: a path box with a Browse button and, when an
    /// encoding is offered, the choice of the PST encoding.
    /// </summary>
    public class UGFolderBrowser
    {
        /// <summary>
        /// The encoding chosen in the last SelectFolder; None when none was offered.
        /// </summary>
        public UGController.PstEncodings PstEncoding { get; private set; }

        /// <summary>
        /// A folder chosen with the default title and no encoding choice.
        /// </summary>
        public string SelectFolder(string startDir, string description)
        {
            return SelectFolder(FolderBrowser.DialogTitle, startDir, IntPtr.Zero, description, UGController.PstEncodings.None, true);
        }

        /// <summary>
        /// Shows the dialog; returns the folder, or an empty string when cancelled. With an
        /// encoding other than None the ANSI/Unicode choice is shown, preset to it.
        /// </summary>
        public string SelectFolder(string title, string startDir, IntPtr owner, string description, UGController.PstEncodings encoding, bool showNewFolderButton)
        {
            PstEncoding = UGController.PstEncodings.None;
            using (var form = new Form())
            {
                var path = new TextBox { Text = startDir ?? string.Empty, Width = 300 };
                var browse = new Button { Text = ProductManager.ReadResource("App/Strings/UGFolderBrowser/Browse"), AutoSize = true };
                var ansi = new RadioButton { Text = MenuStrings.PstEncodingAnsiText, AutoSize = true, Checked = encoding == UGController.PstEncodings.Ansi };
                var unicode = new RadioButton { Text = MenuStrings.PstEncodingUnicodeText, AutoSize = true, Checked = encoding != UGController.PstEncodings.Ansi };
                var ok = new Button { Text = Dialogs.Ok, AutoSize = true, DialogResult = DialogResult.OK };
                var cancel = new Button { Text = Dialogs.Cancel, AutoSize = true, DialogResult = DialogResult.Cancel };
                var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Location = new Point(8, 8) };
                var pathRow = new FlowLayoutPanel { AutoSize = true };
                var buttons = new FlowLayoutPanel { AutoSize = true };
                pathRow.Controls.AddRange(new Control[] { path, browse });
                buttons.Controls.AddRange(new Control[] { ok, cancel });
                layout.Controls.Add(new Label { Text = description, AutoSize = true, MaximumSize = new Size(400, 0) });
                layout.Controls.Add(pathRow);
                if (encoding != UGController.PstEncodings.None)
                {
                    layout.Controls.Add(ansi);
                    layout.Controls.Add(unicode);
                }
                layout.Controls.Add(buttons);
                form.Controls.Add(layout);
                form.Text = title;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
                form.StartPosition = FormStartPosition.CenterParent;
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                browse.Click += (s, e) =>
                {
                    using (var dialog = new FolderBrowserDialog { Description = description, ShowNewFolderButton = showNewFolderButton })
                    {
                        if (Directory.Exists(path.Text))
                        {
                            dialog.SelectedPath = path.Text;
                        }
                        if (dialog.ShowDialog(form) == DialogResult.OK)
                        {
                            path.Text = dialog.SelectedPath;
                        }
                    }
                };
                ok.Click += (s, e) =>
                {
                    if (!Directory.Exists(path.Text.Trim()))
                    {
                        form.DialogResult = DialogResult.None;
                        path.Focus();
                    }
                };
                var parent = owner != IntPtr.Zero ? Control.FromHandle(owner) : null;
                if (form.ShowDialog(parent) != DialogResult.OK)
                {
                    return string.Empty;
                }
                if (encoding != UGController.PstEncodings.None)
                {
                    PstEncoding = ansi.Checked ? UGController.PstEncodings.Ansi : UGController.PstEncodings.Unicode;
                }
                return path.Text.Trim();
            }
        }
    }
}
