using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.API;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// HTML body of a preview or of the notification panel. It needs the system browser, so it
    /// is used only where the code does not take its plain-text path (see
    /// CommonUtils.CheckServerCoreOs).
    /// </summary>
    public class UGWebBrowser : WebBrowser, IBodyControl
    {
        public event EventHandler VScrollEvent;
        public event EventHandler ScrollInfoChanged;

        public UGWebBrowser()
        {
            AllowWebBrowserDrop = false;
            ScriptErrorsSuppressed = true;
            WebBrowserShortcutsEnabled = true;
            DocumentCompleted += OnDocumentCompleted;
            Resize += OnResize;
        }

        private HtmlElement ScrollElement
        {
            get { return Document == null ? null : Document.GetElementsByTagName("html").Count > 0 ? Document.GetElementsByTagName("html")[0] : Document.Body; }
        }

        public bool GetScrollInfo(ref Win32.SCROLLINFO si)
        {
            var element = ScrollElement;
            if (element == null)
            {
                return false;
            }
            si.nMin = 0;
            si.nMax = Math.Max(element.ScrollRectangle.Height, Document.Body != null ? Document.Body.ScrollRectangle.Height : 0);
            si.nPage = (uint)Math.Max(0, ClientSize.Height);
            si.nPos = VerticalPosition;
            return true;
        }

        public int VerticalPosition
        {
            get
            {
                var element = ScrollElement;
                return element == null ? 0 : Math.Max(element.ScrollTop, Document.Body != null ? Document.Body.ScrollTop : 0);
            }
            set
            {
                if (Document != null && Document.Window != null)
                {
                    Document.Window.ScrollTo(0, value);
                }
            }
        }

        public bool VerticalScrollBarVisible
        {
            get
            {
                var si = new Win32.SCROLLINFO();
                return GetScrollInfo(ref si) && si.nMax > ClientSize.Height;
            }
        }

        public void RemoveEventHandlers()
        {
            DocumentCompleted -= OnDocumentCompleted;
            Resize -= OnResize;
            if (Document != null && Document.Window != null)
            {
                Document.Window.Scroll -= OnWindowScroll;
            }
        }

        /// <summary>
        /// The text the user selected, or an empty string.
        /// </summary>
        public string GetSelectedBrowserText()
        {
            try
            {
                var dom = Document != null ? Document.DomDocument : null;
                if (dom == null)
                {
                    return string.Empty;
                }
                var selection = dom.GetType().InvokeMember("selection", BindingFlags.GetProperty, null, dom, null);
                var range = selection.GetType().InvokeMember("createRange", BindingFlags.InvokeMethod, null, selection, null);
                return range.GetType().InvokeMember("text", BindingFlags.GetProperty, null, range, null) as string ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (Document != null && Document.Window != null)
            {
                Document.Window.Scroll -= OnWindowScroll;
                Document.Window.Scroll += OnWindowScroll;
            }
            ScrollInfoChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnWindowScroll(object sender, HtmlElementEventArgs e)
        {
            VScrollEvent?.Invoke(this, EventArgs.Empty);
        }

        private void OnResize(object sender, EventArgs e)
        {
            ScrollInfoChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
