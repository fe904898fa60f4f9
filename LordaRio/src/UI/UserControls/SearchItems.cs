/*
 * Plain holders pair a found item with a Range value, and AddSearchItemToNodeMapArgs bundles
 * workspace, node and item ids into one immutable argument.
 */
using System;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI.UserControls
{
    public class SearchItemInfo
    {
        public int ItemId
        {
            // Recomputed on every read: Id, SubId and RootId are written as uppercase hex with no
            // separator and the string is hashed. Integer values 255, 1 and 16 give "FF110", and a
            // null ObjInfo throws.
            get { return String.Format("{0:X}{1:X}{2:X}", this.ObjInfo.Id, this.ObjInfo.SubId, this.ObjInfo.RootId).GetHashCode(); }
        }

        public int Range;
        public SearchResultInfo ObjInfo;
    }

    public class SearchItemFullInfo
    {
        public int Range;
        public ItemInfo ItemInfo;

    }

    public class WaitSearchItemFullInfo
    {
        public int Range;
        public ItemInfo ItemInfo;
    }


    class AddSearchItemToNodeMapArgs
    {
        public readonly int WorkspaceId;
        public readonly DataId NodeId;
        public readonly ObjId ItemId;

        public AddSearchItemToNodeMapArgs(int workspaceId, DataId nodeId, ObjId itemId)
        {
            this.WorkspaceId = workspaceId;
            this.NodeId = nodeId;
            this.ItemId = itemId;
        }
    }
}
