using System;
using System.Drawing;
using System.Windows.Forms;

namespace TranspControl
{
    /// <summary>
    /// A see-through button that toggles on each click (the show/hide button of the filter
    /// panels). Its image follows the state and the mouse; its tool tip tells what a click does.
    /// </summary>
    public class TransparentToggleButton : TranspControl
    {
        private readonly ToolTip _toolTip = new ToolTip();
        private Image _normal;
        private Image _mouseEnter;
        private Image _active;
        private string _showText;
        private string _hideText;
        private bool _toggleState;
        private bool _mouseOver;

        /// <summary>Raised when a click changed the state; setting ToggleState does not raise it.</summary>
        public event EventHandler StateChanged;

        public bool ToggleState
        {
            get { return _toggleState; }
            set
            {
                _toggleState = value;
                UpdateView();
            }
        }

        public void SetImages(Image normal, Image mouseEnter, Image active)
        {
            _normal = normal;
            _mouseEnter = mouseEnter;
            _active = active;
            UpdateView();
        }

        /// <summary>The tool tips shown while off (showText) and while on (hideText).</summary>
        public void InitializeToolTip(string showText, string hideText)
        {
            _showText = showText;
            _hideText = hideText;
            UpdateView();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            ToggleState = !_toggleState;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _mouseOver = true;
            UpdateView();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _mouseOver = false;
            UpdateView();
        }

        private void UpdateView()
        {
            BackImage = _toggleState ? _active : _mouseOver ? _mouseEnter : _normal;
            _toolTip.SetToolTip(this, _toggleState ? _hideText : _showText);
            Invalidate();
        }
    }
}
