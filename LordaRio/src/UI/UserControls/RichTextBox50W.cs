using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LordaRio.Resources;
using Microsoft.API;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Read-only rich text body: shows message text and HTML turned into plain text with
    /// clickable links, and reports its scrolling in pixels for the shared scroll bar of the
    /// preview.
    /// </summary>
    public class RichTextBox50W : RichTextBox, IBodyControl
    {
        private static readonly Regex TagRegex = new Regex(@"<(/?)([a-zA-Z0-9]+)([^>]*)>|<!--.*?-->", RegexOptions.Singleline);
        private static readonly Regex HrefRegex = new Regex(@"href\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        private static readonly Regex SkippedRegex = new Regex(@"<(head|style|script|title)[^>]*>.*?</\1\s*>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        private static readonly Regex SpaceRegex = new Regex(@"[ \t\r\n\f]+");

        private readonly List<Tuple<int, int, string>> _links = new List<Tuple<int, int, string>>();
        private bool _lastVScrollVisible;
        private bool _settingPosition;
        private bool _reportingScrollInfo;
        private bool _reportPending;
        private bool _resizing;

        public event EventHandler VScrollEvent;
        public event EventHandler ScrollInfoChanged;

        /// <summary>
        /// Raised when the content becomes taller or shorter than the visible area.
        /// </summary>
        public event EventHandler VisibleVScrollChanged;

        /// <summary>
        /// Raised with the href of a link the user clicked.
        /// </summary>
        public event Action<string> LinkClicked;

        public RichTextBox50W()
        {
            ReadOnly = true;
            BorderStyle = BorderStyle.None;
            BackColor = SystemColors.Window;
            DetectUrls = false;
            VScroll += OnBodyVScroll;
            TextChanged += OnContentChanged;
            Resize += OnContentChanged;
            MouseUp += OnBodyMouseUp;
        }

        #region IBodyControl

        public bool GetScrollInfo(ref Win32.SCROLLINFO si)
        {
            si.nMin = 0;
            si.nMax = ContentHeight;
            si.nPage = (uint)Math.Max(0, ClientSize.Height);
            si.nPos = VerticalPosition;
            return true;
        }

        public int VerticalPosition
        {
            get { return TextLength == 0 ? 0 : Math.Max(0, -GetPositionFromCharIndex(0).Y); }
            set
            {
                if (TextLength == 0)
                {
                    return;
                }
                var index = GetCharIndexFromPosition(new Point(1, value - VerticalPosition));
                var start = SelectionStart;
                var length = SelectionLength;
                // The moves below scroll the box more than once; the preview hears one scroll.
                _settingPosition = true;
                try
                {
                    Select(Math.Max(0, index), 0);
                    ScrollToCaret();
                    Select(start, length);
                }
                finally
                {
                    _settingPosition = false;
                }
                VScrollEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool VerticalScrollBarVisible
        {
            get { return ContentHeight > ClientSize.Height; }
        }

        public void RemoveEventHandlers()
        {
            VScroll -= OnBodyVScroll;
            TextChanged -= OnContentChanged;
            Resize -= OnContentChanged;
            MouseUp -= OnBodyMouseUp;
        }

        #endregion

        /// <summary>
        /// Height of the whole text in pixels.
        /// </summary>
        private int ContentHeight
        {
            get
            {
                if (TextLength == 0)
                {
                    return 0;
                }
                return GetPositionFromCharIndex(TextLength - 1).Y + VerticalPosition + Font.Height + 2;
            }
        }

        /// <summary>
        /// Removes the text and its links.
        /// </summary>
        public void ClearAll()
        {
            _links.Clear();
            Clear();
        }

        /// <summary>
        /// Appends HTML as plain text in the given colour: block tags give line breaks, links are
        /// underlined and raise LinkClicked, head, style and script parts are left out.
        /// </summary>
        public void AppendHtml(string html, Color color)
        {
            var text = new StringBuilder();
            var links = new List<Tuple<int, int, string>>();
            string href = null;
            var linkStart = 0;
            var pre = false;
            var source = SkippedRegex.Replace(html ?? string.Empty, string.Empty);
            var position = 0;
            foreach (Match tag in TagRegex.Matches(source))
            {
                AppendText(text, source.Substring(position, tag.Index - position), pre);
                position = tag.Index + tag.Length;
                var name = tag.Groups[2].Value.ToLowerInvariant();
                var closing = tag.Groups[1].Value == "/";
                if (name == "pre")
                {
                    pre = !closing;
                }
                if (name == "a" && !closing)
                {
                    var m = HrefRegex.Match(tag.Groups[3].Value);
                    href = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value) : null;
                    linkStart = text.Length;
                }
                else if (name == "a" && href != null)
                {
                    links.Add(Tuple.Create(linkStart, text.Length - linkStart, href));
                    href = null;
                }
                else if (name == "br" || (closing && (name == "p" || name == "div" || name == "tr" || name == "li" || name == "table" || name.Length == 2 && name[0] == 'h')))
                {
                    text.Append('\n');
                }
                else if (closing && (name == "td" || name == "th"))
                {
                    text.Append('\t');
                }
            }
            AppendText(text, source.Substring(position));

            var offset = TextLength;
            SelectionStart = offset;
            SelectionLength = 0;
            SelectionColor = color;
            SelectedText = text.ToString();
            foreach (var link in links)
            {
                _links.Add(Tuple.Create(offset + link.Item1, link.Item2, link.Item3));
                Select(offset + link.Item1, link.Item2);
                SelectionColor = Colors.LinkColor;
                SelectionFont = new Font(Font, FontStyle.Underline);
            }
            Select(TextLength, 0);
        }

        private static void AppendText(StringBuilder text, string html, bool pre = false)
        {
            // Preformatted text keeps its spaces and line breaks.
            var plain = WebUtility.HtmlDecode(pre ? html : SpaceRegex.Replace(html, " "));
            if (!pre && plain.StartsWith(" ") && (text.Length == 0 || char.IsWhiteSpace(text[text.Length - 1])))
            {
                plain = plain.TrimStart(' ');
            }
            text.Append(plain);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            // Mono moves the text within a resize and raises VScroll for it; the preview hears
            // only scrolls made by the user or through VerticalPosition.
            _resizing = true;
            try
            {
                base.OnSizeChanged(e);
            }
            finally
            {
                _resizing = false;
            }
        }

        private void OnBodyVScroll(object sender, EventArgs e)
        {
            if (_settingPosition || _resizing)
                return;
            VScrollEvent?.Invoke(this, EventArgs.Empty);
        }

        private void OnContentChanged(object sender, EventArgs e)
        {
            // The preview resizes the body while it handles these events, and waits for its own
            // resize to end before it reads the scroll info. So a change is reported once, after
            // the resize that made it has returned, and a resize made by a listener is not
            // reported back to it.
            if (_reportingScrollInfo || _reportPending)
            {
                return;
            }
            if (!IsHandleCreated)
            {
                ReportContentChanged();
                return;
            }
            _reportPending = true;
            BeginInvoke((MethodInvoker)ReportContentChanged);
        }

        private void ReportContentChanged()
        {
            _reportPending = false;
            if (IsDisposed)
            {
                return;
            }
            _reportingScrollInfo = true;
            try
            {
                ScrollInfoChanged?.Invoke(this, EventArgs.Empty);
                var visible = VerticalScrollBarVisible;
                if (visible != _lastVScrollVisible)
                {
                    _lastVScrollVisible = visible;
                    VisibleVScrollChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            finally
            {
                _reportingScrollInfo = false;
            }
        }

        private void OnBodyMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || SelectionLength > 0 || LinkClicked == null)
            {
                return;
            }
            var index = GetCharIndexFromPosition(e.Location);
            foreach (var link in _links)
            {
                if (index >= link.Item1 && index < link.Item1 + link.Item2)
                {
                    LinkClicked(link.Item3);
                    return;
                }
            }
        }
    }
}
