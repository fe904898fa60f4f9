using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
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
    /// <summary>
    /// The jobs of the start and the window, behind the licence check.
    /// </summary>
    public class StartJobTests
    {
        private static readonly string MailFile = Path.Combine(TestEnvironment.Home, "start-mail.edb");

        private static T Get<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        private static void Call(Control control, string method, params object[] args) =>
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);

        private static bool Pump(Func<bool> done, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// The one thread of this class's windows. Mono's X11 driver hands the events of every window
        /// to whichever thread pumps, so windows made on a thread per job were touched from later
        /// jobs' threads (and crashed the process now and then).
        /// </summary>
        private static readonly BlockingCollection<Action> WindowJobs = StartWindowThread();

        private static BlockingCollection<Action> StartWindowThread()
        {
            var jobs = new BlockingCollection<Action>();
            new Thread(() =>
            {
                foreach (var job in jobs.GetConsumingEnumerable())
                {
                    job();
                }
            }) { IsBackground = true }.Start();
            return jobs;
        }

        /// <summary>Runs a window job on the window thread: a job that stops answering fails, not hangs.</summary>
        private static void Bounded(Action job)
        {
            Exception error = null;
            var done = new ManualResetEventSlim();
            WindowJobs.Add(() =>
            {
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    error = e;
                }
                finally
                {
                    // A window left open by a failed job is dropped on its own thread.
                    Application.OpenForms.OfType<DbMainForm>().ToList().ForEach(f => f.Dispose());
                    done.Set();
                }
            });
            Assert.True(done.Wait(TimeSpan.FromSeconds(90)), "The window stopped answering.");
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private static void HotKey(DbMainForm form, int id) =>
            Call(form, "WndProc", Message.Create(form.Handle, Microsoft.API.Win32.WM_HOTKEY, (IntPtr)id, IntPtr.Zero));

        /// <summary>Shows the window as Program.StartWindow runs it, with the given last file.</summary>
        private static DbMainForm Show(string lastFile = null)
        {
            if (!File.Exists(MailFile))
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "data", "standin-mail.edb"), MailFile);
            }
            ProductManager.SetUserResource("LastOpenedFile", lastFile ?? MailFile);
            TestLicence.PassedCheck();
            var form = new DbMainForm();
            form.Show();
            return form;
        }

        private static UGController Controller(DbMainForm form) => Get<UGController>(form, "_controller");

        private static TreeView Tree(DbMainForm form) => Get<UGWorkspace>(form, "workspaceMain").TreeControl.NodeTree;

        private static void Close(DbMainForm form)
        {
            Pump(() => Controller(form).CurrentState == State.ST_NONE);
            form.Close();
            form.Dispose();
        }

        /// <summary>Opens the last file at start and searches it from the search box: a second tab.</summary>
        private static DbMainForm ShowWithSearchTab(string words, string lastFile = null)
        {
            var form = Show(lastFile);
            Assert.True(Pump(() => Tree(form).Nodes.Count > 0 && Controller(form).CurrentState == State.ST_NONE));
            var search = (UGSearchControl)Controller(form).Request(UGCommand.GetSearchControl);
            search.QueryStringEsr = words;
            search.StartSearch(false);
            var tabs = Get<UGTabControl>(form, "MainTabControl");
            Assert.True(Pump(() => tabs.TabCount == 2 && tabs.TabPages[1].Controls.OfType<UGWorkspace>().Single().ListControl.ItemList.Visible));
            return form;
        }

        [Fact]
        public void LastFileReopensWhenTheWindowIsShown() => Bounded(() =>
        {
            var form = Show();
            Assert.True(Pump(() => Tree(form).Nodes.Count > 0));
            Assert.StartsWith("Contoso mailboxes", Tree(form).Nodes[0].Text);
            Close(form);
        });

        [Fact]
        public void SecondStartMessageBringsTheWindowForward() => Bounded(() =>
        {
            var form = Show();
            form.Hide();
            // What a second start posts (Program.StartWindow); Mono keeps it inside one process.
            Call(form, "WndProc", Message.Create(form.Handle, 2024, (IntPtr)10, IntPtr.Zero));
            Assert.True(form.Visible);
            Close(form);
        });

        [Fact]
        public void ExitWhileOpeningAsksFirstAndSavesTheSettings() => Bounded(() =>
        {
            var form = Show();
            var panel = (ToolStripMenuItem)form.MainMenuStrip.Items.Find("mOptions", false)[0];
            var notifications = panel.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Name == "mShowNotificationPanel");
            notifications.PerformClick();
            string asked = null;
            var answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += (s, e) =>
            {
                // Answers Yes in the confirmation, as the user would.
                foreach (var dialog in Application.OpenForms.OfType<UGYesNoForm>().ToList())
                {
                    var parts = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>().Prepend(c)).ToList();
                    asked = string.Concat(parts.Select(c => c.Text));
                    parts.OfType<Button>().First(b => b.Text == "Yes").PerformClick();
                }
            };
            Assert.True(Pump(() => Tree(form).Nodes.Count > 0 && Controller(form).CurrentState == State.ST_NONE));
            answer.Start();
            Get<ServiceButtons>(form, "serviceButtons1").OpenFile(MailFile, true, "");
            ((ToolStripMenuItem)form.MainMenuStrip.Items.Find("mFile", false)[0]).DropDownItems.Find("mExit", false)[0].PerformClick();
            answer.Stop();

            Assert.Contains("in progress", asked);
            Assert.True(Pump(() => !form.Visible));
            string saved = File.ReadAllText(Path.Combine(ProductManager.AppDataPath, "user.xml"));
            Assert.Contains("<ShowNotificationPanel>" + (notifications.Checked ? 1 : 0) + "</ShowNotificationPanel>", saved);
            form.Dispose();
        });

        [Fact]
        public void TabsSwitchByHotKeys() => Bounded(() =>
        {
            var form = ShowWithSearchTab("budget");
            var tabs = Get<UGTabControl>(form, "MainTabControl");
            HotKey(form, 1124);
            Assert.Equal(0, tabs.SelectedIndex);
            HotKey(form, 1074);
            Assert.Equal(1, tabs.SelectedIndex);
            HotKey(form, 1034);
            Assert.Equal(0, tabs.SelectedIndex);
            HotKey(form, 1033);
            Assert.Equal(1, tabs.SelectedIndex);
            HotKey(form, 1073);
            HotKey(form, 1072);
            Assert.Equal(1, tabs.SelectedIndex);
            Close(form);
        });

        [Fact]
        public void ClosingASearchTabDropsItsWorkspace() => Bounded(() =>
        {
            var form = ShowWithSearchTab("budget");
            var tabs = Get<UGTabControl>(form, "MainTabControl");
            var workspace = tabs.TabPages[1].Controls.OfType<UGWorkspace>().Single();
            Rectangle tab = tabs.GetTabRect(1);
            Call(tabs, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, tab.Right - 9, tab.Top + tab.Height / 2, 0));
            Assert.Equal(1, tabs.TabCount);
            Assert.True(workspace.IsDisposed);
            Close(form);
        });

        [Fact]
        public void PanesFollowTheGripAndTheListToggle() => Bounded(() =>
        {
            string root = Path.Combine(TestEnvironment.Home, "live-start");
            Directory.CreateDirectory(Path.Combine(root, "mail", "localhost"));
            var rootParam = new InitParam { Key = "liveroot", Value = root };
            UGStartup.InitParams.Add(rootParam);
            var form = Show();
            var split = Get<SplitContainer>(form, "splitDBs");
            var grip = Get<Panel>(form, "splitPanel");
            int before = split.SplitterDistance;
            Cursor.Position = grip.PointToScreen(new Point(4, 100));
            Call(grip, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 4, 100, 0));
            Cursor.Position = grip.PointToScreen(new Point(-96, 100));
            Call(grip, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, -96, 100, 0));
            Assert.Equal(before - 100, split.SplitterDistance);

            Controller(form).ConnectToEsServer(new ConnectInfo { Host = "localhost", Username = "alice", Password = "x", InjectionType = InjectionTypes.Exchange });
            var destination = Get<UGWorkspace>(form, "workspaceDestination").TreeSplitter;
            Assert.True(Pump(() => Get<CheckBox>(form, "cbShowConnectionItemList").Visible));
            HotKey(form, 1159);
            Assert.False(destination.Panel2Collapsed);
            HotKey(form, 1159);
            Assert.True(destination.Panel2Collapsed);
            Call(grip, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 4, 100, 0));
            Assert.Equal(split.Width / 2 + grip.Width / 2, split.SplitterDistance);
            Close(form);
            UGStartup.InitParams.Remove(rootParam);
        });

        [Fact]
        public void WheelScrollsTheListUnderThePointerAndTypingOpensTheFilter() => Bounded(() =>
        {
            string many = Path.Combine(TestEnvironment.Home, "start-many.edb");
            var messages = new StringBuilder();
            for (int i = 0; i < 60; i++)
            {
                messages.Append("<Message subject=\"Note " + i + "\"><Body>text</Body></Message>");
            }
            File.WriteAllText(many, "<StandInSource kind=\"mail\"><Mailbox name=\"Ann\"><Folder name=\"Inbox\">" + messages + "</Folder></Mailbox></StandInSource>");
            var form = ShowWithSearchTab("Note", many);
            var list = Get<UGTabControl>(form, "MainTabControl").TabPages[1].Controls.OfType<UGWorkspace>().Single().ListControl.ItemList;
            var filter = (Func<Message, bool>)(m => (bool)typeof(Application).GetMethod("FilterMessage").Invoke(null, new object[] { m }));

            Cursor.Position = list.PointToScreen(new Point(list.Width / 2, list.Height / 2));
            filter(Message.Create(Tree(form).Handle, Microsoft.API.Win32.WM_MOUSEWHEEL, (IntPtr)(-120 << 16), IntPtr.Zero));
            Assert.True(list.TopItem.Index > 0);

            list.Focus();
            filter(Message.Create(list.Handle, Microsoft.API.Win32.WM_KEYDOWN, (IntPtr)Keys.N, IntPtr.Zero));
            Assert.True(list.FilterActive);
            Close(form);
        });

        [Fact]
        public void LanguageMenuSwitchesTheTexts() => Bounded(() =>
        {
            TestLicence.PassedCheck();
            using (var form = new DbMainForm())
            {
                var file = (ToolStripMenuItem)form.MainMenuStrip.Items.Find("mFile", false)[0];
                var languages = ((ToolStripMenuItem)form.MainMenuStrip.Items.Find("mOptions", false)[0]).DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Name == "Language");
                languages.DropDownItems.Find("de", false)[0].PerformClick();
                Assert.Equal("&Datei", file.Text);
                languages.DropDownItems.Find("en", false)[0].PerformClick();
                Assert.Equal("&File", file.Text);
            }
        });

        [Fact]
        public void StartSwitchesReachTheirReaders()
        {
            string output, home = Path.Combine(TestEnvironment.Home, "switches");
            Assert.Equal(0, TestEnvironment.Run("/setlang=de", out output, home));
            Assert.Contains("<Language>de</Language>", File.ReadAllText(Path.Combine(home, "config", "LordaRio", "esr", "user.xml")));

            string redirected = Path.Combine(TestEnvironment.Home, "console.txt");
            TestEnvironment.Run("some.file outdir /redirect=" + redirected, out output, home);
            Assert.Contains("needs a valid license key", File.ReadAllText(redirected));
            Assert.DoesNotContain("needs a valid license key", output);
        }
    }
}
