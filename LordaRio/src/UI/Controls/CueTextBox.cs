using System.Drawing;
using System.Windows.Forms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A text box that shows a grey hint (the cue) while it is empty and has no focus.
    /// </summary>
    public class CueTextBox : TextBox
    {
        private const int WM_PAINT = 0x000F;
        private string _cue;

        /// <summary>The hint shown while the box is empty.</summary>
        public string Cue
        {
            get { return _cue; }
            set
            {
                _cue = value;
                Invalidate();
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_PAINT && TextLength == 0 && !Focused && !string.IsNullOrEmpty(_cue))
            {
                using (var graphics = CreateGraphics())
                {
                    TextRenderer.DrawText(graphics, _cue, Font, ClientRectangle, SystemColors.GrayText, BackColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            }
        }

        protected override void OnGotFocus(System.EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(System.EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
