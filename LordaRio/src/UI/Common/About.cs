using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LordaRio.Resources;

namespace LordaRio.UI.Common
{
    /// <summary>
    /// Help > About: product name, version and company.
    /// </summary>
    public class About : Form
    {
        private readonly Label _version = new Label { AutoSize = true };

        public About()
        {
            Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/About").Replace("&", string.Empty);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Colors.FormBackColor;
            var ok = new Button { Text = Dialogs.Ok, DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right };
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Location = new Point(12, 12) };
            layout.Controls.Add(new Label { Text = ProductManager.ProductName, AutoSize = true, Font = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold) });
            layout.Controls.Add(_version);
            layout.Controls.Add(new Label { Text = ProductManager.CompanyShortName, AutoSize = true });
            layout.Controls.Add(ok);
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = ok;
        }

        /// <summary>
        /// Fills the version line; a development configuration (engine version 0) is marked.
        /// </summary>
        public void Init(bool isDevelopmentConfig)
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            _version.Text = ProductManager.ReadResource("App/Strings/About/Version").TrimEnd(' ') + " " + version
                + (isDevelopmentConfig ? " " + ProductManager.ReadResource("App/Strings/About/Development") : string.Empty);
        }
    }
}
