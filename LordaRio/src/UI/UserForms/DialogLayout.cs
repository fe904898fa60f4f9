using System.Drawing;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.UI.Common;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Builds the plain dialogs of this folder: a two-column grid of labelled fields above a row
    /// of buttons.
    /// </summary>
    internal static class DialogLayout
    {
        /// <summary>
        /// Sets up a fixed dialog and returns its field grid.
        /// </summary>
        public static TableLayoutPanel Create(Form form, string caption, Icon icon, params Button[] buttons)
        {
            form.Text = caption;
            if (icon != null)
            {
                form.Icon = icon;
            }
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = form.MinimizeBox = form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.AutoSize = true;
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            form.BackColor = Colors.FormBackColor;
            form.Padding = new Padding(8);

            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Anchor = AnchorStyles.Left | AnchorStyles.Right };
            grid.ColumnStyles.Add(new ColumnStyle());
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 280));
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right };
            foreach (var button in buttons)
            {
                button.AutoSize = true;
                button.MinimumSize = new Size(80, 0);
                button.BackColor = Colors.ButtonBackColor;
                row.Controls.Add(button);
            }
            var outer = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Location = new Point(8, 8) };
            outer.Controls.Add(grid);
            outer.Controls.Add(row);
            form.Controls.Add(outer);
            return grid;
        }

        /// <summary>
        /// Adds a row: a label (no label for an empty text) and the control across the rest.
        /// </summary>
        public static T Add<T>(TableLayoutPanel grid, string label, T control) where T : Control
        {
            control.Dock = DockStyle.Fill;
            if (string.IsNullOrEmpty(label))
            {
                grid.Controls.Add(control);
                grid.SetColumnSpan(control, 2);
            }
            else
            {
                grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                grid.Controls.Add(control);
            }
            return control;
        }

        /// <summary>
        /// A text of the form from App/Strings/&lt;form&gt;/&lt;name&gt;.
        /// </summary>
        public static string Text(string form, string name)
        {
            return ProductManager.ReadResource(string.Format("App/Strings/{0}/{1}", form, name));
        }
    }
}
