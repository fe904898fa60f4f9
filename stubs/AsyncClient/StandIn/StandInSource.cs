// Stand-in for the recovery engine's reading of a damaged mailbox or database file. It reads one
// StandInSource XML file instead (format in the README): mailboxes, folders and messages with
// their fields, bodies and attachments; or SQL tables with columns, keys and rows. The client
// stand-in (UGClient) and the console stand-in (ORDllWrapper) both read their input through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AsyncClient.StandIn
{
    /// <summary>Kind of a node of a StandInSource file.</summary>
    public enum SourceNodeKind
    {
        Root,
        Mailbox,
        Folder,
        Table
    }

    /// <summary>The content of one StandInSource file.</summary>
    public sealed class StandInSource
    {
        private readonly Dictionary<ulong, SourceNode> _nodes = new Dictionary<ulong, SourceNode>();
        private readonly Dictionary<ulong, SourceItem> _items = new Dictionary<ulong, SourceItem>();
        private ulong _nextId = 1;

        /// <summary>True for a SQL database, false for mail.</summary>
        public bool IsSql { get; private set; }

        /// <summary>Name of the file, database or mail store.</summary>
        public string Name { get; private set; }

        /// <summary>The mail server version reported to the program.</summary>
        public string ServerVersion { get; private set; }

        /// <summary>Items per page of a list.</summary>
        public int PageSize { get; private set; }

        /// <summary>The password that opens the file; null when it has none.</summary>
        public string Password { get; private set; }

        /// <summary>The root (Id 1).</summary>
        public SourceNode Root { get; private set; }

        /// <summary>All messages, in file order.</summary>
        public List<SourceItem> Messages { get; } = new List<SourceItem>();

        /// <summary>Reads a file; throws <see cref="InvalidDataException"/> when it is no readable StandInSource.</summary>
        public static StandInSource Load(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return Load(stream, Path.GetFileName(path));
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                throw new InvalidDataException(e.Message, e);
            }
        }

        /// <summary>Reads a stream; throws <see cref="InvalidDataException"/> when it is no readable StandInSource.</summary>
        public static StandInSource Load(Stream stream, string fileName)
        {
            try
            {
                return Read(XDocument.Load(stream).Root, fileName);
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is IOException)
            {
                throw new InvalidDataException(e.Message, e);
            }
        }

        private static StandInSource Read(XElement top, string fileName)
        {
            if (top == null || top.Name.LocalName != "StandInSource")
                throw new InvalidDataException("The root element is not StandInSource.");

            var source = new StandInSource
            {
                IsSql = (string)top.Attribute("kind") == "sql" || top.Elements("Table").Any(),
                Name = (string)top.Attribute("name") ?? fileName,
                ServerVersion = (string)top.Attribute("serverVersion") ?? "Exchange Server 2013",
                PageSize = Math.Max(1, (int?)top.Attribute("pageSize") ?? 100),
                Password = (string)top.Attribute("password")
            };
            source.Root = source.AddNode(SourceNodeKind.Root, source.Name, null, 0);
            ulong rootIndex = 0;
            foreach (var element in top.Elements())
            {
                var kind = source.KindOf(element);
                if (kind == null)
                    continue;
                // Each mailbox has its own root index; a store without mailboxes and a database
                // are one root.
                rootIndex = kind == SourceNodeKind.Mailbox ? rootIndex + 1 : 1;
                source.ReadNode(element, kind.Value, source.Root, rootIndex);
            }
            foreach (var table in source.Root.Nodes.Where(n => n.Kind == SourceNodeKind.Table))
            {
                foreach (var key in table.ForeignKeys)
                {
                    key.Table = source.FindTable(key.RefTable);
                    if (key.Table == null || key.Fields.Any(f => !HasColumn(table, f.Key) || !HasColumn(key.Table, f.Value)))
                        throw new InvalidDataException("Foreign key " + key.Name + " names an unknown table or column.");
                }
            }
            return source;
        }

        /// <summary>The node with this id, or null.</summary>
        public SourceNode FindNode(ulong id) => _nodes.TryGetValue(id, out var node) ? node : null;

        /// <summary>The message or row with this id, or null.</summary>
        public SourceItem FindItem(ulong id) => _items.TryGetValue(id, out var item) ? item : null;

        /// <summary>The table with this name (case-insensitive), or null.</summary>
        public SourceNode FindTable(string name) =>
            Root.Nodes.FirstOrDefault(n => n.Kind == SourceNodeKind.Table && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A new id above every id of the file (for search nodes and sessions).</summary>
        public ulong NewId()
        {
            lock (_nodes)
            {
                return _nextId++;
            }
        }

        private SourceNodeKind? KindOf(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "Mailbox":
                    return IsSql ? null : SourceNodeKind.Mailbox;
                case "Folder":
                    return IsSql ? null : SourceNodeKind.Folder;
                case "Table":
                    return IsSql ? SourceNodeKind.Table : null;
                default:
                    return null;
            }
        }

        private SourceNode AddNode(SourceNodeKind kind, string name, SourceNode parent, ulong rootIndex)
        {
            var node = new SourceNode(_nextId++, kind, name, parent, rootIndex);
            _nodes.Add(node.Id, node);
            parent?.Nodes.Add(node);
            return node;
        }

        private void ReadNode(XElement element, SourceNodeKind kind, SourceNode parent, ulong rootIndex)
        {
            var name = (string)element.Attribute("name");
            if (string.IsNullOrEmpty(name))
                throw new InvalidDataException("A " + element.Name.LocalName + " has no name.");
            var node = AddNode(kind, name, parent, rootIndex);
            node.Guid = (string)element.Attribute("guid") ?? NameGuid(node.Path);
            foreach (var child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "Folder" when kind != SourceNodeKind.Table:
                        ReadNode(child, SourceNodeKind.Folder, node, rootIndex);
                        break;
                    case "Message" when kind == SourceNodeKind.Folder:
                        ReadMessage(child, node);
                        break;
                    case "Column" when kind == SourceNodeKind.Table:
                        node.Columns.Add(new SourceColumn
                        {
                            Name = Required(child, "name"),
                            Type = (string)child.Attribute("type") ?? "nvarchar(max)",
                            Nullable = (bool?)child.Attribute("nullable") ?? true,
                            Key = (bool?)child.Attribute("key") ?? false
                        });
                        break;
                    case "ForeignKey" when kind == SourceNodeKind.Table:
                        var key = new SourceForeignKey { Name = Required(child, "name"), RefTable = Required(child, "refTable") };
                        foreach (var field in child.Elements("Field"))
                        {
                            key.Fields.Add(new KeyValuePair<string, string>(Required(field, "src"), Required(field, "ref")));
                        }
                        node.ForeignKeys.Add(key);
                        break;
                    case "Row" when kind == SourceNodeKind.Table:
                        var row = AddItem(node);
                        row.Values = node.Columns.Select(c => (string)child.Attribute(c.Name)).ToArray();
                        break;
                    default:
                        throw new InvalidDataException("Unexpected element " + child.Name.LocalName + " in " + node.Name + ".");
                }
            }
        }

        private void ReadMessage(XElement element, SourceNode folder)
        {
            var message = AddItem(folder);
            message.Index = (ulong)Messages.Count + 1;
            Messages.Add(message);
            message.From = (string)element.Attribute("from") ?? "";
            message.To = (string)element.Attribute("to") ?? "";
            message.Cc = (string)element.Attribute("cc") ?? "";
            message.Bcc = (string)element.Attribute("bcc") ?? "";
            message.Subject = (string)element.Attribute("subject") ?? "";
            message.Importance = (string)element.Attribute("importance") ?? "normal";
            message.Deleted = (bool?)element.Attribute("deleted") ?? false;
            message.Incomplete = (bool?)element.Attribute("incomplete") ?? false;
            var date = (string)element.Attribute("date");
            if (date != null && !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out message.Date))
                throw new InvalidDataException("Bad date " + date + " in " + folder.Name + ".");
            message.Body = (string)element.Element("Body") ?? "";
            foreach (var attachment in element.Elements("Attachment"))
            {
                var base64 = (string)attachment.Attribute("base64");
                var body = base64 != null ? Convert.FromBase64String(base64) : System.Text.Encoding.UTF8.GetBytes(attachment.Value);
                message.Attachments.Add(new SourceAttachment { Name = Required(attachment, "name"), Body = body });
            }
        }

        private SourceItem AddItem(SourceNode node)
        {
            var item = new SourceItem(_nextId++, node, node.Items.Count + 1);
            _items.Add(item.Id, item);
            node.Items.Add(item);
            return item;
        }

        private static bool HasColumn(SourceNode table, string name) =>
            table.Columns.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        private static string Required(XElement element, string attribute)
        {
            return (string)element.Attribute(attribute) ??
                   throw new InvalidDataException("A " + element.Name.LocalName + " has no " + attribute + ".");
        }

        private static string NameGuid(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).ToString();
            }
        }
    }

    /// <summary>The root, a mailbox, a folder or a table.</summary>
    public sealed class SourceNode
    {
        internal SourceNode(ulong id, SourceNodeKind kind, string name, SourceNode parent, ulong rootIndex)
        {
            Id = id;
            Kind = kind;
            Name = name;
            Parent = parent;
            RootIndex = rootIndex;
        }

        public ulong Id { get; }
        /// <summary>Index of the mailbox or table this node belongs to; 0 for the root.</summary>
        public ulong RootIndex { get; }
        public SourceNodeKind Kind { get; }
        public string Name { get; }
        public SourceNode Parent { get; }
        public List<SourceNode> Nodes { get; } = new List<SourceNode>();
        public List<SourceItem> Items { get; } = new List<SourceItem>();
        /// <summary>Mailbox GUID (given, or made from the path).</summary>
        public string Guid { get; internal set; }
        public List<SourceColumn> Columns { get; } = new List<SourceColumn>();
        public List<SourceForeignKey> ForeignKeys { get; } = new List<SourceForeignKey>();

        /// <summary>Names from below the root down to this node, joined by "/".</summary>
        public string Path => Parent == null ? "" : Parent.Kind == SourceNodeKind.Root ? Name : Parent.Path + "/" + Name;

        /// <summary>This node and all nodes below it.</summary>
        public IEnumerable<SourceNode> Subtree()
        {
            yield return this;
            foreach (var node in Nodes.SelectMany(n => n.Subtree()))
                yield return node;
        }
    }

    /// <summary>A message of a folder or a row of a table.</summary>
    public sealed class SourceItem
    {
        internal SourceItem(ulong id, SourceNode node, int number)
        {
            Id = id;
            Node = node;
            Number = number;
        }

        public ulong Id { get; }
        /// <summary>The folder or table.</summary>
        public SourceNode Node { get; }
        /// <summary>1-based place in its folder or table.</summary>
        public int Number { get; }
        /// <summary>1-based place of a message among all messages of the file.</summary>
        public ulong Index;
        public string From, To, Cc, Bcc, Subject, Body, Importance;
        /// <summary>Sent date, UTC.</summary>
        public DateTime Date;
        public bool Deleted;
        /// <summary>Only partly recovered.</summary>
        public bool Incomplete;
        public List<SourceAttachment> Attachments { get; } = new List<SourceAttachment>();
        /// <summary>Row values by column; null is NULL.</summary>
        public string[] Values;

        /// <summary>Size of a message: body and attachment bytes.</summary>
        public long Size => System.Text.Encoding.UTF8.GetByteCount(Body ?? "") + Attachments.Sum(a => (long)a.Body.Length);
    }

    /// <summary>A message attachment.</summary>
    public sealed class SourceAttachment
    {
        public string Name;
        public byte[] Body;
    }

    /// <summary>A table column.</summary>
    public sealed class SourceColumn
    {
        public string Name;
        public string Type;
        public bool Nullable;
        public bool Key;

        /// <summary>True for the numeric SQL types.</summary>
        public bool IsNumeric
        {
            get
            {
                var type = Type.ToLowerInvariant();
                return new[] { "int", "bigint", "smallint", "tinyint", "bit", "decimal", "numeric", "float", "real", "money", "smallmoney" }
                    .Any(t => type == t || type.StartsWith(t + "("));
            }
        }
    }

    /// <summary>A foreign key: columns of this table (src) that reference columns of another table (ref).</summary>
    public sealed class SourceForeignKey
    {
        public string Name;
        public string RefTable;
        /// <summary>The referenced table, once the file is read.</summary>
        public SourceNode Table;
        public List<KeyValuePair<string, string>> Fields { get; } = new List<KeyValuePair<string, string>>();
    }
}
