// Stand-in for the recovery engine's client library (AsyncClient): a list row (a message or a
// table row) and its cells.
using System;
using System.Collections.Generic;
using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>One list row: a message or a table row.</summary>
    public class ItemInfo
    {
        /// <summary>The item; Parent is its folder, table or search node.</summary>
        public ObjectInfo Description = new ObjectInfo();
        /// <summary>The cells; the first item's names are the column headers.</summary>
        public List<Field> Data = new List<Field>();
        public bool Checked;
        public ObjectSourcesTypes ObjectSource;
        public int SearchId;
        public string ToolTipText;
    }

    /// <summary>A table cell.</summary>
    public class SimpleField
    {
        public string Text = "";
        /// <summary>Icon index, when <see cref="HasIcon"/>.</summary>
        public int Icon;

        public virtual bool HasIcon => false;
    }

    /// <summary>A list column and its cell value; the Has* values follow the <see cref="FieldType"/> flags in Type.</summary>
    public class Field : SimpleField
    {
        public string Name;
        /// <summary><see cref="FieldType"/> flags.</summary>
        public int Type;
        public int Digit;
        public DateTime Time;
        public bool IsCheckable;
        public int CheckState;
        /// <summary>Header image; -1 is a text header.</summary>
        public int ColumnImageIndex = -1;
        /// <summary>The field types to sort the column by, in order.</summary>
        public List<int> ColumnMask = new List<int>();
        public bool HasDefaultSort;
        public bool HasReverseSort;

        public override bool HasIcon => Has(FieldType.Icon);

        public bool HasText => Has(FieldType.Text);

        public bool HasTime => Has(FieldType.Time);

        public bool HasCheck => Has(FieldType.Check);

        private bool Has(FieldType type) => (Type & (int)type) != 0;
    }
}
