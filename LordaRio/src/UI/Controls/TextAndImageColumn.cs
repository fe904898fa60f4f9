using System.Drawing;
using System.Windows.Forms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A grid column whose cells show an image left of their text (table icons, status icons). A
    /// cell's own image wins over the column's.
    /// </summary>
    public class TextAndImageColumn : DataGridViewTextBoxColumn
    {
        public TextAndImageColumn()
        {
            CellTemplate = new TextAndImageCell();
        }

        /// <summary>The image of cells that have none of their own.</summary>
        public Image Image { get; set; }

        public override object Clone()
        {
            var column = (TextAndImageColumn)base.Clone();
            column.Image = Image;
            return column;
        }
    }

    /// <summary>A text cell with an image before the text.</summary>
    public class TextAndImageCell : DataGridViewTextBoxCell
    {
        private const int ImageMargin = 2;
        private Image _image;

        /// <summary>The image of this cell; null uses the column's.</summary>
        public Image Image
        {
            get { return _image ?? (OwningColumn as TextAndImageColumn)?.Image; }
            set
            {
                _image = value;
                DataGridView?.InvalidateCell(this);
            }
        }

        public override object Clone()
        {
            var cell = (TextAndImageCell)base.Clone();
            cell._image = _image;
            return cell;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            var image = Image;
            if (image != null)
            {
                // The text moves right by the image width; the image is drawn in the space left.
                var padding = cellStyle.Padding;
                cellStyle.Padding = new Padding(padding.Left + image.Width + ImageMargin * 2, padding.Top, padding.Right, padding.Bottom);
            }
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText,
                cellStyle, advancedBorderStyle, paintParts);
            if (image != null && (paintParts & DataGridViewPaintParts.ContentForeground) != 0)
            {
                var state = graphics.Save();
                graphics.SetClip(cellBounds);
                graphics.DrawImage(image, cellBounds.Left + ImageMargin, cellBounds.Top + (cellBounds.Height - image.Height) / 2,
                    image.Width, image.Height);
                graphics.Restore(state);
            }
        }
    }
}
