using System;
using System.Collections.Generic;
using System.Windows.Forms;
using orui_classic.src.WELVATOR.UGControls;
using LordaRio.UI.UserForms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The list of files found on disk. It keeps every found item and shows only those whose
    /// file name matches the chosen file-type filter.
    /// </summary>
    public class FileSearchListView : CommonListView
    {
        private readonly FilteredItemCollection _items;

        public FileSearchListView()
        {
            _items = new FilteredItemCollection(this);
        }

        /// <summary>Raised when the shown items changed (added, cleared or filtered).</summary>
        public event EventHandler VisibleItemsCollectionChanged;

        /// <summary>All found items; Add, Clear and the filter act on the shown items too.</summary>
        public new FilteredItemCollection Items => _items;

        private void OnVisibleItemsCollectionChanged()
        {
            VisibleItemsCollectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The found items of a <see cref="FileSearchListView"/> and the filter over them.</summary>
        public class FilteredItemCollection
        {
            private readonly FileSearchListView _owner;
            private readonly List<ListViewItem> _allItems = new List<ListViewItem>();
            private FilterDescription _filter;

            internal FilteredItemCollection(FileSearchListView owner)
            {
                _owner = owner;
            }

            /// <summary>Found items, shown or not.</summary>
            public int Count => _allItems.Count;

            public void Add(ListViewItem item)
            {
                _allItems.Add(item);
                if (Matches(item))
                {
                    _owner.BaseItems.Add(item);
                    _owner.OnVisibleItemsCollectionChanged();
                }
            }

            public void Clear()
            {
                _allItems.Clear();
                _owner.BaseItems.Clear();
                _owner.OnVisibleItemsCollectionChanged();
            }

            /// <summary>Shows only the items whose file name matches the filter.</summary>
            public void SetFilter(FilterDescription filter)
            {
                _filter = filter;
                Refill();
            }

            /// <summary>Shows every found item.</summary>
            public void ClearFilter()
            {
                _filter = null;
                Refill();
            }

            private bool Matches(ListViewItem item)
            {
                if (_filter == null)
                {
                    return true;
                }
                var found = item as FoundListViewItem;
                return _filter.IsMatch(found != null ? found.FullPath : item.Text);
            }

            private void Refill()
            {
                _owner.BeginUpdate();
                _owner.BaseItems.Clear();
                foreach (var item in _allItems)
                {
                    if (Matches(item))
                    {
                        _owner.BaseItems.Add(item);
                    }
                }
                _owner.EndUpdate();
                _owner.OnVisibleItemsCollectionChanged();
            }
        }

        private ListViewItemCollection BaseItems => base.Items;
    }
}
