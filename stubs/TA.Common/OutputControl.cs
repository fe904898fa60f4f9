// Stand-in for the TA.Common controls library (OutputControl): the trial banner's text view. No
// browser engine runs here, so HTML is shown as plain text in a rich text box, links in it are
// reported through NavigatingWb, and Document stays null.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TA.Common
{
    /// <summary>
    /// Shows a short HTML or plain text and reports clicks on its links.
    /// </summary>
    public class OutputControl : UserControl
    {
        private readonly RichTextBox _textBox;
        private string _documentText = string.Empty;

        public OutputControl()
        {
            _textBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                DetectUrls = true,
                TabStop = false
            };
            _textBox.LinkClicked += TextBox_LinkClicked;
            Controls.Add(_textBox);
        }

        /// <summary>
        /// Raised when a document has been shown.
        /// </summary>
        public event WebBrowserDocumentCompletedEventHandler DocumentCompleted;

        /// <summary>
        /// Raised when a link is clicked; the view itself never navigates.
        /// </summary>
        public event WebBrowserNavigatingEventHandler NavigatingWb;

        /// <summary>
        /// The browser document; always null, since no browser engine runs here.
        /// </summary>
        public HtmlDocument Document => null;

        /// <summary>
        /// The HTML shown (as its plain text).
        /// </summary>
        public string DocumentText
        {
            get { return _documentText; }
            set
            {
                _documentText = value ?? string.Empty;
                _textBox.Text = HtmlToText(_documentText);
                DocumentCompleted?.Invoke(this, new WebBrowserDocumentCompletedEventArgs(new Uri("about:blank")));
            }
        }

        /// <summary>
        /// Shows a text whose {0} is the link; false when the text is no valid format string.
        /// </summary>
        public bool SetTextRtb(string text, string url)
        {
            try
            {
                _textBox.Text = HtmlToText(string.Format(text, url));
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the background colour of the text.
        /// </summary>
        public void SetBackColorRtb(Color color)
        {
            _textBox.BackColor = color;
        }

        /// <summary>
        /// Sets the colour of the text.
        /// </summary>
        public void SetTextColorRtb(Color color)
        {
            _textBox.ForeColor = color;
        }

        /// <summary>
        /// Drops scripts, styles and tags, turns line breaks and paragraph ends into new lines and
        /// decodes entities.
        /// </summary>
        private static string HtmlToText(string html)
        {
            var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1\s*>", string.Empty,
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</p\s*>|</div\s*>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            text = Regex.Replace(text, @"[ \t\r]+", " ");
            return WebUtility.HtmlDecode(text).Trim();
        }

        private void TextBox_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri)
                && !Uri.TryCreate("http://" + e.LinkText, UriKind.Absolute, out uri))
            {
                return;
            }
            NavigatingWb?.Invoke(this, new WebBrowserNavigatingEventArgs(uri, string.Empty));
        }
    }
}
