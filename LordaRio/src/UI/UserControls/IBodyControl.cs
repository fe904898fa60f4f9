using System;
using Microsoft.API;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// The message body control of a preview (RichTextBox50W or UGWebBrowser). The preview hides
    /// the body's own scroll bar and drives one shared bar through these members.
    /// </summary>
    public interface IBodyControl
    {
        /// <summary>
        /// Raised when the body scrolls.
        /// </summary>
        event EventHandler VScrollEvent;

        /// <summary>
        /// Raised when the scroll range or page changes (new text, new size).
        /// </summary>
        event EventHandler ScrollInfoChanged;

        /// <summary>
        /// Fills the range (nMin, nMax), page (nPage) and position (nPos) in pixels; false when
        /// the body cannot tell yet.
        /// </summary>
        bool GetScrollInfo(ref Win32.SCROLLINFO si);

        /// <summary>
        /// Vertical scroll position in pixels.
        /// </summary>
        int VerticalPosition { get; set; }

        /// <summary>
        /// True when the content is taller than the visible area.
        /// </summary>
        bool VerticalScrollBarVisible { get; }

        /// <summary>
        /// Detaches the handlers the body set on itself.
        /// </summary>
        void RemoveEventHandlers();
    }
}
