using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// One message of the notification panel on the plain-text path.
    /// </summary>
    public class TextBoxMessage
    {
        public Color Color { get; set; }
        public string Message { get; set; }
        public NotificationMessage.MessageTypes Type { get; set; }
    }

    /// <summary>
    /// The view of the notification panel: an HTML browser, or, where the code takes its plain
    /// path (CommonUtils.CheckServerCoreOs), coloured text with clickable links. A clicked link
    /// raises NavigatingWb or NavigatingRtb with the link.
    /// </summary>
    public class MainMessageControl : UserControl
    {
        private readonly UGWebBrowser _browser;
        private readonly RichTextBox50W _text;

        public event NavigatingEventHandler NavigatingRtb;
        public event WebBrowserNavigatingEventHandler NavigatingWb;

        public MainMessageControl()
        {
            if (CommonUtils.CheckServerCoreOs())
            {
                _text = new RichTextBox50W { Dock = DockStyle.Fill };
                _text.LinkClicked += link => NavigatingRtb?.Invoke(this, new NavigatingEventArgs(link));
                Controls.Add(_text);
            }
            else
            {
                _browser = new UGWebBrowser { Dock = DockStyle.Fill };
                _browser.Navigating += (s, e) => NavigatingWb?.Invoke(this, e);
                Controls.Add(_browser);
            }
        }

        private Control Body
        {
            get { return _browser != null ? _browser : _text; }
        }

        /// <summary>
        /// Vertical scroll position of the view in pixels.
        /// </summary>
        public int VerticalPosition
        {
            get { return ((IBodyControl)Body).VerticalPosition; }
            set { ((IBodyControl)Body).VerticalPosition = value; }
        }

        /// <summary>
        /// The context menu of the inner view, so that its SourceControl is the browser or the
        /// text box.
        /// </summary>
        public ContextMenuStrip ContextMenuStripEx
        {
            get { return Body.ContextMenuStrip; }
            set { Body.ContextMenuStrip = value; }
        }

        /// <summary>
        /// The browser document; null on the plain path.
        /// </summary>
        public HtmlDocument Document
        {
            get { return _browser != null ? _browser.Document : null; }
        }

        public string DocumentText
        {
            get { return _browser != null ? _browser.DocumentText : _text.Text; }
            set
            {
                if (_browser != null)
                {
                    _browser.DocumentText = value;
                }
            }
        }

        public bool IsWebBrowserContextMenuEnabled
        {
            get { return _browser != null && _browser.IsWebBrowserContextMenuEnabled; }
            set
            {
                if (_browser != null)
                {
                    _browser.IsWebBrowserContextMenuEnabled = value;
                }
            }
        }

        public void Navigate(string url)
        {
            if (_browser != null)
            {
                _browser.Navigate(url);
            }
        }

        /// <summary>
        /// Replaces the whole content by the HTML page.
        /// </summary>
        public void OpenNew(string html)
        {
            if (_browser != null)
            {
                if (_browser.Document != null)
                {
                    _browser.Document.OpenNew(true).Write(html);
                }
                return;
            }
            _text.ClearAll();
            _text.AppendHtml(html, ForeColor);
        }

        /// <summary>
        /// Replaces the whole content by the messages, one per line, each in its colour.
        /// </summary>
        public void OpenNew(List<TextBoxMessage> messages)
        {
            if (_browser != null)
            {
                var html = string.Empty;
                foreach (var message in messages)
                {
                    html += "<div>" + message.Message + "</div>";
                }
                OpenNew(html);
                return;
            }
            _text.ClearAll();
            foreach (var message in messages)
            {
                _text.AppendHtml(message.Message, message.Color);
                _text.AppendHtml("<br>", message.Color);
            }
        }

        public void ClearAllText()
        {
            if (_browser != null)
            {
                OpenNew(string.Empty);
            }
            else
            {
                _text.ClearAll();
            }
        }

        public string GetSelectedText()
        {
            return _browser != null ? _browser.GetSelectedBrowserText() : _text.SelectedText;
        }

        public void SelectAllText()
        {
            if (_browser != null)
            {
                if (_browser.Document != null)
                {
                    _browser.Document.ExecCommand("SelectAll", false, null);
                }
            }
            else
            {
                _text.Select(0, _text.TextLength);
            }
        }
    }
}
