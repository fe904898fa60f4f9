// Stand-in for the AutoEllipsis controls library (status label): a status-bar label that draws
// its text cut with "..." when it does not fit and then shows the full text as its tool tip.
// Only the members that the status bar uses.
using System.Drawing;
using System.Windows.Forms;

namespace AutoEllipsis
{
    /// <summary>
    /// A status-bar label whose text ends in an ellipsis when it is wider than the label.
    /// </summary>
    public class ToolStripStatusLabelEllipsis : ToolStripStatusLabel
    {
        /// <summary>
        /// The whole text, whatever part of it is drawn.
        /// </summary>
        public string FullText => Text;

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Owner == null)
            {
                base.OnPaint(e);
                return;
            }
            Owner.Renderer.DrawToolStripStatusLabelBackground(new ToolStripItemRenderEventArgs(e.Graphics, this));
            var bounds = new Rectangle(Padding.Left, Padding.Top, Width - Padding.Horizontal, Height - Padding.Vertical);
            var shown = EllipsisText.Fit(Text ?? string.Empty, Font, bounds.Width, false);
            TextRenderer.DrawText(e.Graphics, shown, Font, bounds, ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            ToolTipText = shown == Text ? null : Text;
        }
    }
}
