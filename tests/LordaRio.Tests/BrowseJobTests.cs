using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>Open and browse a database in the main window, on StandInSource files.</summary>
    public class BrowseJobTests
    {
        private static readonly string Data = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../data"));
        private static readonly string Mail = Path.Combine(Data, "standin-mail.edb");
        private static readonly string Sales = Path.Combine(Data, "standin-sales.mdf");
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        private static string Temp(string name, string text)
        {
            File.WriteAllText(name = Path.Combine(TestEnvironment.Home, name), text);
            return name;
        }

        private static void Call(Type type, object target, string method, params object[] args) => type.GetMethod(method, Hidden).Invoke(target, args);

        [Fact]
        public void FileOpenListsMailboxesFoldersAndCounts() => Ui.Run(ui =>
        {
            ui.When("OpenDialog", d => Ui.Accept(d, Mail));
            ui.Click("mOpenFile");
            ui.Shows("Contoso mailboxes (2)");
            Assert.Equal(new[] { "Alice Smith (2)", "Bob Jones (2)" }, ui.Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("Inbox (3)", ui.Node("Contoso/Alice/Inbox").Text);
            Assert.True(ui.Node("Contoso/Bob").Bounds.Top > ui.Node("Contoso/Alice").Bounds.Top);
        });

        [Fact]
        public void RecentFileReopens() => Ui.Run(ui =>
        {
            ui.Open(Sales, "Sales (2)");
            ui.Open(Mail);
            ((ToolStripMenuItem)ui.Menu("menuRecent")).DropDownItems.Cast<ToolStripItem>().First(i => i.ToolTipText == Sales).PerformClick();
            ui.Shows("Sales (2)");
        });

        [Fact]
        public void AutoStartSavesTheOpenedFile()
        {
            var output = Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "auto")).FullName;
            Ui.Run(ui =>
            {
                ui.When("OpenDialog", d => Ui.Accept(d, Mail, Ui.All(d).OfType<CheckBox>().First().Checked = true));
                ui.When("Form", f => Ui.Accept(f, output));
                ui.Click("mOpenFile");
                ui.Until(() => File.Exists(Path.Combine(output, "recovery-report.txt")));
            });
            Assert.Contains("Lunch on Friday?", File.ReadAllText(Path.Combine(output, "Alice Smith/Inbox/0002_Lunch on Friday_.eml")));
        }

        [Fact]
        public void CancelOpeningStopsTheParse()
        {
            var big = Temp("big.edb", "<StandInSource><Mailbox name=\"M\">" + string.Concat(Enumerable.Range(0, 600).Select(i => "<Folder name=\"F" + i + "\"/>")) + "</Mailbox></StandInSource>");
            Ui.Run(ui =>
            {
                ui.Buttons.OpenFile(big, false, "");
                ui.Until(() => ui.Controller.CurrentState == State.ST_PARSING && ui.Tree.Nodes.Count > 0);
                ui.When("UGYesNoForm", f => Ui.Press(f, "Yes"));
                ui.Click("mCancelOperation");
                ui.Until(() => ui.Controller.CurrentState == State.ST_NONE && ui.Tree.Nodes[0].Nodes.Count == 1 && ui.Tree.Nodes[0].Nodes[0].Text == "Cancelled");
            });
        }

        [Fact]
        public void CloseFileDisconnectsAfterConfirming() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            ui.When("UGYesNoForm", f => Ui.Press(f, "Yes"));
            ui.Click("mCloseFile");
            ui.Until(() => !ui.Controller.Client.IsConnected);
            Assert.Equal("", ui.Controller.LastOpenedFile);
        });

        [Fact]
        public void LanguageSwitchReloadsTheSelectedFolderInItsPlace() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            // Sent Items has no subfolders, so its reload shows a wait node beneath it.
            ui.Tree.SelectedNode = ui.Node("Contoso/Alice/Sent");
            var languages = ((ToolStripMenuItem)ui.Form.MainMenuStrip.Items.Find("mOptions", false)[0]).DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Name == "Language");
            languages.DropDownItems.Find("de", false)[0].PerformClick();
            languages.DropDownItems.Find("en", false)[0].PerformClick();
            Assert.Equal(new[] { "Contoso mailboxes (2)" }, ui.Tree.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray());
        });

        [Fact]
        public void ReloadReadsTheFileAgain() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            var root = ui.Tree.Nodes[0];
            ui.Click("mReloadFile");
            ui.Until(() => ui.Tree.Nodes.Count > 0 && ui.Tree.Nodes[0] != root);
            ui.Shows("Contoso mailboxes (2)");
        });

        [Fact]
        public void ReopenWithTransactionLogs()
        {
            var logs = Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "logs")).FullName;
            Ui.Run(ui =>
            {
                ui.Open(Mail);
                ui.When("UGYesNoForm", f => Ui.Press(f, "Yes"));
                ui.When("Form", f => Ui.Accept(f, logs));
                ui.Click("mReopenDatabaseLogs");
                ui.Until(() => ui.Controller.FileOpenedWithLogs && ui.Controller.CurrentState == State.ST_NONE && ui.Menu("mReopenDatabaseLogs").Available);
                Assert.Equal(logs, ui.Controller.LastLogsFolderName);
                Assert.Equal("Reopen without transaction logs", ui.Menu("mReopenDatabaseLogs").Text);
            });
        }

        [Fact]
        public void FileFoundOnDiskOpensFromTheSearchForm()
        {
            // A folder added earlier in the search form is listed again; /showsearchedb shows the form at start.
            LordaRio.UI.Common.XmlManager.SaveAddedDirectory(Data);
            var args = new[] { UGStartup.ShowSearchEdbFormParam };
            UGStartup.ProcessCommandLine(ref args);
            try
            {
                Func<Form, string, ListView> list = (f, name) => (ListView)f.Controls.Find(name, true)[0];
                Ui.Run(ui => ui.Shows("Sales (2)"), ui =>
                {
                    ui.When("SearchFilesForm", f =>
                    {
                        list(f, "lvDrives").Items.Cast<ListViewItem>().ToList().ForEach(i => i.Checked = i.Text == Data);
                        Ui.Press(f, "Search");
                    });
                    ui.When("SearchFilesForm", f => Ui.Press(f, "Open", list(f, "lvFoundFiles").Items.Cast<ListViewItem>().First(i => i.Text == Sales).Selected = true),
                        f => list(f, "lvFoundFiles").Items.Count == 2);
                });
            }
            finally
            {
                typeof(UGStartup).GetProperty("ShowSearchEdbForm").SetValue(null, false);
            }
        }

        [Fact]
        public void ProtectedFileOpensWithItsPassword()
        {
            var locked = Temp("locked.pst", "<StandInSource name=\"Archive\" password=\"s3cret\"><Folder name=\"Inbox\"><Message subject=\"Locked\"/></Folder></StandInSource>");
            var warned = false;
            Ui.Run(ui =>
            {
                ui.When("RequestPasswordForm", f => Ui.Accept(f, "wrong"));
                ui.When("RequestPasswordForm", f => Ui.Accept(f, "s3cret", warned = Ui.All(f).Any(c => c.Visible && c.Text == "The password is incorrect. Please try again.")));
                ui.Open(locked, "Archive (1)");
                ui.Select("Archive/Inbox", 1);
                Assert.Equal("Locked", ui.Rows(3)[0]);
            });
            Assert.True(warned);
        }

        [Fact]
        public void FolderListsItsMessages() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            ui.Select("Contoso/Alice/Inbox", 2);
            Assert.Equal(new[] { "Budget Q3", "Lunch on Friday?" }, ui.Rows(3).OrderBy(s => s));
            ui.Select("Contoso/Bob/Inbox", 1);
            Assert.Equal("alice@contoso.test", ui.Rows(2)[0]);
        });

        [Fact]
        public void ClickedRowKeepsTheKeyboardWhileItsPreviewShows() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            ui.Select("Contoso/Alice/Inbox", 2);
            ui.List.Focus();
            ui.List.FocusedItem = ui.List.Items[0];
            ui.List.Items[0].Selected = true;
            ui.Until(() => ui.Main.PreviewTab.CurrentItemPreview != null);
            Assert.True(ui.List.Focused);
        });

        [Fact]
        public void TableRowsArriveInPages() => Ui.Run(ui =>
        {
            ui.Open(Sales, "Sales (2)");
            ui.Select("Sales/dbo.Orders", 4);
            Assert.Equal(new[] { "10", "11", "12", "13" }, ui.Rows(0));
            Assert.Equal("NULL", ui.Rows(3)[1]);
        });

        [Fact]
        public void MailFolderPagesThroughThePageBar()
        {
            var paged = Temp("paged.edb", "<StandInSource name=\"Paged\" pageSize=\"3\"><Mailbox name=\"M\"><Folder name=\"Inbox\">" + string.Concat(Enumerable.Range(1, 7).Select(i => "<Message subject=\"S" + i + "\"/>")) + "</Folder></Mailbox></StandInSource>");
            Ui.Run(ui =>
            {
                ui.Open(paged, "Paged (1)");
                ui.Select("Paged/M/Inbox", 3);
                var bar = ui.Main.PageNavigationControl.Controls.OfType<ToolStrip>().First().Items;
                var seen = new HashSet<string>(ui.Rows(3));
                foreach (var click in new[] { "tbNext:3", "tbNext:1", "tbPrev:3", "tbFirst:3", "tbLast:1" })
                {
                    bar[click.Split(':')[0]].PerformClick();
                    ui.Until(() => ui.Main.PageNavigationControl.Enabled && ui.List.Items.Count == int.Parse(click.Split(':')[1]));
                    seen.UnionWith(ui.Rows(3));
                }
                Assert.Equal(7, seen.Count);
                Assert.False(bar["tbNext"].Enabled);
            });
        }

        [Fact]
        public void ItemsPerPageIsCappedAtTheMaximum() => Ui.Run(ui =>
        {
            var nav = ui.Main.PageNavigationControl;
            var box = nav.Controls.OfType<ToolStrip>().First().Items["tItemsOnPage"];
            Action<string> enter = text => Call(typeof(PageNavigationControl), nav, "tItemsOnPage_KeyPress", box.Text = text, new KeyPressEventArgs('\r'));
            enter("25");
            Assert.Equal(25, ui.Controller.ItemsOnPage);
            enter("999999");
            Assert.Equal(5000, ui.Controller.ItemsOnPage);
            enter("0");
            Assert.Equal(5000, nav.ItemsOnPage);
        });

        [Fact]
        public void FilterKeepsTheMatchingItems() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            ui.Select("Contoso/Alice/Inbox", 2);
            ui.Click("mShowFilterPanel");
            Ui.All(ui.Main.ListControl).OfType<orui_classic.src.WELVATOR.UserControls.FilterPanel>().First().FilterText.Text = "lunch";
            ui.Until(() => ui.List.Items.Count == 1);
            Assert.Equal("Lunch on Friday?", ui.Rows(3)[0]);
        });

        [Fact]
        public void LongListItsLastRowAndTheFilterTextLieInsideTheListPane()
        {
            var many = Temp("many.edb", "<StandInSource name=\"Many\"><Mailbox name=\"M\"><Folder name=\"Inbox\">" + string.Concat(Enumerable.Range(1, 40).Select(i => "<Message subject=\"S" + i + "\"/>")) + "</Folder></Mailbox></StandInSource>");
            Ui.Run(ui =>
            {
                ui.Open(many, "Many (1)");
                ui.Select("Many/M/Inbox", 40);
                Func<Control, Rectangle> screen = c => c.RectangleToScreen(c.ClientRectangle);
                // The designer lets the list overlap the edges of its pane by a few pixels.
                var pane = Rectangle.Inflate(screen(ui.Main.PreviewSplitter.Panel1), 4, 1);
                ui.List.EnsureVisible(39);
                Assert.True(pane.Contains(ui.List.RectangleToScreen(ui.List.GetItemRect(39))));
                ui.Click("mShowFilterPanel");
                var text = Ui.All(ui.Main.ListControl).OfType<orui_classic.src.WELVATOR.UserControls.FilterPanel>().First().FilterText;
                ui.Until(() => pane.Contains(screen(text)));
            });
        }

        [Fact]
        public void EveryLetterTypedInTheListReachesTheFilter() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            ui.Select("Contoso/Alice/Inbox", 2);
            var text = Ui.All(ui.Main.ListControl).OfType<orui_classic.src.WELVATOR.UserControls.FilterPanel>().First().FilterText;
            // A key press as X hands it to the program: posted to the focused window's queue.
            var post = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethods(BindingFlags.Static | BindingFlags.NonPublic).First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4);
            Action<Control, Keys> press = (c, key) => post.Invoke(null, new[] { c.Handle, Enum.ToObject(post.GetParameters()[1].ParameterType, 0x100), (IntPtr)key, IntPtr.Zero });
            ui.List.Focus();
            press(ui.List, Keys.L);
            ui.Until(() => text.Focused);
            press(text, Keys.U);
            ui.Until(() => text.Text.EndsWith("u"));
            Assert.Equal("lu", text.Text);
        });

        [Fact]
        public void HeaderClicksSortAndCheckAllItems() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            ui.Select("Contoso/Alice/Inbox", 2);
            Call(typeof(ListView), ui.List, "OnColumnClick", new ColumnClickEventArgs(2));
            Assert.Equal(new[] { "bob@contoso.test", "carol@contoso.test" }, ui.Rows(2));
            Call(typeof(ListView), ui.List, "OnColumnClick", new ColumnClickEventArgs(0));
            Assert.All(Enumerable.Range(0, 2), i => Assert.True(ui.List.Items[i].Checked));
            Assert.NotEqual(0, ui.Node("Contoso/Alice/Inbox").StateImageIndex);
        });

        [Fact]
        public void TreeMenuOffersSearchCollapseAndClear() => Ui.Run(ui =>
        {
            ui.Open(Mail);
            var menu = (ContextMenuStrip)typeof(UGTreeControl).GetField("_nodeContextMenu", Hidden).GetValue(ui.Main.TreeControl);
            Func<string, string[]> rightClick = path =>
            {
                Call(typeof(TreeView), ui.Tree, "OnNodeMouseClick", new TreeNodeMouseClickEventArgs(ui.Node(path), MouseButtons.Right, 1, 0, 0));
                menu.Show(ui.Tree, 0, 0);
                return menu.Items.Cast<ToolStripItem>().Where(i => i.Available && i.Text != "").Select(i => i.Text).ToArray();
            };
            ui.Node("Contoso/Alice").Expand();
            Assert.Equal("Search in this folder", rightClick("Contoso/Alice/Inbox")[0]);
            Assert.Equal(new[] { "Search in this mailbox", "Collapse all mailboxes", "Clear all selections" }, rightClick("Contoso/Alice"));
            menu.Items["collapseMenuItem"].PerformClick();
            Assert.False(ui.Node("Contoso/Alice").IsExpanded);
            ui.Tree.SetNextState(ui.Tree.Nodes[0]);
            rightClick("Contoso/Alice");
            menu.Items["clearMenuItem"].PerformClick();
            Assert.Equal(0, ui.Tree.Nodes[0].StateImageIndex);
        });

        [Fact]
        public void UnreadableFileGivesTheNoDataMessage()
        {
            var broken = Temp("broken.edb", "not a database");
            var text = "";
            Ui.Run(ui =>
            {
                ui.When("UGHyperLinkForm", f => Ui.Press(f, "OK", text = string.Join(" ", Ui.All(f).Select(c => c.Text))));
                ui.Buttons.OpenFile(broken, false, "");
                ui.Until(() => text != "" && ui.Controller.CurrentState == State.ST_NONE);
                Assert.True(ui.Tree.Nodes.Count == 0 || ui.Tree.Nodes[0].Nodes.Count == 0);
                ui.Open(Mail);
            });
            Assert.Contains("no data that can be recovered", text);
        }

        /// <summary>
        /// The main window behind the licence check on its own STA thread, bounded in time. The
        /// start's open dialog is cancelled; When answers dialogs as they come up.
        /// </summary>
        private sealed class Ui
        {
            private readonly List<Tuple<string, Func<Form, bool>, Action<Form>>> _answers = new List<Tuple<string, Func<Form, bool>, Action<Form>>>();
            private readonly HashSet<Form> _answered = new HashSet<Form>();
            public DbMainForm Form;
            public UGController Controller;
            public UGWorkspace Main;
            public ServiceButtons Buttons;
            public UGTree Tree => Main.TreeControl.NodeTree;
            public UGList List => Main.ListControl.ItemList;

            public static void Run(Action<Ui> script, Action<Ui> atStart = null)
            {
                Exception error = null;
                var thread = new Thread(() =>
                {
                    try
                    {
                        TestLicence.PassedCheck();
                        script(new Ui(atStart));
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Dispose());
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                if (!thread.Join(90000))
                {
                    thread.Abort();
                    throw new TimeoutException("The window did not finish the job.");
                }
                if (error != null)
                {
                    ExceptionDispatchInfo.Capture(error).Throw();
                }
            }

            private Ui(Action<Ui> atStart)
            {
                Form = new DbMainForm();
                Main = (UGWorkspace)Form.Controls.Find("workspaceMain", true)[0];
                Buttons = (ServiceButtons)Form.Controls.Find("serviceButtons1", true)[0];
                Controller = Main.GetPublisher();
                Controller.LastOpenedFile = "";
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += (s, e) => Answer();
                timer.Start();
                if (!UGStartup.ShowSearchEdbForm)
                {
                    When("OpenDialog", d => Press(d, "Cancel"));
                }
                atStart?.Invoke(this);
                Form.Show();
                Until(() => _answers.Count == 0);
            }

            /// <summary>Runs act once on a visible form of that type: a new one, or one that is ready.</summary>
            public void When(string type, Action<Form> act, Func<Form, bool> ready = null) => _answers.Add(Tuple.Create(type, ready ?? (f => !_answered.Contains(f)), act));

            private void Answer()
            {
                foreach (var answer in _answers.ToList())
                {
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name == answer.Item1 && answer.Item2(f));
                    if (form != null)
                    {
                        _answers.Remove(answer);
                        _answered.Add(form);
                        form.BeginInvoke(new Action(() => answer.Item3(form)));
                        return;
                    }
                }
            }

            public static Control[] All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))).ToArray();
            public static void Press(Form form, string text, object _ = null) => All(form).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

            /// <summary>Types into the box beside the accept button (else the first box), then accepts.</summary>
            public static void Accept(Form form, string text, bool _ = false)
            {
                var accept = (Button)form.AcceptButton;
                (accept.Parent.Controls.OfType<TextBox>().FirstOrDefault() ?? All(form).OfType<TextBox>().First()).Text = text;
                accept.PerformClick();
            }

            public void Until(Func<bool> done)
            {
                var end = DateTime.Now.AddSeconds(20);
                while (!done())
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                    if (DateTime.Now > end)
                    {
                        throw new TimeoutException("Waited in vain: " + Controller.CurrentState);
                    }
                }
            }

            public ToolStripItem Menu(string name) => (ToolStripItem)typeof(DbMainForm).GetField(name, Hidden).GetValue(Form);
            public void Click(string menu) => Menu(menu).PerformClick();

            public void Open(string file, string root = "Contoso mailboxes (2)")
            {
                Buttons.OpenFile(file, false, "");
                Shows(root);
            }

            public void Shows(string root) => Until(() => Controller.CurrentState == State.ST_NONE && Tree.Nodes.Count > 0 && Tree.Nodes[0].Text == root && Tree.Nodes[0].Nodes.Count > 0);

            public TreeNode Node(string path) => path.Split('/').Aggregate((TreeNode)null, (n, p) => (n == null ? Tree.Nodes : n.Nodes).Cast<TreeNode>().First(x => x.Text.StartsWith(p)));
            public string[] Rows(int column) => Enumerable.Range(0, List.Items.Count).Select(i => List.Items[i].SubItems[column].Text).ToArray();

            public void Select(string path, int rows)
            {
                Tree.SelectedNode = Node(path);
                Until(() => List.Visible && List.Items.Count == rows);
            }
        }
    }
}
