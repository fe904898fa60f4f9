using System.Collections.Generic;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.Controls
{
    /// <summary>
    /// One node whose check state was set, with the items of it whose check changed; the payload
    /// list of UGCommand.NodeCheckChanged.
    /// </summary>
    public class NodeCheckChangedEnum
    {
        /// <summary>The node that was checked or unchecked.</summary>
        public UGTreeNode ObjId { get; set; }

        /// <summary>The new state image index: 0 unchecked, 1 checked.</summary>
        public int State { get; set; }

        /// <summary>The loaded items whose check changed, by key.</summary>
        public Dictionary<DataId, ObjId> ChangedItems { get; set; }
    }
}
