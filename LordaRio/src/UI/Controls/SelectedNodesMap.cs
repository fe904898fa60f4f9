using System.Collections;
using System.Collections.Generic;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The ordered nodes a search runs in, looked up by <see cref="UGTreeNode.NodeIntId"/>. A node
    /// whose id is already held is not added twice.
    /// </summary>
    public class SelectedNodesMap : ICollection<UGTreeNode>
    {
        private readonly List<UGTreeNode> _nodes = new List<UGTreeNode>();

        public int Count => _nodes.Count;

        public bool IsReadOnly => false;

        public void Add(UGTreeNode node)
        {
            Insert(_nodes.Count, node);
        }

        public void Insert(int index, UGTreeNode node)
        {
            if (!Contains(node.NodeIntId))
            {
                _nodes.Insert(index, node);
            }
        }

        public bool Contains(int nodeIntId)
        {
            return IndexOf(nodeIntId) >= 0;
        }

        public bool Contains(UGTreeNode node)
        {
            return node != null && Contains(node.NodeIntId);
        }

        public bool Remove(int nodeIntId)
        {
            var index = IndexOf(nodeIntId);
            if (index < 0)
            {
                return false;
            }
            _nodes.RemoveAt(index);
            return true;
        }

        public bool Remove(UGTreeNode node)
        {
            return node != null && Remove(node.NodeIntId);
        }

        public void Clear()
        {
            _nodes.Clear();
        }

        public void CopyTo(UGTreeNode[] array, int arrayIndex)
        {
            _nodes.CopyTo(array, arrayIndex);
        }

        public IEnumerator<UGTreeNode> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private int IndexOf(int nodeIntId)
        {
            return _nodes.FindIndex(n => n.NodeIntId == nodeIntId);
        }
    }
}
