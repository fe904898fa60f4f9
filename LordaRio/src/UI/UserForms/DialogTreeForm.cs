using System.Windows.Forms;
using LordaRio.Resources;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Choice of the destination folder for an export into a connected server: shows the given
    /// destination tree (the caller puts it back afterwards); OK needs a selected node.
    /// </summary>
    public class DialogTreeForm : Form
    {
        /// <summary>
        /// "Unselect items that were exported".
        /// </summary>
        public CheckBox CbUnselectExported = new CheckBox { AutoSize = true, Dock = DockStyle.Bottom };

        public DialogTreeForm(UserControls.UGTreeControl tree, UGController controller)
        {
            Text = FolderBrowser.SelectDestinationFolder;
            Width = 420;
            Height = 480;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = ShowInTaskbar = false;
            BackColor = Colors.FormBackColor;
            var ok = new Button { Text = Dialogs.Ok, DialogResult = DialogResult.OK, Enabled = tree.NodeTree.SelectedNode != null };
            var cancel = new Button { Text = Dialogs.Cancel, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { cancel, ok });
            CbUnselectExported.Text = DialogLayout.Text("DialogTreeForm", "UnselectExported");
            CbUnselectExported.Checked = controller.UnselectSuccessfullyExportedItems;
            tree.Dock = DockStyle.Fill;
            Controls.Add(tree);
            Controls.Add(CbUnselectExported);
            Controls.Add(buttons);
            tree.NodeTree.AfterSelect += (s, e) => ok.Enabled = tree.NodeTree.SelectedNode != null;
            // The tree leaves the dialog before it closes, so it keeps its window and selection
            // (Mono destroys the windows of a closed dialog's controls); the caller puts it back.
            FormClosing += (s, e) => Controls.Remove(tree);
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
