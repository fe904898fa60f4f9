using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LordaRio.UI.UserControls;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The tables a related SQL search can look in, one check box row per table.
    /// </summary>
    public class SqlTableFieldsPanel : DynamicallyControlsPanel
    {
        /// <summary>A table reached through one or more foreign keys; tables are equal by id.</summary>
        public class TableId
        {
            public TableId(ulong id, string name)
            {
                Id = id;
                Name = name;
            }

            public ulong Id;
            public string Name;
            /// <summary>The referencing fields of each key that leads to the table.</summary>
            public List<List<SqlSearchController.RefKeyField>> FieldsNames = new List<List<SqlSearchController.RefKeyField>>();

            public override bool Equals(object obj)
            {
                var other = obj as TableId;
                return other != null && other.Id == Id;
            }

            public override int GetHashCode()
            {
                return Id.GetHashCode();
            }
        }

        /// <summary>True when the table the key refers to is checked.</summary>
        public bool TableIsChecked(SqlSearchController.ForeignKey fKey)
        {
            foreach (SqlTableField row in ControlsList)
            {
                if (row.Table.Id == fKey.TableId && row.IsChecked)
                {
                    return true;
                }
            }
            return false;
        }

        protected override Control CreateField(object item, EventHandler valueChanged, EventHandler checkChanged)
        {
            return new SqlTableField((TableId)item) { CheckChanged = checkChanged };
        }
    }
}
