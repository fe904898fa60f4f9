// Stand-in for the separate licence manager (LicenseManager.dll, its wizard form): a plain form
// where a licence key can be typed. Save stores it with the program's own IKey worker, as the
// /setkey switch does, and shows what the program's own Key check says of it. Every activation
// or deactivation request is refused, always. The stand-in never makes or accepts a key itself.
using System;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.Protection;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;

namespace LordaRio.LicenseManager
{
    /// <summary>
    /// The licence manager window.
    /// </summary>
    public class WizardMainForm : Form
    {
        private const string RefusedText =
            "Activation and deactivation are not available: this licence manager never activates or deactivates a licence.";

        private readonly TextBox tbKey;
        private readonly Label lStatus;

        /// <param name="mode">The start mode; activation and deactivation modes are refused.</param>
        public WizardMainForm(MainMode mode)
        {
            var title = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/LicenseManager");
            Text = string.IsNullOrEmpty(title) ? "License Manager" : title;
            ClientSize = new Size(460, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            var lKey = new Label { Text = "Licence key:", Location = new Point(12, 15), AutoSize = true };
            tbKey = new TextBox { Name = "tbKey", Location = new Point(12, 35), Width = 436 };
            lStatus = new Label { Name = "lStatus", Location = new Point(12, 65), Size = new Size(436, 55) };
            var bSave = new Button { Name = "bSave", Text = "&Save", Location = new Point(12, 130) };
            var bActivate = new Button { Name = "bActivate", Text = "&Activate", Location = new Point(98, 130) };
            var bDeactivate = new Button { Name = "bDeactivate", Text = "&Deactivate", Location = new Point(184, 130) };
            var bClose = new Button { Name = "bClose", Text = "&Close", Location = new Point(373, 130), DialogResult = DialogResult.Cancel };
            bSave.Click += bSave_Click;
            bActivate.Click += bActivation_Click;
            bDeactivate.Click += bActivation_Click;
            Controls.AddRange(new Control[] { lKey, tbKey, lStatus, bSave, bActivate, bDeactivate, bClose });
            AcceptButton = bSave;
            CancelButton = bClose;

            var activationRequest = mode == MainMode.Activate || mode == MainMode.RestrictedActivate
                                    || mode == MainMode.Deactivate || mode == MainMode.RestrictedDeactivate;
            lStatus.Text = activationRequest ? RefusedText : "Type the licence key and press Save.";
        }

        /// <summary>
        /// True when the last saved key failed the check, so a running main window must close.
        /// </summary>
        public bool ShouldClose { get; private set; }

        /// <summary>
        /// True when the last saved key passed the check, so the licence must be loaded again.
        /// </summary>
        public bool NeedReloadLicense { get; private set; }

        /// <summary>
        /// Stores the typed key as activation info and judges it with the program's key check.
        /// </summary>
        private void bSave_Click(object sender, EventArgs e)
        {
            var key = tbKey.Text.Trim();
            if (key.Length == 0)
            {
                lStatus.Text = "Type the licence key first.";
                return;
            }
            try
            {
                IKey keyWorker = CommonUtils.GetKeyWorker();
                keyWorker.SaveActivationInfo(ProductManager.InternalProductHandle, false, key, ProductManager.SupportEmail);
                // The worker keeps an earlier passed check; the key just saved is judged afresh.
                var worker = keyWorker as Key;
                if (worker != null)
                {
                    worker.SerialProcessingWas = false;
                }
                string error = null;
                var result = keyWorker.ProductSerialProcessing(ProductManager.GetDateTime(), ref error, false);
                NeedReloadLicense = result == KeyErrors.Ok;
                ShouldClose = !NeedReloadLicense;
                lStatus.Text = NeedReloadLicense
                    ? "The licence key is saved and valid."
                    : string.Format("The licence key is saved but not valid ({0}). {1}", result, error);
            }
            catch (Exception ex)
            {
                lStatus.Text = "The licence key could not be saved or checked: " + ex.Message;
            }
        }

        private void bActivation_Click(object sender, EventArgs e)
        {
            lStatus.Text = RefusedText;
        }
    }
}
