// Stand-in for the live-server writer library (InjectorCommon), part eswrapper: the writer into
// Exchange and Office 365 mailboxes, its folder types, server data and errors. No server runs here:
// <root>/<host>/<mailbox>/<Folder>/<Sub>/... are folders, each exported item is one NNNNNN.xml file
// holding the item XML exactly as received, a folder's icon is kept in <folder>/.folder and a
// mailbox's GUID in <mailbox>/.mailbox. The back-to-original export reads the target folder from
// the item's <FolderPath> element ("Inbox/Sub", relative to the mailbox).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;

namespace injector.eswrapper
{
    /// <summary>Writer into the mailboxes of one kind of mail server (Exchange or Office 365).</summary>
    public class ESWrapper : InjectorBase
    {
        private const string FolderFile = ".folder";
        private const string MailboxFile = ".mailbox";

        internal ESWrapper(string root, ObjectSourcesTypes source) : base(root, source)
        {
        }

        /// <summary>The folder types a new folder can have, each with its icon.</summary>
        public static IEnumerable<FolderTypeIcon> GetFoldersTypeIcon()
        {
            var names = new[] { "Mail", "Contacts", "Calendar", "Tasks", "Notes", "Journal" };
            return names.Select((name, i) => new FolderTypeIcon { mFolderType = name, mIconID = (IconID)(i + 1) }).ToList();
        }

        #region Connect and browse

        /// <summary>Opens mailbox <see cref="ConnectionParameters.sourceName"/> on host <see cref="ConnectionParameters.domain"/>.</summary>
        public override ConnectionResult Connect(ConnectionParameters parameters)
            => Connect(parameters.domain, parameters.userName, parameters.password, parameters.sourceName, false, false, false, false, null);

        /// <summary>
        /// A named mailbox must exist; the user's own mailbox is made on first logon, with the
        /// default folders when it has none.
        /// </summary>
        protected override IEnumerable<string> OpenRoots(string hostPath, string user, string sourceName, bool keepDomain)
        {
            if (!string.IsNullOrEmpty(sourceName))
            {
                var found = FindChild(hostPath, sourceName);
                return found == null ? new string[0] : new[] { found };
            }
            var name = keepDomain ? user : user.Substring(user.IndexOf('\\') + 1);
            var path = FindChild(hostPath, name) ?? Path.Combine(hostPath, SafeName(name));
            Directory.CreateDirectory(path);
            if (SubFolders(path).Count == 0)
            {
                foreach (var folder in new[] { "Inbox", "Sent Items", "Deleted Items", "Drafts" })
                {
                    Directory.CreateDirectory(Path.Combine(path, folder));
                }
            }
            return new[] { path };
        }

        public override string[] GetCasServers() => SubFolders(Root).Select(Path.GetFileName).ToArray();

        protected override List<string> ChildKeys(string path) => SubFolders(path);

        protected override int CountItems(string path) => ItemFiles(path).Length;

        protected override List<ItemInfo> ListItems(string path, int skip, int take) => ItemFiles(path).Skip(skip).Take(take).Select(MakeItem).ToList();

        protected override string ItemHtml(string key) => File.Exists(key) ? "<pre>" + WebUtility.HtmlEncode(File.ReadAllText(key)) + "</pre>" : "";

        protected override void Shape(NodeInfo node, string path, int depth)
        {
            var file = Path.Combine(path, FolderFile);
            int icon;
            if (depth >= 3 && File.Exists(file) && int.TryParse(File.ReadAllText(file).Replace("IconID=", "").Trim(), out icon))
                node.IconId = icon;
        }

        private string[] ItemFiles(string path)
        {
            return Parts(path).Length >= 3 && Directory.Exists(path)
                ? Directory.GetFiles(path, "*.xml").OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        /// <summary>An item with the columns From, To, Subject and Date read from its XML.</summary>
        private ItemInfo MakeItem(string file)
        {
            XElement root = null;
            try
            {
                root = XDocument.Load(file).Root;
            }
            catch (XmlException)
            {
            }
            Func<string, string> read = name => root == null ? "" : root.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
            return MakeItem(file, Path.GetDirectoryName(file), new Dictionary<string, string>
            {
                { "From", read("From") }, { "To", read("To") }, { "Subject", read("Subject") }, { "Date", read("Sent") }
            });
        }

        #endregion

        #region Create

        /// <summary>Makes a folder below a mailbox or folder; null when the name is taken or the parent is gone.</summary>
        public override NodeInfo CreateFolder(ObjId parent, string name, IconID icon)
        {
            string path;
            lock (Sync)
            {
                var dir = KeyOf(parent);
                if (dir == null || Parts(dir).Length < 2 || !Directory.Exists(dir) || string.IsNullOrWhiteSpace(name) || FindChild(dir, name) != null)
                {
                    return null;
                }
                path = Path.Combine(dir, SafeName(name));
                try
                {
                    Directory.CreateDirectory(path);
                    WriteText(Path.Combine(path, FolderFile), "IconID=" + (int)icon);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    return null;
                }
            }
            return MakeNode(path);
        }

        public override ItemInfo CreateItemInFolder(ObjId folder, string itemXml)
        {
            var dir = KeyOf(folder);
            if (dir == null || !Directory.Exists(dir))
                throw new EswBadDestinationException("The destination folder does not exist.");
            if (Parts(dir).Length < 3)
                throw new EswExportToMailboxRootException("Items cannot be created in the root of a mailbox.");
            ParseItem(itemXml);
            return WriteItem(dir, itemXml);
        }

        /// <summary>Back-to-original export of one item into the folder that its XML names below the mailbox.</summary>
        public override ItemInfo CreateItemInFolder(ObjId mailboxRoot, string itemXml, bool reserved, bool createMissingFolders)
        {
            var dir = OriginalFolder(mailboxRoot, ParseItem(itemXml), createMissingFolders);
            if (dir == null)
                throw new EswBadItemException("The item names no folder path.");
            if (Parts(dir).Length < 3)
                throw new EswExportToMailboxRootException("Items cannot be created in the root of a mailbox.");
            return WriteItem(dir, itemXml);
        }

        /// <summary>Back-to-original export of one folder: makes the folders its XML names that are missing.</summary>
        public override void CreateFolderOriginal(ObjId mailboxRoot, string folderXml)
        {
            if (OriginalFolder(mailboxRoot, ParseItem(folderXml), true) == null)
                throw new EswCreateFolderException("The folder names no folder path.");
        }

        private static XDocument ParseItem(string itemXml)
        {
            try
            {
                return XDocument.Parse(itemXml ?? "");
            }
            catch (XmlException e)
            {
                throw new EswBadItemException(e.Message);
            }
        }

        /// <summary>
        /// The folder named by the &lt;FolderPath&gt; of <paramref name="doc"/> in the mailbox of
        /// <paramref name="mailboxRoot"/>; missing folders are made and announced. Null without a path.
        /// </summary>
        private string OriginalFolder(ObjId mailboxRoot, XDocument doc, bool createMissing)
        {
            var mailbox = KeyOf(mailboxRoot);
            if (mailbox == null || !Directory.Exists(mailbox) || Parts(mailbox).Length < 2)
                throw new EswBadDestinationException("The mailbox does not exist.");
            var folderPath = doc.Descendants().Where(e => e.Name.LocalName == "FolderPath").Select(e => e.Value).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(folderPath))
                return null;

            var dir = Ancestor(mailbox, 2);
            var created = new List<string>();
            lock (Sync)
            {
                foreach (var name in folderPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var next = FindChild(dir, name);
                    if (next == null)
                    {
                        if (!createMissing)
                            throw new EswBadDestinationException("The folder " + name + " does not exist.");
                        next = Path.Combine(dir, SafeName(name));
                        Directory.CreateDirectory(next);
                        created.Add(next);
                    }
                    dir = next;
                }
            }
            foreach (var path in created)
            {
                RaiseFolderCreate(path);
            }
            return dir;
        }

        /// <summary>Writes the item XML unchanged to the next free NNNNNN.xml of the folder.</summary>
        private ItemInfo WriteItem(string dir, string itemXml)
        {
            string file;
            lock (Sync)
            {
                int number;
                var last = Directory.GetFiles(dir, "*.xml").Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out number) ? number : 0)
                                    .DefaultIfEmpty(0).Max();
                file = Path.Combine(dir, (last + 1).ToString("D6") + ".xml");
                WriteText(file, itemXml);
            }
            return MakeItem(file);
        }

        #endregion

        #region Edit

        /// <summary>
        /// True when the mailbox that holds <paramref name="destination"/> has the GUID in
        /// <paramref name="mailboxGuidXml"/> (first MailboxGUID element).
        /// </summary>
        public override bool IsOriginal(ObjId destination, string mailboxGuidXml)
        {
            var path = KeyOf(destination);
            var match = Regex.Match(mailboxGuidXml ?? "", @"<MailboxGUID>\s*([^<]*?)\s*</MailboxGUID>", RegexOptions.IgnoreCase);
            if (path == null || Parts(path).Length < 2 || !match.Success)
                return false;
            return string.Equals(match.Groups[1].Value.Trim('{', '}'), MailboxGuid(Ancestor(path, 2)), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The GUID kept in the mailbox's .mailbox file; a new one is written when there is none.</summary>
        private string MailboxGuid(string mailbox)
        {
            var file = Path.Combine(mailbox, MailboxFile);
            lock (Sync)
            {
                var line = File.Exists(file) ? File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith("Guid=")) : null;
                if (line != null)
                    return line.Substring(5).Trim().Trim('{', '}');
                var guid = Guid.NewGuid().ToString();
                WriteText(file, "Guid=" + guid + Environment.NewLine);
                return guid;
            }
        }

        public override bool DeleteItem(ObjId item)
        {
            var file = KeyOf(item);
            if (file == null || !file.EndsWith(".xml") || !File.Exists(file))
                return false;
            File.Delete(file);
            return true;
        }

        public override bool DeleteFolder(ObjId folder)
        {
            var dir = KeyOf(folder);
            if (dir == null || Parts(dir).Length < 3 || !Directory.Exists(dir))
                return false;
            Directory.Delete(dir, true);
            return true;
        }

        /// <summary>Renames a folder; a mailbox root cannot be renamed and the new name must be free.</summary>
        public override void RenameFolder(ObjId folder, string newName)
        {
            lock (Sync)
            {
                var dir = KeyOf(folder);
                if (dir == null || !Directory.Exists(dir))
                    throw new EswException("The folder does not exist.");
                if (Parts(dir).Length < 3)
                    throw new EswInternalException("The root of a mailbox cannot be renamed.");
                if (string.IsNullOrWhiteSpace(newName))
                    throw new EswException("The folder name is empty.");
                var parent = Path.GetDirectoryName(dir);
                var taken = FindChild(parent, newName);
                if (taken != null && taken != dir)
                    throw new EswEditFolderException("A folder named " + newName + " already exists.");
                var path = Path.Combine(parent, SafeName(newName));
                if (path == dir)
                    return;
                Directory.Move(dir, path);
                Rekey(dir, path);
            }
        }

        #endregion
    }

    /// <summary>One folder type of the "new folder" menu.</summary>
    public class FolderTypeIcon
    {
        public string mFolderType;
        public IconID mIconID;
    }

    /// <summary>The credentials a mail server was connected with.</summary>
    public class ServerInfo
    {
        public string Domain { get; set; }
        public string UserDomain { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    #region Errors

    /// <summary>An error answered by the mail server.</summary>
    public class EswException : Exception
    {
        public EswException(string message) : base(message) { }
    }

    public class EswBadDestinationException : EswException
    {
        public EswBadDestinationException(string message) : base(message) { }
    }

    public class EswExportToMailboxRootException : EswException
    {
        public EswExportToMailboxRootException(string message) : base(message) { }
    }

    public class EswBadItemException : EswException
    {
        public EswBadItemException(string message) : base(message) { }
    }

    public class EswCreateFolderException : EswException
    {
        public EswCreateFolderException(string message) : base(message) { }
    }

    public class EswEditFolderException : EswException
    {
        public EswEditFolderException(string message) : base(message) { }
    }

    public class EswInternalException : EswException
    {
        public EswInternalException(string message) : base(message) { }
    }

    #endregion
}
