/*
 * A wizard page that collects a new mailbox user's names, logon name, UPN suffix and password, and
 * copies each edit into a MailboxCreator held in the page's Tag. Change handlers push values as
 * the user types: Name is rebuilt from the first and last names, the password is stored only when
 * both boxes agree, and a leading '@' is removed from the suffix. Showing the page refills the
 * suffix list from the same MailboxCreator. Validation reaches every control through Invoke. The
 * designer builds the layout first, and the label texts are then loaded from resource keys.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using LordaRio.UI.Common;
using injector.eswrapper;

namespace LordaRio.UI.UserControls
{
    [SuppressMessage("ReSharper", "LocalizableElement")]
    public class UserInformationPage : WizardPage
    {
        private System.ComponentModel.IContainer components;
        private Label lbTitle;
        private Label lbToolTip;
        private TextBox tbFirstName;
        private Label lbFirstName;
        private TextBox tbInitials;
        private Label lbInitials;
        private TextBox tbLastName;
        private Label lbLastName;
        private TextBox tbName;
        private Label lbName;
        private TextBox tbUserLogonName;
        private Label lbUserLogonName;
        private Label lbUpnSuffix;
        private TextBox tbPassword;
        private Label lbPassword;
        private TextBox tbConfirmPassword;
        private Label lbConfirmPassword;
        private Label lbErrorMsg;
        private ComboBox cbUpnSuffix;

        /// <summary>
        /// The page's data lives in Tag; the first read creates a MailboxCreator and stores it
        /// there, so later reads return the same instance.
        /// </summary>
        private MailboxCreator Mailbox
        {
            // A Tag holding anything other than a MailboxCreator gives null from the cast and is
            // replaced by a new instance, so earlier values in it are lost.
            get { return (Tag as MailboxCreator) ?? (Tag = new MailboxCreator()) as MailboxCreator; }
        }

        public UserInformationPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because the labels it writes are created there; the
            // resource text replaces the designer's default label text.
            InitializeStrings();

            // All eight input controls share one context menu supplied by UGController.
            tbName.ContextMenuStrip = UGController.TextBoxMenu;
            tbConfirmPassword.ContextMenuStrip = UGController.TextBoxMenu;
            tbFirstName.ContextMenuStrip = UGController.TextBoxMenu;
            tbInitials.ContextMenuStrip = UGController.TextBoxMenu;
            tbLastName.ContextMenuStrip = UGController.TextBoxMenu;
            tbUserLogonName.ContextMenuStrip = UGController.TextBoxMenu;
            tbPassword.ContextMenuStrip = UGController.TextBoxMenu;
            cbUpnSuffix.ContextMenuStrip = UGController.TextBoxMenu;
        }

        private void InitializeStrings()
        {
            lbTitle.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/Title");
            lbToolTip.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/ToolTip");
            lbFirstName.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/FirstName");
            lbInitials.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/Initials");
            lbLastName.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/LastName");
            lbName.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/Name");
            lbUserLogonName.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/UserLogonName");
            lbUpnSuffix.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/UPNSuffix");
            lbPassword.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/Password");
            lbConfirmPassword.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/UserInformationPage/ConfirmPassword");
        }

        /// <summary>
        /// Runs off the UI thread, so each control read and each error-label write is marshalled
        /// through Invoke. Returns false at the first blank required field, then false if the
        /// passwords differ; only on success is the error label cleared.
        /// </summary>
        public override bool ValidateFieldsInSeparateThread()
        {
            // First name, initials and last name are not required; Name is derived from first and
            // last name but may still be edited or left blank.
            var controlToCheck = new Control[] {tbName, tbUserLogonName, cbUpnSuffix, tbPassword, tbConfirmPassword};

            foreach (var control in controlToCheck)
            {
                var isEmpty = false;
                // Invoke blocks until the delegate has run on the UI thread, so isEmpty is set
                // before the check below reads it.
                Invoke((MethodInvoker) (() =>
                {
                    // Whitespace-only input counts as empty, so "  " fails the check.
                    isEmpty = String.IsNullOrEmpty(control.Text.Trim());
                }));
                // Every entry in the array is a TextBox or ComboBox, so only isEmpty decides the
                // outcome.
                if ((control is TextBox || control is ComboBox) && isEmpty)
                {
                    Invoke((MethodInvoker) (() =>
                    {
                        lbErrorMsg.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/NotAllFieldsAreFilled");
                    }));
                    return false;
                }
            }

            // This compare reads Text through Invoke, like the reads above.
            var passwordsDiffer = false;
            Invoke((MethodInvoker) (() =>
            {
                // The texts are compared exactly, without trimming, so "abc" and "abc " differ,
                // unlike the emptiness test above.
                passwordsDiffer = tbPassword.Text != tbConfirmPassword.Text;
            }));
            if (passwordsDiffer)
            {
                Invoke((MethodInvoker) (() =>
                {
                    lbErrorMsg.Text = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/PasswordsDoNotMatch");
                }));
                return false;
            }
            Invoke((MethodInvoker) (() =>
            {
                // Clears any message left by an earlier failed run.
                lbErrorMsg.Text = String.Empty;
            }));
            return true;
        }

        #region TextBoxes events

        /// <summary>
        /// Writing tbName.Text raises tbName_TextChanged, so Mailbox.Name follows too: "Ann" and
        /// "Lee" give "Ann Lee" in both the box and the mailbox.
        /// </summary>
        private void teFirstName_TextChanged(object sender, EventArgs e)
        {
            Mailbox.FirstName = tbFirstName.Text;
            // Name follows first and last name on every change; with an empty last name "Ann"
            // gives "Ann", not "Ann ".
            tbName.Text = ((tbFirstName.Text + " " + tbLastName.Text).Trim());
        }

        /// <summary>
        /// Any manual edit to Name is overwritten whenever the last name changes, just as with the
        /// first name.
        /// </summary>
        private void tbLastName_TextChanged(object sender, EventArgs e)
        {
            Mailbox.LastName = tbLastName.Text;
            tbName.Text = ((tbFirstName.Text + " " + tbLastName.Text).Trim());
        }

        private void tbInitials_TextChanged(object sender, EventArgs e)
        {
            Mailbox.Initials = tbInitials.Text;
        }

        private void tbName_TextChanged(object sender, EventArgs e)
        {
            Mailbox.Name = tbName.Text;
        }

        private void tbUserLogonName_TextChanged(object sender, EventArgs e)
        {
            Mailbox.UserLogonName = tbUserLogonName.Text;
        }

        private void tbPassword_TextChanged(object sender, EventArgs e)
        {
            // Password is kept only while both boxes match; any mismatch stores an empty string,
            // so a half-typed confirmation never reaches the mailbox.
            Mailbox.Password = (tbPassword.Text == tbConfirmPassword.Text) ? tbPassword.Text : String.Empty;
        }

        /// <summary>
        /// Applies the same rule from the other box, so the value stored is decided by whichever
        /// box changed last: "abc" then "abc" stores "abc", while "abc" then "abd" stores an empty
        /// string.
        /// </summary>
        private void tbConfirmPassword_TextChanged(object sender, EventArgs e)
        {
            Mailbox.Password = (tbPassword.Text == tbConfirmPassword.Text) ? tbPassword.Text : String.Empty;
        }

        private void cbUpnSuffix_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Suffixes may be listed or typed with a leading '@'; it is stripped, so
            // "@contoso.com" is stored as "contoso.com".
            Mailbox.UpnSuffix = cbUpnSuffix.Text.TrimStart('@');
        }

        /// <summary>
        /// Typing raises TextChanged and picking from the list raises SelectedIndexChanged; both
        /// handlers apply the same stripping, so either path stores the same value.
        /// </summary>
        private void cbUpnSuffix_TextChanged(object sender, EventArgs e)
        {
            Mailbox.UpnSuffix = cbUpnSuffix.Text.TrimStart('@');
        }

        #endregion
        /// <summary>
        /// Refills the suffix list on every visibility change once a handle exists, so the list
        /// reflects the mailbox's current UpnSuffixesList; selecting index 0 also raises the
        /// handlers that set UpnSuffix.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            // Nothing is refilled before a handle exists or while the list is null; in those cases
            // the items already shown stay as they are.
            if (IsHandleCreated && Mailbox.UpnSuffixesList != null)
            {
                cbUpnSuffix.Items.Clear();
                cbUpnSuffix.Items.AddRange(Mailbox.UpnSuffixesList.ToArray());
                if (cbUpnSuffix.Items.Count > 0)
                {
                    cbUpnSuffix.SelectedIndex = 0;
                }
            }
            // Called after the refill, so VisibleChanged subscribers see the updated items and
            // selection.
            base.OnVisibleChanged(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Creates and places the controls and wires every change handler to the methods above.
        /// Both password boxes mask input with PasswordChar. The label texts set here are defaults
        /// that InitializeStrings overwrites.
        /// </summary>
        private void InitializeComponent()
        {
            this.cbUpnSuffix = new System.Windows.Forms.ComboBox();
            this.lbErrorMsg = new System.Windows.Forms.Label();
            this.tbConfirmPassword = new System.Windows.Forms.TextBox();
            this.lbConfirmPassword = new System.Windows.Forms.Label();
            this.tbPassword = new System.Windows.Forms.TextBox();
            this.lbPassword = new System.Windows.Forms.Label();
            this.lbUpnSuffix = new System.Windows.Forms.Label();
            this.tbUserLogonName = new System.Windows.Forms.TextBox();
            this.lbUserLogonName = new System.Windows.Forms.Label();
            this.tbName = new System.Windows.Forms.TextBox();
            this.lbName = new System.Windows.Forms.Label();
            this.tbLastName = new System.Windows.Forms.TextBox();
            this.lbLastName = new System.Windows.Forms.Label();
            this.tbInitials = new System.Windows.Forms.TextBox();
            this.lbInitials = new System.Windows.Forms.Label();
            this.tbFirstName = new System.Windows.Forms.TextBox();
            this.lbFirstName = new System.Windows.Forms.Label();
            this.lbToolTip = new System.Windows.Forms.Label();
            this.lbTitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cbUpnSuffix
            // 
            this.cbUpnSuffix.FormattingEnabled = true;
            this.cbUpnSuffix.Location = new System.Drawing.Point(237, 170);
            this.cbUpnSuffix.Name = "cbUpnSuffix";
            this.cbUpnSuffix.Size = new System.Drawing.Size(212, 21);
            this.cbUpnSuffix.TabIndex = 15;
            this.cbUpnSuffix.SelectedIndexChanged += new System.EventHandler(this.cbUpnSuffix_SelectedIndexChanged);
            this.cbUpnSuffix.TextChanged += new System.EventHandler(this.cbUpnSuffix_TextChanged);
            // 
            // lbErrorMsg
            // 
            this.lbErrorMsg.AutoSize = true;
            this.lbErrorMsg.ForeColor = System.Drawing.Color.Red;
            this.lbErrorMsg.Location = new System.Drawing.Point(12, 40);
            this.lbErrorMsg.Name = "lbErrorMsg";
            this.lbErrorMsg.Size = new System.Drawing.Size(0, 13);
            this.lbErrorMsg.TabIndex = 25;
            // 
            // tbConfirmPassword
            // 
            this.tbConfirmPassword.Location = new System.Drawing.Point(237, 216);
            this.tbConfirmPassword.Name = "tbConfirmPassword";
            this.tbConfirmPassword.PasswordChar = '•';
            this.tbConfirmPassword.Size = new System.Drawing.Size(212, 20);
            this.tbConfirmPassword.TabIndex = 21;
            this.tbConfirmPassword.TextChanged += new System.EventHandler(this.tbConfirmPassword_TextChanged);
            // 
            // lbConfirmPassword
            // 
            this.lbConfirmPassword.AutoSize = true;
            this.lbConfirmPassword.Location = new System.Drawing.Point(234, 200);
            this.lbConfirmPassword.Name = "lbConfirmPassword";
            this.lbConfirmPassword.Size = new System.Drawing.Size(93, 13);
            this.lbConfirmPassword.TabIndex = 20;
            this.lbConfirmPassword.Text = "Confirm password:";
            // 
            // tbPassword
            // 
            this.tbPassword.Location = new System.Drawing.Point(15, 216);
            this.tbPassword.Name = "tbPassword";
            this.tbPassword.PasswordChar = '•';
            this.tbPassword.Size = new System.Drawing.Size(211, 20);
            this.tbPassword.TabIndex = 19;
            this.tbPassword.TextChanged += new System.EventHandler(this.tbPassword_TextChanged);
            // 
            // lbPassword
            // 
            this.lbPassword.AutoSize = true;
            this.lbPassword.Location = new System.Drawing.Point(12, 200);
            this.lbPassword.Name = "lbPassword";
            this.lbPassword.Size = new System.Drawing.Size(56, 13);
            this.lbPassword.TabIndex = 18;
            this.lbPassword.Text = "Password:";
            // 
            // lbUpnSuffix
            // 
            this.lbUpnSuffix.AutoSize = true;
            this.lbUpnSuffix.Location = new System.Drawing.Point(234, 154);
            this.lbUpnSuffix.Name = "lbUpnSuffix";
            this.lbUpnSuffix.Size = new System.Drawing.Size(62, 13);
            this.lbUpnSuffix.TabIndex = 14;
            this.lbUpnSuffix.Text = "UPN Suffix:";
            // 
            // tbUserLogonName
            // 
            this.tbUserLogonName.Location = new System.Drawing.Point(15, 170);
            this.tbUserLogonName.Name = "tbUserLogonName";
            this.tbUserLogonName.Size = new System.Drawing.Size(211, 20);
            this.tbUserLogonName.TabIndex = 13;
            this.tbUserLogonName.TextChanged += new System.EventHandler(this.tbUserLogonName_TextChanged);
            // 
            // lbUserLogonName
            // 
            this.lbUserLogonName.AutoSize = true;
            this.lbUserLogonName.Location = new System.Drawing.Point(12, 154);
            this.lbUserLogonName.Name = "lbUserLogonName";
            this.lbUserLogonName.Size = new System.Drawing.Size(195, 13);
            this.lbUserLogonName.TabIndex = 12;
            this.lbUserLogonName.Text = "User logon name (User Principal Name):";
            // 
            // tbName
            // 
            this.tbName.Location = new System.Drawing.Point(15, 114);
            this.tbName.Name = "tbName";
            this.tbName.Size = new System.Drawing.Size(434, 20);
            this.tbName.TabIndex = 11;
            this.tbName.TextChanged += new System.EventHandler(this.tbName_TextChanged);
            // 
            // lbName
            // 
            this.lbName.AutoSize = true;
            this.lbName.Location = new System.Drawing.Point(12, 98);
            this.lbName.Name = "lbName";
            this.lbName.Size = new System.Drawing.Size(38, 13);
            this.lbName.TabIndex = 10;
            this.lbName.Text = "Name:";
            // 
            // tbLastName
            // 
            this.tbLastName.Location = new System.Drawing.Point(278, 75);
            this.tbLastName.Name = "tbLastName";
            this.tbLastName.Size = new System.Drawing.Size(171, 20);
            this.tbLastName.TabIndex = 9;
            this.tbLastName.TextChanged += new System.EventHandler(this.tbLastName_TextChanged);
            // 
            // lbLastName
            // 
            this.lbLastName.AutoSize = true;
            this.lbLastName.Location = new System.Drawing.Point(275, 59);
            this.lbLastName.Name = "lbLastName";
            this.lbLastName.Size = new System.Drawing.Size(59, 13);
            this.lbLastName.TabIndex = 8;
            this.lbLastName.Text = "Last name:";
            // 
            // tbInitials
            // 
            this.tbInitials.Location = new System.Drawing.Point(169, 75);
            this.tbInitials.Name = "tbInitials";
            this.tbInitials.Size = new System.Drawing.Size(103, 20);
            this.tbInitials.TabIndex = 7;
            this.tbInitials.TextChanged += new System.EventHandler(this.tbInitials_TextChanged);
            // 
            // lbInitials
            // 
            this.lbInitials.AutoSize = true;
            this.lbInitials.Location = new System.Drawing.Point(166, 59);
            this.lbInitials.Name = "lbInitials";
            this.lbInitials.Size = new System.Drawing.Size(39, 13);
            this.lbInitials.TabIndex = 6;
            this.lbInitials.Text = "Initials:";
            // 
            // tbFirstName
            // 
            this.tbFirstName.Location = new System.Drawing.Point(15, 75);
            this.tbFirstName.Name = "tbFirstName";
            this.tbFirstName.Size = new System.Drawing.Size(148, 20);
            this.tbFirstName.TabIndex = 5;
            this.tbFirstName.TextChanged += new System.EventHandler(this.teFirstName_TextChanged);
            // 
            // lbFirstName
            // 
            this.lbFirstName.AutoSize = true;
            this.lbFirstName.Location = new System.Drawing.Point(12, 59);
            this.lbFirstName.Name = "lbFirstName";
            this.lbFirstName.Size = new System.Drawing.Size(58, 13);
            this.lbFirstName.TabIndex = 4;
            this.lbFirstName.Text = "First name:";
            // 
            // lbToolTip
            // 
            this.lbToolTip.AutoSize = true;
            this.lbToolTip.Location = new System.Drawing.Point(12, 22);
            this.lbToolTip.Name = "lbToolTip";
            this.lbToolTip.Size = new System.Drawing.Size(222, 13);
            this.lbToolTip.TabIndex = 1;
            this.lbToolTip.Text = "Enter the user name and account information.";
            // 
            // lbTitle
            // 
            this.lbTitle.AutoSize = true;
            this.lbTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lbTitle.Location = new System.Drawing.Point(12, 4);
            this.lbTitle.Name = "lbTitle";
            this.lbTitle.Size = new System.Drawing.Size(112, 17);
            this.lbTitle.TabIndex = 0;
            this.lbTitle.Text = "User Information";
            // 
            // UserInformationPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.Controls.Add(this.cbUpnSuffix);
            this.Controls.Add(this.lbErrorMsg);
            this.Controls.Add(this.tbConfirmPassword);
            this.Controls.Add(this.lbConfirmPassword);
            this.Controls.Add(this.tbPassword);
            this.Controls.Add(this.lbPassword);
            this.Controls.Add(this.lbUpnSuffix);
            this.Controls.Add(this.tbUserLogonName);
            this.Controls.Add(this.lbUserLogonName);
            this.Controls.Add(this.tbName);
            this.Controls.Add(this.lbName);
            this.Controls.Add(this.tbLastName);
            this.Controls.Add(this.lbLastName);
            this.Controls.Add(this.tbInitials);
            this.Controls.Add(this.lbInitials);
            this.Controls.Add(this.tbFirstName);
            this.Controls.Add(this.lbFirstName);
            this.Controls.Add(this.lbToolTip);
            this.Controls.Add(this.lbTitle);
            this.Name = "UserInformationPage";
            this.Size = new System.Drawing.Size(465, 254);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
