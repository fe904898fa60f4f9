using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using Xunit;
using Control = System.Windows.Forms.Control;

namespace LordaRio.Tests
{
    /// <summary>Export into live servers, J38-J49 (issue 14): the main window on the injector stand-in's own live root.</summary>
    public class LiveServerJobTests : IDisposable
    {
        private readonly string _root = Path.Combine(TestEnvironment.Home, "live-" + Guid.NewGuid().ToString("N"));
        private readonly List<Action> _acts = new List<Action>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly Dictionary<Form, int> _seen = new Dictionary<Form, int>();
        private DbMainForm _form;
        private UGController _ctl;

        private static T Get<T>(object o, string name, Type type = null)
            => (T)((type ?? o.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(o) ?? Get<T>(o, name, (type ?? o.GetType()).BaseType));

        private static void Call(object o, string method, params object[] args) => o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);

        private UGTree Tree(string ws = "workspaceDestination") => Get<UGWorkspace>(_form, ws).TreeControl.NodeTree;

        private UGTreeControl Dest => Get<UGWorkspace>(_form, "workspaceDestination").TreeControl;

        /// <summary>The main window on a live root with these host folders, the file typed into the open dialog it offers at start.</summary>
        private void Start(string file, params string[] hosts)
        {
            foreach (var host in hosts)
                Directory.CreateDirectory(Live(host));
            UGStartup.InitParams.RemoveAll(p => p.Key == "liveroot");
            UGStartup.InitParams.Add(new AsyncClient.DataTypes.Full.InitParam { Key = "liveroot", Value = _root });
            TestLicence.PassedCheck();
            _form = new DbMainForm();
            _ctl = Get<UGController>(_form, "_controller");
            _ctl.LastOpenedFile = "";
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
            On<Form>(d => { Get<TextBox>(d, "_fileName").Text = file; Press(d, "Open"); }, d => d.GetType().Name == "OpenDialog");
            _form.Show();
            Pump(() => Tree("workspaceMain").Nodes.Count > 0 && _ctl.CurrentState == State.ST_NONE);
            Tree("workspaceMain").ExpandAll();
        }

        /// <summary>Answers dialogs as they come; a dialog left open for 10 s is closed, so no test waits on one.</summary>
        private void Tick()
        {
            _acts.ToList().ForEach(a => a());
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != _form && f.Visible).ToList())
                if ((_seen[f] = _seen.TryGetValue(f, out var n) ? n + 1 : 1) > 100)
                    f.Close();
        }

        public void Dispose()
        {
            _timer.Dispose();
            Application.OpenForms.Cast<Form>().Where(f => f != _form).ToList().ForEach(f => f.Close());
            _form?.Dispose();
        }

        private static void Pump(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.Elapsed.TotalSeconds < 20, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>Acts once on the first shown dialog of type T that is ready.</summary>
        private void On<T>(Action<T> act, Func<T, bool> ready = null) where T : Form
        {
            Action once = null;
            once = () =>
            {
                var f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x != _form && (ready == null || ready(x)));
                if (f != null && _acts.Remove(once))
                    act(f);
            };
            _acts.Add(once);
        }

        private static void Press(Control form, string text) => All(form).OfType<Button>().First(b => b.Text.Replace("&", "").StartsWith(text)).PerformClick();

        private static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();

        private static void Type(Control c, string field, string text) => Get<Control>(c, field).Text = text;

        private void Menu(string name) => Get<ToolStripMenuItem>(_form, name).PerformClick();

        private void Connect(string menu, string host, string user)
        {
            On<ConnectForm>(f =>
            {
                if (host != null)
                    Type(f, "_host", host);
                Type(f, "_user", user);
                Type(f, "_password", "pw");
                Press(f, "Connect");
            });
            if (menu != null)
                Menu(menu);
        }

        /// <summary>The Select, Refresh, Disconnect, Connect or Remove entry of a server in File > New connection (or Recent).</summary>
        private void Entry(string text, string action, bool recent = false)
            => Get<ToolStripMenuItem>(_form, recent ? "mRecentConnections" : "mNewConnection").DropDownItems.OfType<ToolStripMenuItem>()
                .First(i => i.Text == text && i.Tag != null).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == action).PerformClick();

        private static UGTreeNode Node(TreeView tree, string path)
            => (UGTreeNode)path.Split('/').Aggregate((TreeNode)null, (n, name) => (n == null ? tree.Nodes : n.Nodes).Cast<UGTreeNode>().First(x => x.NodeInfo.Name == name));

        private string[] Names(string path) => Node(Tree(), path).Nodes.Cast<UGTreeNode>().Select(n => n.NodeInfo.Name).Where(n => n != null).ToArray();

        private void Check(string path) => Tree("workspaceMain").SetNodeState(Node(Tree("workspaceMain"), path), true);

        private string Live(string path) => Path.Combine(_root, path);

        private string[] Subjects(string folder) => !Directory.Exists(Live(folder)) ? new string[0]
            : Directory.GetFiles(Live(folder), "*.xml").Select(f => XDocument.Load(f).Root.Element("Subject").Value).OrderBy(s => s).ToArray();

        private static string[] Source(string path) => path.Split('/').Aggregate(XDocument.Load(PreviewJobTests.Data("standin-mail.edb")).Root, (e, n) => e.Elements().First(x => (string)x.Attribute("name") == n))
            .Elements("Message").Where(m => (string)m.Attribute("deleted") != "true").Select(m => (string)m.Attribute("subject")).OrderBy(s => s).ToArray();

        private string Messages() => string.Join("\n", All(_form).OfType<UGMessageControl>().SelectMany(All).Select(c => c.Text));

        /// <summary>Export into a destination folder picked in the dialog, saying Yes to the mailbox mismatch warning.</summary>
        private void ExportTo(string path)
        {
            On<DialogTreeForm>(f =>
            {
                var tree = All(f).OfType<UGTree>().First();
                tree.SelectedNode = Node(tree, path);
                On<UGYesNoForm>(a => Press(a, "Yes"));
                Press(f, "OK");
            });
            Menu("saveToES");
        }

        /// <summary>Right-clicks a destination node and clicks an entry of its menu.</summary>
        private void Context(string path, string item)
        {
            var node = Node(Tree(), path);
            Call(Dest, "NodeTree_MouseUp", Tree(), new MouseEventArgs(MouseButtons.Right, 1, node.Bounds.X + 2, node.Bounds.Y + 2, 0));
            Get<ToolStripMenuItem>(Dest, item).PerformClick();
        }

        /// <summary>Types a label into the tree's edit box and presses Enter.</summary>
        private void Label(string text)
        {
            var node = Tree().EditedNode;
            All(Tree()).OfType<TextBox>().Last().Text = text;
            node.EndEdit(false);
        }

        private static string Mail => PreviewJobTests.Data("standin-mail.edb");

        [Fact]
        public void ConnectionsToExchangeAndOffice365AreSavedReusedAndRemoved()
        {
            Start(Mail, "mail/localhost", "cloud/outlook.office365.com");
            Connect("mAttachToEs", "localhost", "erin");
            Assert.Equal(new[] { "Deleted Items", "Drafts", "Inbox", "Sent Items" }, Names("localhost/erin"));
            Assert.True(Directory.Exists(Live("mail/localhost/erin/Inbox")));
            Connect("mAttachToO365", null, "carol@contoso.test");
            Assert.Contains("Inbox", Names("outlook.office365.com/carol@contoso.test"));

            Entry("erin", "Disconnect");
            Connect(null, null, "erin");
            Entry("erin", "Connect", true);
            Assert.Contains("Inbox", Names("localhost/erin"));
            Entry("erin", "Disconnect");
            Entry("erin", "Remove", true);
            Assert.DoesNotContain(Get<ToolStripMenuItem>(_form, "mRecentConnections").DropDownItems.Cast<ToolStripItem>(), i => i.Text == "erin");
            Assert.Contains(Get<ToolStripMenuItem>(_form, "mRecentConnections").DropDownItems.Cast<ToolStripItem>(), i => i.Text == "carol@contoso.test");
        }

        [Fact]
        public void AnUnreachableHostKeepsTheDialogOpenWithTheCodesMessage()
        {
            Start(Mail, "mail/localhost");
            string error = null;
            On<ConnectEsForm>(f => { Type(f, "_host", "exchange.contoso.test"); Press(f, "Connect"); });
            On<ConnectEsForm>(f => { error = Get<Label>(f, "_error").Text; f.Close(); }, f => Get<Label>(f, "_error").Text != "");
            Menu("mAttachToEs");

            Assert.Equal("Could not connect to exchange.contoso.test. Check the server name and the credentials.", error);
            Assert.Empty(Tree().Nodes);
        }

        [Fact]
        public void ServerEntriesRefreshSelectAndDisconnect()
        {
            Start(Mail, "mail/localhost");
            Connect("mAttachToEs", "localhost", "alice");
            Connect("mAttachToEs", "localhost", "bob");
            Directory.CreateDirectory(Live("mail/localhost/alice/Made elsewhere"));
            Entry("alice", "Refresh");
            Pump(() => Names("localhost/alice").Contains("Made elsewhere"));
            Entry("bob", "Select");
            Assert.Equal("bob", ((UGTreeNode)Tree().SelectedNode).NodeInfo.Name);

            Entry("alice", "Disconnect");
            Assert.Equal(new[] { "bob" }, Names("localhost"));
            On<UGYesNoForm>(f => Press(f, "Yes"));
            Get<ToolStripMenuItem>(_form, "mNewConnection").DropDownItems.Cast<ToolStripItem>().First(i => i.Name == "DisconnectAll").PerformClick();
            Assert.Empty(Tree().Nodes);
        }

        [Fact]
        public void CheckedAndDroppedFoldersAreWrittenAsTheEngineSentThem()
        {
            Start(Mail, "mail/localhost");
            Connect("mAttachToEs", "localhost", "alice");
            Check("Contoso mailboxes/Alice Smith/Inbox");
            ExportTo("localhost/alice/Inbox");
            Pump(() => _ctl.CurrentState == State.ST_NONE && Subjects("mail/localhost/alice/Inbox/Inbox/Projects").Length == 1);
            Assert.Equal(Source("Alice Smith/Inbox"), Subjects("mail/localhost/alice/Inbox/Inbox"));
            Assert.Equal(Source("Alice Smith/Inbox/Projects"), Subjects("mail/localhost/alice/Inbox/Inbox/Projects"));

            var target = Node(Tree(), "localhost/alice/Drafts");
            Pump(() => !target.Bounds.IsEmpty);
            var at = Tree().PointToScreen(new System.Drawing.Point(target.Bounds.X + 2, target.Bounds.Y + 2));
            On<UGYesNoForm>(a => Press(a, "Yes"));
            Call(Dest, "NodeTree_DragDrop", Tree(), new DragEventArgs(new DataObject(Node(Tree("workspaceMain"), "Contoso mailboxes/Alice Smith/Sent Items")), 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move));
            Pump(() => _ctl.CurrentState == State.ST_NONE && Subjects("mail/localhost/alice/Drafts/Sent Items").Length > 0);
            Assert.Equal(Source("Alice Smith/Sent Items"), Subjects("mail/localhost/alice/Drafts/Sent Items"));
        }

        [Fact]
        public void SqlExportCreatesTheTablesWithTheirRowsAndRefusesANameThatExists()
        {
            Start(PreviewJobTests.Data("standin-sales.mdf"), "sql/localhost/Archive", "sql/localhost/Sales");
            Connect("mAttachToSqlServer", "localhost", "sa");
            Assert.Equal(new[] { "Archive", "Sales" }, Names("localhost"));
            Check("Sales");
            On<SqlInjectionForm>(f => Press(f, "Start"), f => Get<Button>(f, "btStart").Enabled);
            Menu("saveToES");
            Pump(() => _ctl.CurrentState == State.ST_NONE && File.Exists(Live("sql/localhost/Archive/dbo.Orders.rows.tsv")));

            foreach (var table in XDocument.Load(PreviewJobTests.Data("standin-sales.mdf")).Root.Elements("Table"))
            {
                var columns = table.Elements("Column").Select(c => (string)c.Attribute("name")).ToList();
                var rows = table.Elements("Row").Select(r => string.Join("\t", columns.Select(c => (string)r.Attribute(c) ?? "\\N")));
                Assert.Equal(new[] { string.Join("\t", columns) }.Concat(rows), File.ReadAllLines(Live("sql/localhost/Archive/" + table.Attribute("name").Value + ".rows.tsv")));
            }
            Assert.Equal(new[] { "[dbo].[Customers]", "[dbo].[Orders]" }, Names("localhost/Archive"));

            string status = null;
            var startEnabled = true;
            Func<Form, DataGridViewCell> cell = f => Get<DataGridView>(f, "dgvTables").Rows[0].Cells[Get<DataGridViewColumn>(f, "colTableNewName").Index];
            On<SqlInjectionForm>(f => Get<RadioButton>(f, "rbToSeparated").Checked = true, f => Get<Button>(f, "btStart").Enabled);
            On<SqlInjectionForm>(f =>
            {
                cell(f).Value = "[dbo].[Orders]";
                status = (string)cell(f).OwningRow.Cells[Get<DataGridViewColumn>(f, "colStatus").Index].Value;
                startEnabled = Get<Button>(f, "btStart").Enabled;
                f.Close();
            }, f => (string)cell(f).Value == "[dbo].[Customers_(1)]" && Get<Button>(f, "btStart").Enabled);
            Menu("saveToES");
            Assert.Equal("A table with this name already exists", status);
            Assert.False(startEnabled);
        }

        [Fact]
        public void StandardExportPutsItemsBackIntoTheirFoldersOfTheOriginalMailbox()
        {
            Start(Mail, "mail/localhost/Alice Smith");
            Menu("mAllowConnections");
            try
            {
                Check("Contoso mailboxes/Alice Smith/Inbox/Projects");
                Check("Contoso mailboxes/Alice Smith/Sent Items");
                On<StandardInjectionForm>(f => { f.hostText.Text = "localhost"; Press(f, "Find"); Press(f, "OK"); }, f => f.FoundMailboxes.Count > 0);
                Menu("standardSaveToES");
                Pump(() => _ctl.CurrentState == State.ST_NONE && Subjects("mail/localhost/Alice Smith/Sent Items").Length > 0);
                Assert.Equal(Source("Alice Smith/Inbox/Projects"), Subjects("mail/localhost/Alice Smith/Inbox/Projects"));
                Assert.Equal(Source("Alice Smith/Sent Items"), Subjects("mail/localhost/Alice Smith/Sent Items"));
            }
            finally
            {
                Menu("mAllowConnections");
            }
        }

        [Fact]
        public void CancelStopsARunningExport()
        {
            Directory.CreateDirectory(_root);
            new XElement("StandInSource", new XAttribute("kind", "mail"), new XElement("Mailbox", new XAttribute("name", "Big"), new XElement("Folder", new XAttribute("name", "Inbox"),
                Enumerable.Range(0, 1000).Select(i => new XElement("Message", new XAttribute("subject", "M" + i)))))).Save(Live("big.edb"));
            Start(Live("big.edb"), "mail/localhost");
            Connect("mAttachToEs", "localhost", "alice");
            Check("big.edb/Big/Inbox");
            ExportTo("localhost/alice/Drafts");
            var written = "mail/localhost/alice/Drafts/big.edb/Big/Inbox";
            Pump(() => Subjects(written).Length > 0);
            On<UGYesNoForm>(f => Press(f, "Yes"));
            Menu("mCancelOperation");
            Pump(() => _ctl.CurrentState == State.ST_NONE);
            var count = Subjects(written).Length;
            Thread.Sleep(1000);
            Assert.InRange(count, 1, 999);
            Assert.Equal(count, Subjects(written).Length);
        }

        [Fact]
        public void DestinationFoldersAreCreatedRenamedAndDeleted()
        {
            Start(Mail, "mail/localhost");
            Connect("mAttachToEs", "localhost", "alice");
            var folder = Live("mail/localhost/alice/Reports");
            Context("localhost/alice", "createFolderToolStripMenuItem");
            Get<ToolStripMenuItem>(Dest, "createFolderToolStripMenuItem").DropDownItems[0].PerformClick();
            Label("Reports");
            Pump(() => Directory.Exists(folder) && Names("localhost/alice").Contains("Reports"));

            Context("localhost/alice/Reports", "renameFolderToolStripMenuItem");
            Label("Reports 2026");
            Pump(() => Directory.Exists(folder + " 2026") && !Directory.Exists(folder));

            On<UGYesNoForm>(f => Press(f, "Yes"));
            Context("localhost/alice/Reports 2026", "deleteFolderToolStripMenuItem");
            Pump(() => !Directory.Exists(folder + " 2026") && !Names("localhost/alice").Contains("Reports 2026"));
        }

        [Fact]
        public void NewMailboxIsCreatedAndConnectedOnceAndAnExistingNameIsRefused()
        {
            Start(Mail, "mail/localhost");
            for (var i = 0; i < 2; i++)
            {
                Step<ServerSettingsPage>(p => true, "tbHost", "localhost", "tbUserName", "admin", "tbPassword", "pw");
                Step<UserInformationPage>(p => Get<ComboBox>(p, "cbUpnSuffix").Text == "localhost", "tbFirstName", "Dan", "tbLastName", "Lee", "tbUserLogonName", "dan", "tbPassword", "pw1", "tbConfirmPassword", "pw1");
                Step<MailboxSettingsPage>(p => true, "tbAlias", "dan");
                Menu("mCreateMailbox");
                Pump(() => _acts.Count == 0 && Messages().Contains(i == 0 ? "was created" : "already exists"));
            }
            Assert.Contains("Inbox", Names("localhost/dan"));
            Assert.Contains("Upn=dan@localhost", File.ReadAllLines(Live("mail/localhost/dan/.mailbox")));
            Assert.Contains("The mailbox could not be created. A mailbox named dan already exists.", Messages());
            Assert.Equal("dan", ((UGTreeNode)Tree().SelectedNode).NodeInfo.Name);
        }

        /// <summary>Fills a wizard page once it shows and goes on.</summary>
        private void Step<T>(Func<T, bool> ready, params string[] fields) where T : WizardPage
        {
            Func<Form, T> page = f => All(f).OfType<T>().FirstOrDefault(p => p.Visible && p.Enabled);
            On<WizardForm>(f =>
            {
                for (var i = 0; i < fields.Length; i += 2)
                    Type(page(f), fields[i], fields[i + 1]);
                ((Button)f.AcceptButton).PerformClick();
            }, f => page(f) != null && ready(page(f)));
        }
    }
}
