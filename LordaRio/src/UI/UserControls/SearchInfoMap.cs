using System;
using System.Collections;
using System.Collections.Generic;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// The items found by one search, keyed by SearchItemInfo.ItemId, and the highest message
    /// index seen, from which the next incremental pass goes on.
    /// </summary>
    public class SearchInfoMap
    {
        private readonly Dictionary<int, SearchItemInfo> _items = new Dictionary<int, SearchItemInfo>();

        /// <summary>
        /// The highest message index of the items found so far.
        /// </summary>
        public ulong IndexedMessagesMaxSequenceNumber { get; set; }

        public int Count
        {
            get { return _items.Count; }
        }

        public SearchItemInfo this[int itemId]
        {
            get { return _items[itemId]; }
        }

        /// <summary>
        /// Adds the item, or replaces the one with the same ItemId.
        /// </summary>
        public void Add(SearchItemInfo info)
        {
            _items[info.ItemId] = info;
        }

        public bool Contains(int itemId)
        {
            return _items.ContainsKey(itemId);
        }

        public void Clear()
        {
            _items.Clear();
            IndexedMessagesMaxSequenceNumber = 0;
        }
    }

    /// <summary>
    /// The found items of one tree folder in the order they were found (pages are cut from this
    /// order). Adding an item twice throws.
    /// </summary>
    public class ObjIdMap : IEnumerable<ObjId>
    {
        private readonly List<ObjId> _items = new List<ObjId>();
        private readonly HashSet<Tuple<ulong, ulong, ulong>> _keys = new HashSet<Tuple<ulong, ulong, ulong>>();

        public int Count
        {
            get { return _items.Count; }
        }

        public void Add(ObjId id)
        {
            if (!_keys.Add(Tuple.Create(id.Id, id.SubId, id.RootId)))
            {
                throw new ArgumentException("The item is already in the map.");
            }
            _items.Add(id);
        }

        public IEnumerator<ObjId> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
