using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using injector;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Export back to the original mailboxes: the user names the mail server; every checked
    /// source mailbox (its data arrives through AddMailbox, also from worker threads) is looked up
    /// on that server. OK is possible once at least one mailbox is found; FoundMailboxes then
    /// holds the connection data of each.
    /// </summary>
    public class StandardInjectionForm : Form
    {
        private const string Strings = "StandardInjectionForm";
        private readonly UGController _controller;
        private readonly ListView _mailboxes = new ListView { View = View.Details, FullRowSelect = true, Height = 160 };
        private readonly Button _ok = new Button { Text = Dialogs.Ok, DialogResult = DialogResult.OK, Enabled = false };

        /// <summary>
        /// Host of the mail server.
        /// </summary>
        public TextBox hostText = new TextBox();

        /// <summary>
        /// The host the mailboxes were last looked up on.
        /// </summary>
        public string LastHostParametr;

        /// <summary>
        /// The checked source mailboxes and whether each was found on the server.
        /// </summary>
        public List<StandardInjectionStruct> FoundMailboxes { get; private set; }

        public StandardInjectionForm(UGController controller, Icon icon)
        {
            _controller = controller;
            FoundMailboxes = new List<StandardInjectionStruct>();
            var find = new Button { Text = DialogLayout.Text(Strings, "Find") };
            var cancel = new Button { Text = Dialogs.Cancel, DialogResult = DialogResult.Cancel };
            var grid = DialogLayout.Create(this, DialogLayout.Text(Strings, "Caption"), icon, cancel, _ok, find);
            DialogLayout.Add(grid, DialogLayout.Text(Strings, "Host"), hostText);
            _mailboxes.Columns.Add(DialogLayout.Text(Strings, "Mailbox"), 180);
            _mailboxes.Columns.Add(DialogLayout.Text(Strings, "Status"), 180);
            DialogLayout.Add(grid, string.Empty, _mailboxes);
            find.Click += (s, e) => CheckMailboxes();
            AcceptButton = _ok;
            CancelButton = cancel;
            FormClosing += (s, e) =>
            {
                if (DialogResult == DialogResult.OK && hostText.Text.Trim() != LastHostParametr)
                {
                    CheckMailboxes();
                    e.Cancel = !_ok.Enabled;
                }
            };
        }

        /// <summary>
        /// Adds a checked source mailbox (its XML from the engine) and looks it up on the host.
        /// </summary>
        public void AddMailbox(UGTreeNode mailbox, string xmlText)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => AddMailbox(mailbox, xmlText)));
                return;
            }
            var info = new StandardInjectionStruct
            {
                Mailbox = mailbox,
                ConnectParameters = new ConnectionParameters { sourceName = mailbox.NodeInfo.Name }
            };
            FoundMailboxes.Add(info);
            _mailboxes.Items.Add(new ListViewItem(new[] { mailbox.NodeInfo.Name, string.Empty }) { Tag = info });
            if (!string.IsNullOrEmpty(hostText.Text.Trim()))
            {
                Check(_mailboxes.Items[_mailboxes.Items.Count - 1], hostText.Text.Trim());
            }
        }

        /// <summary>
        /// Number of checked items in the mailbox (with its subfolders when recursive).
        /// </summary>
        public static int CalculateCheckedCount(UGTreeNode mailbox, bool recursive)
        {
            var count = (int)mailbox.CheckedItemsCount;
            if (recursive)
            {
                foreach (UGTreeNode node in mailbox.Nodes)
                {
                    count += CalculateCheckedCount(node, true);
                }
            }
            return count;
        }

        private void CheckMailboxes()
        {
            LastHostParametr = hostText.Text.Trim();
            foreach (ListViewItem item in _mailboxes.Items)
            {
                Check(item, LastHostParametr);
            }
        }

        /// <summary>
        /// Found means the server opens the mailbox with the export credentials.
        /// </summary>
        private void Check(ListViewItem item, string host)
        {
            var info = (StandardInjectionStruct)item.Tag;
            info.ConnectParameters.domain = host;
            info.ConnectParameters.userName = UGStartup.InjectionUser;
            info.ConnectParameters.password = UGStartup.InjectionPassword;
            try
            {
                var result = _controller.EsInjector.Connect(info.ConnectParameters);
                info.Found = result.RootNodes != null && result.RootNodes.Count > 0;
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.Error, "[StandardInjectionForm]Check Error: " + ex.Message, false);
                info.Found = false;
            }
            item.SubItems[1].Text = DialogLayout.Text(Strings, info.Found ? "Found" : "NotFound");
            item.ForeColor = info.Found ? SystemColors.WindowText : Color.Red;
            _ok.Enabled = FoundMailboxes.Exists(m => m.Found);
        }
    }
}
