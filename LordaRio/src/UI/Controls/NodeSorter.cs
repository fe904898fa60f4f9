using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The order of tree nodes: by text, case-insensitive in the current culture.
    /// </summary>
    public class NodeSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            return Compare(x as TreeNode, y as TreeNode);
        }

        /// <summary>Compares two node texts the way the tree sorts them.</summary>
        public static int Compare(string x, string y)
        {
            return string.Compare(x, y, true, CultureInfo.CurrentCulture);
        }

        internal static int Compare(TreeNode x, TreeNode y)
        {
            return Compare(x?.Text, y?.Text);
        }
    }

    /// <summary>The tree's node order for typed lists of nodes.</summary>
    public class NodeSorter<T> : IComparer<T> where T : TreeNode
    {
        public int Compare(T x, T y)
        {
            return NodeSorter.Compare(x, y);
        }
    }
}
