// Stand-in for the SourceGrid2 grid library (the Grid control): a painted grid of cells with
// focus, row selection, cell tool tips and context menus, keyboard moves, Ctrl+C and a vertical
// scroll bar. Only the members that the attachment list of the message preview uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SourceGrid2.Cells;
using SourceGrid2.Cells.Real;

namespace SourceGrid2
{
    /// <summary>
    /// A grid of cells drawn by the control itself.
    /// </summary>
    public class Grid : UserControl
    {
        #region Fields

        private const int CellPadding = 2;

        private Cell[,] _cells = new Cell[0, 0];
        private int[] _rowHeights = new int[0];
        private int[] _columnWidths = new int[0];
        private Position _focus = Position.Empty;
        private Cell _toolTipCell;
        private readonly ToolTip _toolTip = new ToolTip();

        #endregion

        public Grid()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                     | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            VScrollBar = new VScrollBar { Dock = DockStyle.Right, Visible = false, Minimum = 0 };
            VScrollBar.ValueChanged += VScrollBar_ValueChanged;
            Controls.Add(VScrollBar);
            Selection = new SelectionInfo(this);
            Rows = new RowsInfo(this);
            AutoSizeMinHeight = 10;
            AutoSizeMinWidth = 10;
            SpecialKeys = GridSpecialKeys.Ctrl_C | GridSpecialKeys.Arrows | GridSpecialKeys.Enter;
        }

        #region Events

        /// <summary>
        /// Raised before a cell gets the focus.
        /// </summary>
        public event EventHandler<PositionCancelEventArgs> CellGotFocus;

        /// <summary>
        /// Raised when the vertical scroll position changes.
        /// </summary>
        public event EventHandler<ScrollPositionChangedEventArgs> VScrollPositionChanged;

        #endregion

        #region Properties

        /// <summary>
        /// The cell at a row and column (null: an empty position).
        /// </summary>
        public Cell this[int row, int col]
        {
            get { return _cells[row, col]; }
            set
            {
                _cells[row, col] = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Number of columns.
        /// </summary>
        public int ColumnsCount => _cells.GetLength(1);

        /// <summary>
        /// The rows of the grid.
        /// </summary>
        public RowsInfo Rows { get; }

        /// <summary>
        /// The selected positions.
        /// </summary>
        public SelectionInfo Selection { get; }

        /// <summary>
        /// The cell that has the focus, or null.
        /// </summary>
        public ICell FocusCell => CellAt(_focus);

        /// <summary>
        /// The cell under the mouse, or null.
        /// </summary>
        public ICell MouseCell { get; private set; }

        /// <summary>
        /// Smallest row height used by AutoSizeAll and for new rows.
        /// </summary>
        public int AutoSizeMinHeight { get; set; }

        /// <summary>
        /// Smallest column width used by AutoSizeAll and for new columns.
        /// </summary>
        public int AutoSizeMinWidth { get; set; }

        /// <summary>
        /// Whether the columns are stretched to the client width whenever it changes.
        /// </summary>
        public bool AutoStretchColumnsToFitWidth { get; set; }

        /// <summary>
        /// Whether the rows are stretched to the client height; the callers keep it off.
        /// </summary>
        public bool AutoStretchRowsToFitHeight { get; set; }

        /// <summary>
        /// Whether the caller sorts; this grid never sorts by itself.
        /// </summary>
        public bool CustomSort { get; set; }

        /// <summary>
        /// Whether cells show their tool tip text.
        /// </summary>
        public bool GridToolTipActive { get; set; }

        /// <summary>
        /// Which context menu a right click shows.
        /// </summary>
        public ContextMenuStyle ContextMenuStyle { get; set; }

        /// <summary>
        /// How the focus is marked.
        /// </summary>
        public FocusStyle FocusStyle { get; set; }

        /// <summary>
        /// Keys that the grid handles itself.
        /// </summary>
        public GridSpecialKeys SpecialKeys { get; set; }

        /// <summary>
        /// The vertical scroll bar; its Value is the scroll offset in pixels.
        /// </summary>
        public VScrollBar VScrollBar { get; }

        /// <summary>
        /// Whether the vertical scroll bar stays hidden even when the rows do not fit.
        /// </summary>
        public bool VScrollHidden { get; set; }

        /// <summary>
        /// Whether focusing a cell scrolls horizontally; the grid has no horizontal scrolling.
        /// </summary>
        public bool ChangeHScrollPosWhenCellFocused { get; set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Sets the number of rows and columns; cells inside both sizes are kept.
        /// </summary>
        public void Redim(int rows, int cols)
        {
            var cells = new Cell[rows, cols];
            for (var r = 0; r < Math.Min(rows, _cells.GetLength(0)); r++)
            {
                for (var c = 0; c < Math.Min(cols, ColumnsCount); c++)
                {
                    cells[r, c] = _cells[r, c];
                }
            }
            _cells = cells;
            _rowHeights = Extend(_rowHeights, rows, AutoSizeMinHeight);
            _columnWidths = Extend(_columnWidths, cols, AutoSizeMinWidth);
            if (CellAt(_focus) == null)
            {
                _focus = Position.Empty;
            }
            Selection.RemoveOutside(rows, cols);
            UpdateScrollBar();
            Invalidate();
        }

        /// <summary>
        /// Fits every row to its text and image and every column to its widest cell.
        /// </summary>
        public void AutoSizeAll()
        {
            for (var r = 0; r < _rowHeights.Length; r++)
            {
                _rowHeights[r] = AutoSizeMinHeight;
            }
            for (var c = 0; c < _columnWidths.Length; c++)
            {
                _columnWidths[c] = AutoSizeMinWidth;
            }
            for (var r = 0; r < _rowHeights.Length; r++)
            {
                for (var c = 0; c < _columnWidths.Length; c++)
                {
                    var cell = _cells[r, c];
                    if (cell == null)
                    {
                        continue;
                    }
                    var size = TextRenderer.MeasureText(cell.ToString(), Font);
                    var image = cell.VisualModel?.Image;
                    var width = size.Width + 2 * CellPadding + (image != null ? image.Width + CellPadding : 0);
                    var height = Math.Max(size.Height, image != null ? image.Height : 0) + 2 * CellPadding;
                    _columnWidths[c] = Math.Max(_columnWidths[c], width);
                    _rowHeights[r] = Math.Max(_rowHeights[r], height);
                }
            }
            UpdateScrollBar();
            Invalidate();
        }

        /// <summary>
        /// Widens the columns evenly until they fill the client width.
        /// </summary>
        public void StretchColumnsToFitWidth()
        {
            var free = CellsWidth - _columnWidths.Sum();
            if (free <= 0 || _columnWidths.Length == 0)
            {
                return;
            }
            for (var c = 0; c < _columnWidths.Length; c++)
            {
                _columnWidths[c] += free / _columnWidths.Length + (c < free % _columnWidths.Length ? 1 : 0);
            }
            Invalidate();
        }

        /// <summary>
        /// The position at a client point, or Position.Empty.
        /// </summary>
        public Position PositionAtPoint(Point point)
        {
            var row = IndexAt(_rowHeights, point.Y + VScrollBar.Value);
            var col = IndexAt(_columnWidths, point.X);
            return row < 0 || col < 0 ? Position.Empty : new Position(row, col);
        }

        /// <summary>
        /// Moves the focus to a cell and selects it; null or an empty position clears the focus.
        /// Returns false when there is no cell there or a CellGotFocus handler cancels.
        /// </summary>
        public bool SetFocusCell(Position? position)
        {
            if (position == null)
            {
                _focus = Position.Empty;
                Invalidate();
                return true;
            }
            var cell = CellAt(position.Value);
            if (cell == null)
            {
                return false;
            }
            var args = new PositionCancelEventArgs(position.Value, cell);
            CellGotFocus?.Invoke(this, args);
            if (args.Cancel)
            {
                return false;
            }
            _focus = position.Value;
            Selection.Clear();
            Selection.Add(_focus);
            EnsureVisible(_focus.Row);
            return true;
        }

        /// <summary>
        /// Gives the keyboard focus to the cells.
        /// </summary>
        public void SetFocusOnCells()
        {
            Focus();
        }

        /// <summary>
        /// Repaints all cells.
        /// </summary>
        public void InvalidateCells()
        {
            Invalidate();
        }

        #endregion

        #region Painting and input

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var y = -VScrollBar.Value;
            for (var r = 0; r < _rowHeights.Length && y < ClientSize.Height; y += _rowHeights[r], r++)
            {
                if (y + _rowHeights[r] <= 0)
                {
                    continue;
                }
                var x = 0;
                for (var c = 0; c < _columnWidths.Length; x += _columnWidths[c], c++)
                {
                    var cell = _cells[r, c];
                    if (cell != null)
                    {
                        var marked = _focus.Row == r && _focus.Column == c || Selection.Contains(new Position(r, c));
                        PaintCell(e.Graphics, cell, new Rectangle(x, y, _columnWidths[c], _rowHeights[r]), marked);
                    }
                }
            }
        }

        private void PaintCell(Graphics graphics, Cell cell, Rectangle bounds, bool marked)
        {
            var model = cell.VisualModel ?? new VisualModels.Common(false);
            var back = marked ? Pick(model.FocusBackColor, SystemColors.Highlight) : Pick(model.BackColor, BackColor);
            var fore = marked ? Pick(model.FocusForeColor, SystemColors.HighlightText) : Pick(model.ForeColor, ForeColor);
            using (var brush = new SolidBrush(back))
            {
                graphics.FillRectangle(brush, bounds);
            }
            var textBounds = Rectangle.Inflate(bounds, -CellPadding, 0);
            if (model.Image != null)
            {
                graphics.DrawImage(model.Image, textBounds.X, bounds.Y + (bounds.Height - model.Image.Height) / 2,
                    model.Image.Width, model.Image.Height);
                textBounds.X += model.Image.Width + CellPadding;
                textBounds.Width -= model.Image.Width + CellPadding;
            }
            TextRenderer.DrawText(graphics, cell.ToString(), Font, textBounds, fore,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            MouseCell = CellAt(PositionAtPoint(e.Location));
            var cell = MouseCell as Cell;
            if (GridToolTipActive && cell != _toolTipCell)
            {
                _toolTipCell = cell;
                _toolTip.SetToolTip(this, cell?.ToolTipText);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            MouseCell = null;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            var position = PositionAtPoint(e.Location);
            var cell = CellAt(position);
            if (cell == null)
            {
                return;
            }
            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Control) == Keys.Control)
            {
                Selection.Toggle(position);
            }
            else if (e.Button == MouseButtons.Left || !Selection.Contains(position))
            {
                SetFocusCell(position);
            }
            if (e.Button == MouseButtons.Right && ContextMenuStyle == ContextMenuStyle.CellContextMenu
                && cell.ContextMenuItems != null && cell.ContextMenuItems.Count > 0)
            {
                new ContextMenu(cell.ContextMenuItems.ToArray()).Show(this, e.Location);
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            SetScrollValue(VScrollBar.Value - e.Delta / 120 * 3 * Math.Max(1, AutoSizeMinHeight));
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            if ((SpecialKeys & GridSpecialKeys.Arrows) != 0 && (key == Keys.Up || key == Keys.Down))
            {
                return true;
            }
            return (SpecialKeys & GridSpecialKeys.Enter) != 0 && key == Keys.Enter || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if ((SpecialKeys & GridSpecialKeys.Arrows) != 0 && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))
            {
                var step = e.KeyCode == Keys.Up ? -1 : 1;
                var column = Math.Max(0, _focus.Column);
                for (var r = _focus.Row + step; r >= 0 && r < _rowHeights.Length; r += step)
                {
                    if (SetFocusCell(new Position(r, column)))
                    {
                        break;
                    }
                }
                e.Handled = true;
            }
            else if ((SpecialKeys & GridSpecialKeys.Ctrl_C) != 0 && e.Control && e.KeyCode == Keys.C)
            {
                var text = string.Join(Environment.NewLine, Selection.GetCells().Select(c => c.ToString()));
                if (text.Length > 0)
                {
                    Clipboard.SetText(text);
                }
                e.Handled = true;
            }
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            UpdateScrollBar();
            if (AutoStretchColumnsToFitWidth)
            {
                StretchColumnsToFitWidth();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Helpers

        private int CellsWidth => ClientSize.Width - (VScrollBar.Visible ? VScrollBar.Width : 0);

        private Cell CellAt(Position position)
        {
            return position.Row >= 0 && position.Row < _cells.GetLength(0) && position.Column >= 0
                   && position.Column < ColumnsCount
                ? _cells[position.Row, position.Column]
                : null;
        }

        private static int IndexAt(int[] sizes, int offset)
        {
            for (var i = 0; i < sizes.Length && offset >= 0; i++)
            {
                if (offset < sizes[i])
                {
                    return i;
                }
                offset -= sizes[i];
            }
            return -1;
        }

        private static int[] Extend(int[] sizes, int length, int fill)
        {
            var result = new int[length];
            for (var i = 0; i < length; i++)
            {
                result[i] = i < sizes.Length ? sizes[i] : fill;
            }
            return result;
        }

        private static Color Pick(Color color, Color fallback)
        {
            return color.IsEmpty ? fallback : color;
        }

        private void UpdateScrollBar()
        {
            var total = _rowHeights.Sum();
            var page = Math.Max(1, ClientSize.Height);
            VScrollBar.Maximum = Math.Max(0, total - 1);
            VScrollBar.LargeChange = page;
            VScrollBar.SmallChange = Math.Max(1, AutoSizeMinHeight);
            VScrollBar.Visible = !VScrollHidden && total > page;
            SetScrollValue(VScrollBar.Value);
        }

        private void SetScrollValue(int value)
        {
            var max = Math.Max(0, VScrollBar.Maximum - VScrollBar.LargeChange + 1);
            VScrollBar.Value = Math.Max(0, Math.Min(max, value));
        }

        private void EnsureVisible(int row)
        {
            var top = _rowHeights.Take(row).Sum();
            if (top < VScrollBar.Value)
            {
                SetScrollValue(top);
            }
            else if (top + _rowHeights[row] > VScrollBar.Value + ClientSize.Height)
            {
                SetScrollValue(top + _rowHeights[row] - ClientSize.Height);
            }
            Invalidate();
        }

        private void VScrollBar_ValueChanged(object sender, EventArgs e)
        {
            Invalidate();
            VScrollPositionChanged?.Invoke(this, new ScrollPositionChangedEventArgs());
        }

        #endregion

        #region Nested types

        /// <summary>
        /// The rows of a grid.
        /// </summary>
        public class RowsInfo
        {
            internal RowsInfo(Grid grid)
            {
                Grid = grid;
            }

            /// <summary>
            /// The grid the rows belong to.
            /// </summary>
            public Grid Grid { get; }
        }

        /// <summary>
        /// The selected positions of a grid.
        /// </summary>
        public class SelectionInfo
        {
            private readonly Grid _grid;
            private readonly List<Position> _positions = new List<Position>();

            internal SelectionInfo(Grid grid)
            {
                _grid = grid;
            }

            /// <summary>
            /// Number of selected positions.
            /// </summary>
            public int Count => _positions.Count;

            /// <summary>
            /// The rows that hold a selected position.
            /// </summary>
            public int[] SelectedRows => _positions.Select(p => p.Row).Distinct().ToArray();

            /// <summary>
            /// The cells at the selected positions.
            /// </summary>
            public ICellVirtual[] GetCells()
            {
                return _positions.Select(p => _grid.CellAt(p)).Where(c => c != null).ToArray<ICellVirtual>();
            }

            /// <summary>
            /// Whether a position is selected.
            /// </summary>
            public bool Contains(Position position)
            {
                return _positions.Contains(position);
            }

            /// <summary>
            /// Selects a position that holds a cell.
            /// </summary>
            public void Add(Position position)
            {
                if (_grid.CellAt(position) != null && !_positions.Contains(position))
                {
                    _positions.Add(position);
                    _grid.Invalidate();
                }
            }

            /// <summary>
            /// Clears the selection.
            /// </summary>
            public void Clear()
            {
                _positions.Clear();
                _grid.Invalidate();
            }

            internal void Toggle(Position position)
            {
                if (!_positions.Remove(position))
                {
                    Add(position);
                }
                _grid.Invalidate();
            }

            internal void RemoveOutside(int rows, int cols)
            {
                _positions.RemoveAll(p => p.Row >= rows || p.Column >= cols);
            }
        }

        #endregion
    }
}
