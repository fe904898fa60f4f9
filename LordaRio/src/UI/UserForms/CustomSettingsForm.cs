using System.Drawing;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// The engine's settings question (dialog id 2): its text and buttons laid out as a yes/no
    /// form; ReturnValue is the index in Form.Controls of the button chosen.
    /// </summary>
    public class CustomSettingsForm : UGYesNoForm
    {
        public CustomSettingsForm(UserForm form, Icon ic, string caption)
            : base(form, ic, caption)
        {
        }
    }
}
