using System.Drawing;
using System.Windows.Forms;

namespace LordaRio.Resources
{
    /// <summary>
    /// Icons and images of the window. The product's art is not part of this build, so each is a
    /// blank (transparent) placeholder of the right type and size. The check boxes of the tree are
    /// drawn as the system draws them.
    /// </summary>
    public static class Images
    {
        public static Icon AttachToMailbox => BlankIcon();
        public static Icon CancelExportExchange => BlankIcon();
        public static Icon CancelExportExchangeOriginal => BlankIcon();
        public static Icon CancelExportPst => BlankIcon();
        public static Icon CancelOpenFile => BlankIcon();
        public static Icon CancelSearch => BlankIcon();
        public static Icon CrossBlack => BlankIcon();
        public static Icon CrossGrey => BlankIcon();
        public static Icon CrossWhite => BlankIcon();
        public static Icon ExportExchange => BlankIcon();
        public static Icon ExportExchangeOriginal => BlankIcon();
        public static Icon ExportPst => BlankIcon();
        public static Icon OpenFile => BlankIcon();
        public static Icon Search => BlankIcon();
        public static Icon SqlOff => BlankIcon();
        public static Icon SqlOn => BlankIcon();

        public static Image Expand => Blank(16, 16);
        public static Image Collapse => Blank(16, 16);
        public static Image FirstPage => Blank(16, 16);
        public static Image PreviousPage => Blank(16, 16);
        public static Image NextPage => Blank(16, 16);
        public static Image LastPage => Blank(16, 16);
        public static Image Refresh => Blank(16, 16);
        public static Image List => Blank(16, 16);
        public static Image ProductLogo => Blank(48, 48);
        public static Image Drive => Blank(16, 16);
        public static Image DriveNeedAdmin => Blank(16, 16);
        public static Image CheckboxChecked => CheckBox(ButtonState.Checked, false);
        public static Image CheckboxMixed => CheckBox(ButtonState.Checked, true);
        public static Image CheckboxUnchecked => CheckBox(ButtonState.Normal, false);
        public static Image StatusOk => Blank(16, 16);
        public static Image StatusError => Blank(16, 16);
        public static Image Filter => Blank(16, 16);
        public static Image FilterActivate => Blank(16, 16);
        public static Image FilterMouseUp => Blank(16, 16);
        public static Image SearchNormal => Blank(16, 16);
        public static Image SearchMouseEnter => Blank(16, 16);
        public static Image SearchActivate => Blank(16, 16);
        public static Bitmap LoadingCircle => Blank(16, 16);

        /// <summary>
        /// The product's icon in the given size (a blank placeholder).
        /// </summary>
        public static Icon GetProductIcon(string handle, Size size)
        {
            using (Bitmap bitmap = Blank(size.Width, size.Height))
            {
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }

        private static Icon BlankIcon()
        {
            return GetProductIcon(null, new Size(16, 16));
        }

        private static Bitmap CheckBox(ButtonState state, bool mixed)
        {
            var bitmap = Blank(16, 16);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var box = new Rectangle(1, 1, 13, 13);
                if (mixed)
                {
                    ControlPaint.DrawMixedCheckBox(graphics, box, state);
                }
                else
                {
                    ControlPaint.DrawCheckBox(graphics, box, state);
                }
            }
            return bitmap;
        }

        private static Bitmap Blank(int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            bitmap.MakeTransparent();
            return bitmap;
        }
    }
}
