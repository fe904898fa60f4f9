// Stand-in for the live-server writer library (InjectorCommon): the part that the Exchange,
// Office 365 and SQL Server writers share. No server runs and no network is touched: a host is a
// folder under the writer's root (<root>/<host>/<mailbox or database>/...), a host folder that
// does not exist is a failed connection, and browsing lists what is on disk. Ids are made from
// the path and stay the same for a folder during the session, also after a rename. Ids are shared by
// all writers, as the program hands folder calls on Office 365 nodes to the Exchange writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using injector.eswrapper;

namespace injector
{
    /// <summary>
    /// A writer that keeps one kind of live server as a folder tree on local disk.
    /// Depth 1 below the root is a host, depth 2 a mailbox or database, deeper levels its content.
    /// </summary>
    public abstract class InjectorBase : iInjector
    {
        private const int PageSize = 100;
        private static readonly char[] Separators = { Path.DirectorySeparatorChar };
        private static readonly Dictionary<string, ulong> Ids = new Dictionary<string, ulong>();
        private static readonly Dictionary<ulong, string> Keys = new Dictionary<ulong, string>();
        private static readonly Dictionary<string, ObjectSourcesTypes> Sources = new Dictionary<string, ObjectSourcesTypes>();

        protected static readonly object Sync = new object();
        protected static readonly Dictionary<string, ServerInfo> Servers = new Dictionary<string, ServerInfo>();
        protected readonly string Root;
        private readonly string _liveRoot;
        private readonly Dictionary<ulong, int> _pages = new Dictionary<ulong, int>();
        private bool _localTimeZone;

        /// <summary>A writer on the folder <paramref name="root"/> (live root/kind) whose nodes carry <paramref name="source"/>.</summary>
        protected InjectorBase(string root, ObjectSourcesTypes source)
        {
            Root = root;
            _liveRoot = Path.GetDirectoryName(root);
            lock (Sync)
            {
                Sources[Path.GetFileName(root)] = source;
            }
        }

        #region Events

        public event GetItemHandler OnGetItem;

        public event EventHandler<FolderCreateEventArgs> OnFolderCreate;

        /// <summary>Never raised: there is no network connection that could be lost.</summary>
        public event ReconnectionAttemptHandler OnReconnectionAttempt { add { } remove { } }

        /// <summary>Never raised: there is no network connection that could be lost.</summary>
        public event EndReconnectingHandler OnEndReconnecting { add { } remove { } }

        /// <summary>
        /// Runs the action on the calling thread when that is a worker thread, else on a pool thread,
        /// so that events never run on the UI thread.
        /// </summary>
        protected static void OffUiThread(Action action)
        {
            if (SynchronizationContext.Current == null)
                action();
            else
                ThreadPool.QueueUserWorkItem(state => action());
        }

        protected void RaiseFolderCreate(string path)
        {
            var node = MakeNode(path);
            OffUiThread(() =>
            {
                var handler = OnFolderCreate;
                if (handler != null)
                    handler(this, new FolderCreateEventArgs { Node = node });
            });
        }

        #endregion

        #region Connect

        /// <summary>
        /// Opens the host folder named by <paramref name="host"/>; the result has no root nodes when
        /// the host folder or the asked mailbox or database does not exist.
        /// </summary>
        public ConnectionResult Connect(string host, string user, string password, string sourceName, bool useCurrentUserCredential,
                                        bool option6, bool keepDomainInUsername, bool option8, object options)
        {
            if (useCurrentUserCredential || string.IsNullOrEmpty(user))
                user = Environment.UserName;
            var result = new ConnectionResult { RootNodes = new List<NodeInfo>() };
            var hostPath = FindChild(Root, host);
            if (hostPath == null)
            {
                return result;
            }

            var slash = user.IndexOf('\\');
            lock (Sync)
            {
                Servers[hostPath] = new ServerInfo
                {
                    Domain = host,
                    UserDomain = slash > 0 ? user.Substring(0, slash) : "",
                    UserName = user.Substring(slash + 1),
                    Password = password
                };
            }
            result.ServerNode = MakeNode(hostPath);
            foreach (var path in OpenRoots(hostPath, user, sourceName, keepDomainInUsername))
                result.RootNodes.Add(MakeNode(path));
            return result;
        }

        public virtual ConnectionResult Connect(ConnectionParameters parameters) => throw new NotSupportedException();

        /// <summary>The mailbox or database folders that a connection opens; empty when they do not exist.</summary>
        protected abstract IEnumerable<string> OpenRoots(string hostPath, string user, string sourceName, bool keepDomain);

        public ServerInfo GetServerInfo(ObjId node)
        {
            var path = KeyOf(node);
            ServerInfo info = null;
            lock (Sync)
            {
                if (path != null)
                    Servers.TryGetValue(Ancestor(path, 1), out info);
            }
            return info;
        }

        #endregion

        #region Browse

        public List<NodeInfo> GetSubLayer(ObjId parent)
        {
            var path = KeyOf(parent);
            return path == null ? new List<NodeInfo>() : ChildKeys(path).Select(MakeNode).ToList();
        }

        public int GetSubCnt(ObjId parent)
        {
            var path = KeyOf(parent);
            return path == null ? 0 : ChildKeys(path).Count;
        }

        /// <summary>Delivers every item of the folder through <see cref="OnGetItem"/>.</summary>
        public void GetItems(ObjId folder)
        {
            var path = KeyOf(folder);
            var items = path == null ? new List<ItemInfo>() : ListItems(path, 0, int.MaxValue);
            OffUiThread(() =>
            {
                var handler = OnGetItem;
                if (handler != null)
                    foreach (var item in items)
                        handler(item);
            });
        }

        public int GetItemsCnt(ObjId folder)
        {
            var path = KeyOf(folder);
            return path == null ? 0 : CountItems(path);
        }

        public List<ItemInfo> GetItemsFirstPage(ObjId folder, ref ItemPage page) => GetPage(folder, ref page, true);

        public List<ItemInfo> GetItemsNextPage(ObjId folder, ref ItemPage page) => GetPage(folder, ref page, false);

        private List<ItemInfo> GetPage(ObjId folder, ref ItemPage page, bool first)
        {
            var path = KeyOf(folder);
            int number;
            lock (Sync)
            {
                _pages.TryGetValue(folder.Id, out number);
                number = first ? 0 : number + 1;
                _pages[folder.Id] = number;
            }
            var items = path == null ? new List<ItemInfo>() : ListItems(path, number * PageSize, PageSize);
            if (page == null)
                page = new ItemPage();
            page.Id = folder;
            page.PageNum = (uint)(number + 1);
            page.HavePrev = number > 0;
            page.HaveNext = path != null && (number + 1) * PageSize < CountItems(path);
            page.ItemsQnt = (uint)items.Count;
            return items;
        }

        public DataInfo GetDataNode(ObjId node)
        {
            var path = KeyOf(node);
            return Html(path == null ? "" : NodeHtml(path), "Folder");
        }

        public DataInfo GetDataItem(ObjId item)
        {
            var key = KeyOf(item);
            return Html(key == null ? "" : ItemHtml(key), "Item");
        }

        /// <summary>Sub-folders (or objects) of a folder, as paths.</summary>
        protected abstract List<string> ChildKeys(string path);

        protected abstract int CountItems(string path);

        protected abstract List<ItemInfo> ListItems(string path, int skip, int take);

        protected abstract string ItemHtml(string key);

        /// <summary>The engine's object type of the node at <paramref name="path"/>.</summary>
        protected virtual uint TypeOf(string path, int depth) => (uint)(depth == 1 ? ObjectType.Root : depth == 2 ? ObjectType.MailBox : ObjectType.Folder);

        /// <summary>Lets a writer finish a node that <see cref="MakeNode"/> built.</summary>
        protected virtual void Shape(NodeInfo node, string path, int depth)
        {
        }

        protected virtual string NodeHtml(string path)
        {
            return "<h3>" + WebUtility.HtmlEncode(Path.GetFileName(path)) + "</h3><p>Sub-folders: " + ChildKeys(path).Count +
                   "</p><p>Items: " + CountItems(path) + "</p>";
        }

        private static DataInfo Html(string body, string caption)
        {
            return new DataInfo
            {
                Views = new List<Data> { new Data { Type = ViewMode.Html, Caption = caption, StringValue = "<html><body>" + body + "</body></html>" } }
            };
        }

        #endregion

        #region Nodes, items and ids

        protected NodeInfo MakeNode(string path)
        {
            var depth = Parts(path).Length;
            var node = new NodeInfo { Name = Path.GetFileName(path), ObjectSource = SourceOf(path) };
            node.Description.obj_id = NodeId(path);
            node.CountType = depth == 1 ? SubView.None : depth == 2 ? SubView.SubNode : SubView.Item;
            node.ObjectsCount = depth == 2 ? ChildKeys(path).Count : -1;
            node.ListMode = depth >= 3 ? ListMode.List : ListMode.ListModeUndefined;
            Shape(node, path, depth);
            return node;
        }

        /// <summary>An item with one text column per pair; its parent is the node at <paramref name="parentPath"/>.</summary>
        protected ItemInfo MakeItem(string key, string parentPath, IEnumerable<KeyValuePair<string, string>> columns)
        {
            var description = new ObjectInfo { Id = IdOf(key), RootId = IdOf(Ancestor(parentPath, 2)), Parent = ObjIdOf(parentPath) };
            return new ItemInfo
            {
                Description = description,
                ObjectSource = SourceOf(key),
                Data = columns.Select(c => new Field { Name = c.Key, Text = c.Value ?? "", Type = (int)FieldType.Text }).ToList()
            };
        }

        protected ObjId NodeId(string path)
        {
            var id = ObjIdOf(path);
            id.Parent = Parts(path).Length > 1 ? ObjIdOf(Path.GetDirectoryName(path)) : new ObjId();
            return id;
        }

        protected ObjId ObjIdOf(string path)
        {
            var depth = Parts(path).Length;
            return new ObjId { Id = IdOf(path), RootId = depth >= 2 ? IdOf(Ancestor(path, 2)) : 0, Type = TypeOf(path, depth) };
        }

        /// <summary>The id of a path: a hash of it below the live root, kept for the session.</summary>
        protected ulong IdOf(string key)
        {
            lock (Sync)
            {
                ulong id;
                if (Ids.TryGetValue(key, out id))
                    return id;
                id = 14695981039346656037UL;
                foreach (var c in key.Substring(_liveRoot.Length))
                {
                    id = (id ^ c) * 1099511628211UL;
                }
                // 0, 1 and the top three values are reserved by the program.
                id = Math.Max(2, Math.Min(id, ulong.MaxValue - 3));
                while (Keys.ContainsKey(id))
                    id--;
                Ids[key] = id;
                Keys[id] = key;
                return id;
            }
        }

        /// <summary>The path behind an id that this writer handed out, or null.</summary>
        protected string KeyOf(ObjId id) => id == null ? null : KeyOf(id.Id);

        protected string KeyOf(ulong id)
        {
            lock (Sync)
            {
                string key;
                return Keys.TryGetValue(id, out key) ? key : null;
            }
        }

        /// <summary>Moves the ids of a folder and everything below it to the folder's new path.</summary>
        protected void Rekey(string oldPath, string newPath)
        {
            lock (Sync)
            {
                foreach (var pair in Ids.Where(p => p.Key == oldPath || p.Key.StartsWith(oldPath + Path.DirectorySeparatorChar)).ToList())
                {
                    var key = newPath + pair.Key.Substring(oldPath.Length);
                    Ids.Remove(pair.Key);
                    Ids[key] = pair.Value;
                    Keys[pair.Value] = key;
                }
            }
        }

        /// <summary>The names on the way from the live root to <paramref name="path"/>; the first is the kind (mail, cloud, sql).</summary>
        private string[] AllParts(string path) => path.Substring(_liveRoot.Length).Split(Separators, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>The names below the kind folder: host, mailbox or database, ...</summary>
        protected string[] Parts(string path) => AllParts(path).Skip(1).ToArray();

        /// <summary>The folder at <paramref name="depth"/> on the way from the kind folder to <paramref name="path"/>.</summary>
        protected string Ancestor(string path, int depth)
        {
            var parts = AllParts(path);
            return depth + 1 >= parts.Length ? path : _liveRoot + Path.DirectorySeparatorChar + string.Join(Path.DirectorySeparatorChar.ToString(), parts, 0, depth + 1);
        }

        private ObjectSourcesTypes SourceOf(string path)
        {
            lock (Sync)
            {
                return Sources[AllParts(path)[0]];
            }
        }

        /// <summary>The sub-folder of <paramref name="dir"/> that holds <paramref name="name"/> (case ignored), or null.</summary>
        internal static string FindChild(string dir, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || !Directory.Exists(dir))
                return null;
            var safe = SafeName(name);
            return Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), safe, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Sub-folders of <paramref name="dir"/> by name, leaving out the store's own dot files.</summary>
        protected static List<string> SubFolders(string dir)
        {
            return Directory.Exists(dir)
                ? Directory.GetDirectories(dir).Where(d => !Path.GetFileName(d).StartsWith(".")).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();
        }

        /// <summary>A name that can stand as one file name: separators and other bad characters become '_'.</summary>
        internal static string SafeName(string name)
        {
            var bad = Path.GetInvalidFileNameChars();
            var chars = name.Trim().Select(c => c == '\\' || c == '/' || c == ':' || bad.Contains(c) ? '_' : c).ToArray();
            var safe = new string(chars);
            return safe.StartsWith(".") ? "_" + safe.Substring(1) : safe;
        }

        protected static void WriteText(string file, string text)
        {
            File.WriteAllText(file, text, new UTF8Encoding(false));
        }

        #endregion

        #region Mail-only calls

        public virtual NodeInfo CreateFolder(ObjId parent, string name, IconID icon) => throw new NotSupportedException();

        public virtual ItemInfo CreateItemInFolder(ObjId folder, string itemXml) => throw new NotSupportedException();

        public virtual ItemInfo CreateItemInFolder(ObjId mailboxRoot, string itemXml, bool reserved, bool createMissingFolders) => throw new NotSupportedException();

        public virtual void CreateFolderOriginal(ObjId mailboxRoot, string folderXml) => throw new NotSupportedException();

        public virtual bool IsOriginal(ObjId destination, string mailboxGuidXml) => throw new NotSupportedException();

        public virtual bool DeleteItem(ObjId item) => throw new NotSupportedException();

        public virtual bool DeleteFolder(ObjId folder) => throw new NotSupportedException();

        public virtual void RenameFolder(ObjId folder, string newName) => throw new NotSupportedException();

        public virtual string[] GetCasServers() => throw new NotSupportedException();

        #endregion

        #region Log and settings

        /// <summary>True when the log folder can be used. The stand-in keeps no log: what it stores is the record.</summary>
        public bool InitLog(string logFolder)
        {
            try
            {
                Directory.CreateDirectory(logFolder);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Chooses local time (true) or UTC (false) for dates; the stand-in shows dates as stored.</summary>
        public void SetLocalTimeZone(bool local)
        {
            _localTimeZone = local;
        }

        #endregion
    }
}
