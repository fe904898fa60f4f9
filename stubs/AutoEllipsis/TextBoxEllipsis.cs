// Stand-in for the AutoEllipsis controls library (text box): a single-line rich text box that
// cuts its text with "..." when it does not fit and shows the full text in a tool tip. Only the
// members that the message preview's header fields use.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutoEllipsis
{
    /// <summary>
    /// Where and how the text is cut.
    /// </summary>
    [Flags]
    public enum EllipsisFormat
    {
        None = 0,
        End = 1,
        Word = 2
    }

    /// <summary>
    /// A rich text box that cuts its text to the width with an ellipsis while it is single-line.
    /// </summary>
    public class TextBoxEllipsis : RichTextBox
    {
        private EllipsisFormat _autoEllipsis;
        private string _fullText = string.Empty;
        private bool _updating;

        /// <summary>
        /// How the text is cut; None shows it whole.
        /// </summary>
        public EllipsisFormat AutoEllipsis
        {
            get { return _autoEllipsis; }
            set
            {
                _autoEllipsis = value;
                UpdateShownText();
            }
        }

        /// <summary>
        /// Whether the shown text is cut.
        /// </summary>
        public bool IsEllipsis { get; private set; }

        /// <summary>
        /// Whether the tool tip shows the text also while the box is multiline (maximized).
        /// </summary>
        public bool ShowToolTipWhenMaximized { get; set; }

        /// <summary>
        /// The tool tip that shows the full text.
        /// </summary>
        public ToolTip TextToolTip { get; } = new ToolTip();

        protected override void OnTextChanged(EventArgs e)
        {
            if (!_updating)
            {
                _fullText = base.Text;
                UpdateShownText();
            }
            base.OnTextChanged(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateShownText();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateShownText();
        }

        protected override void OnMultilineChanged(EventArgs e)
        {
            base.OnMultilineChanged(e);
            UpdateShownText();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                TextToolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows the full text, or while single-line its cut form.
        /// </summary>
        private void UpdateShownText()
        {
            if (_updating)
            {
                return;
            }
            var shown = _autoEllipsis == EllipsisFormat.None || Multiline || ClientSize.Width <= 0
                ? _fullText
                : EllipsisText.Fit(_fullText, Font, ClientSize.Width, (_autoEllipsis & EllipsisFormat.Word) != 0);
            IsEllipsis = shown != _fullText;
            if (base.Text != shown)
            {
                _updating = true;
                base.Text = shown;
                _updating = false;
            }
            var showTip = IsEllipsis || Multiline && ShowToolTipWhenMaximized;
            TextToolTip.SetToolTip(this, showTip ? _fullText : null);
        }
    }

    /// <summary>
    /// Cuts a text to a width with an ellipsis.
    /// </summary>
    internal static class EllipsisText
    {
        private const string Ellipsis = "...";
        private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;

        /// <summary>
        /// The text if it fits, else its longest start that fits with the ellipsis; with
        /// atWord the cut falls on a word boundary where there is one.
        /// </summary>
        internal static string Fit(string text, Font font, int width, bool atWord)
        {
            if (Fits(text, font, width))
            {
                return text;
            }
            int low = 0, high = text.Length;
            while (low < high)
            {
                var middle = (low + high + 1) / 2;
                if (Fits(text.Substring(0, middle) + Ellipsis, font, width))
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }
            var start = text.Substring(0, low);
            var space = start.LastIndexOf(' ');
            if (atWord && space > 0)
            {
                start = start.Substring(0, space);
            }
            return start.TrimEnd() + Ellipsis;
        }

        private static bool Fits(string text, Font font, int width)
        {
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), Flags).Width <= width;
        }
    }
}
