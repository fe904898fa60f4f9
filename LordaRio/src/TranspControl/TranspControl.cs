using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace TranspControl
{
    /// <summary>
    /// A control drawn see-through over what lies behind it: a fill, an image whose key colour is
    /// left out, an optional glass shine and a border line, all at the given opacity (0-100).
    /// </summary>
    [Designer(typeof(TranspControlDesigner))]
    public class TranspControl : Control
    {
        private int _opacity = 100;

        public TranspControl()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.Transparent;
        }

        /// <summary>True while the designer drags the control.</summary>
        [Browsable(false)]
        public bool Drag { get; set; }

        /// <summary>The image colour drawn as transparent.</summary>
        public Color TranspKey { get; set; } = Color.White;

        /// <summary>Opacity of everything drawn, 0 (invisible) to 100 (solid).</summary>
        public int Opacity
        {
            get { return _opacity; }
            set
            {
                _opacity = value < 0 ? 0 : value > 100 ? 100 : value;
                Invalidate();
            }
        }

        public Color FillColor { get; set; } = Color.Transparent;

        public Color GlassColor { get; set; } = Color.Transparent;

        /// <summary>Adds a shine over the upper half.</summary>
        public bool GlassMode { get; set; }

        /// <summary>Width of the border line drawn in ForeColor.</summary>
        public int LineWidth { get; set; }

        public Image BackImage { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var fill = new SolidBrush(WithOpacity(FillColor)))
            {
                e.Graphics.FillRectangle(fill, bounds);
            }
            if (BackImage != null)
            {
                using (var attributes = new ImageAttributes())
                {
                    attributes.SetColorKey(TranspKey, TranspKey);
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = _opacity / 100f });
                    e.Graphics.DrawImage(BackImage, new Rectangle(0, 0, Width, Height), 0, 0, BackImage.Width, BackImage.Height,
                        GraphicsUnit.Pixel, attributes);
                }
            }
            if (GlassMode)
            {
                using (var glass = new SolidBrush(WithOpacity(Color.FromArgb(GlassColor.A / 2, GlassColor))))
                {
                    e.Graphics.FillRectangle(glass, 0, 0, Width, Height / 2);
                }
            }
            if (LineWidth > 0 && ForeColor.A > 0)
            {
                using (var pen = new Pen(WithOpacity(ForeColor), LineWidth))
                {
                    e.Graphics.DrawRectangle(pen, bounds);
                }
            }
        }

        private Color WithOpacity(Color color)
        {
            return Color.FromArgb(color.A * _opacity / 100, color);
        }
    }
}
