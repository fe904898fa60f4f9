// Stand-in for the Szotar.WindowsForms renderer library: the menu renderer is a plain
// ToolStripProfessionalRenderer whose menu bar can be drawn flat. Only the members that the
// main window uses.
using System.Drawing;
using System.Windows.Forms;

namespace Szotar.WindowsForms
{
    /// <summary>
    /// Which part of the window the renderer draws.
    /// </summary>
    public enum ToolbarTheme
    {
        Toolbar
    }

    /// <summary>
    /// The professional tool strip renderer, with an optional flat menu bar.
    /// </summary>
    public class ToolStripAeroRenderer : ToolStripProfessionalRenderer
    {
        /// <param name="theme">The part drawn; every theme draws the same here.</param>
        public ToolStripAeroRenderer(ToolbarTheme theme)
        {
        }

        /// <summary>
        /// Whether a menu bar is filled with the plain menu-bar colour instead of a gradient.
        /// </summary>
        public bool IsFlatMenuBar { get; set; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            if (IsFlatMenuBar && e.ToolStrip is MenuStrip)
            {
                using (var brush = new SolidBrush(SystemColors.MenuBar))
                {
                    e.Graphics.FillRectangle(brush, e.AffectedBounds);
                }
                return;
            }
            base.OnRenderToolStripBackground(e);
        }
    }
}
