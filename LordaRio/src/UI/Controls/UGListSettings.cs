using System.Collections.Generic;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The saved order, width and visibility of one list column. Zero width or display index means
    /// "not saved".
    /// </summary>
    public class ColumnSettings
    {
        public ColumnSettings(string columnName)
        {
            ColumnName = columnName;
            Visible = true;
        }

        public ColumnSettings(string columnName, int displayIndex, int width, bool visible)
        {
            ColumnName = columnName;
            DisplayIndex = displayIndex;
            Width = width;
            Visible = visible;
        }

        public string ColumnName { get; set; }
        public int DisplayIndex { get; set; }
        public int Width { get; set; }
        public bool Visible { get; set; }
    }

    /// <summary>
    /// The saved column settings of one node type (the node's icon id).
    /// </summary>
    public class NodeSettings
    {
        public NodeSettings(int nodeTypeId)
        {
            NodeTypeId = nodeTypeId;
        }

        public int NodeTypeId { get; private set; }

        public List<ColumnSettings> ColumnsSettings { get; } = new List<ColumnSettings>();
    }
}
