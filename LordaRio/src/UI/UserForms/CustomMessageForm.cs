using System.Drawing;
using System.Windows.Forms;
using LordaRio.Resources;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// The answer of CustomMessageForm: Yes or No, and whether the question is not to be asked
    /// again.
    /// </summary>
    public struct UserChoose
    {
        public DialogResult result;
        public bool dont_show_msg_again;
    }

    /// <summary>
    /// A Yes/No question with a "do not show again" box.
    /// </summary>
    public class CustomMessageForm : Form
    {
        private readonly CheckBox _dontShow = new CheckBox { AutoSize = true };

        private CustomMessageForm(string caption, string text)
        {
            var yes = new Button { Text = Buttons.Yes, DialogResult = DialogResult.Yes };
            var no = new Button { Text = Buttons.No, DialogResult = DialogResult.No };
            var grid = DialogLayout.Create(this, caption, null, no, yes);
            DialogLayout.Add(grid, string.Empty, new Label { Text = text, AutoSize = true, MaximumSize = new Size(400, 0) });
            _dontShow.Text = DialogLayout.Text("CustomMessageForm", "DontShowAgain");
            DialogLayout.Add(grid, string.Empty, _dontShow);
            AcceptButton = yes;
            CancelButton = no;
            StartPosition = FormStartPosition.CenterScreen;
        }

        /// <summary>
        /// Asks the question; closing the window counts as No.
        /// </summary>
        public static UserChoose ShowMessage(string caption, string text)
        {
            using (var form = new CustomMessageForm(caption, text))
            {
                var result = form.ShowDialog();
                return new UserChoose { result = result == DialogResult.Yes ? DialogResult.Yes : DialogResult.No, dont_show_msg_again = form._dontShow.Checked };
            }
        }
    }
}
