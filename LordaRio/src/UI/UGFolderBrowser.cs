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
                var label = new Label { Text = description, AutoSize = true, MaximumSize = new Size(400, 0), Location = new Point(8, 8) };
                var top = label.Location.Y + label.GetPreferredSize(new Size(400, 0)).Height + 6;
                var path = new TextBox { Text = startDir ?? string.Empty, Width = 320, Location = new Point(8, top) };
                var browse = new Button { Text = ProductManager.ReadResource("App/Strings/UGFolderBrowser/Browse"), AutoSize = true, Location = new Point(336, top - 2) };
                top += 32;
                var ansi = new RadioButton { Text = MenuStrings.PstEncodingAnsiText, AutoSize = true, Checked = encoding == UGController.PstEncodings.Ansi, Location = new Point(8, top) };
                var unicode = new RadioButton { Text = MenuStrings.PstEncodingUnicodeText, AutoSize = true, Checked = encoding != UGController.PstEncodings.Ansi, Location = new Point(8, top + 24) };
                form.Controls.AddRange(new Control[] { label, path, browse });
                if (encoding != UGController.PstEncodings.None)
                {
                    form.Controls.AddRange(new Control[] { ansi, unicode });
                    top += 54;
                }
                var ok = new Button { Text = Dialogs.Ok, Location = new Point(256, top) };
                var cancel = new Button { Text = Dialogs.Cancel, DialogResult = DialogResult.Cancel, Location = new Point(336, top) };
                form.Controls.AddRange(new Control[] { ok, cancel });
                form.ClientSize = new Size(420, top + 34);
                form.Text = title;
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
                // OK closes the dialog only for a folder that exists: a result set on the button
                // would already have closed it under Mono.
                ok.Click += (s, e) =>
                {
                    if (Directory.Exists(path.Text.Trim()))
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                    else
                    {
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
