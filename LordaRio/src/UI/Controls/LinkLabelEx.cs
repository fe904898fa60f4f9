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

        /// <summary>
        /// The space around the link is kept as margin: Mono draws and hit-tests the link text of
        /// a padded link label outside its pieces, so the link would be neither seen nor clicked.
        /// </summary>
        public new Padding Padding
        {
            get { return Margin; }
            set { Margin = new Padding(Margin.Left + value.Left, Margin.Top + value.Top, Margin.Right + value.Right, Margin.Bottom + value.Bottom); }
        }
    }
}
