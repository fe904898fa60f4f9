using System.Windows.Forms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The link of the progress dialog ("cancel current operation"). It takes no focus, so the
    /// dialog shows no focus rectangle around it.
    /// </summary>
    public class LinkLabelEx : LinkLabel
    {
        public LinkLabelEx()
        {
            SetStyle(ControlStyles.Selectable, false);
        }
    }
}
