using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using LordaRio.UI.UserControls;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The tab control of the main window (browse and search-result tabs) and of the destination
    /// pane. Search tabs carry a close cross; closing one removes it and raises TabRemoved.
    /// </summary>
    public class UGTabControl : TabControl
    {
        private const int CloseSize = 7;
        private const int CloseMargin = 6;
        private const int BorderWidth = 2;
        private static readonly FieldInfo IsFocusing = typeof(Control).GetField("is_focusing", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly HashSet<TabPage> _closablePages = new HashSet<TabPage>();
        private bool _displayDisabled;

        /// <summary>Raised after the user closed a search tab; the page is disposed afterwards.</summary>
        public event Action<TabPage> TabRemoved;

        public UGTabControl()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            // Widens every tab so the close cross of a search tab fits beside its text.
            Padding = new Point(CloseSize + CloseMargin, 3);
        }

        /// <summary>Draws the tab captions greyed out while set.</summary>
        public bool DisplayDisabled
        {
            get { return _displayDisabled; }
            set
            {
                _displayDisabled = value;
                Invalidate();
            }
        }

        /// <summary>Adds a closable search tab; the caller selects it (SelectTab) once its workspace holds the query.</summary>
        public void AddSearchPage(TabPage page)
        {
            _closablePages.Add(page);
            TabPages.Add(page);
        }

        /// <summary>The page area with its border, in client coordinates.</summary>
        public Rectangle GetBorderRectangle()
        {
            var display = DisplayRectangle;
            return Rectangle.FromLTRB(display.Left - BorderWidth, display.Top - BorderWidth,
                display.Right + BorderWidth, display.Bottom + BorderWidth);
        }

        /// <summary>Hands a wheel scroll at screen point p on to the workspace of the selected tab.</summary>
        public void PerformContextScroll(Point p, int delta)
        {
            var page = SelectedTab;
            var container = page?.GetChildAtPoint(page.PointToClient(p)) as UGContainer;
            container?.PerformContextScroll(p, delta);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Index >= TabCount)
            {
                return;
            }
            var page = TabPages[e.Index];
            var bounds = GetTabRect(e.Index);
            using (var back = new SolidBrush(e.Index == SelectedIndex ? SystemColors.Window : SystemColors.Control))
            {
                e.Graphics.FillRectangle(back, bounds);
            }
            var textColor = _displayDisabled ? SystemColors.GrayText : SystemColors.ControlText;
            var textBounds = bounds;
            if (_closablePages.Contains(page))
            {
                textBounds.Width -= CloseSize + CloseMargin;
                var cross = GetCloseRectangle(bounds);
                using (var pen = new Pen(textColor, 2))
                {
                    e.Graphics.DrawLine(pen, cross.Left, cross.Top, cross.Right, cross.Bottom);
                    e.Graphics.DrawLine(pen, cross.Left, cross.Bottom, cross.Right, cross.Top);
                }
            }
            TextRenderer.DrawText(e.Graphics, page.Text, Font, textBounds, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            base.OnDrawItem(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            for (var i = 0; i < TabCount; i++)
            {
                var page = TabPages[i];
                if (_closablePages.Contains(page) && GetCloseRectangle(GetTabRect(i)).Contains(e.Location))
                {
                    ClosePage(page);
                    return;
                }
            }
        }

        /// <summary>
        /// Mono's TabControl focuses itself whenever its selected tab changes, where Windows leaves
        /// the focus unless the tab is clicked: while held, and the focus is outside the tab
        /// control, Mono is kept from taking it.
        /// </summary>
        internal static void HoldFocus(TabControl tabs, bool hold)
        {
            IsFocusing?.SetValue(tabs, hold && !tabs.ContainsFocus);
        }

        protected override void OnDeselecting(TabControlCancelEventArgs e)
        {
            base.OnDeselecting(e);
            HoldFocus(this, !e.Cancel && MouseButtons == MouseButtons.None);
        }

        protected override void OnSelecting(TabControlCancelEventArgs e)
        {
            HoldFocus(this, false);
            base.OnSelecting(e);
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            _closablePages.Remove(e.Control as TabPage);
            base.OnControlRemoved(e);
        }

        private void ClosePage(TabPage page)
        {
            TabPages.Remove(page);
            TabRemoved?.Invoke(page);
            page.Dispose();
        }

        private static Rectangle GetCloseRectangle(Rectangle tab)
        {
            return new Rectangle(tab.Right - CloseSize - CloseMargin, tab.Top + (tab.Height - CloseSize) / 2, CloseSize, CloseSize);
        }
    }
}
