using System.Drawing;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.ServiceClasses;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A row of the SQL export grid: the source object (name and icon), the name it is exported
    /// under (editable), its status (text and icon) and the remove link. The status text follows
    /// the row's flags: an error tells an invalid name, a name given twice, or an object that
    /// already exists; success tells an object that will be created, or one found in the
    /// destination (original export).
    /// </summary>
    public class CustomDataGridViewRow : DataGridViewRow
    {
        #region Texts and colours (set by the export form)

        public static string SourceTableFoundText;
        public static string TableWillBeCreatedText;
        public static string TableExistsText;
        public static string InvalidTableNameText;
        public static string HasSameNameTableText;
        public static string ObjectExistsText;
        public static string ObjectWillBeCreatedText;
        public static string InvalidObjectNameText;
        public static string HasSameNameObjectText;
        public static string RemoveText;

        public static Color ErrorColor = Color.Red;
        public static Color NormalColor = SystemColors.WindowText;

        #endregion

        public enum TableStatuses
        {
            Error,
            Success,
            SuccessLock
        }

        private UGController _controller;
        private int _nameIndex;
        private int _newNameIndex = 1;
        private int _statusIndex = 2;
        private int _removeIndex = 3;
        private TableStatuses _status;

        /// <summary>The tree node of the exported table or object.</summary>
        public UGTreeNode TableNode { get; set; }

        /// <summary>True when the exported name is the name found in the destination (original export).</summary>
        public bool IsOriginal { get; private set; }

        public bool IsOriginalDifferentName { get; set; }
        public bool InvalidObjectName { get; set; }
        public bool ObjectNameAlreadyDefinded { get; set; }

        public bool IsTableOrSearch => UGTree.NodeIsTableOrSearch(TableNode);

        /// <summary>The name the object is exported under.</summary>
        public string Value
        {
            get { return Cells[_newNameIndex].Value as string; }
            set
            {
                Cells[_newNameIndex].Value = value;
                IsOriginal = false;
            }
        }

        /// <summary>Setting the status writes its text and icon and colours the exported name.</summary>
        public TableStatuses Status
        {
            get { return _status; }
            set
            {
                _status = value;
                var statusCell = Cells[_statusIndex];
                statusCell.Value = GetStatusText();
                var imageCell = statusCell as TextAndImageCell;
                if (imageCell != null)
                {
                    imageCell.Image = value == TableStatuses.Error ? Images.StatusError : Images.StatusOk;
                }
                Cells[_newNameIndex].Style.ForeColor = value == TableStatuses.Error ? ErrorColor : NormalColor;
            }
        }

        public void SetController(UGController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Takes the grid's column indexes and, for a row not yet in a grid, creates its cells.
        /// </summary>
        public void InitializeColumnsIndexes(int name, int newName, int status, int remove)
        {
            _nameIndex = name;
            _newNameIndex = newName;
            _statusIndex = status;
            _removeIndex = remove;
            if (Cells.Count == 0)
            {
                var count = System.Math.Max(System.Math.Max(name, newName), System.Math.Max(status, remove)) + 1;
                for (var i = 0; i < count; i++)
                {
                    Cells.Add(i == name || i == status ? new TextAndImageCell()
                        : i == remove ? new DataGridViewLinkCell() : new DataGridViewTextBoxCell());
                }
            }
            Cells[_removeIndex].Value = RemoveText;
        }

        /// <summary>Shows the source name with the node's tree icon.</summary>
        public void SetTableName(string name)
        {
            Cells[_nameIndex].Value = name;
            var imageCell = Cells[_nameIndex] as TextAndImageCell;
            if (imageCell != null && _controller != null && TableNode != null)
            {
                imageCell.Image = _controller.Request(UGCommand.GetNodeIcon, TableNode, ControlOwned.Source.ToString()) as Image;
            }
        }

        /// <summary>Sets the name found in the destination; the row is then an original export.</summary>
        public void SetOriginalValue(string value)
        {
            Value = value;
            IsOriginal = true;
        }

        /// <summary>Lets the user edit the exported name and remove the row, or not.</summary>
        public void Enable(bool enable)
        {
            Cells[_newNameIndex].ReadOnly = !enable;
            Cells[_removeIndex].ReadOnly = !enable;
            Cells[_newNameIndex].Style.BackColor = enable ? SystemColors.Window : SystemColors.Control;
        }

        private string GetStatusText()
        {
            var table = IsTableOrSearch;
            switch (_status)
            {
                case TableStatuses.Error:
                    if (InvalidObjectName)
                    {
                        return table ? InvalidTableNameText : InvalidObjectNameText;
                    }
                    if (ObjectNameAlreadyDefinded)
                    {
                        return table ? HasSameNameTableText : HasSameNameObjectText;
                    }
                    return table ? TableExistsText : ObjectExistsText;
                case TableStatuses.SuccessLock:
                    return table ? SourceTableFoundText : ObjectExistsText;
                default:
                    if (IsOriginalDifferentName)
                    {
                        return table ? SourceTableFoundText : ObjectExistsText;
                    }
                    return table ? TableWillBeCreatedText : ObjectWillBeCreatedText;
            }
        }
    }
}
