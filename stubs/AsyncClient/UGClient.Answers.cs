// Stand-in for the recovery engine's client library (AsyncClient): the answers of the stand-in
// engine, all computed on the worker thread from the opened StandInSource (tree, counts, pages,
// previews, item XML, SQL keys, searches, scripts, export rows and saved files).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.StandIn;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;

namespace AsyncClient
{
    public partial class UGClient
    {
        private const string SwitchList = "-showdeleted=NonDeletedOnly|DeletedOnly|Both  which messages to list (all when not given)\n" +
                                          "-showincomplete=True|False  list incomplete messages (True when not given)\n" +
                                          "-timezone=Local|Gmt  dates in local time or GMT (Local when not given)\n" +
                                          "-restoreprefix=<text>  put before the names of the top folders saved";
        private const int MessageIcon = 3, AttachmentMessageIcon = 4, RootIcon = 6, FolderIcon = 7, MailboxIcon = 9, TableIcon = 10;
        private const uint TableNodeType = 0x101;

        private readonly Dictionary<ulong, int> _pages = new Dictionary<ulong, int>();
        private readonly Dictionary<ulong, SqlSearchNode> _searches = new Dictionary<ulong, SqlSearchNode>();
        private readonly Dictionary<ulong, int> _sessions = new Dictionary<ulong, int>();
        private StandInSource _source;
        private string _fileName;
        private string _showDeleted;
        private bool _hideIncomplete;
        private bool _gmt;
        private string _restorePrefix;
        private bool _searchAttachments = true;

        /// <summary>The hits of one SQL search, listed under their own node.</summary>
        private sealed class SqlSearchNode
        {
            public SourceNode Table;
            public List<SourceItem> Rows;
            public string Request;
        }

        #region Open

        private void ResetFile(StandInSource source)
        {
            _source = source;
            _pages.Clear();
            _searches.Clear();
            _sessions.Clear();
        }

        private void Open(Init init, Stream stream)
        {
            ResetFile(null);
            Call(o => o.OnInitFinished());
            var parameters = init.InitParams ?? new List<InitParam>();
            if (parameters.Any(p => p.Key == "switchlist"))
                Call(o => o.OnGotParams(new ParamList { Params = { new InitParam { Key = "switchlist", Value = SwitchList } } }));

            StandInSource source;
            try
            {
                _fileName = Path.GetFileName(RecoveryWriter.LocalPath(init.Fname));
                source = stream != null ? StandInSource.Load(stream, _fileName) : StandInSource.Load(RecoveryWriter.LocalPath(init.Fname));
            }
            catch (InvalidDataException e)
            {
                // The parse ends before the no-data report: the window ignores the engine after
                // that report, so the end must come first to bring the toolbar back.
                Notify(NotifyCode.ErrInitStorage, e.Message);
                Notify(NotifyCode.ParsingInterrupted);
                Notify(NotifyCode.Nxdf, e.Message);
                return;
            }
            _showDeleted = parameters.FirstOrDefault(p => p.Key == "showdeleted")?.Value;
            _hideIncomplete = parameters.FirstOrDefault(p => p.Key == "showincomplete")?.Value == "False";
            _gmt = parameters.FirstOrDefault(p => p.Key == "timezone")?.Value == "Gmt";
            _restorePrefix = parameters.FirstOrDefault(p => p.Key == "restoreprefix")?.Value ?? "";
            // A protected file opens only with its password. The parse ends before the prompt, as
            // before the no-data report: the window ignores the engine after the prompt.
            if (source.Password != null && parameters.FirstOrDefault(p => p.Key == "pstpassword")?.Value != source.Password)
            {
                Notify(NotifyCode.ParsingInterrupted);
                Notify(NotifyCode.PromptPassword);
                return;
            }
            _searchAttachments = parameters.FirstOrDefault(p => p.Key == "searchbyattachments")?.Value != "0";
            ResetFile(source);

            Call(o => o.OnGotTreeRoot(Node(source.Root), init.Fname));
            Notify(NotifyCode.OpenDs);
            // Parents before children, one batch per parent, each node's counts after its children.
            var total = source.Root.Subtree().Count();
            var done = 0;
            var queue = new Queue<SourceNode>(new[] { source.Root });
            while (queue.Count > 0)
            {
                if (_cancelParse)
                    return;
                var node = queue.Dequeue();
                done++;
                if (node.Nodes.Count > 0)
                {
                    SendNodes(node);
                    Call(o => o.OnProgressChanged(new Progress { Action = "Reading " + (node.Parent == null ? source.Name : node.Path), Percent = done * 100.0 / total }));
                }
                var id = NodeId(node);
                Call(o => o.OnGotSubCnt(id, node.Nodes.Count));
                Call(o => o.OnGotItemsCnt(id, ItemsOf(id).Count));
                foreach (var child in node.Nodes)
                    queue.Enqueue(child);
            }
            Notify(NotifyCode.Connected);
            foreach (var code in new[] { NotifyCode.FoldersAndItemsParsed, NotifyCode.DbObjAddingFinished, NotifyCode.Progress, NotifyCode.ProgressFinal, NotifyCode.ParseProgress })
                Notify(code);
        }

        #endregion

        #region Nodes and items

        private SourceNode FindNode(ObjId id) => _source?.FindNode(id.Id);

        private SqlSearchNode FindSearch(ObjId id) => _searches.TryGetValue(id.Id, out var search) ? search : null;

        /// <summary>The table of a table or SQL search node.</summary>
        private SourceNode TableOf(ObjId id) => FindSearch(id)?.Table ?? (FindNode(id)?.Kind == SourceNodeKind.Table ? FindNode(id) : null);

        /// <summary>The listed items of a folder, table or search node; none for other ids.</summary>
        private List<SourceItem> ItemsOf(ObjId id) => FindSearch(id)?.Rows ?? FindNode(id)?.Items.Where(Visible).ToList() ?? new List<SourceItem>();

        private bool Visible(SourceItem item)
        {
            return (_showDeleted == "DeletedOnly" ? item.Deleted : _showDeleted != "NonDeletedOnly" || !item.Deleted) && !(_hideIncomplete && item.Incomplete);
        }

        /// <summary>A UTC date as shown: in local time, or as it is in GMT mode.</summary>
        private DateTime Shown(DateTime date) => _gmt ? date : date.ToLocalTime();
        /// <summary>False when the file was opened with -searchbyattachments=0.</summary>
        internal bool SearchAttachments => _searchAttachments;

        /// <summary>The messages of a search scope: the given nodes and all below them; none or the root is the whole file.</summary>
        internal IEnumerable<SourceItem> Messages(List<ObjId> findIn)
        {
            var source = _source;
            if (source == null)
                return Enumerable.Empty<SourceItem>();
            if (findIn == null || findIn.Count == 0 || findIn.Any(i => i.Id == source.Root.Id))
                return source.Messages.Where(Visible);
            var nodes = new HashSet<SourceNode>(findIn.Select(i => source.FindNode(i.Id)).Where(n => n != null).SelectMany(n => n.Subtree()));
            return source.Messages.Where(m => nodes.Contains(m.Node) && Visible(m));
        }

        internal static ObjId NodeId(SourceNode node)
        {
            var id = new ObjId { Id = node.Id, RootId = node.RootIndex, Type = (uint)TypeOf(node) };
            if (node.Parent != null)
                id.Parent = new BaseId { Id = node.Parent.Id, RootId = node.Parent.RootIndex, Type = (uint)TypeOf(node.Parent) };
            return id;
        }

        internal static ObjId ItemId(SourceItem item, BaseId parent)
        {
            return new ObjId { Id = item.Id, RootId = item.Node.RootIndex, Parent = new BaseId { Id = parent.Id, RootId = parent.RootId, SubId = parent.SubId, Type = parent.Type } };
        }

        private static ObjectType TypeOf(SourceNode node)
        {
            switch (node.Kind)
            {
                case SourceNodeKind.Root: return ObjectType.Root;
                case SourceNodeKind.Mailbox: return ObjectType.MailBox;
                case SourceNodeKind.Folder: return ObjectType.Folder;
                default: return ObjectType.Table;
            }
        }

        private NodeInfo Node(SourceNode node)
        {
            var info = new NodeInfo { Name = node.Parent == null ? _source.Name : node.Name, ObjectSource = ObjectSourcesTypes.Storage };
            info.Description.obj_id = NodeId(node);
            // The file is read whole, so the number of messages of a folder is known when it is sent.
            if (node.Kind == SourceNodeKind.Folder)
                info.ObjectsCount = ItemsOf(info.Description.obj_id).Count;
            switch (node.Kind)
            {
                case SourceNodeKind.Root:
                    info.IconId = RootIcon;
                    info.CountType = SubView.SubNode;
                    break;
                case SourceNodeKind.Mailbox:
                    info.IconId = MailboxIcon;
                    info.CountType = SubView.SubNode;
                    info.Type = (uint)ItemType.Mailbox;
                    break;
                case SourceNodeKind.Folder:
                    info.IconId = FolderIcon;
                    info.CountType = SubView.Item;
                    info.ListMode = ListMode.ListModePortion;
                    break;
                default:
                    info.IconId = TableIcon;
                    info.CountType = SubView.Item;
                    info.ListMode = ListMode.ListModePortion;
                    info.Type = TableNodeType;
                    info.SpecificNames = SchemaAndName(node.Name);
                    break;
            }
            return info;
        }

        /// <summary>The schema and the name of a table ("dbo.Orders"); a name without schema is in dbo.</summary>
        private static List<string> SchemaAndName(string table)
            => new List<string>(table.Contains(".") ? table.Split(new[] { '.' }, 2) : new[] { "dbo", table });

        private ItemInfo Item(SourceItem item, BaseId parent)
        {
            var info = new ItemInfo { ObjectSource = ObjectSourcesTypes.Storage };
            info.Description.obj_id = ItemId(item, parent);
            info.Description.DataState = item.Deleted ? DataState.Deleted : DataState.DS_DATA;
            if (item.Values == null)
            {
                info.Data.Add(new Field { Name = "", Type = (int)FieldType.Icon, Icon = item.Attachments.Count > 0 ? AttachmentMessageIcon : MessageIcon, ColumnMask = { (int)FieldType.Icon } });
                info.Data.Add(TextField("From", item.From));
                info.Data.Add(TextField("Subject", item.Subject));
                info.Data.Add(new Field { Name = "Date", Type = (int)(FieldType.Text | FieldType.Time), Time = Shown(item.Date), ColumnMask = { (int)FieldType.Time }, HasDefaultSort = true, HasReverseSort = true });
                info.Data.Add(new Field
                {
                    Name = "Size",
                    Type = (int)(FieldType.Text | FieldType.Digit),
                    Text = (item.Size + 1023) / 1024 + " KB",
                    Digit = (int)Math.Min(item.Size, int.MaxValue),
                    ColumnMask = { (int)FieldType.Digit }
                });
                return info;
            }
            var columns = item.Node.Columns;
            for (var i = 0; i < columns.Count; i++)
            {
                var value = item.Values[i];
                if (columns[i].IsNumeric && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var digit))
                    info.Data.Add(new Field { Name = columns[i].Name, Text = value, Digit = digit, Type = (int)(FieldType.Text | FieldType.Digit), ColumnMask = { (int)FieldType.Digit } });
                else
                    info.Data.Add(TextField(columns[i].Name, value ?? "NULL"));
            }
            return info;
        }

        private static Field TextField(string name, string text)
        {
            return new Field { Name = name, Text = text ?? "", Type = (int)FieldType.Text, ColumnMask = { (int)FieldType.Text } };
        }

        /// <summary>The children of a node, each followed by its counts, then the end of the layer.</summary>
        private void SubLayer(ObjId id)
        {
            var node = FindNode(id);
            if (node != null && node.Nodes.Count > 0)
            {
                SendNodes(node);
                foreach (var child in node.Nodes)
                {
                    var childId = NodeId(child);
                    Call(o => o.OnGotSubCnt(childId, child.Nodes.Count));
                    Call(o => o.OnGotItemsCnt(childId, ItemsOf(childId).Count));
                }
            }
            Call(o => o.OnGotSubLayer(id));
        }

        /// <summary>Sends the children of a node as one batch (the tree takes batches), then one by one (the console takes single nodes).</summary>
        private void SendNodes(SourceNode parent)
        {
            Call(o => o.OnGotNodes(parent.Nodes.Select(Node).ToList()));
            foreach (var child in parent.Nodes)
                Call(o => o.OnGotNode(Node(child)));
        }

        private void AllItems(ObjId id)
        {
            foreach (var item in ItemsOf(id))
                Call(o => o.OnGotItem(Item(item, id)));
            Call(o => o.OnGotItems(id));
            Call(o => o.OnReadedItems(id));
        }

        /// <summary>Sends one page of a node's items; <paramref name="choose"/> picks the page from the current one and the page count.</summary>
        private void Page(ObjId id, Func<int, int, int> choose)
        {
            var items = ItemsOf(id);
            var size = _source?.PageSize ?? 100;
            var count = Math.Max(1, (items.Count + size - 1) / size);
            var page = Math.Max(1, Math.Min(count, choose(_pages.TryGetValue(id.Id, out var current) ? current : 1, count)));
            _pages[id.Id] = page;
            var onPage = items.Skip((page - 1) * size).Take(size).ToList();
            foreach (var item in onPage)
                Call(o => o.OnGotItem(Item(item, id)));
            Call(o => o.OnReadedItemsPage(new ItemPage
            {
                Id = id,
                PageNum = (uint)page,
                HaveNext = page < count,
                HavePrev = page > 1,
                ItemsQnt = (uint)onPage.Count,
                ObjectSource = ObjectSourcesTypes.Storage
            }));
        }

        private void Hierarchy(ObjId id)
        {
            var node = FindNode(id) ?? _source?.FindItem(id.Id)?.Node;
            var path = new List<NodeInfo>();
            for (var n = node; n != null; n = n.Parent)
                path.Insert(0, Node(n));
            Call(o => o.OnGotHierarchy(id, node == null ? "" : "/" + node.Path, path));
        }

        private void SearchItem(ObjId id)
        {
            var item = _source?.FindItem(id.Id);
            var info = item != null ? Item(item, NodeId(item.Node)) : new ItemInfo { Description = { obj_id = id, DataState = DataState.Invalid } };
            Call(o => o.OnGotSearchItem(info));
        }

        #endregion

        #region Previews and item data

        private DataInfo NodeData(ObjId id)
        {
            var data = new DataInfo { Description = { obj_id = id } };
            var search = FindSearch(id);
            var node = FindNode(id);
            if (search != null)
            {
                data.Views.Add(Html("Search", "<h3>" + Encode(search.Table.Name) + "</h3><p>" + Encode(search.Request) + "</p><p>Rows found: " + search.Rows.Count + "</p>"));
            }
            else if (node?.Kind == SourceNodeKind.Table)
            {
                data.Views.Add(Html("SQL script", SqlText.CreateTable(node)));
            }
            else if (node != null)
            {
                var messages = node.Subtree().SelectMany(n => n.Items).Where(Visible).ToList();
                var text = new StringBuilder("<h3>" + Encode(node.Parent == null ? _source.Name : node.Path) + "</h3><table>");
                text.Append(Row("Subfolders", node.Nodes.Count.ToString(CultureInfo.InvariantCulture)));
                text.Append(Row("Items", ItemsOf(id).Count.ToString(CultureInfo.InvariantCulture)));
                text.Append(Row("Items with subfolders", messages.Count.ToString(CultureInfo.InvariantCulture)));
                if (messages.Count > 0 && !_source.IsSql)
                    text.Append(Row("Dates", Shown(messages.Min(m => m.Date)).ToString("g", CultureInfo.CurrentCulture) + " - " + Shown(messages.Max(m => m.Date)).ToString("g", CultureInfo.CurrentCulture)));
                data.Views.Add(Html("Folder", text.Append("</table>").ToString()));
            }
            else
            {
                data.Description.DataState = DataState.NoData;
            }
            return data;
        }

        private DataInfo ItemData(ObjId id)
        {
            var data = new DataInfo { Description = { obj_id = id } };
            var item = _source?.FindItem(id.Id);
            if (item == null)
            {
                data.Description.DataState = DataState.DS_DATA_GONE;
            }
            else if (item.Values != null)
            {
                data.Views.Add(Html("SQL script", SqlText.Insert(item)));
                data.Views.Add(Html("Row", "<table>" + string.Concat(item.Node.Columns.Select((c, i) => Row(c.Name, item.Values[i] ?? "NULL"))) + "</table>"));
            }
            else
            {
                var text = new StringBuilder("<table class=\"header\">");
                foreach (var field in new[] { "From", "To", "Cc", "Bcc", "Subject" })
                {
                    var value = MailQuery.FieldText(item, field.ToLowerInvariant()).First();
                    if (!string.IsNullOrEmpty(value) || field == "From" || field == "Subject")
                        text.Append(Row(field + ":", value));
                }
                text.Append(Row("Date:", Shown(item.Date).ToString("F", CultureInfo.CurrentCulture)) + "</table>");
                text.Append("<pre class=\"body\">" + Encode(item.Body) + "</pre>");
                data.Views.Add(Html("Message", text.ToString()));
                if (item.Attachments.Count > 0)
                {
                    data.Views.Add(new Data
                    {
                        Type = ViewMode.Attachments,
                        Caption = "Attachments",
                        Files = item.Attachments.Select(a => new FileInfo { Name = a.Name, Body = a.Body, Size = a.Body.Length, AType = 0, Icon = Icon.File }).ToList()
                    });
                }
            }
            return data;
        }

        /// <summary>Item XML for export into a mail server: the mailbox list (root), a mailbox GUID, each message of a folder, or one message.</summary>
        private void ItemXml(ObjId id)
        {
            var node = FindNode(id);
            var item = node == null ? _source?.FindItem(id.Id) : null;
            if (node?.Kind == SourceNodeKind.Root)
            {
                var mailboxes = node.Nodes.Where(n => n.Kind == SourceNodeKind.Mailbox)
                                    .Select(n => new XElement("Mailbox", new XElement("MailboxID", n.Id.ToString("X")), new XElement("MailboxGUID", n.Guid)));
                Call(o => o.OnGotItemXmlData(id, XmlData(string.Concat(mailboxes.Select(m => m.ToString(SaveOptions.DisableFormatting))))));
            }
            else if (node?.Kind == SourceNodeKind.Mailbox)
            {
                Call(o => o.OnGotItemXmlData(id, XmlData(new XElement("Item", new XElement("MailboxGUID", node.Guid)).ToString(SaveOptions.DisableFormatting))));
            }
            else if (node?.Kind == SourceNodeKind.Folder && ItemsOf(id).Count == 0)
            {
                Call(o => o.OnGotItemXmlData(id, XmlData(new XElement("Item", new XElement("MessageClass", "IPF.Note"), new XElement("FolderPath", MailboxPath(node))).ToString(SaveOptions.DisableFormatting))));
            }
            else if (node?.Kind == SourceNodeKind.Folder)
            {
                foreach (var message in ItemsOf(id))
                    Call(o => o.OnGotItemXmlData(ItemId(message, id), XmlData(MessageXml(message))));
            }
            else if (item?.Values == null && item != null)
            {
                Call(o => o.OnGotItemXmlData(id, XmlData(MessageXml(item))));
            }
            else
            {
                var gone = new DataInfo { Description = { obj_id = id, DataState = DataState.DS_DATA_GONE } };
                gone.Views.Add(new Data { Files = { new FileInfo() } });
                Call(o => o.OnGotItemXmlData(id, gone));
            }
        }

        private static string MessageXml(SourceItem message)
        {
            return new XElement("Item",
                new XElement("MessageClass", "IPM.Note"),
                new XElement("FolderPath", MailboxPath(message.Node)),
                new XElement("From", message.From),
                new XElement("To", message.To),
                new XElement("Cc", message.Cc),
                new XElement("Bcc", message.Bcc),
                new XElement("Subject", message.Subject),
                new XElement("Sent", message.Date.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)),
                new XElement("Importance", message.Importance),
                new XElement("Body", message.Body),
                message.Attachments.Select(a => new XElement("Attachment", new XAttribute("name", a.Name), new XAttribute("base64", Convert.ToBase64String(a.Body))))).ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The path of a folder below its mailbox ("Inbox/Sub").</summary>
        private static string MailboxPath(SourceNode folder)
        {
            var path = folder.Path;
            var top = folder;
            while (top.Parent != null && top.Parent.Kind != SourceNodeKind.Root)
                top = top.Parent;
            return top.Kind == SourceNodeKind.Mailbox ? path.Substring(Math.Min(path.Length, top.Name.Length + 1)) : path;
        }

        private static DataInfo XmlData(string xml)
        {
            var body = Encoding.UTF8.GetBytes(xml);
            var data = new DataInfo();
            data.Views.Add(new Data { Files = { new FileInfo { Name = "item.xml", Body = body, Size = body.Length } } });
            return data;
        }

        private static Data Html(string caption, string text) => new Data { Type = ViewMode.Html, Caption = caption, StringValue = text };

        private static string Row(string name, string value) => "<tr><th>" + Encode(name) + "</th><td>" + Encode(value) + "</td></tr>";

        private static string Encode(string text) => WebUtility.HtmlEncode(text ?? "");

        private void Highlight(FindQuery query)
        {
            var words = new HighlightedWords();
            var message = query.FindIn.Count > 0 ? _source?.FindItem(query.FindIn[0].Id) : null;
            if (message?.Values == null && message != null)
            {
                var lists = new Dictionary<string, List<string>>
                {
                    { "from", words.FoundInFrom }, { "to", words.FoundInTo }, { "cc", words.FoundInCc }, { "bcc", words.FoundInBcc },
                    { "subject", words.FoundInSubject }, { "body", words.FoundInBody }, { "filename", words.FoundInAttachName }
                };
                try
                {
                    var mailQuery = MailQuery.FromFindQuery(query);
                    foreach (var term in mailQuery.Terms)
                    {
                        foreach (var field in term.Key == null ? new[] { "from", "to", "subject", "body" } : new[] { term.Key })
                        {
                            if (lists.ContainsKey(field) && !lists[field].Contains(term.Value) && MailQuery.FieldText(message, field).Any(t => mailQuery.Contains(t, term.Value)))
                                lists[field].Add(term.Value);
                        }
                    }
                    words.ResultsFoundIn = 1015;
                }
                catch (FormatException e)
                {
                    Trace.WriteLine("[UGClient] highlight: " + e.Message);
                }
            }
            Call(o => o.OnGotHighlightedWords(query, words));
        }

        #endregion

        #region SQL

        private void Params(ParamList list)
        {
            foreach (var param in list.Params)
            {
                if (param.Key == "Version")
                    param.Value = _source?.ServerVersion ?? "";
                else if (param.Key == "switchlist")
                    param.Value = SwitchList;
                else if (param.Key.StartsWith("keys") && ulong.TryParse(param.Key.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                {
                    var table = TableOf(new ObjId { Id = id });
                    param.Value = table == null ? "" : KeysXml(table);
                }
            }
            Call(o => o.OnGotParams(list));
        }

        /// <summary>The fields (type names without length), primary key and foreign keys of a table; field ids are the 1-based column numbers.</summary>
        private static string KeysXml(SourceNode table)
        {
            int Number(SourceNode t, string column) => t.Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase)) + 1;
            var fields = table.Columns.Select((c, i) => new XElement("Field",
                new XElement("ID", i + 1), new XElement("Name", c.Name), new XElement("Type", c.Type.Split('(')[0].Trim()),
                new XElement("Validation", !c.IsNumeric ? "No" : Regex.IsMatch(c.Type, "int|bit", RegexOptions.IgnoreCase) ? @"-?\d+" : @"-?\d+(\.\d+)?"),
                new XElement("IsCalculated", 0), new XElement("IsNull", c.Nullable ? 1 : 0)));
            var key = table.Columns.Select((c, i) => c.Key ? new XElement("ID", i + 1) : null).Where(e => e != null).ToList();
            var keys = key.Count == 0 ? null : new XElement("Key", new XElement("ID", "k1"), new XElement("Name", "PK_" + table.Name), new XElement("Fields", key));
            var foreignKeys = table.ForeignKeys.Select(k => new XElement("FKey",
                new XElement("Name", k.Name), new XElement("TableId", k.Table.Id),
                new XElement("Fields", k.Fields.Select(f => new XElement("Field",
                    new XElement("SrcID", Number(table, f.Key)), new XElement("RefName", f.Value), new XElement("RefID", Number(k.Table, f.Value)))))));
            return new XElement("Search", new XElement("Fields", fields), new XElement("Keys", keys), new XElement("FKeys", foreignKeys)).ToString(SaveOptions.DisableFormatting);
        }

        private string Script(ObjId id)
        {
            var table = TableOf(id);
            return table == null ? "" : SqlText.CreateTable(table);
        }

        /// <summary>Filters the rows of a table or search node and answers with one search node that lists the hits.</summary>
        private void SqlSearch(SqlSearchRequest request)
        {
            var table = TableOf(request.Id);
            if (table == null)
                return;
            var branches = request.SqlSearchСriterions;
            var hits = ItemsOf(request.Id).Where(r => branches.Count == 0 || branches.Any(b => b.Сriterions.All(c => Matches(table, r, c)))).ToList();
            var id = new ObjId
            {
                Id = _source.NewId(),
                RootId = table.RootIndex,
                Type = (uint)ObjectType.Search,
                Parent = new BaseId { Id = request.Id.Id, RootId = request.Id.RootId, SubId = request.Id.SubId, Type = request.Id.Type }
            };
            _searches[id.Id] = new SqlSearchNode { Table = table, Rows = hits, Request = request.SqlRequest };
            var info = new NodeInfo
            {
                Name = table.Name,
                IconId = TableIcon,
                CountType = SubView.Item,
                ObjectsCount = hits.Count,
                ListMode = ListMode.ListModePortion,
                ObjectSource = ObjectSourcesTypes.Storage,
                SearchId = request.SqlRequestId,
                Type = TableNodeType,
                SpecificNames = SchemaAndName(table.Name)
            };
            info.Description.obj_id = id;
            Call(o => o.OnGotNodes(new List<NodeInfo> { info }));
        }

        private static bool Matches(SourceNode table, SourceItem row, DataTypes.Simplest.mSqlSearchСriterion criterion)
        {
            if (!int.TryParse(criterion.fieldId, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number < 1 || number > table.Columns.Count)
                return false;
            var column = table.Columns[number - 1];
            var value = row.Values[number - 1];
            var wanted = criterion.value;
            var condition = (criterion.condition ?? "").Trim().ToUpperInvariant();
            if (wanted == null || value == null)
                return condition == "=" ? wanted == null && value == null : condition == "<>" && wanted == null && value != null;
            if (condition == "LIKE")
            {
                var pattern = string.Concat(wanted.Select(c => c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString())));
                return Regex.IsMatch(value, "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            var compare = column.IsNumeric && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
                          decimal.TryParse(wanted, NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
                ? a.CompareTo(b)
                : string.Compare(value, wanted, StringComparison.OrdinalIgnoreCase);
            switch (condition)
            {
                case "=": return compare == 0;
                case "<>": return compare != 0;
                case "<": return compare < 0;
                case ">": return compare > 0;
                case "<=": return compare <= 0;
                case ">=": return compare >= 0;
                default: return false;
            }
        }

        /// <summary>
        /// Writes the next batch of rows of a table or search node into the caller's buffer as
        /// UTF-8 &lt;Rows&gt;&lt;Row&gt;&lt;C n="column"&gt;value&lt;/C&gt;...&lt;/Row&gt;&lt;/Rows&gt;
        /// and a NUL byte (&lt;C n="column" null="true"/&gt; is NULL).
        /// </summary>
        private void Injection(InjectionData request)
        {
            var rows = ItemsOf(request.Id);
            var table = TableOf(request.Id);
            var session = request.InjectionId?.Id ?? 0;
            if (!_sessions.ContainsKey(session) && _source != null)
                _sessions[session = _source.NewId()] = 0;
            _sessions.TryGetValue(session, out var start);

            var batch = new XElement("Rows");
            var bytes = Bytes(batch);
            var count = 0;
            while (table != null && start + count < rows.Count && count < _source.PageSize)
            {
                var row = rows[start + count];
                batch.Add(new XElement("Row", table.Columns.Select((c, i) => row.Values[i] == null
                    ? new XElement("C", new XAttribute("n", c.Name), new XAttribute("null", "true"))
                    : new XElement("C", new XAttribute("n", c.Name), row.Values[i]))));
                var next = Bytes(batch);
                if (next.Length > request.Size)
                {
                    batch.LastNode.Remove();
                    if (count == 0)
                        bytes = next;
                    break;
                }
                bytes = next;
                count++;
            }
            var reply = new InjectionData(request.Id, new ObjId { Id = session }, request.Size, request.Buffer);
            if (bytes.Length > request.Size)
            {
                reply.NotEnoughMemory = true;
                reply.Size = (uint)bytes.Length;
            }
            else
            {
                if (request.Buffer != IntPtr.Zero)
                    Marshal.Copy(bytes, 0, request.Buffer, bytes.Length);
                _sessions[session] = start + count;
                reply.ItemsCount = (uint)count;
                reply.HaveNext = start + count < rows.Count;
            }
            Call(o => o.OnGotInjectionData(reply));
        }

        private static byte[] Bytes(XElement rows) => Encoding.UTF8.GetBytes(rows.ToString(SaveOptions.DisableFormatting) + "\0");

        #endregion

        #region Save

        /// <summary>Saves whole nodes (search nodes: their hits) and single items, less the excluded items; <paramref name="ansi"/> writes mail text in the ANSI code page.</summary>
        private void Save(string folder, List<ObjId> ids, List<ObjId> excluded, bool ansi)
        {
            if (_source == null)
            {
                Call(o => o.OnRecoverFinished());
                return;
            }
            var nodes = new HashSet<SourceNode>();
            var items = new HashSet<SourceItem>();
            foreach (var id in ids)
            {
                var node = FindNode(id);
                if (FindSearch(id) != null)
                    items.UnionWith(ItemsOf(id));
                else if (node != null)
                {
                    foreach (var n in node.Subtree())
                    {
                        nodes.Add(n);
                        items.UnionWith(ItemsOf(NodeId(n)));
                    }
                }
                else if (_source.FindItem(id.Id) != null)
                    items.Add(_source.FindItem(id.Id));
            }
            items.RemoveWhere(i => excluded.Any(e => e.Id == i.Id));

            var writer = new RecoveryWriter(_source) { IsCancelled = () => _cancelRecover, FolderPrefix = _restorePrefix };
            if (ansi)
                writer.TextEncoding = Encoding.GetEncoding(1252);
            var watch = Stopwatch.StartNew();
            writer.Progress = (percent, action) => Call(o => o.OnProgressExChanged(new ProgressEx
            {
                Action = action,
                Percent = percent,
                ReadAverage = (uint)((writer.Messages + writer.Rows) / Math.Max(0.001, watch.Elapsed.TotalSeconds)),
                Report = Report(writer)
            }));
            string error = null;
            try
            {
                writer.WriteFolder(folder, nodes, items);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                error = e.Message;
            }
            if (writer.Cancelled)
                return;
            Call(o => o.OnProgressExChanged(new ProgressEx { Action = "Saved", Percent = 100, Report = Report(writer) }));
            var text = error == null
                ? "Saved to " + folder + ": " + string.Join(", ", writer.Counts.Select(c => c.Key + " " + c.Value))
                : "Could not save to " + folder + ": " + error;
            var form = new UserForm { FormRole = error == null ? 0 : 1 };
            form.Controls.Add(new DataTypes.Full.Control { Type = ControlType.Static, Text = text });
            form.Controls.Add(new DataTypes.Full.Control { Type = ControlType.Button, Text = "OK", DefaultButton = true });
            Call(o => o.OnShowFormGot(form));
            Notify(NotifyCode.SaveProgress);
            Call(o => o.OnRecoverFinished());
            // The end of an operation, as after opening: status Ready, the progress dialog counts down and closes.
            Notify(NotifyCode.ParseProgress);
        }

        private static List<ReportRow> Report(RecoveryWriter writer)
        {
            return writer.Counts.Select(c => new ReportRow { Description = c.Key, Number = (uint)c.Value }).ToList();
        }

        #endregion
    }
}
