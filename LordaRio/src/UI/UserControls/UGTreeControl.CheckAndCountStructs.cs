/*
 * Declares two mutable value types nested in UGTreeControl: one holds a tree node with two flags
 * and an int, the other an ObjId with a count.
 */
using AsyncClient.DataTypes.Full;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserControls
{
    public partial class UGTreeControl : UGContainer
    {
         public struct TreeCheckBoxesStruct
        {
            public UGTreeNode HItem;
            public bool BFromList;
            public bool NRoot;
            public int NCurS;
        }
        public struct MissCntStruct
        {
            public ObjId Obj;
            public int Count;
        }
    }
}
