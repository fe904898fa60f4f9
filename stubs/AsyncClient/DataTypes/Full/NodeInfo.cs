// Stand-in for the recovery engine's client library (AsyncClient): a tree node as the engine
// sends it. The program keeps its own state on it too, and SearchResultBoxes holds the program's
// own tree nodes.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using LordaRio.UI.Controls;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>A tree node (root, mailbox, folder, table or search result).</summary>
    public class NodeInfo
    {
        #region Engine data

        public string Name;
        public TreeDescription Description = new TreeDescription();
        /// <summary>Index into the engine's icon list.</summary>
        public int IconId;
        public SubView CountType;
        public ListMode ListMode;
        /// <summary>Number of counted objects; -1 is unknown.</summary>
        public int ObjectsCount = -1;
        public ObjectSourcesTypes ObjectSource;
        /// <summary>Engine node type; 0x101 is a SQL table.</summary>
        public uint Type;
        public int SearchId;
        /// <summary>[1] is the source database name.</summary>
        public List<string> SpecificNames = new List<string>();

        #endregion

        #region Program state

        public bool NoFolderNode;
        public NodeInfo SqlSearchSourceNode;
        public Dictionary<IdSubId, ItemInfo> Items = new Dictionary<IdSubId, ItemInfo>();
        public List<ObjId> InjectionItemsList = new List<ObjId>();
        public List<ObjId> UnselectItems = new List<ObjId>();
        public CheckState CheckedState;
        public bool HardChecked;
        public bool IsTreeRoot;
        public bool SearchNode;
        public string PreviewText;
        public NodeInfo SearchQuery;
        public List<UGTreeNode> SearchResultBoxes = new List<UGTreeNode>();
        public string Comment;
        public DateTime UpdateTimeLocal;

        #endregion

        public NodeInfo()
        {
        }

        /// <summary>Copies the engine data; the description is shared.</summary>
        public NodeInfo(NodeInfo other)
        {
            Name = other.Name;
            Description = other.Description;
            IconId = other.IconId;
            CountType = other.CountType;
            ListMode = other.ListMode;
            ObjectsCount = other.ObjectsCount;
            ObjectSource = other.ObjectSource;
            Type = other.Type;
            SearchId = other.SearchId;
            SpecificNames = new List<string>(other.SpecificNames);
        }
    }
}
