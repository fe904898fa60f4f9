/*
 * A wizard page that collects a mailbox alias and, optionally, a mailbox database. It writes each
 * choice into the MailboxCreator held in the control's Tag as soon as the user changes it. The
 * database list is fetched through that same object, and only when its Server, ServerUserName and
 * ServerPassword are already set. Opening the drop-down fetches only while the cache is empty,
 * whereas Refresh fetches every time. Changing the page's visibility empties the caches.
 * Validation runs on a worker thread and checks only the alias. One label shows coral warnings
 * about unmounted databases and red errors.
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
    public class MailboxSettingsPage : WizardPage
    {
        /// <summary>
        /// Cache of the last non-empty fetch. While it is empty, the next drop-down queries the
        /// server again.
        /// </summary>
        private List<MailboxCreator.MailboxDatabase> _databases = new List<MailboxCreator.MailboxDatabase>();
        /// <summary>
        /// Cleared together with _databases whenever the page's visibility changes.
        /// </summary>
        private List<string> _folderPolicy = new List<string>();
        private List<string> _asPolicy = new List<string>();        
        

        /// <summary>
        /// Settings are kept in Tag. If Tag does not hold a MailboxCreator, a new one is stored
        /// there, so later reads on this page return the same instance.
        /// </summary>
        private MailboxCreator Mailbox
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
        /// Runs off the UI thread, so every control read and write goes through Invoke. Invoke
        /// blocks until the delegate finishes, so isEmpty is set before it is tested.
        /// </summary>
        public override bool ValidateFieldsInSeparateThread()
        {
            // Only tbAlias is listed, so the database choice is never required. Any control added
            // here becomes a required field.
            var controls = new List<Control> { tbAlias };
            foreach (var control in controls)
            {
                var isEmpty = false;
                // Text that is only whitespace counts as empty.
                Invoke(new MethodInvoker(() => isEmpty = string.IsNullOrEmpty(control.Text.Trim())));
                // Only text boxes and combo boxes can fail; any other control in the list passes
                // even when its Text is blank.
                if ((control is TextBox || control is ComboBox) && isEmpty)
                {
                    Invoke(new MethodInvoker(() =>
                    {
                        // Colour is set here because the database handlers may have left the label
                        // coral.
                        lbErrorMsg.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/NotAllFieldsAreFilled");
                        lbErrorMsg.ForeColor = Color.Red;
                    }));
                    // Stops at the first empty field, so only one message is shown.
                    return false;
                }
            }

            // The colour is left unchanged, so a later coral warning still sets its own colour.
            Invoke(new MethodInvoker(() => lbErrorMsg.Text = string.Empty));
            return true;
        }

        /// <summary>
        /// The check box, the alias box and Refresh all follow isEnabled.
        /// </summary>
        public override void EnabledControls(bool isEnabled)
        {
            foreach (Control control in Controls)
            {
                if (control is Label) continue;
                // Combo boxes are skipped, so they keep the enabled state set by the database
                // check box handler.
                if (control is ComboBox) continue;
                control.Enabled = isEnabled;
            }
        }

        public MailboxSettingsPage()
        {
            // InitializeComponent must run first, because it creates the labels and buttons that
            // InitializeStrings writes to.
            InitializeComponent();
            InitializeStrings();
            // Both boxes share one context menu.
            tbAlias.ContextMenuStrip = UGController.TextBoxMenu;
            cbMailboxDatabase.ContextMenuStrip = UGController.TextBoxMenu;
        }

        private void InitializeStrings()
        {
            lbTitle.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/MailboxSettingsPage/Title");
            lbToolTip.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/MailboxSettingsPage/ToolTip");
            lbAlias.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/MailboxSettingsPage/Alias");
            chbMailboxDatabase.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/MailboxSettingsPage/MailboxDatabase");
            btRefresh.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/MailboxSettingsPage/Refresh");
        }


        private void cbMailboxDatabase_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The items are MailboxDatabase objects, so the cast succeeds for any selected item
            // and yields null when nothing is selected. In that case Mailbox keeps its previous
            // database values.
            var db = cbMailboxDatabase.SelectedItem as MailboxCreator.MailboxDatabase;
            if (db != null)
            {
                 // An unmounted database is shown as a coral warning and still stays selected.
                 if (!db.IsMounted)
                 {
                     lbErrorMsg.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/MailboxIsUnavailable");
                     lbErrorMsg.ForeColor = Color.Coral;
                 }
                 else
                 {
                     lbErrorMsg.Text = string.Empty;
                     // Colour goes back to red so that later error messages appear red.
                     lbErrorMsg.ForeColor = Color.Red;
                 }

                 // Only the name is stored, not the object.
                 Mailbox.Database = db.Name;
                 Mailbox.DatabaseIsMounted = db.IsMounted;
            }
        }

        private void tbAlias_TextChanged(object sender, EventArgs e)
        {
            Mailbox.Alias = tbAlias.Text;
        }

        /// <summary>
        /// Enables the database combo box and Refresh together with the check box. When it is
        /// unchecked or nothing is selected, no database is recorded and DatabaseIsMounted is true,
        /// so no unmounted warning applies.
        /// </summary>
        private void chbMailboxDatabase_CheckedChanged(object sender, EventArgs e)
        {
            // The chained assignment keeps the combo box and Refresh in the same enabled state as
            // the check box.
            cbMailboxDatabase.Enabled = btRefresh.Enabled = chbMailboxDatabase.Checked;
            if (chbMailboxDatabase.Checked)
            {
                var db = cbMailboxDatabase.SelectedItem as MailboxCreator.MailboxDatabase;
                if (db != null)
                {
                    // This is the same message and colour rule as in the selection handler,
                    // applied when the check box is ticked with an item already selected.
                    lbErrorMsg.Text = !db.IsMounted ? ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/MailboxIsUnavailable") : string.Empty;
                    lbErrorMsg.ForeColor = !db.IsMounted ? Color.Coral : Color.Red;

                    Mailbox.Database = db.Name;
                    Mailbox.DatabaseIsMounted = db.IsMounted;
                }
                else
                {
                    lbErrorMsg.Text = string.Empty;
                    lbErrorMsg.ForeColor = Color.Red;

                    // A null Database means no database is chosen.
                    Mailbox.Database = null;
                    Mailbox.DatabaseIsMounted = true;
                }
            }
            else
            {
                lbErrorMsg.Text = string.Empty;
                lbErrorMsg.ForeColor = Color.Red;

                Mailbox.Database = null;
                Mailbox.DatabaseIsMounted = true;
            }
        }

        /// <summary>
        /// Loads the database list from the server only while the cache is empty and host, user
        /// name and password are all set. An empty result leaves the existing items in place.
        /// </summary>
        private void cbMailboxDatabase_DropDown(object sender, EventArgs e)
        {
            // If any of the three credentials is null or empty, nothing is fetched and the combo
            // box keeps its current items.
            if (!string.IsNullOrEmpty(Mailbox.Server) && !string.IsNullOrEmpty(Mailbox.ServerUserName) && !string.IsNullOrEmpty(Mailbox.ServerPassword)
                && _databases.Count == 0)
            {
                // The ?? turns a null result into an empty list, so _databases is never null and
                // the Count test on the next drop-down stays valid.
                _databases = Mailbox.GetMailboxDatabases(Mailbox.Server, Mailbox.ServerUserName, Mailbox.ServerPassword) ?? new List<MailboxCreator.MailboxDatabase>();
                // On an empty result the items are left as they are and the cache stays empty. For
                // example, with zero databases returned, the next drop-down queries again.
                if (_databases != null && _databases.Count > 0)
                {
                    cbMailboxDatabase.Items.Clear();
                    // Clear drops the old selection before the new list is added, so the user must
                    // pick again.
                    cbMailboxDatabase.Items.AddRange(_databases.ToArray());
                    // Items are MailboxDatabase objects; only their Name is shown.
                    cbMailboxDatabase.DisplayMember = "Name";
                }
            }
        }

        /// <summary>
        /// Clearing the caches once the handle exists makes the next drop-down fetch the list again
        /// with the current server settings.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // Before the handle exists nothing has been cached yet. After that, both showing and
            // hiding the page empty the caches.
            if (IsHandleCreated)
            {
                _databases.Clear();
                _folderPolicy.Clear();
                _asPolicy.Clear();
            }

            // The base call raises the VisibleChanged event after the caches are cleared.
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// Fetches the list again even when the cache already holds items, then opens the list.
        /// </summary>
        private void btRefresh_Click(object sender, EventArgs e)
        {
            // This is the same credential test as on drop-down, but without the empty-cache
            // condition.
            if (!string.IsNullOrEmpty(Mailbox.Server) && !string.IsNullOrEmpty(Mailbox.ServerUserName) && !string.IsNullOrEmpty(Mailbox.ServerPassword))
            {
                _databases = Mailbox.GetMailboxDatabases(Mailbox.Server, Mailbox.ServerUserName, Mailbox.ServerPassword) ?? new List<MailboxCreator.MailboxDatabase>();
                if (_databases != null && _databases.Count > 0)
                {
                    cbMailboxDatabase.Items.Clear();
                    cbMailboxDatabase.Items.AddRange(_databases.ToArray());
                    cbMailboxDatabase.DisplayMember = "Name";
                }

                // The list opens even when the fetch returned nothing, showing the previous items.
                cbMailboxDatabase.DroppedDown = true;
            }
        }

        /// <summary>
        /// Stays null because the designer code adds nothing to it; Dispose checks for that.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Label lbToolTip;
        private Label lbTitle;
        private TextBox tbAlias;
        private Label lbAlias;
        private Label lbErrorMsg;
        private ComboBox cbMailboxDatabase;
        private CheckBox chbMailboxDatabase;
        private Button btRefresh;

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
        /// The combo box and Refresh start disabled, and the check box handler enables them
        /// together. DropDownList style lets the user pick only from the fetched items.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbToolTip = new Label();
            this.lbTitle = new Label();
            this.tbAlias = new TextBox();
            this.lbAlias = new Label();
            this.lbErrorMsg = new Label();
            this.cbMailboxDatabase = new ComboBox();
            this.chbMailboxDatabase = new CheckBox();
            this.btRefresh = new Button();
            this.SuspendLayout();
            // 
            // lbToolTip
            // 
            this.lbToolTip.AutoSize = true;
            this.lbToolTip.Location = new Point(12, 22);
            this.lbToolTip.Name = "lbToolTip";
            this.lbToolTip.Size = new Size(346, 13);
            this.lbToolTip.TabIndex = 1;
            this.lbToolTip.Text = "Enter the alias for the mailbox user, and then select the mailbox location.";
            // 
            // lbTitle
            // 
            this.lbTitle.AutoSize = true;
            this.lbTitle.Font = new Font("Microsoft Sans Serif", 10F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.lbTitle.Location = new Point(12, 4);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new Size(108, 17);
            this.lbTitle.TabIndex = 0;
            this.lbTitle.Text = "Mailbox settings";
            // 
            // tbAlias
            // 
            this.tbAlias.Location = new Point(15, 75);
            this.tbAlias.Name = "tbAlias";
            this.tbAlias.Size = new Size(431, 20);
            this.tbAlias.TabIndex = 3;
            this.tbAlias.TextChanged += new EventHandler(this.tbAlias_TextChanged);
            // 
            // lbAlias
            // 
            this.lbAlias.AutoSize = true;
            this.lbAlias.Location = new Point(12, 59);
            this.lbAlias.Name = "lbAlias";
            this.lbAlias.Size = new Size(32, 13);
            this.lbAlias.TabIndex = 2;
            this.lbAlias.Text = "Alias:";
            // 
            // lbErrorMsg
            // 
            this.lbErrorMsg.AutoSize = true;
            this.lbErrorMsg.ForeColor = Color.Red;
            this.lbErrorMsg.Location = new Point(12, 40);
            this.lbErrorMsg.Name = "lbErrorMsg";
            this.lbErrorMsg.Size = new Size(0, 13);
            this.lbErrorMsg.TabIndex = 28;
            // 
            // cbMailboxDatabase
            // 
            this.cbMailboxDatabase.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbMailboxDatabase.Enabled = false;
            this.cbMailboxDatabase.FormattingEnabled = true;
            this.cbMailboxDatabase.Location = new Point(15, 124);
            this.cbMailboxDatabase.Name = "cbMailboxDatabase";
            this.cbMailboxDatabase.Size = new Size(343, 21);
            this.cbMailboxDatabase.TabIndex = 11;
            this.cbMailboxDatabase.DropDown += new EventHandler(this.cbMailboxDatabase_DropDown);
            this.cbMailboxDatabase.SelectedIndexChanged += new EventHandler(this.cbMailboxDatabase_SelectedIndexChanged);
            // 
            // chbMailboxDatabase
            // 
            this.chbMailboxDatabase.AutoSize = true;
            this.chbMailboxDatabase.Location = new Point(15, 101);
            this.chbMailboxDatabase.Name = "chbMailboxDatabase";
            this.chbMailboxDatabase.Size = new Size(167, 17);
            this.chbMailboxDatabase.TabIndex = 29;
            this.chbMailboxDatabase.Text = "Specify the mailbox database:";
            this.chbMailboxDatabase.UseVisualStyleBackColor = true;
            this.chbMailboxDatabase.CheckedChanged += new EventHandler(this.chbMailboxDatabase_CheckedChanged);
            // 
            // btRefresh
            // 
            this.btRefresh.Enabled = false;
            this.btRefresh.Location = new Point(364, 122);
            this.btRefresh.Name = "btRefresh";
            this.btRefresh.Size = new Size(82, 23);
            this.btRefresh.TabIndex = 30;
            this.btRefresh.Text = "Refresh";
            this.btRefresh.UseVisualStyleBackColor = true;
            this.btRefresh.Click += new EventHandler(this.btRefresh_Click);
            // 
            // MailboxSettingsPage
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.btRefresh);
            this.Controls.Add(this.chbMailboxDatabase);
            this.Controls.Add(this.cbMailboxDatabase);
            this.Controls.Add(this.lbErrorMsg);
            this.Controls.Add(this.tbAlias);
            this.Controls.Add(this.lbAlias);
            this.Controls.Add(this.lbToolTip);
            this.Controls.Add(this.lbTitle);
            this.Name = "MailboxSettingsPage";
            this.Size = new Size(465, 163);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
