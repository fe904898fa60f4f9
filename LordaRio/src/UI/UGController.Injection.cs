using System.Collections.Generic;
using AsyncClient.DataTypes.Full;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserForms;

namespace LordaRio.UI
{
    /// <summary>
    /// State of the exports into live servers and of the connections to them.
    /// </summary>
    public partial class UGController
    {
        #region Export state

        /// <summary>
        /// Folders being exported; items arriving from the engine are matched to them.
        /// </summary>
        public List<InjectionNodeStruct> InjectionNodes = new List<InjectionNodeStruct>();

        /// <summary>
        /// Folders whose sub-layers or counts are still being read before their export starts.
        /// </summary>
        public List<InjectionNodeStruct> WaitInjectionNodes = new List<InjectionNodeStruct>();

        /// <summary>
        /// Items dropped on a destination folder and still being exported.
        /// </summary>
        public List<DaDInjectionStruct> DaDItems = new List<DaDInjectionStruct>();

        /// <summary>
        /// Exported items and nodes to uncheck when the export ends.
        /// </summary>
        public List<ObjId> UnselectItemsList = new List<ObjId>();
        public List<UGTreeNode> UnselectNodesList = new List<UGTreeNode>();

        /// <summary>
        /// Items the last export could not write; the notification panel offers to save them.
        /// </summary>
        public List<ObjId> FailedIdList = new List<ObjId>();

        /// <summary>
        /// Server answers already shown during this export, so each is shown at most once a minute.
        /// </summary>
        public List<CreateItemException> ExceptionMessagesList = new List<CreateItemException>();

        /// <summary>
        /// Objects created in the live mailboxes, by mailbox: only these may be renamed or deleted.
        /// </summary>
        public Dictionary<ObjId, List<ObjId>> CreatedObjectsIdsList = new Dictionary<ObjId, List<ObjId>>();

        /// <summary>
        /// Mailboxes waiting for their GUID, and the mailbox list of the file as the engine sent it.
        /// </summary>
        public List<UGTreeNode> WaitGuidMailboxesList = new List<UGTreeNode>();
        private string _rootGuids = string.Empty;

        /// <summary>
        /// Checked mailboxes whose XML is asked for the export back to the original server.
        /// </summary>
        public List<UGTreeNode> RequestMailboxes = new List<UGTreeNode>();

        /// <summary>
        /// Mailboxes of the file found on the original server.
        /// </summary>
        public List<StandardInjectionStruct> FoundMailboxes = new List<StandardInjectionStruct>();

        public bool ShowMailboxMismatchWarning = true;
        public bool ShowRemoveFolderWarning = true;

        /// <summary>
        /// True when checked items go back to their original mailboxes instead of a chosen folder.
        /// </summary>
        public bool StandardExportMode { get; set; }

        /// <summary>
        /// Owners of the mail search results and SQL search nodes, by object id.
        /// </summary>
        public Dictionary<IdSubId, ControlOwned> EsrSearchList = new Dictionary<IdSubId, ControlOwned>();
        public Dictionary<IdSubId, UGTreeNode> SqlSearchList = new Dictionary<IdSubId, UGTreeNode>();

        /// <summary>
        /// A delayed export back to the original server; such folders come from the main tree only.
        /// </summary>
        private void StartStandardInjectionThread(UGTreeNode node)
        {
            StartStandardInjectionThread(node, ControlOwned.Main);
        }

        #endregion Export state

        #region Connected servers

        public void AddConnectedServer(ConnectInfo ci)
        {
            lock (_connectedServers)
            {
                _connectedServers.Add(ci);
            }
        }

        public void RemoveConnectedServer(ConnectInfo ci)
        {
            lock (_connectedServers)
            {
                _connectedServers.RemoveAll(s => s.MainSourceNode == ci.MainSourceNode);
            }
        }

        /// <summary>
        /// True when a connection to the same server and source of that kind is open.
        /// </summary>
        public bool IsServerConnected(ConnectInfo ci)
        {
            lock (_connectedServers)
            {
                return _connectedServers.Exists(s => s.InjectionType == ci.InjectionType && s.Host == ci.Host &&
                                                     s.SourceName == ci.SourceName && s.MenuItemText == ci.MenuItemText);
            }
        }

        public bool HasConnectedServers(InjectionTypes type)
        {
            lock (_connectedServers)
            {
                return _connectedServers.Exists(s => s.InjectionType == type);
            }
        }

        #endregion Connected servers
    }
}
