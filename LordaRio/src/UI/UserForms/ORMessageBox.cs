using System.Drawing;
using System.Windows.Forms;
using LordaRio.Resources;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// A message with an icon and OK; a details text, when given, is shown below the message.
    /// </summary>
    public class ORMessageBox : Form
    {
        private ORMessageBox(string caption, string text, string details, Icon icon)
        {
            var ok = new Button { Text = Dialogs.Ok, DialogResult = DialogResult.OK };
            var grid = DialogLayout.Create(this, caption, null, ok);
            var picture = new PictureBox { Image = icon != null ? icon.ToBitmap() : null, SizeMode = PictureBoxSizeMode.AutoSize };
            grid.Controls.Add(picture);
            grid.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(400, 0) });
            if (!string.IsNullOrEmpty(details))
            {
                DialogLayout.Add(grid, string.Empty, new TextBox { Text = details, ReadOnly = true, Multiline = true, Height = 80, ScrollBars = ScrollBars.Vertical });
            }
            AcceptButton = ok;
            CancelButton = ok;
        }

        /// <summary>
        /// Shows the message modal to the owner.
        /// </summary>
        public static DialogResult Execute(string caption, string text, string details, Icon icon, IWin32Window owner)
        {
            using (var form = new ORMessageBox(caption, text, details, icon))
            {
                return form.ShowDialog(owner);
            }
        }
    }
}
