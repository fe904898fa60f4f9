using System.Drawing;
using System.Windows.Forms;
using ControlType = AsyncClient.DataTypes.Enums.ControlType;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Base of the dialogs built from an engine form description (UserForm). ReturnValue is the
    /// answer the subclass sets; -1 means no answer yet.
    /// </summary>
    public class UGForm : Form
    {
        public UGForm(UserForm form, Icon ic, string caption)
        {
            Form = form;
            ReturnValue = -1;
            Text = caption;
            if (ic != null)
            {
                Icon = ic;
            }
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// The description the dialog is built from.
        /// </summary>
        public UserForm Form { get; private set; }

        /// <summary>
        /// The answer; -1 until one is chosen.
        /// </summary>
        public int ReturnValue { get; set; }

        /// <summary>
        /// Index in Form.Controls of the first control of that type and text, or -1.
        /// </summary>
        public int GetElementIndex(string text, ControlType type)
        {
            for (var i = 0; i < Form.Controls.Count; i++)
            {
                if (Form.Controls[i].Type == type && Form.Controls[i].Text == text)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds the controls of the dialog from Form.
        /// </summary>
        public virtual void CreateFormAppearence()
        {
        }
    }
}
