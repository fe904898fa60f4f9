/*
 * A wizard page that collects a server host, user name and password into the MailboxCreator held
 * in the control's Tag. Each text box's TextChanged handler stores its value there immediately.
 * When the page loads, a background thread may fill an empty host box with a server name obtained
 * through the controller. Validation runs on a worker thread: it requires all three fields to be
 * filled, then calls LoadMailboxSettingsLists with the stored values to test the connection. It
 * fails with a message when the server cannot be reached.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using injector.eswrapper;
using LordaRio.UI.Common;

namespace LordaRio.UI.UserControls
{
    public class ServerSettingsPage: WizardPage
    {
        /// <summary>
        /// Settings are kept in Tag. If Tag does not hold a MailboxCreator, a new one is stored
        /// there and returned on later reads.
        /// </summary>
        MailboxCreator Mailbox
        {
            get
            {
                var mailbox = Tag as MailboxCreator;
                if (mailbox != null) return mailbox;

                Tag = new MailboxCreator();
                return (MailboxCreator)Tag;
            }
        }

        /// <summary>
        /// Null when the second constructor is used.
        /// </summary>
        private readonly UGController _controller;
        /// <summary>
        /// Written by the background lookup thread and read inside the delegate it invokes on the
        /// UI thread.
        /// </summary>
        private string _defaultEsServer = "";

        public ServerSettingsPage(UGController controller)
        {
            InitializeComponent();
            InitializeStrings();
             
            // The controller is assigned after InitializeComponent but before Load fires, so
            // GetHost sees it.
            _controller = controller;

            // The three boxes share one context menu.
            tbHost.ContextMenuStrip = UGController.TextBoxMenu;
            tbPassword.ContextMenuStrip = UGController.TextBoxMenu;
            tbUserName.ContextMenuStrip = UGController.TextBoxMenu;
        }

        /// <summary>
        /// Looks up a default host on a background thread so that page load does not wait for the
        /// server. The thread is a background thread, so it does not keep the process alive. Any
        /// exception, including an empty server list, is swallowed and leaves the host box
        /// unchanged.
        /// </summary>
        private void GetHost()
        {
            // The lambda reads _controller and _defaultEsServer from this instance, so it depends
            // on the page's state at the moment it runs.
            var getEsServerThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        if (_controller != null && _controller.EsInjector != null)
                        {
                            // Indexing [0] on an empty result throws, and the catch below absorbs
                            // that. The ?? maps a null first entry to an empty string, which then
                            // skips the update.
                            _defaultEsServer = _controller.EsInjector.GetCasServers()[0] ?? "";
                            // Skips the UI update when the page was disposed while the lookup ran.
                            if (!string.IsNullOrEmpty(_defaultEsServer) && !IsDisposed)
                            {
                                // Invoke blocks this thread until the UI thread runs the delegate.
                                Invoke(new MethodInvoker(() =>
                                    {
                                        // Text the user typed in the meantime is never
                                        // overwritten.
                                        if (string.IsNullOrEmpty(tbHost.Text))
                                            tbHost.Text = _defaultEsServer;
                                    }));
                            }
                        }
                    }
                    catch (EswException) { }
                    catch (Exception) { }
                }) { IsBackground = true };
            // Start returns at once, and Load carries on without waiting.
            getEsServerThread.Start();
        }

        /// <summary>
        /// This constructor sets no controller, so GetHost finds nothing to query.
        /// </summary>
        public ServerSettingsPage(string server, string userDomain, string user, string password)
        {
            InitializeComponent();
            InitializeStrings();
            // Setting Text here fires the TextChanged handlers wired in InitializeComponent, so
            // Mailbox receives these values immediately.
            tbHost.Text = server;
            tbUserName.Text = string.IsNullOrEmpty(userDomain) ? user : userDomain + "\\" + user;
            tbPassword.Text = password;
        }

        private void InitializeStrings()
        {
            lbTitle.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/ServerSettingsPage/Title");
            lbToolTip.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/ServerSettingsPage/ToolTip");
            lbHost.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/ServerSettingsPage/Host");
            lbUserName.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/ServerSettingsPage/UserName");
            lbPassword.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/ServerSettingsPage/Password");
        }

        /// <summary>
        /// Runs off the UI thread; control access goes through Invoke.
        /// </summary>
        public override bool ValidateFieldsInSeparateThread()
        {
            // The fields are checked in the order host, user name, password, and the first empty
            // one ends the check.
            var controls = new List<Control> { tbHost, tbUserName, tbPassword };
            foreach (var control in controls)
            {
                var isEmpty = false;
                Invoke(new MethodInvoker(() => isEmpty = string.IsNullOrEmpty(control.Text.Trim())));
                if ((control is TextBox || control is ComboBox) && isEmpty)
                {
                    // No colour is set here, so the message keeps the red set in the designer.
                    Invoke(new MethodInvoker(() => lbErrorMsg.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/NotAllFieldsAreFilled")));
                    return false;
                }
            }

            // Starts as true; the call clears it when the server cannot be reached. The call runs
            // on this worker thread and uses values stored by the TextChanged handlers.
            var exchangeIsAvailable = true;
            // This blocks the worker thread until the call returns, and the UI stays responsive
            // meanwhile.
            Mailbox.LoadMailboxSettingsLists(Mailbox.Server, Mailbox.ServerUserName, Mailbox.ServerPassword, ref exchangeIsAvailable);
            if (!exchangeIsAvailable)
            {
                Invoke(new MethodInvoker(() => lbErrorMsg.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/ExchangeServerUnavailable")));
                return false;
            }

            // Success clears any earlier message.
            Invoke(new MethodInvoker(() => lbErrorMsg.Text = string.Empty));
            return true;
        }

        private void tbHost_TextChanged(object sender, EventArgs e)
        {
            // An empty host is stored as an empty string, while an empty user name or password is
            // stored as null. IsNullOrEmpty checks treat both the same.
            Mailbox.Server = tbHost.Text;
        }

        private void tbUserName_TextChanged(object sender, EventArgs e)
        {
            // Empty text is stored as null. Whitespace-only text is stored as typed, but
            // validation trims it and treats it as empty.
            Mailbox.ServerUserName = tbUserName.Text == "" ? null : tbUserName.Text;
        }

        private void tbPassword_TextChanged(object sender, EventArgs e)
        {
            Mailbox.ServerPassword = tbPassword.Text == "" ? null : tbPassword.Text;
        }

        /// <summary>
        /// Load fires once, when the control is first shown, so the host lookup runs once per page
        /// instance.
        /// </summary>
        private void ServerSettingsPage_Load(object sender, EventArgs e)
        {
            GetHost();
        }

        /// <summary>
        /// Stays null because the designer code adds nothing to it; Dispose checks for that.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Label lbTitle;
        private Label lbToolTip;
        private TextBox tbHost;
        private Label lbHost;
        private TextBox tbUserName;
        private Label lbUserName;
        private TextBox tbPassword;
        private Label lbPassword;
        private Label lbErrorMsg;

        /// <summary>
        /// Standard designer disposal. The child controls are disposed by the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer texts are replaced by InitializeStrings. PasswordChar masks the password
        /// box, and Load is wired here to start the host lookup.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbErrorMsg = new Label();
            this.tbPassword = new TextBox();
            this.lbPassword = new Label();
            this.tbUserName = new TextBox();
            this.lbUserName = new Label();
            this.tbHost = new TextBox();
            this.lbHost = new Label();
            this.lbToolTip = new Label();
            this.lbTitle = new Label();
            this.SuspendLayout();
            // 
            // lbErrorMsg
            // 
            this.lbErrorMsg.AutoSize = true;
            this.lbErrorMsg.ForeColor = Color.Red;
            this.lbErrorMsg.Location = new Point(12, 40);
            this.lbErrorMsg.Name = "lbErrorMsg";
            this.lbErrorMsg.Size = new Size(0, 13);
            this.lbErrorMsg.TabIndex = 25;
            // 
            // tbPassword
            // 
            this.tbPassword.Location = new Point(15, 157);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '•';
            this.tbPassword.Size = new Size(434, 20);
            this.tbPassword.TabIndex = 8;
            this.tbPassword.TextChanged += new EventHandler(this.tbPassword_TextChanged);
            // 
            // lbPassword
            // 
            this.lbPassword.AutoSize = true;
            this.lbPassword.Location = new Point(12, 141);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new Size(60, 13);
            this.lbPassword.TabIndex = 7;
            this.lbPassword.Text = "Password:*";
            // 
            // tbUserName
            // 
            this.tbUserName.Location = new Point(15, 119);
            this.tbUserName.Name = "tbUserName";
            this.tbUserName.Size = new Size(434, 20);
            this.tbUserName.TabIndex = 6;
            this.tbUserName.TextChanged += new EventHandler(this.tbUserName_TextChanged);
            // 
            // lbUserName
            // 
            this.lbUserName.AutoSize = true;
            this.lbUserName.Location = new Point(12, 103);
            this.lbUserName.Name = "lbUserName";
            this.lbUserName.Size = new Size(65, 13);
            this.lbUserName.TabIndex = 5;
            this.lbUserName.Text = "User name:*";
            // 
            // tbHost
            // 
            this.tbHost.Location = new Point(15, 75);
            this.tbHost.Name = "tbHost";
            this.tbHost.Size = new Size(434, 20);
            this.tbHost.TabIndex = 3;
            this.tbHost.TextChanged += new EventHandler(this.tbHost_TextChanged);
            // 
            // lbHost
            // 
            this.lbHost.AutoSize = true;
            this.lbHost.Location = new Point(12, 59);
            this.lbHost.Name = "lbHost";
            this.lbHost.Size = new Size(36, 13);
            this.lbHost.TabIndex = 2;
            this.lbHost.Text = "Host:*";
            // 
            // lbToolTip
            // 
            this.lbToolTip.AutoSize = true;
            this.lbToolTip.Location = new Point(12, 22);
            this.lbToolTip.Name = "lbToolTip";
            this.lbToolTip.Size = new Size(225, 13);
            this.lbToolTip.TabIndex = 1;
            this.lbToolTip.Text = "Enter the server host and account information.";
            // 
            // lbTitle
            // 
            this.lbTitle.AutoSize = true;
            this.lbTitle.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lbTitle.Location = new Point(12, 4);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new Size(124, 17);
            this.lbTitle.TabIndex = 0;
            this.lbTitle.Text = "Server Information";
            // 
            // ServerSettingsPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.lbErrorMsg);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.lbPassword);
            this.Controls.Add(this.tbUserName);
            this.Controls.Add(this.lbUserName);
            this.Controls.Add(this.tbHost);
            this.Controls.Add(this.lbHost);
            this.Controls.Add(this.lbToolTip);
            this.Controls.Add(this.lbTitle);
            this.Name = "ServerSettingsPage";
            this.Size = new Size(465, 203);
            this.Load += new EventHandler(this.ServerSettingsPage_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
