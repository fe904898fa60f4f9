using System;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using Control = System.Windows.Forms.Control;
using LordaRio.ServiceClasses;
using LordaRio.UI.UserControls;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The key fields of a related SQL search, one row (name and value) per key field.
    /// </summary>
    public class SqlSimpleFieldsPanel : DynamicallyControlsPanel
    {
        /// <summary>Fills each field with the item's value of the column of the same name.</summary>
        public void LoadValues(ItemInfo item)
        {
            if (item == null)
            {
                return;
            }
            foreach (SqlSimpleField row in ControlsList)
            {
                var field = item.Data.Find(f => string.Equals(f.Name, row.FieldKey.Name, StringComparison.OrdinalIgnoreCase));
                if (field != null)
                {
                    row.Value = StringEscaper.EscapeString(field.Text);
                }
            }
        }

        /// <summary>The value entered for the key field's source field; empty when it has no row.</summary>
        public string GetFieldValue(SqlSearchController.RefKeyField field)
        {
            foreach (SqlSimpleField row in ControlsList)
            {
                if (row.FieldKey.Id == field.SourceField.Id)
                {
                    return row.Value;
                }
            }
            return string.Empty;
        }

        protected override Control CreateField(object item, EventHandler valueChanged, EventHandler checkChanged)
        {
            return new SqlSimpleField(((SqlSearchController.RefKeyField)item).SourceField) { ValueChanged = valueChanged };
        }
    }
}
