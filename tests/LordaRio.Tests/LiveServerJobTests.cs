using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using Xunit;
using Control = System.Windows.Forms.Control;

namespace LordaRio.Tests
{
    /// <summary>Export into live servers on the injector stand-in's live root. Dialogs are answered from a
    /// timer (On); one open for 10 s is closed.</summary>
    public class LiveServerJobTests : IDisposable
    {
        private const string Alice = "Contoso mailboxes/Alice Smith/", Box = "mail/localhost/";
        private readonly string _root = Path.Combine(TestEnvironment.Home, "live-" + Guid.NewGuid().ToString("N"));
        private readonly List<Action> _acts = new List<Action>();
        private readonly Dictionary<Form, int> _seen = new Dictionary<Form, int>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        private DbMainForm _form;

        private static T Get<T>(object o, string name, Type t = null)
            => (T)((t = t ?? o.GetType()).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(o) ?? Get<T>(o, name, t.BaseType));

        private void Call(string method, params object[] args) => Dest.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Dest, args);

        private UGTreeControl Dest => Get<UGWorkspace>(_form, "workspaceDestination").TreeControl;

        private UGTree Tree(bool source = false) => source ? Get<UGWorkspace>(_form, "workspaceMain").TreeControl.NodeTree : Dest.NodeTree;

        private bool Idle => Get<UGController>(_form, "_controller").CurrentState == State.ST_NONE;

        private void Start(string file, params string[] hosts)
        {
            hosts.ToList().ForEach(h => Directory.CreateDirectory(Live(h)));
            UGStartup.InitParams.RemoveAll(p => p.Key == "liveroot");
            UGStartup.InitParams.Add(new AsyncClient.DataTypes.Full.InitParam { Key = "liveroot", Value = _root });
            TestLicence.PassedCheck();
            ProductManager.SetUserResource("LastOpenedFile", "");
            _form = new DbMainForm();
            _timer.Tick += (s, e) =>
            {
                _acts.ToList().ForEach(a => a());
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != _form && f.Visible).ToList())
                    if ((_seen[f] = _seen.TryGetValue(f, out var n) ? n + 1 : 1) > 100)
                        f.Close();
            };
            _timer.Start();
            On<Form>(d => { Type(d, "_fileName", file); Press(d, "Open"); }, d => d.GetType().Name == "OpenDialog");
            _form.Show();
            Pump(() => Tree(true).Nodes.Count > 0 && Idle);
        }

        public void Dispose()
        {
            _timer.Dispose();
            UGStartup.InitParams.RemoveAll(p => p.Key == "liveroot");
            Application.OpenForms.Cast<Form>().Where(f => f != _form).ToList().ForEach(f => f.Close());
            _form?.Dispose();
        }

        private static void Pump(Func<bool> done)
        {
            for (var end = DateTime.Now.AddSeconds(20); !done(); Thread.Sleep(20), Application.DoEvents())
                Assert.True(DateTime.Now < end, "timed out");
        }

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

        private static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x)).ToArray();

        private static void Type(Control c, params string[] fields)
        {
            for (var i = 0; i < fields.Length; i += 2)
                Get<Control>(c, fields[i]).Text = fields[i + 1];
        }

        private void Menu(string name) => Get<ToolStripMenuItem>(_form, name).PerformClick();

        private void Connect(string menu, string user, params string[] host)
        {
            On<ConnectForm>(f => { Type(f, host.Concat(new[] { "_user", user, "_password", "pw" }).ToArray()); Press(f, "Connect"); });
            if (menu != null)
                Menu(menu);
        }

        private IEnumerable<ToolStripItem> Recent(bool recent = true, string text = null, string action = null)
        {
            var items = Get<ToolStripMenuItem>(_form, recent ? "mRecentConnections" : "mNewConnection").DropDownItems.Cast<ToolStripItem>();
            if (text != null)
                ((ToolStripMenuItem)items.First(i => i.Text == text && i.Tag != null)).DropDownItems.Cast<ToolStripItem>().First(i => i.Text == action).PerformClick();
            return items;
        }

        private static UGTreeNode Node(TreeView tree, string path) => path.Split('/').Aggregate(new UGTreeNode[1].AsEnumerable(),
            (nodes, name) => nodes.SelectMany(n => (n?.Nodes ?? tree.Nodes).Cast<UGTreeNode>()).Where(x => x.NodeInfo.Name == name).Take(1)).FirstOrDefault();

        private string[] Names(string path) => Node(Tree(), path).Nodes.Cast<UGTreeNode>().Select(n => n.NodeInfo.Name).Where(n => n != null).ToArray();

        private void Check(string path)
        {
            UGTreeNode node = null;
            Pump(() =>
            {
                Tree(true).ExpandAll();
                return (node = Node(Tree(true), path)) != null;
            });
            Tree(true).SetNodeState(node, true);
        }

        private string Live(string path) => Path.Combine(_root, path);

        private string[] Got(string folder) => (Directory.Exists(Live(folder)) ? Directory.GetFiles(Live(folder), "*.xml") : new string[0])
            .Select(f => XDocument.Load(f).Root.Element("Subject").Value).OrderBy(s => s).ToArray();

        private void Same(string input, string folder) => Pump(() => Idle && Got(folder).SequenceEqual(input.Split('/').Skip(1)
            .Aggregate(XDocument.Load(Mail).Root, (e, n) => e.Elements().First(x => (string)x.Attribute("name") == n))
            .Elements("Message").Where(m => (string)m.Attribute("deleted") != "true").Select(m => (string)m.Attribute("subject")).OrderBy(x => x)));

        private static string Mail => PreviewJobTests.Data("standin-mail.edb");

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

        private void Context(string path, string item, string label = null)
        {
            var node = Node(Tree(), "localhost/dan" + path);
            Call("NodeTree_MouseUp", Tree(), new MouseEventArgs(MouseButtons.Right, 1, node.Bounds.X + 2, node.Bounds.Y + 2, 0));
            var entry = Get<ToolStripMenuItem>(Dest, item + "ToolStripMenuItem");
            (entry.HasDropDownItems ? entry.DropDownItems[0] : entry).PerformClick();
            if (label != null)
            {
                All(Tree()).OfType<TextBox>().Last().Text = label;
                Tree().EditedNode.EndEdit(false);
                Pump(() => Directory.Exists(Live(Box + "dan/" + label)) && Names("localhost/dan").Contains(label));
            }
        }

        private void Step<T>(Func<T, bool> ready, params string[] fields) where T : WizardPage
        {
            Func<Form, T> page = f => All(f).OfType<T>().FirstOrDefault(p => p.Visible);
            On<WizardForm>(f => { Type(page(f), fields); ((Button)f.AcceptButton).PerformClick(); }, f => page(f) != null && ready(page(f)));
        }

        [Fact]
        public void ConnectionsAreRefusedOpenedSavedRefreshedSelectedClosedAndReused()
        {
            Start(Mail, Box, "cloud/outlook.office365.com");
            string error = null;
            Connect(null, "erin", "_host", "exchange.contoso.test");
            On<ConnectEsForm>(f => { error = Get<Label>(f, "_error").Text; Type(f, "_host", "localhost"); Press(f, "Connect"); }, f => Get<Label>(f, "_error").Text != "");
            Menu("mAttachToEs");
            Assert.Equal("Could not connect to exchange.contoso.test. Check the server name and the credentials.", error);
            Assert.Equal(new[] { "Deleted Items", "Drafts", "Inbox", "Sent Items" }, Names("localhost/erin"));
            Connect("mAttachToO365", "carol@contoso.test");
            Assert.Contains("Inbox", Names("outlook.office365.com/carol@contoso.test"));
            Directory.CreateDirectory(Live(Box + "erin/Made elsewhere"));
            Recent(false, "erin", "Refresh");
            Pump(() => Names("localhost/erin").Contains("Made elsewhere"));
            Recent(false, "carol@contoso.test", "Select");
            Assert.Equal("carol@contoso.test", ((UGTreeNode)Tree().SelectedNode).NodeInfo.Name);

            Recent(false, "erin", "Disconnect");
            Assert.Single(Tree().Nodes);
            Connect(null, "erin");
            Recent(true, "erin", "Connect");
            Assert.Contains("Inbox", Names("localhost/erin"));
            On<UGYesNoForm>(f => Press(f, "Yes"));
            Recent(false).First(i => i.Name == "DisconnectAll").PerformClick();
            Assert.Empty(Tree().Nodes);
            Recent(true, "erin", "Remove");
            var saved = Recent().Where(i => i.Tag is ConnectInfo).Select(i => i.Text).ToList();
            Assert.Contains("carol@contoso.test", saved);
            Assert.DoesNotContain("erin", saved);
            Recent().Last(i => i.Tag is string).PerformClick();
            Assert.DoesNotContain(Recent(), i => i.Tag is ConnectInfo);
        }

        [Fact]
        public void ConnectionsSavedInAnEarlierStartConnectAgainAndStayListedOnce()
        {
            Start(Mail, Box, "cloud/outlook.office365.com");
            Connect("mAttachToO365", "carol@contoso.test");
            Connect("mAttachToEs", "erin", "_host", "localhost");
            _form.Close();
            _form.Dispose();

            Start(Mail);
            Connect(null, "carol@contoso.test");
            Recent(true, "carol@contoso.test", "Connect");
            Pump(() => Node(Tree(), "outlook.office365.com/carol@contoso.test") != null);
            Connect(null, "erin");
            Recent(true, "erin", "Connect");
            Pump(() => Node(Tree(), "localhost/erin") != null);
            var saved = Recent().Where(i => i.Tag is ConnectInfo).Select(i => i.Text).ToList();
            Assert.Equal(saved.Distinct(), saved);
        }

        [Fact]
        public void CheckedAndDroppedFoldersAreWrittenAsTheEngineSentThem()
        {
            Start(Mail, Box);
            Connect("mAttachToEs", "alice", "_host", "localhost");
            Check(Alice + "Inbox");
            ExportTo("localhost/alice/Inbox");
            Same(Alice + "Inbox/Projects", Box + "alice/Inbox/Inbox/Projects");
            Same(Alice + "Inbox", Box + "alice/Inbox/Inbox");

            var target = Node(Tree(), "localhost/alice/Drafts").Bounds;
            var at = Tree().PointToScreen(new System.Drawing.Point(target.X + 2, target.Y + 2));
            On<UGYesNoForm>(a => Press(a, "Yes"));
            Call("NodeTree_DragDrop", Tree(), new DragEventArgs(new DataObject(Node(Tree(true), Alice + "Sent Items")), 0, at.X, at.Y, DragDropEffects.Move, DragDropEffects.Move));
            Same(Alice + "Sent Items", Box + "alice/Drafts/Sent Items");
        }

        [Fact]
        public void SqlExportCreatesTheTablesWithTheirRowsAndRefusesANameThatExists()
        {
            var sales = PreviewJobTests.Data("standin-sales.mdf");
            var db = "sql/localhost/Archive/";
            Start(sales, db, "sql/localhost/Sales");
            Connect("mAttachToSqlServer", "sa", "_host", "localhost");
            Assert.Equal(new[] { "Archive", "Sales" }, Names("localhost"));
            Check("Sales");
            Func<Form, bool> ready = f => Get<Button>(f, "btStart").Enabled;
            On<SqlInjectionForm>(f => Press(f, "Start"), ready);
            Menu("saveToES");
            Pump(() => Idle && XDocument.Load(sales).Root.Elements("Table").All(t =>
            {
                var cols = t.Elements("Column").Select(c => (string)c.Attribute("name")).ToList();
                var file = Live(db + t.Attribute("name").Value + ".rows.tsv");
                return File.Exists(file) && t.Elements("Row").Select(r => string.Join("\t", cols.Select(c => (string)r.Attribute(c) ?? "\\N")))
                    .Prepend(string.Join("\t", cols)).SequenceEqual(File.ReadAllLines(file));
            }));
            Assert.Equal(new[] { "[dbo].[Customers]", "[dbo].[Orders]" }, Names("localhost/Archive"));

            string status = null;
            bool? start = null;
            Func<Form, string, DataGridViewCell> cell = (f, c) => Get<DataGridView>(f, "dgvTables").Rows[0].Cells[Get<DataGridViewColumn>(f, c).Index];
            On<SqlInjectionForm>(f => Get<RadioButton>(f, "rbToSeparated").Checked = true, ready);
            On<SqlInjectionForm>(f =>
            {
                cell(f, "colTableNewName").Value = "[dbo].[Orders]";
                status = (string)cell(f, "colStatus").Value;
                start = ready(f);
                f.Close();
            }, f => (string)cell(f, "colTableNewName").Value == "[dbo].[Customers_(1)]" && ready(f));
            Menu("saveToES");
            Assert.Equal("A table with this name already exists", status);
            Assert.False(start);
        }

        [Fact]
        public void StandardExportPutsItemsBackIntoTheirFoldersOfTheOriginalMailbox()
        {
            Start(Mail, Box + "Alice Smith");
            Menu("mAllowConnections");
            try
            {
                Check(Alice + "Inbox/Projects");
                Check(Alice + "Sent Items");
                On<StandardInjectionForm>(f => { f.hostText.Text = "localhost"; Press(f, "Find"); Press(f, "OK"); }, f => f.FoundMailboxes.Count > 0);
                Menu("standardSaveToES");
                Same(Alice + "Sent Items", Box + "Alice Smith/Sent Items");
                Same(Alice + "Inbox/Projects", Box + "Alice Smith/Inbox/Projects");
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
            File.WriteAllText(Live("big.edb"), "<StandInSource kind=\"mail\" name=\"big.edb\"><Mailbox name=\"Big\"><Folder name=\"Inbox\">"
                + string.Concat(Enumerable.Range(0, 1000).Select(i => "<Message subject=\"M" + i + "\"/>")) + "</Folder></Mailbox></StandInSource>");
            Start(Live("big.edb"), Box);
            Connect("mAttachToEs", "alice", "_host", "localhost");
            Check("big.edb/Big/Inbox");
            var controller = Get<UGController>(_form, "_controller");
            // The engine's items wait for the export's lock, held here from the start: the cancel
            // arrives while the export runs, however fast the machine is.
            lock (controller.InjectionNodes)
            {
                ExportTo("localhost/alice/Drafts");
                Pump(() => controller.IsInjection);
                On<UGYesNoForm>(f => Press(f, "Yes"));
                Menu("mCancelOperation");
            }
            Pump(() => Idle);
            Assert.Empty(Got(Box + "alice/Drafts/big.edb/Big/Inbox"));
        }

        [Fact]
        public void NewMailboxIsCreatedOnceAndItsFoldersAreMadeRenamedAndDeleted()
        {
            Start(Mail, Box);
            Func<string> messages = () => string.Join("\n", All(_form).OfType<UGMessageControl>().SelectMany(All).Select(c => c.Text));
            for (var i = 0; i < 2; i++)
            {
                Step<ServerSettingsPage>(p => true, "tbHost", "localhost", "tbUserName", "admin", "tbPassword", "pw");
                Step<UserInformationPage>(p => p.Controls.Find("cbUpnSuffix", true)[0].Text == "localhost",
                    "tbFirstName", "Dan", "tbLastName", "Lee", "tbUserLogonName", "dan", "tbPassword", "pw1", "tbConfirmPassword", "pw1");
                Step<MailboxSettingsPage>(p => true, "tbAlias", "dan");
                Menu("mCreateMailbox");
                Pump(() => _acts.Count == 0 && messages().Contains(i == 0 ? "was created" : "already exists"));
            }
            Assert.Contains("Inbox", Names("localhost/dan"));
            Assert.Equal("dan", ((UGTreeNode)Tree().SelectedNode).NodeInfo.Name);
            Assert.Contains("Upn=dan@localhost", File.ReadAllLines(Live(Box + "dan/.mailbox")));
            Assert.Contains("The mailbox could not be created. A mailbox named dan already exists.", messages());

            Context("", "createFolder", "Reports");
            Context("/Reports", "renameFolder", "Reports 2026");
            Assert.False(Directory.Exists(Live(Box + "dan/Reports")) || Names("localhost/dan").Contains("Reports"));
            On<UGYesNoForm>(f => Press(f, "Yes"));
            Context("/Reports 2026", "deleteFolder");
            Pump(() => !Directory.Exists(Live(Box + "dan/Reports 2026")) && !Names("localhost/dan").Contains("Reports 2026"));
        }
    }
}
