using System.Collections;
using System.Collections.Generic;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The node cache of a tree: its nodes by key (Id, RootId, SubId). Safe for the engine
    /// threads that add nodes while the UI reads them; enumeration works on a snapshot.
    /// </summary>
    public class NodeMap : IEnumerable<UGTreeNode>
    {
        private readonly Dictionary<DataId, UGTreeNode> _nodes = new Dictionary<DataId, UGTreeNode>();

        /// <summary>Adds the node under its own key; a node already cached under the key is replaced.</summary>
        public void Add(UGTreeNode node)
        {
            lock (_nodes)
            {
                _nodes[node.NodeId] = node;
            }
        }

        public bool Remove(DataId key)
        {
            lock (_nodes)
            {
                return _nodes.Remove(key);
            }
        }

        public bool Contains(DataId key)
        {
            lock (_nodes)
            {
                return _nodes.ContainsKey(key);
            }
        }

        /// <summary>The node cached under the key, or null.</summary>
        public UGTreeNode this[DataId key]
        {
            get
            {
                lock (_nodes)
                {
                    UGTreeNode node;
                    return _nodes.TryGetValue(key, out node) ? node : null;
                }
            }
        }

        public IEnumerator<UGTreeNode> GetEnumerator()
        {
            List<UGTreeNode> snapshot;
            lock (_nodes)
            {
                snapshot = new List<UGTreeNode>(_nodes.Values);
            }
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
