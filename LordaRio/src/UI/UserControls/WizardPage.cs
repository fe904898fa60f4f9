using System.Windows.Forms;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// One page of a WizardForm. Tag holds the data object that all pages of the wizard edit.
    /// </summary>
    public class WizardPage : UserControl
    {
        /// <summary>
        /// Checks the page before the wizard moves on. The wizard calls it on a worker thread, so
        /// an override reaches its controls through Invoke.
        /// </summary>
        public virtual bool ValidateFieldsInSeparateThread()
        {
            return true;
        }

        /// <summary>
        /// Enables or disables the input controls while a check runs; labels stay as they are.
        /// </summary>
        public virtual void EnabledControls(bool isEnabled)
        {
            foreach (Control control in Controls)
            {
                if (!(control is Label))
                {
                    control.Enabled = isEnabled;
                }
            }
        }
    }
}
