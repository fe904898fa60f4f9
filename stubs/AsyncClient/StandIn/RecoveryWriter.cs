// Stand-in for the recovery engine's writer of recovered data. It saves the selected part of a
// StandInSource: mail as one .eml file per message under <mailbox or store>/<folder>/... with the
// attachments beside it, SQL as one .sql script per table (CREATE TABLE and one INSERT per row),
// plus recovery-report.txt with the counts; or everything in one file (an mbox file of the
// messages, or one SQL script). The client stand-in (UGClient.Recover) and the console stand-in
// (ORDllWrapper) both write through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace AsyncClient.StandIn
{
    /// <summary>Writes selected nodes and items of a <see cref="StandInSource"/> to disk and counts what it wrote.</summary>
    public sealed class RecoveryWriter
    {
        /// <summary>Name of the report file written into the output folder.</summary>
        public const string ReportFileName = "recovery-report.txt";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        private readonly StandInSource _source;
        private int _done;
        private int _total;

        public RecoveryWriter(StandInSource source)
        {
            _source = source;
        }

        /// <summary>Asked between items; true stops the work.</summary>
        public Func<bool> IsCancelled = () => false;

        /// <summary>Told after each item: percent done and the action.</summary>
        public Action<int, string> Progress = (percent, action) => { };

        /// <summary>Encoding of the mail text (UTF-8, or an ANSI code page).</summary>
        public Encoding TextEncoding = Utf8;

        /// <summary>Put before the name of each top folder (a folder not inside another folder).</summary>
        public string FolderPrefix = "";

        public int Mailboxes, Folders, Messages, Attachments, Tables, Rows, Files;

        /// <summary>True when the work was stopped before the end.</summary>
        public bool Cancelled { get; private set; }

        /// <summary>The counts of what was written, as name and value pairs.</summary>
        public List<KeyValuePair<string, int>> Counts
        {
            get
            {
                var counts = _source.IsSql
                    ? new List<KeyValuePair<string, int>> { Pair("Tables", Tables), Pair("Rows", Rows) }
                    : new List<KeyValuePair<string, int>> { Pair("Mailboxes", Mailboxes), Pair("Folders", Folders), Pair("Messages", Messages), Pair("Attachments", Attachments) };
                counts.Add(Pair("Files written", Files));
                return counts;
            }
        }

        /// <summary>A path of the program (which may use '\') as a local path.</summary>
        public static string LocalPath(string path) => Path.DirectorySeparatorChar == '/' ? path?.Replace('\\', '/') : path;

        /// <summary>
        /// Writes into <paramref name="folder"/>: every node of <paramref name="nodes"/> (folders
        /// are made, tables get their script) and every item of <paramref name="items"/>, then the
        /// report.
        /// </summary>
        public void WriteFolder(string folder, ICollection<SourceNode> nodes, ICollection<SourceItem> items)
        {
            folder = LocalPath(folder);
            Directory.CreateDirectory(folder);
            _total = items.Count;
            if (_source.IsSql)
            {
                var database = Directory.CreateDirectory(RootFolder(folder)).FullName;
                foreach (var table in TablesOf(nodes, items))
                {
                    if (Cancelled)
                        break;
                    using (var writer = new StreamWriter(Path.Combine(database, SafeName(table.Name) + ".sql"), false, Utf8))
                    {
                        WriteTable(writer, table, items);
                    }
                    Files++;
                }
            }
            else
            {
                var store = _source.Root.Nodes.Any(n => n.Kind == SourceNodeKind.Mailbox) ? folder : RootFolder(folder);
                foreach (var node in MailNodes(nodes, items))
                    Directory.CreateDirectory(Path.Combine(store, NodeFolder(node)));
                foreach (var message in items.OrderBy(i => i.Id))
                {
                    if (Cancelled = IsCancelled())
                        break;
                    var name = Path.Combine(store, NodeFolder(message.Node), string.Format(CultureInfo.InvariantCulture, "{0:0000}_{1}", message.Number, SafeName(message.Subject)));
                    File.WriteAllText(name + ".eml", MailText.Eml(message, false, TextEncoding.WebName), TextEncoding);
                    Files++;
                    if (message.Attachments.Count > 0)
                        Directory.CreateDirectory(name + ".attachments");
                    foreach (var attachment in message.Attachments)
                    {
                        File.WriteAllBytes(Path.Combine(name + ".attachments", SafeName(attachment.Name)), attachment.Body);
                        Attachments++;
                        Files++;
                    }
                    Messages++;
                    Step("Saving " + message.Node.Path + "/" + message.Subject);
                }
            }
            File.WriteAllText(Path.Combine(folder, ReportFileName), Report(), Utf8);
        }

        /// <summary>Writes everything selected into one file: an mbox file of the messages, or one SQL script.</summary>
        public void WriteFile(string file, ICollection<SourceNode> nodes, ICollection<SourceItem> items)
        {
            file = LocalPath(file);
            var directory = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(directory);
            _total = items.Count;
            using (var writer = new StreamWriter(file, false, _source.IsSql ? Utf8 : TextEncoding))
            {
                if (_source.IsSql)
                {
                    foreach (var table in TablesOf(nodes, items).TakeWhile(t => !Cancelled))
                        WriteTable(writer, table, items);
                }
                else
                {
                    MailNodes(nodes, items);
                    foreach (var message in items.OrderBy(i => i.Id))
                    {
                        if (Cancelled = IsCancelled())
                            break;
                        writer.Write(string.Format(CultureInfo.InvariantCulture, "From {0} {1:ddd MMM d HH:mm:ss yyyy}\n",
                                                   string.IsNullOrEmpty(message.From) ? "unknown" : message.From.Replace(' ', '_'), message.Date));
                        // Body lines that start with "From " are quoted, as mbox readers expect.
                        writer.Write(MailText.Eml(message, true, TextEncoding.WebName).Replace("\nFrom ", "\n>From ") + "\n");
                        Messages++;
                        Attachments += message.Attachments.Count;
                        Step("Saving " + message.Node.Path + "/" + message.Subject);
                    }
                }
            }
            Files = 1;
        }

        /// <summary>The report text: source name and counts.</summary>
        public string Report()
        {
            var text = new StringBuilder("Source: " + _source.Name + "\n");
            foreach (var count in Counts)
                text.Append(count.Key + ": " + count.Value.ToString(CultureInfo.InvariantCulture) + "\n");
            if (Cancelled)
                text.Append("Cancelled before the end.\n");
            return text.ToString();
        }

        /// <summary>A name made safe for a file name on every system.</summary>
        public static string SafeName(string name)
        {
            var safe = new string((name ?? "").Select(c => c < ' ' || "<>:\"/\\|?*".IndexOf(c) >= 0 ? '_' : c).ToArray()).Trim().TrimEnd('.');
            if (safe.Length > 60)
                safe = safe.Substring(0, 60).Trim();
            return safe.Length == 0 ? "_" : safe;
        }

        /// <summary>The folder named after the source; another name when a file (the input itself) has that name.</summary>
        private string RootFolder(string folder)
        {
            var path = Path.Combine(folder, SafeName(_source.Name));
            return File.Exists(path) ? path + " (recovered)" : path;
        }

        /// <summary>The mailboxes and folders to write (given, or holding an item), counted.</summary>
        private List<SourceNode> MailNodes(IEnumerable<SourceNode> nodes, IEnumerable<SourceItem> items)
        {
            var result = nodes.Concat(items.Select(i => i.Node)).Distinct().Where(n => n.Kind != SourceNodeKind.Root).OrderBy(n => n.Id).ToList();
            Mailboxes = result.Count(n => n.Kind == SourceNodeKind.Mailbox);
            Folders = result.Count - Mailboxes;
            return result;
        }

        private static KeyValuePair<string, int> Pair(string name, int value) => new KeyValuePair<string, int>(name, value);

        private string NodeFolder(SourceNode node)
        {
            var names = new List<string>();
            for (var n = node; n.Parent != null; n = n.Parent)
                names.Insert(0, SafeName(n.Kind == SourceNodeKind.Folder && n.Parent.Kind != SourceNodeKind.Folder ? FolderPrefix + n.Name : n.Name));
            return Path.Combine(names.ToArray());
        }

        private static IEnumerable<SourceNode> TablesOf(IEnumerable<SourceNode> nodes, IEnumerable<SourceItem> items)
        {
            return nodes.Where(n => n.Kind == SourceNodeKind.Table).Concat(items.Select(i => i.Node)).Distinct().OrderBy(n => n.Id);
        }

        private void WriteTable(TextWriter writer, SourceNode table, ICollection<SourceItem> items)
        {
            writer.Write(SqlText.CreateTable(table) + "\n");
            foreach (var row in table.Items.Where(items.Contains))
            {
                if (Cancelled = IsCancelled())
                    return;
                writer.Write(SqlText.Insert(row) + "\n");
                Rows++;
                Step("Saving " + table.Name);
            }
            Tables++;
        }

        private void Step(string action)
        {
            _done++;
            Progress(_total == 0 ? 100 : _done * 100 / _total, action);
        }
    }

    /// <summary>SQL text of the tables and rows of a StandInSource.</summary>
    public static class SqlText
    {
        /// <summary>The CREATE TABLE script of a table, with its keys.</summary>
        public static string CreateTable(SourceNode table)
        {
            var lines = table.Columns.Select(c => "    " + QuoteName(c.Name) + " " + c.Type + (c.Nullable ? " NULL" : " NOT NULL")).ToList();
            var key = table.Columns.Where(c => c.Key).Select(c => QuoteName(c.Name)).ToList();
            if (key.Count > 0)
                lines.Add("    CONSTRAINT " + QuoteName("PK_" + ShortName(table)) + " PRIMARY KEY (" + string.Join(", ", key) + ")");
            foreach (var foreignKey in table.ForeignKeys)
            {
                lines.Add("    CONSTRAINT " + QuoteName(foreignKey.Name) + " FOREIGN KEY (" + string.Join(", ", foreignKey.Fields.Select(f => QuoteName(f.Key))) +
                          ") REFERENCES " + QuoteTable(foreignKey.Table.Name) + " (" + string.Join(", ", foreignKey.Fields.Select(f => QuoteName(f.Value))) + ")");
            }
            return "CREATE TABLE " + QuoteTable(table.Name) + " (\n" + string.Join(",\n", lines) + "\n);";
        }

        /// <summary>The INSERT statement of one row.</summary>
        public static string Insert(SourceItem row)
        {
            var columns = row.Node.Columns;
            return "INSERT INTO " + QuoteTable(row.Node.Name) + " (" + string.Join(", ", columns.Select(c => QuoteName(c.Name))) + ") VALUES (" +
                   string.Join(", ", columns.Select((c, i) => Literal(c, row.Values[i]))) + ");";
        }

        /// <summary>A value as a SQL literal of its column's type.</summary>
        public static string Literal(SourceColumn column, string value)
        {
            if (value == null)
                return "NULL";
            return column.IsNumeric && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? value
                : "N'" + value.Replace("'", "''") + "'";
        }

        /// <summary>"schema.name" as [schema].[name].</summary>
        public static string QuoteTable(string name) => string.Join(".", name.Split(new[] { '.' }, 2).Select(QuoteName));

        private static string QuoteName(string name) => "[" + name.Replace("]", "]]") + "]";

        private static string ShortName(SourceNode table) => table.Name.Substring(table.Name.IndexOf('.') + 1);
    }

    /// <summary>Mail text of the messages of a StandInSource.</summary>
    public static class MailText
    {
        /// <summary>A message as RFC 5322 text in <paramref name="charset"/>; with <paramref name="withAttachments"/> the attachments are MIME parts.</summary>
        public static string Eml(SourceItem message, bool withAttachments, string charset = "utf-8")
        {
            var text = new StringBuilder();
            Header(text, "From", message.From);
            Header(text, "To", message.To);
            Header(text, "Cc", message.Cc);
            Header(text, "Bcc", message.Bcc);
            text.Append("Subject: " + EncodeWord(message.Subject) + "\n");
            text.Append("Date: " + message.Date.ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture) + "\n");
            if (!string.Equals(message.Importance, "normal", StringComparison.OrdinalIgnoreCase))
                Header(text, "Importance", message.Importance);
            text.Append("MIME-Version: 1.0\n");
            var plain = "Content-Type: text/plain; charset=" + charset + "\nContent-Transfer-Encoding: 8bit\n\n";
            if (!withAttachments || message.Attachments.Count == 0)
                return text.Append(plain).Append(message.Body).Append('\n').ToString();

            var boundary = "part-" + message.Id.ToString(CultureInfo.InvariantCulture);
            text.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\n\n--" + boundary + "\n" + plain + message.Body + "\n");
            foreach (var attachment in message.Attachments)
            {
                text.Append("--" + boundary + "\nContent-Type: application/octet-stream\nContent-Transfer-Encoding: base64\n" +
                            "Content-Disposition: attachment; filename=\"" + EncodeWord(attachment.Name) + "\"\n\n");
                text.Append(Convert.ToBase64String(attachment.Body, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n") + "\n");
            }
            return text.Append("--" + boundary + "--\n").ToString();
        }

        private static void Header(StringBuilder text, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                text.Append(name + ": " + EncodeWord(value) + "\n");
        }

        private static string EncodeWord(string value)
        {
            return value.All(c => c >= ' ' && c < 127) ? value : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
        }
    }
}
