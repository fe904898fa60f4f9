using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Connection dialog of a live server: host, user, password and (mail servers) the mailbox to
    /// open. Connect opens the server in the destination tree; a failed connection leaves the
    /// dialog open with an error text.
    /// </summary>
    public class ConnectForm : Form
    {
        private const string Strings = "ConnectForm";
        private readonly UGController _controller;
        private readonly InjectionTypes _type;
        private readonly ConnectInfo _initial;
        private readonly TextBox _host = new TextBox();
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        private readonly TextBox _mailbox = new TextBox();
        private readonly CheckBox _currentUser = new CheckBox { AutoSize = true };
        private readonly Label _error = new Label { AutoSize = true, ForeColor = Color.Red, MaximumSize = new Size(400, 0) };

        protected ConnectForm(UGController controller, Icon icon, InjectionTypes type, string caption, ConnectInfo initial, bool hasMailbox)
        {
            _controller = controller;
            _type = type;
            _initial = initial;
            var connect = new Button { Text = DialogLayout.Text(Strings, "Connect") };
            var cancel = new Button { Text = Dialogs.Cancel, DialogResult = DialogResult.Cancel };
            var grid = DialogLayout.Create(this, caption, icon, cancel, connect);
            DialogLayout.Add(grid, DialogLayout.Text(Strings, "Host"), _host).Text = initial.Host;
            if (type != InjectionTypes.O365)
            {
                _currentUser.Text = DialogLayout.Text(Strings, "UseCurrentUser");
                _currentUser.Checked = initial.UseCurrentUserCredential;
                _currentUser.CheckedChanged += (s, e) => _user.Enabled = _password.Enabled = !_currentUser.Checked;
                DialogLayout.Add(grid, string.Empty, _currentUser);
            }
            DialogLayout.Add(grid, DialogLayout.Text(Strings, "UserName"), _user).Text = initial.Username;
            DialogLayout.Add(grid, DialogLayout.Text(Strings, "Password"), _password).Text =
                string.IsNullOrEmpty(initial.Password) && !string.IsNullOrEmpty(initial.EncryptedPassword) ? CommonUtils.Decrypt(initial.EncryptedPassword) : initial.Password;
            if (hasMailbox)
            {
                DialogLayout.Add(grid, DialogLayout.Text(Strings, "Mailbox"), _mailbox).Text = initial.SourceName;
            }
            DialogLayout.Add(grid, string.Empty, _error);
            _user.Enabled = _password.Enabled = !_currentUser.Checked;
            AcceptButton = connect;
            CancelButton = cancel;
            connect.Click += Connect_Click;
        }

        private void Connect_Click(object sender, EventArgs e)
        {
            _error.Text = string.Empty;
            var ci = _initial;
            // A saved entry (Recent) opens this dialog with FromFile set; the live connection is not one.
            ci.FromFile = false;
            ci.InjectionType = _type;
            ci.Host = _host.Text.Trim();
            ci.Username = _user.Text.Trim();
            ci.Password = _password.Text;
            // No mailbox leaves the name unset, as a saved entry without a mailbox owner reads
            // back, so that the saved entry and this connection compare equal.
            var mailbox = _mailbox.Text.Trim();
            ci.SourceName = mailbox.Length > 0 ? mailbox : null;
            ci.UseImpersonation = ci.SourceName != null;
            ci.UseCurrentUserCredential = _currentUser.Checked;
            ci.KeepDomainInUsername = _type == InjectionTypes.O365;
            if (ci.Host.Length == 0)
            {
                _error.Text = DialogLayout.Text(Strings, "EnterHost");
                return;
            }
            // The connection runs off the UI thread (as the new-mailbox wizard's does): the trees
            // take the connected nodes under their lock while count threads update them on this thread.
            Cursor = Cursors.WaitCursor;
            Enabled = false;
            new Thread(() =>
            {
                Exception error = null;
                try
                {
                    _controller.ConnectToServer(ref ci);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                if (!IsDisposed)
                {
                    BeginInvoke(new MethodInvoker(() => Connected(ci, error)));
                }
            }) { IsBackground = true, Name = "ConnectToServer" }.Start();
        }

        private void Connected(ConnectInfo ci, Exception error)
        {
            Cursor = Cursors.Default;
            Enabled = true;
            if (error != null)
            {
                Logger.Log(LogType.Error, "[ConnectForm]Connect Error: " + error.Message, false);
                _error.Text = string.Format(DialogLayout.Text(Strings, "ConnectionFailed"), ci.Host);
                return;
            }
            _controller.Notify(UGCommand.OnConnected, ci, "");
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>
    /// Connection to an Exchange server.
    /// </summary>
    public class ConnectEsForm : ConnectForm
    {
        public ConnectEsForm(UGController controller, Icon icon, string originalMailbox, string host)
            : this(controller, icon, new ConnectInfo { Host = host, SourceName = originalMailbox })
        {
        }

        public ConnectEsForm(UGController controller, Icon icon, ConnectInfo ci)
            : base(controller, icon, InjectionTypes.Exchange, DialogLayout.Text("ConnectForm", "EsCaption"), ci, true)
        {
        }
    }

    /// <summary>
    /// Connection to Office 365 (the user name keeps its domain).
    /// </summary>
    public class ConnectO365Form : ConnectForm
    {
        public ConnectO365Form(UGController controller, Icon icon)
            : this(controller, icon, new ConnectInfo { Host = "outlook.office365.com" })
        {
        }

        public ConnectO365Form(UGController controller, Icon icon, ConnectInfo ci)
            : base(controller, icon, InjectionTypes.O365, DialogLayout.Text("ConnectForm", "O365Caption"), ci, true)
        {
        }
    }

    /// <summary>
    /// Connection to a SQL server (all its databases are opened).
    /// </summary>
    public class ConnectSqlForm : ConnectForm
    {
        public ConnectSqlForm(UGController controller)
            : this(controller, new ConnectInfo())
        {
        }

        public ConnectSqlForm(UGController controller, ConnectInfo ci)
            : base(controller, null, InjectionTypes.Sql, DialogLayout.Text("ConnectForm", "SqlCaption"), ci, false)
        {
        }
    }
}
