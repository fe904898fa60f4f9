using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The rows of the item list that sits beside a tree (the nearest UGList found by walking up
    /// from the tree); a snapshot taken when the collection is made.
    /// </summary>
    public class ItemCollection : IEnumerable<ListViewItem>
    {
        private readonly List<ListViewItem> _items = new List<ListViewItem>();

        public ItemCollection(UGTree tree)
        {
            for (var parent = tree.Parent; parent != null; parent = parent.Parent)
            {
                var list = FindList(parent);
                if (list != null)
                {
                    _items.AddRange(list.ListItems);
                    return;
                }
            }
        }

        public IEnumerator<ListViewItem> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static UGList FindList(Control control)
        {
            return control as UGList ?? control.Controls.Cast<Control>().Select(FindList).FirstOrDefault(l => l != null);
        }
    }
}
