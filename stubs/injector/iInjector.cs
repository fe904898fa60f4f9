// Stand-in for the live-server writer library (InjectorCommon): the common face of the writers
// into Exchange, Office 365 and SQL Server, its event types and its connection data. No such
// server runs here; the writers keep what they are given in folders on local disk
// (see InjectorBase.cs and InjectorFactory.cs).
using System;
using System.Collections.Generic;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;

namespace injector
{
    /// <summary>Receives one item of a <see cref="iInjector.GetItems"/> call.</summary>
    public delegate QueryState GetItemHandler(ItemInfo item);

    /// <summary>Reports one attempt to reconnect to a lost SQL server.</summary>
    public delegate void ReconnectionAttemptHandler(ObjId serverId, int currentNumber, int totalNumber, bool connectionLost);

    /// <summary>Reports the end of a reconnection sequence.</summary>
    public delegate void EndReconnectingHandler(bool isConnected);

    /// <summary>One writer into a live server: connect, browse, create, delete and rename.</summary>
    public interface iInjector
    {
        ConnectionResult Connect(string host, string user, string password, string sourceName, bool useCurrentUserCredential,
                                 bool option6, bool keepDomainInUsername, bool option8, object options);
        ConnectionResult Connect(ConnectionParameters parameters);
        List<NodeInfo> GetSubLayer(ObjId parent);
        int GetSubCnt(ObjId parent);
        void GetItems(ObjId folder);
        int GetItemsCnt(ObjId folder);
        DataInfo GetDataNode(ObjId node);
        DataInfo GetDataItem(ObjId item);
        List<ItemInfo> GetItemsFirstPage(ObjId folder, ref ItemPage page);
        List<ItemInfo> GetItemsNextPage(ObjId folder, ref ItemPage page);
        NodeInfo CreateFolder(ObjId parent, string name, IconID icon);
        ItemInfo CreateItemInFolder(ObjId folder, string itemXml);
        ItemInfo CreateItemInFolder(ObjId mailboxRoot, string itemXml, bool reserved, bool createMissingFolders);
        void CreateFolderOriginal(ObjId mailboxRoot, string folderXml);
        bool IsOriginal(ObjId destination, string mailboxGuidXml);
        bool DeleteItem(ObjId item);
        bool DeleteFolder(ObjId folder);
        void RenameFolder(ObjId folder, string newName);
        string[] GetCasServers();
        eswrapper.ServerInfo GetServerInfo(ObjId node);
        bool InitLog(string logFolder);
        void SetLocalTimeZone(bool local);

        event GetItemHandler OnGetItem;
        event EventHandler<FolderCreateEventArgs> OnFolderCreate;
        event ReconnectionAttemptHandler OnReconnectionAttempt;
        event EndReconnectingHandler OnEndReconnecting;
    }

    /// <summary>Where one mailbox of the back-to-original export lives.</summary>
    public class ConnectionParameters
    {
        public string domain;
        public string sourceName;
        public string userName;
        public string password;
    }

    /// <summary>
    /// Answer of a connection: the server node and the mailboxes or databases opened on it.
    /// An empty <see cref="RootNodes"/> list means the connection failed.
    /// </summary>
    public class ConnectionResult
    {
        public NodeInfo ServerNode { get; set; }
        public List<NodeInfo> RootNodes { get; set; }
    }

    /// <summary>Data of <see cref="iInjector.OnFolderCreate"/>: a folder the writer made on its own.</summary>
    public class FolderCreateEventArgs : EventArgs
    {
        public NodeInfo Node { get; set; }
    }
}
