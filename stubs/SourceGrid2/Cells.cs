// Stand-in for the SourceGrid2 grid library (cells, models and small types): only the members
// that the attachment list of the message preview uses. Written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SourceGrid2
{
    /// <summary>
    /// A cell position: row and column, both zero based.
    /// </summary>
    public struct Position
    {
        /// <summary>
        /// The position that points at no cell.
        /// </summary>
        public static readonly Position Empty = new Position(-1, -1);

        public Position(int row, int column)
        {
            Row = row;
            Column = column;
        }

        /// <summary>
        /// Row index.
        /// </summary>
        public int Row { get; }

        /// <summary>
        /// Column index.
        /// </summary>
        public int Column { get; }
    }

    /// <summary>
    /// Keys that the grid handles itself.
    /// </summary>
    [Flags]
    public enum GridSpecialKeys
    {
        None = 0,
        Ctrl_C = 1,
        Arrows = 2,
        Enter = 4
    }

    /// <summary>
    /// Which context menu a right click shows.
    /// </summary>
    public enum ContextMenuStyle
    {
        None,
        CellContextMenu
    }

    /// <summary>
    /// How the focused cell is marked; the grid marks it with the focus colours of its visual model.
    /// </summary>
    public enum FocusStyle
    {
        None
    }

    /// <summary>
    /// A cell border. Only the empty border is used, so cells are drawn without borders.
    /// </summary>
    public struct RectangleBorder
    {
        /// <summary>
        /// No border.
        /// </summary>
        public static readonly RectangleBorder NoBorder = new RectangleBorder();
    }

    /// <summary>
    /// The items of a cell's context menu.
    /// </summary>
    public class MenuCollection : List<MenuItem>
    {
    }

    /// <summary>
    /// Raised before a cell gets the focus; setting Cancel keeps the focus where it is.
    /// </summary>
    public class PositionCancelEventArgs : CancelEventArgs
    {
        public PositionCancelEventArgs(Position position, Cells.ICellVirtual cell)
        {
            Position = position;
            Cell = cell;
        }

        /// <summary>
        /// The position that is about to get the focus.
        /// </summary>
        public Position Position { get; }

        /// <summary>
        /// The cell at that position.
        /// </summary>
        public Cells.ICellVirtual Cell { get; }
    }

    /// <summary>
    /// Raised when the grid's vertical scroll position changes.
    /// </summary>
    public class ScrollPositionChangedEventArgs : EventArgs
    {
    }
}

namespace SourceGrid2.Cells
{
    /// <summary>
    /// Any cell of the grid.
    /// </summary>
    public interface ICellVirtual
    {
    }

    /// <summary>
    /// A cell that carries its own data.
    /// </summary>
    public interface ICell : ICellVirtual
    {
        /// <summary>
        /// Caller data attached to the cell.
        /// </summary>
        object Tag { get; set; }
    }
}

namespace SourceGrid2.Cells.Real
{
    /// <summary>
    /// A cell that shows a value with the colours and image of its visual model.
    /// </summary>
    public class Cell : ICell
    {
        /// <param name="value">The shown value.</param>
        /// <param name="dataModel">The editor of the value; null leaves the cell read-only.</param>
        /// <param name="visualModel">Colours and image of the cell.</param>
        public Cell(object value, DataModels.IDataModel dataModel, VisualModels.Common visualModel)
        {
            Value = value;
            DataModel = dataModel;
            VisualModel = visualModel;
        }

        /// <summary>
        /// The shown value.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// The editor of the value (null: read-only).
        /// </summary>
        public DataModels.IDataModel DataModel { get; set; }

        /// <summary>
        /// Colours and image of the cell.
        /// </summary>
        public VisualModels.Common VisualModel { get; set; }

        /// <summary>
        /// Rows the cell covers; the grid draws every cell in one row.
        /// </summary>
        public int RowSpan { get; set; } = 1;

        /// <summary>
        /// Items of the cell's context menu.
        /// </summary>
        public MenuCollection ContextMenuItems { get; set; }

        /// <summary>
        /// Caller data attached to the cell.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Tool tip shown while the mouse is over the cell.
        /// </summary>
        public string ToolTipText { get; set; }

        public override string ToString()
        {
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}

namespace SourceGrid2.DataModels
{
    /// <summary>
    /// The editor of a cell value. The callers pass none, so their cells are read-only.
    /// </summary>
    public interface IDataModel
    {
    }
}

namespace SourceGrid2.VisualModels
{
    /// <summary>
    /// Colours, borders and image of a cell.
    /// </summary>
    public class Common
    {
        /// <param name="readOnly">Whether the model is shared and fixed; the callers pass false.</param>
        public Common(bool readOnly)
        {
        }

        /// <summary>
        /// Background colour (Empty: the grid's).
        /// </summary>
        public Color BackColor { get; set; }

        /// <summary>
        /// Text colour (Empty: the grid's).
        /// </summary>
        public Color ForeColor { get; set; }

        /// <summary>
        /// Background colour of a focused or selected cell (Empty: the highlight colour).
        /// </summary>
        public Color FocusBackColor { get; set; }

        /// <summary>
        /// Text colour of a focused or selected cell (Empty: the highlight text colour).
        /// </summary>
        public Color FocusForeColor { get; set; }

        /// <summary>
        /// Border of the cell.
        /// </summary>
        public RectangleBorder Border { get; set; }

        /// <summary>
        /// Border of a selected cell.
        /// </summary>
        public RectangleBorder SelectionBorder { get; set; }

        /// <summary>
        /// Border of the focused cell.
        /// </summary>
        public RectangleBorder FocusBorder { get; set; }

        /// <summary>
        /// Image drawn left of the text.
        /// </summary>
        public Image Image { get; set; }
    }
}
