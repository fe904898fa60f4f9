using System.Drawing;
using System.Windows.Forms;
using LordaRio.Resources;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Asks for the password of a protected mail file; OK gives Password.
    /// </summary>
    public class RequestPasswordForm : Form
    {
        private const string Strings = "RequestPasswordForm";
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        private readonly Label _error = new Label { AutoSize = true, ForeColor = Color.Red, Visible = false };

        public RequestPasswordForm(UGController controller, Icon icon)
        {
            var ok = new Button { Text = Dialogs.Ok, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = Dialogs.Cancel, DialogResult = DialogResult.Cancel };
            var grid = DialogLayout.Create(this, DialogLayout.Text(Strings, "Caption"), icon, cancel, ok);
            DialogLayout.Add(grid, string.Empty, new Label { Text = DialogLayout.Text(Strings, "Prompt"), AutoSize = true });
            DialogLayout.Add(grid, DialogLayout.Text(Strings, "Password"), _password);
            DialogLayout.Add(grid, string.Empty, _error);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The password typed.
        /// </summary>
        public string Password
        {
            get { return _password.Text; }
        }

        /// <summary>
        /// Shows that the password tried before was wrong.
        /// </summary>
        public void ShowIncorrectPasswordMsg()
        {
            _error.Text = DialogLayout.Text(Strings, "IncorrectPassword");
            _error.Visible = true;
        }
    }
}
