// Stand-in for the live-server writer library (InjectorCommon), part sqlwrapper: the writer into
// SQL Server. No server runs and no SQL is executed: <root>/<host>/<database>/ are folders, each
// created object is one <name>.sql file (two comment lines "-- name:" and "-- type:", then the
// creation script as given), and a table's rows are <name>.rows.tsv (a header line of column names,
// then one line per row; TAB between values, \N for NULL, \t \n \r \\ escaped).
// Row batches arrive as UTF-8 <Rows><Row><C n="column">value</C>...</Row>...</Rows> ending at a
// NUL byte; <C null="true"/> is NULL.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;

namespace injector.sqlwrapper
{
    /// <summary>Writer into the databases of SQL servers.</summary>
    public class SQLWrapper : InjectorBase
    {
        private const string ScriptExtension = ".sql";
        private const string RowsExtension = ".rows.tsv";
        private const string Part = @"(?:\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w@#$]+)";
        private static readonly Regex CreateStatement =
            new Regex(@"CREATE\s+(?:OR\s+ALTER\s+)?(?<kind>\w+)\s+(?<name>" + Part + @"(?:\s*\.\s*" + Part + ")*)", RegexOptions.IgnoreCase);

        internal SQLWrapper(string root) : base(root, ObjectSourcesTypes.ST_SQL)
        {
        }

        #region Connect and browse

        /// <summary>The database named by <paramref name="sourceName"/>, else every database of the host.</summary>
        protected override IEnumerable<string> OpenRoots(string hostPath, string user, string sourceName, bool keepDomain)
        {
            if (string.IsNullOrEmpty(sourceName))
                return SubFolders(hostPath);
            var found = FindChild(hostPath, sourceName);
            return found == null ? new string[0] : new[] { found };
        }

        public IEnumerable<SQLServerManager> GetServersList(int p)
        {
            lock (Sync)
            {
                return Servers.Keys.Where(host => host.StartsWith(Root + Path.DirectorySeparatorChar)).Select(host => new SQLServerManager(host)).ToList();
            }
        }

        /// <summary>The server that holds the database or object with the given id, or null.</summary>
        public SQLServerManager GetServerByChildId(ulong id)
        {
            var path = KeyOf(id);
            return path == null ? null : new SQLServerManager(Ancestor(path, 1));
        }

        protected override uint TypeOf(string path, int depth)
        {
            uint type;
            return depth >= 3 && uint.TryParse(Header(path, "type"), out type) ? type : depth >= 3 ? (uint)ObjectType.Table : base.TypeOf(path, depth);
        }

        protected override void Shape(NodeInfo node, string path, int depth)
        {
            if (depth < 3)
                return;
            node.Name = Header(path, "name") ?? Path.GetFileNameWithoutExtension(path);
            node.CountType = SubView.ItemsNumberOnly;
            node.ListMode = ListMode.ListModePortion;
        }

        protected override List<string> ChildKeys(string path)
        {
            var depth = Parts(path).Length;
            if (depth == 2 && Directory.Exists(path))
                return Directory.GetFiles(path, "*" + ScriptExtension).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            return depth < 2 ? SubFolders(path) : new List<string>();
        }

        protected override int CountItems(string path)
        {
            var rows = RowsFile(path);
            return File.Exists(rows) ? Math.Max(0, File.ReadLines(rows).Count() - 1) : 0;
        }

        /// <summary>Rows of a table, one text column per table column; the key of a row is "rows file#index".</summary>
        protected override List<ItemInfo> ListItems(string path, int skip, int take)
        {
            var rows = RowsFile(path);
            var first = File.Exists(rows) ? File.ReadLines(rows).FirstOrDefault() : null;
            if (first == null)
                return new List<ItemInfo>();
            var header = first.Split('\t').Select(Unescape).ToArray();
            return File.ReadLines(rows).Skip(1 + skip).Take(take)
                       .Select((line, i) => MakeItem(rows + "#" + (skip + i), path, header.Zip(Values(line), (h, v) => new KeyValuePair<string, string>(h, v ?? "NULL"))))
                       .ToList();
        }

        protected override string ItemHtml(string key)
        {
            var hash = key.LastIndexOf('#');
            var table = key.Substring(0, hash - RowsExtension.Length) + ScriptExtension;
            var row = ListItems(table, int.Parse(key.Substring(hash + 1)), 1).FirstOrDefault();
            return row == null ? "" : "<table>" + string.Concat(row.Data.Select(f => "<tr><th>" + WebUtility.HtmlEncode(f.Name) + "</th><td>" + WebUtility.HtmlEncode(f.Text) + "</td></tr>")) + "</table>";
        }

        protected override string NodeHtml(string path)
            => File.Exists(path) ? "<h3>" + WebUtility.HtmlEncode(Header(path, "name")) + "</h3><pre>" + WebUtility.HtmlEncode(File.ReadAllText(path)) + "</pre>" : base.NodeHtml(path);

        #endregion

        #region Objects

        /// <summary>Records the object: its script goes unchanged into a new .sql file of the database.</summary>
        public NodeInfo CreateObject(ObjId database, uint type, string script, string newName)
        {
            string path;
            lock (Sync)
            {
                var db = Database(database);
                var name = string.IsNullOrEmpty(newName) ? ScriptName(script, null) : newName;
                if (string.IsNullOrEmpty(name))
                    throw new SQLServerInjectionException(102, "The creation script names no object.");
                if (FindObject(db, name) != null)
                    throw new SQLServerInjectionException(2714, "There is already an object named '" + name + "' in the database.");
                var file = SafeName(Plain(name));
                path = Path.Combine(db, file + ScriptExtension);
                for (var i = 2; File.Exists(path) || File.Exists(RowsFile(path)); i++)
                    path = Path.Combine(db, file + "~" + i + ScriptExtension);
                WriteText(path, "-- name: " + name + "\n-- type: " + type + "\n" + script);
            }
            var node = MakeNode(path);
            node.ObjectsCount = 0;
            return node;
        }

        public bool ObjectNameIsExists(ObjId database, string name, uint type)
        {
            var db = KeyOf(database);
            return db != null && FindObject(Ancestor(db, 2), name) != null;
        }

        /// <summary>True when the table that <paramref name="script"/> creates is in the database.</summary>
        public bool TableIsExists(ObjId database, string script)
        {
            var name = ScriptName(script, "TABLE");
            return name != null && ObjectNameIsExists(database, name, (uint)ObjectType.Table);
        }

        /// <summary>True when table <paramref name="name"/> exists with the same column list as <paramref name="script"/>.</summary>
        public bool TableIsEquals(ObjId database, string name, string script)
        {
            var db = KeyOf(database);
            var path = db == null ? null : FindObject(Ancestor(db, 2), name);
            var columns = Columns(script);
            return path != null && columns != null && columns == Columns(File.ReadAllText(path));
        }

        private string Database(ObjId id)
        {
            var path = KeyOf(id);
            if (path == null || Parts(path).Length < 2 || !Directory.Exists(Ancestor(path, 2)))
                throw new SQLServerInjectionException(911, "The database does not exist.");
            return Ancestor(path, 2);
        }

        /// <summary>The .sql file of the object named <paramref name="name"/> (quoting and case ignored), or null.</summary>
        private static string FindObject(string db, string name)
        {
            var plain = Plain(name);
            return Directory.Exists(db)
                ? Directory.GetFiles(db, "*" + ScriptExtension).FirstOrDefault(f => string.Equals(Plain(Header(f, "name") ?? Path.GetFileNameWithoutExtension(f)), plain, StringComparison.OrdinalIgnoreCase))
                : null;
        }

        /// <summary>The value of a "-- key: value" line at the top of a .sql file.</summary>
        private static string Header(string file, string key)
        {
            if (!File.Exists(file))
                return null;
            var line = File.ReadLines(file).Take(2).FirstOrDefault(l => l.StartsWith("-- " + key + ": "));
            return line == null ? null : line.Substring(key.Length + 5).Trim();
        }

        /// <summary>The name that a CREATE statement (of the given kind, or any) gives its object.</summary>
        private static string ScriptName(string script, string kind)
        {
            var match = CreateStatement.Match(script ?? "");
            return match.Success && (kind == null || string.Equals(match.Groups["kind"].Value, kind, StringComparison.OrdinalIgnoreCase))
                ? match.Groups["name"].Value
                : null;
        }

        /// <summary>The column list of a CREATE TABLE script, with spacing and case evened out.</summary>
        private static string Columns(string script)
        {
            var match = CreateStatement.Match(script ?? "");
            var start = match.Success ? script.IndexOf('(', match.Index + match.Length) : -1;
            if (start < 0)
                return null;
            var depth = 0;
            for (var i = start; i < script.Length; i++)
            {
                depth += script[i] == '(' ? 1 : script[i] == ')' ? -1 : 0;
                if (depth == 0)
                    return Regex.Replace(script.Substring(start, i - start + 1), @"\s+", " ").ToUpperInvariant();
            }
            return null;
        }

        /// <summary>A name without quoting and spaces, for comparing and for file names: "[dbo].[My T]" gives "dbo.MyT".</summary>
        private static string Plain(string name) => Regex.Replace(name, @"[\[\]""\s]", "");

        #endregion

        #region Rows

        /// <summary>Appends a batch of rows to the table; returns the number of rows written.</summary>
        public uint ExportRow(ObjId table, byte[] buffer, ref List<SQLServerInjectionException> rowErrors)
        {
            var path = KeyOf(table);
            if (path == null || !File.Exists(path))
                throw new SQLServerInjectionException(208, "Invalid object name.");
            return AppendRows(path, buffer, rowErrors ?? (rowErrors = new List<SQLServerInjectionException>()));
        }

        /// <summary>
        /// Appends a batch of rows to the table of the same name in the database: the original table
        /// name, else the one that the source script creates.
        /// </summary>
        public uint ExportRowOriginal(ObjId database, byte[] buffer, string sourceScript, ref ObjId lastExportedTableId,
                                      ref List<SQLServerInjectionException> rowErrors, string originalTableName)
        {
            var name = string.IsNullOrEmpty(originalTableName) ? ScriptName(sourceScript, "TABLE") : originalTableName;
            var path = name == null ? null : FindObject(Database(database), name);
            if (path == null)
                throw new SQLServerInjectionException(208, "Invalid object name '" + name + "'.");
            lastExportedTableId = NodeId(path);
            return AppendRows(path, buffer, rowErrors ?? (rowErrors = new List<SQLServerInjectionException>()));
        }

        private uint AppendRows(string table, byte[] buffer, List<SQLServerInjectionException> rowErrors)
        {
            var length = Array.IndexOf(buffer, (byte)0);
            var rows = XElement.Parse(Encoding.UTF8.GetString(buffer, 0, length < 0 ? buffer.Length : length))
                               .Elements("Row").Select(r => r.Elements("C").ToList()).ToList();
            var file = RowsFile(table);
            uint written = 0;
            lock (Sync)
            {
                var columns = File.Exists(file) ? File.ReadLines(file).Select(l => l.Split('\t').Length).FirstOrDefault() : 0;
                using (var writer = new StreamWriter(file, true, new UTF8Encoding(false)))
                {
                    foreach (var row in rows)
                    {
                        if (columns == 0)
                        {
                            columns = row.Count;
                            writer.Write(string.Join("\t", row.Select(c => Escape((string)c.Attribute("n") ?? ""))) + "\n");
                        }
                        if (row.Count != columns)
                        {
                            rowErrors.Add(new SQLServerInjectionException(213, "Column name or number of supplied values does not match table definition."));
                            continue;
                        }
                        writer.Write(string.Join("\t", row.Select(c => (string)c.Attribute("null") == "true" ? "\\N" : Escape(c.Value))) + "\n");
                        written++;
                    }
                }
            }
            return written;
        }

        /// <summary>The rows file of a table's .sql file; null for a path that is no .sql file.</summary>
        private static string RowsFile(string script)
            => script.EndsWith(ScriptExtension) ? script.Substring(0, script.Length - ScriptExtension.Length) + RowsExtension : null;

        private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        private static string Unescape(string value)
            => Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);

        /// <summary>The values of one rows line; null for NULL.</summary>
        private static IEnumerable<string> Values(string line) => line.Split('\t').Select(v => v == "\\N" ? null : Unescape(v));

        #endregion
    }

    /// <summary>One connected SQL server: open while its host folder exists.</summary>
    public class SQLServerManager
    {
        private readonly string _hostPath;

        internal SQLServerManager(string hostPath)
        {
            _hostPath = hostPath;
        }

        public ConnectionState State
        {
            get { return Directory.Exists(_hostPath) ? ConnectionState.Open : ConnectionState.Closed; }
        }

        /// <summary>Nothing to stop: the stand-in never reconnects.</summary>
        public void StopReconnection()
        {
        }
    }

    /// <summary>An error answered by the SQL server, with its error number.</summary>
    public class SQLServerInjectionException : Exception
    {
        public SQLServerInjectionException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }
}
