using System.Windows.Forms;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// A row of the item list. It wraps the engine's ItemInfo; UGList fills the sub-items from its
    /// fields. The row has a check box when its first field is the check field.
    /// </summary>
    public class UGListItem : ListViewItem
    {
        /// <summary>A blank row (the list's placeholder row).</summary>
        public UGListItem()
        {
        }

        public UGListItem(ItemInfo info)
        {
            ItemInfo = info;
        }

        public ItemInfo ItemInfo { get; set; }

        public bool HasCheckBox => ItemInfo != null && ItemInfo.Data.Count > 0 && ItemInfo.Data[0].HasCheck;

        /// <summary>Sets the check of the row and of its item together.</summary>
        public void SetChecked(bool value)
        {
            if (ItemInfo != null)
            {
                ItemInfo.Checked = value;
            }
            Checked = value;
        }
    }
}
