using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LordaRio.UI.Common;

namespace orui_classic.src.WELVATOR.UserControls;

/// <summary>
/// The filter strip above the item list and above the preview: a close button, the filter text,
/// the column chooser ("where: column"), the find/filter button, the "select filtered items"
/// check box and a loading spinner. It lays them out on one, two or four lines, as the width
/// allows.
/// </summary>
public class FilterPanel : UserControl
{
    public enum DrawBorderType
    {
        None,
        Top,
        Bottom
    }

    private const int Gap = 4;
    private const int TextMinWidth = 120;
    private const string ResourcePath = "App/Strings/FilterPanel/";

    public readonly TextBox FilterText = new TextBox();
    public readonly ComboBox FilterColumns = new ComboBox();
    public readonly CheckBox FilterCheckBox = new CheckBox();
    public readonly Button FilterButton = new Button();
    public readonly Button btCloseFilter = new Button();
    public readonly PictureBox LoadingCircle = new PictureBox();

    private readonly ToolTip _toolTip = new ToolTip();
    private int _linesCount = 1;
    private bool _columnsBoxVisible = true;
    private bool _selectFilteredItemsBoxVisible = true;
    private string _filterColumnsText = string.Empty;

    public FilterPanel()
    {
        btCloseFilter.Text = "×";
        btCloseFilter.FlatStyle = FlatStyle.Flat;
        btCloseFilter.FlatAppearance.BorderSize = 0;
        btCloseFilter.Size = new Size(22, 22);
        btCloseFilter.TabStop = false;
        FilterColumns.DropDownStyle = ComboBoxStyle.DropDownList;
        FilterColumns.DrawMode = DrawMode.OwnerDrawFixed;
        FilterColumns.Width = 150;
        FilterColumns.DrawItem += FilterColumns_DrawItem;
        FilterButton.AutoSize = true;
        FilterCheckBox.AutoSize = true;
        FilterCheckBox.ThreeState = true;
        LoadingCircle.Size = new Size(16, 16);
        LoadingCircle.SizeMode = PictureBoxSizeMode.CenterImage;
        LoadingCircle.Visible = false;
        // Shown with the panel by its owner. Mono gives a shown text box its window at once, and one
        // made before the panel's own window stays outside the panel, unseen.
        FilterText.Visible = false;
        FilterText.KeyDown += FilterText_KeyDown;
        Controls.AddRange(new Control[] { btCloseFilter, FilterText, FilterColumns, FilterButton, FilterCheckBox, LoadingCircle });
        DrawBorder = DrawBorderType.Top;
        LayoutLines();
    }

    #region Properties

    /// <summary>The column chooser entry for "all columns".</summary>
    public string AllText { get; private set; } = "All";

    /// <summary>The text before the chosen column in the column chooser.</summary>
    public string WhereText { get; private set; } = "Where:";

    /// <summary>The column shown in the closed column chooser.</summary>
    public string FilterColumnsText
    {
        get { return _filterColumnsText; }
        set
        {
            _filterColumnsText = value ?? string.Empty;
            FilterColumns.Invalidate();
        }
    }

    public string FilterButtonText
    {
        set { FilterButton.Text = value; }
    }

    /// <summary>Set while the panel changes the check box itself; its handlers then do nothing.</summary>
    public bool SkipFilterCheckBoxCheckChange { get; set; }

    /// <summary>When set, Enter in the filter text clicks the filter button.</summary>
    public bool ClickButtonWhenEnterPressed { get; set; }

    public bool ColumnsBoxVisible
    {
        get { return _columnsBoxVisible; }
        set
        {
            _columnsBoxVisible = FilterColumns.Visible = value;
            LayoutLines();
        }
    }

    public bool SelectFilteredItemsBoxVisible
    {
        get { return _selectFilteredItemsBoxVisible; }
        set
        {
            _selectFilteredItemsBoxVisible = FilterCheckBox.Visible = value;
            LayoutLines();
        }
    }

    /// <summary>The edge on which the panel draws its border line.</summary>
    public DrawBorderType DrawBorder { get; set; }

    public int FilterTextLocationY => FilterText.Top;

    /// <summary>The width that fits every part on one line.</summary>
    public int FilterPanelFullWidth => RowWidth(GetLines(1).SelectMany(l => l));

    /// <summary>The width that fits the parts on two lines.</summary>
    public int FilterPanelTwoLinesWidth => GetLines(2).Max(l => RowWidth(l));

    #endregion

    #region Methods

    /// <summary>Reads the texts of the current language.</summary>
    public void InitializeStrings()
    {
        AllText = ProductManager.ReadResourceDefault(ResourcePath + "All", AllText);
        WhereText = ProductManager.ReadResourceDefault(ResourcePath + "Where", WhereText);
        FilterCheckBox.Text = ProductManager.ReadResource(ResourcePath + "SelectFiltered");
        _toolTip.SetToolTip(btCloseFilter, ProductManager.ReadResource(ResourcePath + "Close"));
        LayoutLines();
    }

    /// <summary>Lays the parts out on 1, 2 or 4 lines and sets the panel height to fit.</summary>
    public void SetLinesCount(int count)
    {
        _linesCount = count;
        LayoutLines();
    }

    /// <summary>The width the column chooser needs for its widest entry and its drop-down button.</summary>
    public int GetMaxFilterItemsWidth()
    {
        var widest = FilterColumns.Items.Cast<object>().Select(i => TextRenderer.MeasureText(i.ToString(), FilterColumns.Font).Width)
            .DefaultIfEmpty(0).Max();
        return widest + SystemInformation.VerticalScrollBarWidth;
    }

    /// <summary>
    /// Shows a list check state (0 unchecked, 1 checked, 2 mixed) without acting on the items. The
    /// list reports it from the thread that adds its items; the box is set on its own thread.
    /// </summary>
    public void ChangeSelectCheckBoxState(int state)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new MethodInvoker(() => ChangeSelectCheckBoxState(state)));
            return;
        }
        SkipFilterCheckBoxCheckChange = true;
        FilterCheckBox.CheckState = state == 1 ? CheckState.Checked : state == 2 ? CheckState.Indeterminate : CheckState.Unchecked;
        SkipFilterCheckBoxCheckChange = false;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutLines();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (DrawBorder != DrawBorderType.None)
        {
            var y = DrawBorder == DrawBorderType.Top ? 0 : Height - 1;
            e.Graphics.DrawLine(SystemPens.ControlDark, 0, y, Width, y);
        }
    }

    private void FilterText_KeyDown(object sender, KeyEventArgs e)
    {
        if (ClickButtonWhenEnterPressed && e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            FilterButton.PerformClick();
        }
    }

    private void FilterColumns_DrawItem(object sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // The closed box shows "where: column"; the open list shows the entries themselves.
        var text = e.Index < 0 || (e.State & DrawItemState.ComboBoxEdit) != 0
            ? WhereText + " " + _filterColumnsText
            : FilterColumns.Items[e.Index].ToString();
        TextRenderer.DrawText(e.Graphics, text, e.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>The parts on each line: the filter text always begins the first line.</summary>
    private List<List<Control>> GetLines(int count)
    {
        var parts = new List<Control> { btCloseFilter, FilterText, FilterColumns, FilterButton, FilterCheckBox, LoadingCircle }
            .Where(c => (c != FilterColumns || _columnsBoxVisible) && (c != FilterCheckBox || _selectFilteredItemsBoxVisible)).ToList();
        if (count == 1)
        {
            return new List<List<Control>> { parts };
        }
        var first = parts.TakeWhile(c => c != FilterButton).ToList();
        var rest = parts.Skip(first.Count).ToList();
        if (count == 2)
        {
            return new List<List<Control>> { first, rest };
        }
        var lines = new List<List<Control>> { first.Where(c => c != FilterColumns).ToList() };
        if (first.Contains(FilterColumns))
        {
            lines.Add(new List<Control> { FilterColumns });
        }
        lines.Add(new List<Control> { FilterButton });
        lines.Add(rest.Where(c => c != FilterButton).ToList());
        return lines.Where(l => l.Count > 0).ToList();
    }

    private int RowWidth(IEnumerable<Control> row)
    {
        return row.Sum(c => (c == FilterText ? TextMinWidth : c.Width) + Gap) + Gap;
    }

    private void LayoutLines()
    {
        var rowHeight = Math.Max(FilterText.Height, FilterColumns.Height) + Gap;
        var y = Gap / 2;
        foreach (var line in GetLines(_linesCount))
        {
            var x = Gap;
            var textWidth = Math.Max(TextMinWidth, Width - RowWidth(line) + TextMinWidth);
            foreach (var part in line)
            {
                part.Location = new Point(x, y + (rowHeight - part.Height) / 2);
                if (part == FilterText)
                {
                    part.Width = textWidth;
                }
                x += part.Width + Gap;
            }
            y += rowHeight;
        }
        Height = y + Gap / 2;
        Invalidate();
    }

    #endregion
}
