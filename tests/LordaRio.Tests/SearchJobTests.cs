using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LordaRio.UI;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>Search jobs in the main window on the stand-in example files.</summary>
    public class SearchJobTests
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static object F(object o, string name)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, All);
                if (f != null) return f.GetValue(o);
                var p = t.GetProperty(name, All);
                if (p != null) return p.GetValue(o);
            }
            throw new MissingMemberException(name);
        }

        private static object Call(object o, string name, params object[] args) =>
            o.GetType().GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(o, args);

        private static TabControl Tabs(PreviewSaveWindow w) => (TabControl)F(w.Form, "MainTabControl");
        private static UGWorkspace Active(PreviewSaveWindow w) => Tabs(w).SelectedTab.Controls.OfType<UGWorkspace>().First();
        private static object Esr(PreviewSaveWindow w) => F(F(w.Buttons.cbSearch, "SearchControl"), "_esrSearchControl");
        private static Control Box(PreviewSaveWindow w) => (Control)F(w.Buttons.cbSearch, "tSearchQuery");

        private static string[] Messages(PreviewSaveWindow w) =>
            ((IEnumerable)F(Find<UGMessageControl>(w.Form), "_messages"))
                .Cast<NotificationMessage>().Select(m => m.Message).ToArray();

        private static T Find<T>(Control c) where T : Control =>
            c as T ?? c.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x != null);

        /// <summary>The rows of the active page's list (cells joined by |) once it holds the count.</summary>
        private static string[] Rows(PreviewSaveWindow w, int count)
        {
            PreviewSaveWindow.Pump(() => Tabs(w).SelectedIndex > 0 && Active(w).ListControl.ItemList.ListItems.Count == count && !w.Busy, 10000);
            // The list sorts its rows on the engine's thread, under the list's lock.
            var items = Active(w).ListControl.ItemList.ListItems;
            lock (items)
            {
                return items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
            }
        }

        private static void Type(PreviewSaveWindow w, string text, bool enter = true)
        {
            Box(w).Text = text;
            PreviewSaveWindow.Pump(() => false, 300);
            if (enter) Call(w.Buttons.cbSearch, "tSearchQuery_KeyDown", Box(w), new KeyEventArgs(Keys.Enter));
        }

        [Fact]
        public void QuickSearchOpensATabWithTheMatchingMessages()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                Type(w, "budget");
                var rows = Rows(w, 4);
                Assert.Equal("Search: «budget» (4)", Tabs(w).SelectedTab.Text);
                Assert.Equal(new[] { "Budget Q3", "Project plan", "Re: Budget Q3", "Re: Budget Q3" }, rows.Select(r => r.Split('|')[4]).OrderBy(s => s));
            }
        }

        [Fact]
        public void QuickSearchBoxKeepsTheKeyboardWhenItsPanelOpens()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                PreviewSaveWindow.Pump(() => w.Ws.PreviewTab.GetTabControl().TabPages.Count > 0);
                // A click at (5, 5): WM_LBUTTONDOWN, then WM_LBUTTONUP.
                foreach (var click in new[] { 0x201, 0x202 })
                {
                    Call(Box(w), "WndProc", Message.Create(Box(w).Handle, click, (IntPtr)1, (IntPtr)0x50005));
                }
                Assert.True(PreviewSaveWindow.Pump(() => (bool)F(Esr(w), "SearchFormVisible"), 3000));
                Assert.True(Box(w).Focused);
            }
        }

        [Fact]
        public void QuickSearchBoxKeepsTheKeyboardWhenItsSearchTabOpens()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                Box(w).Focus();
                Type(w, "budget");
                Rows(w, 4);
                Assert.True(Box(w).Focused);
            }
        }

        [Fact]
        public void AdvancedSearchFromTheHotKeyAndTheTreeMenuSearchesItsFieldsInItsScope()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                Call(w.Form, "OnHotKey", 1168);
                Assert.True(PreviewSaveWindow.Pump(() => (bool)F(Esr(w), "SearchFormVisible"), 3000));

                var tree = w.Ws.TreeControl;
                var inbox = (UGTreeNode)tree.NodeTree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("Bob")).Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("Inbox"));
                typeof(UGTreeControl).GetField("_rtSearchNode", All).SetValue(tree, inbox);
                Call(tree, "NodeMenuItemClick", null, EventArgs.Empty);
                var esr = Esr(w);
                ((CheckBox)F(esr, "cbAdditionalMailboxes")).Checked = false;
                ((Control)F(esr, "tFrom")).Text = "alice";
                ((Control)F(esr, "tSubject")).Text = "budget";
                F(esr, "dtFrom").GetType().GetProperty("DateTimeValue").SetValue(F(esr, "dtFrom"), new DateTime(2024, 3, 1));
                Call(esr, "bStartSearch_Click", null, EventArgs.Empty);

                var rows = Rows(w, 1);
                Assert.Equal("subject:(budget) from:(alice) after:20240301", Box(w).Text);
                Assert.Equal(@"\\Bob Jones\\Inbox|alice@contoso.test|Re: Budget Q3", string.Join("|", rows[0].Split('|').Skip(2).Take(3)));
            }
        }

        [Fact]
        public void SearchInDialogTreeMenuAndAdditionalMailboxesBoxSearchTheScopeShown()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                // "budget" is in four messages: Alice's Inbox, Projects and Sent Items, and Bob's Inbox.
                var esr = Esr(w);
                Func<int, string[]> search = count =>
                {
                    ((Control)F(esr, "tHasWords")).Text = "budget";
                    Call(esr, "bStartSearch_Click", null, EventArgs.Empty);
                    var rows = Rows(w, count).Select(r => r.Split('|')[2]).OrderBy(l => l).ToArray();
                    Tabs(w).SelectedIndex = 0;
                    return rows;
                };
                // The panel opened by a click in the search box; Search in with the tree as it opens, Sent Items unticked.
                foreach (var click in new[] { 0x201, 0x202 })
                {
                    Call(Box(w), "WndProc", Message.Create(Box(w).Handle, click, (IntPtr)1, (IntPtr)0x50005));
                }
                Assert.True(PreviewSaveWindow.Pump(() => (bool)F(esr, "SearchFormVisible"), 3000));
                // The dialog is answered from this timer instead of the window's own.
                var timer = (System.Windows.Forms.Timer)F(w, "_timer");
                timer.Stop();
                var dialogTree = ((UGTreeControl)F(w.Form, "_searchDialogTree")).NodeTree;
                var answer = new System.Windows.Forms.Timer { Interval = 100 };
                answer.Tick += (s, e) =>
                {
                    var dialog = dialogTree.FindForm();
                    if (dialog == w.Form || !dialog.Visible) return;
                    answer.Stop();
                    dialogTree.SetNextState(dialogTree.Nodes[0].Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("Sent")));
                    dialog.AcceptButton.PerformClick();
                };
                answer.Start();
                Call(esr, "bSearchIn_Click", null, EventArgs.Empty);
                timer.Start();
                // The window manager gives the main window the keyboard again.
                Call(w.Form, "WndProc", Message.Create(w.Form.Handle, 6, (IntPtr)1, IntPtr.Zero));
                Assert.Equal(new[] { @"\\Alice Smith\\Inbox", @"\\Alice Smith\\Inbox\\Projects", @"\\Bob Jones\\Inbox" }, search(3));

                // Search in this folder with the box ticked: Bob's mailbox, which holds none of it, is added.
                var tree = w.Ws.TreeControl;
                typeof(UGTreeControl).GetField("_rtSearchNode", All).SetValue(tree, w.Select("Contoso", "Alice", "Sent"));
                Call(tree, "NodeMenuItemClick", null, EventArgs.Empty);
                Assert.Equal(new[] { @"\\Alice Smith\\Sent Items", @"\\Bob Jones\\Inbox" }, search(2));

                // The root with the box unticked is the whole file.
                w.Select("Contoso");
                ((CheckBox)F(esr, "cbAdditionalMailboxes")).Checked = false;
                Assert.Equal("Entire database", ((Control)F(esr, "tSearchIn")).Text);
                Assert.Equal(4, search(4).Length);
            }
        }

        [Fact]
        public void SqlQueryBoxCompletesFindsRowsAndRelatedSearchFindsTheKeyRows()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-sales.mdf")))
            {
                w.Select("Sales", "dbo.Orders");
                Type(w, "[", false);
                ((TextBoxBase)Box(w)).SelectionStart = 1;
                Call(w.Buttons.cbSearch, "UpdateSqlAutoComplete");
                Assert.Equal(new[] { "Id", "CustomerId", "Amount", "Note" }, ((ListBox)F(F(w.Buttons.cbSearch, "_keywordComplete"), "WordList")).Items.Cast<string>());

                Type(w, "[Amount] > 100");
                Assert.Equal(new[] { "10|1|120.50|first order", "12|2|300.00|rush" }, Rows(w, 2));

                Tabs(w).SelectedIndex = 0;
                var list = w.Ws.ListControl;
                typeof(UGListControl).GetField("_contextMenuItem", All).SetValue(list, list.ItemList.ListItems[0]);
                Call(list, "ConstructSearchContextMenu");
                ((ContextMenuStrip)F(list, "SearchContextMenu")).Items.Cast<ToolStripItem>().Last().PerformClick();
                Assert.Equal("Search for data related to [CustomerId]", ((ContextMenuStrip)F(list, "SearchContextMenu")).Items.Cast<ToolStripItem>().Last().Text);
                ((Button)F(F(F(w.Buttons.cbSearch, "SearchControl"), "_sqlSearchControl"), "_btSearch")).PerformClick();

                Assert.Equal(new[] { "1|Alice Smith|Berlin" }, Rows(w, 1));
                var nodes = Active(w).TreeControl.NodeTree.Nodes.Cast<UGTreeNode>().ToDictionary(n => n.NodeInfo.Name, n => n.TotalItemsCount);
                Assert.Equal(1, nodes["dbo.Customers"]);
                Assert.Equal(2, nodes["dbo.Orders"]);
            }
        }

        [Fact]
        public void SearchTabFolderPagesByTheItemsPerPageBox()
        {
            var file = System.IO.Path.Combine(TestEnvironment.Home, "paged.edb");
            System.IO.File.WriteAllText(file, "<StandInSource name=\"Paged\"><Mailbox name=\"M\"><Folder name=\"Inbox\">" + string.Concat(Enumerable.Range(1, 7).Select(i => "<Message from=\"x@paged.test\" subject=\"S" + i + "\"/>")) + "</Folder></Mailbox></StandInSource>");
            using (var w = new PreviewSaveWindow(file))
            {
                Type(w, "from:paged");
                Assert.True(PreviewSaveWindow.Pump(() => Tabs(w).SelectedTab.Text.EndsWith("(7)") && !w.Busy));
                var tree = Active(w).TreeControl.NodeTree;
                tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
                Rows(w, 7);
                var nav = Active(w).PageNavigationControl;
                var bar = nav.Controls.OfType<ToolStrip>().First().Items;
                Assert.True(nav.Visible && bar["tItemsOnPage"].Enabled);
                bar["tItemsOnPage"].Text = "3";
                Call(nav, "tItemsOnPage_KeyPress", bar["tItemsOnPage"], new KeyPressEventArgs('\r'));
                var seen = Rows(w, 3).ToList();
                foreach (var rows in new[] { 3, 1 })
                {
                    Assert.True(PreviewSaveWindow.Pump(() => bar["tbNext"].Enabled));
                    bar["tbNext"].PerformClick();
                    seen.AddRange(Rows(w, rows));
                }
                Assert.Equal(7, seen.Distinct().Count());
            }
        }

        [Fact]
        public void MalformedOrEmptyQueriesGiveTheProgramsAnswer()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                Type(w, "");
                Assert.Contains(Messages(w), m => m.EndsWith("Enter something to search for."));
                Assert.Equal(1, Tabs(w).TabCount);

                // A query the language cannot parse is searched as one phrase.
                Type(w, "subject:(budget");
                Assert.True(PreviewSaveWindow.Pump(() => Messages(w).Any(m => m.EndsWith("Search: «\"subject:(budget\"» is complete. No results"))));
            }
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-sales.mdf")))
            {
                w.Select("Sales", "dbo.Orders");
                Type(w, "[Amount] >> 1");
                Assert.Equal(Color.Red, Box(w).ForeColor);
                PreviewSaveWindow.Pump(() => false, 1000);
                Assert.Equal(1, Tabs(w).TabCount);
            }
        }

        [Fact]
        public void CancelLinkStopsARunningSearch()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                var jobs = F(w.Controller.Client, "_jobs");
                int id;
                // The engine is held busy so the search is still running when its link is clicked.
                Monitor.Enter(jobs);
                try
                {
                    Type(w, "budget");
                    id = (int)F(Esr(w), "_searchIndex");
                    Call(Find<UGMessageControl>(w.Form), "ExecuteCommand", "cancelSearch" + id);
                }
                finally
                {
                    Monitor.Exit(jobs);
                }
                Assert.True(PreviewSaveWindow.Pump(() => ((SearchProperties)Call(Esr(w), "GetSearchProperties", id)).Status == SearchProperties.SearchStatuses.Cancelled));
                Assert.Contains(Messages(w), m => m.Contains("was cancelled"));
            }
        }

        [Fact]
        public void SearchByAttachmentsOffReopensTheFileAndFindsNoAttachments()
        {
            using (var w = new PreviewSaveWindow(PreviewJobTests.Data("standin-mail.edb")))
            {
                Type(w, "has:attachment");
                Assert.Equal(2, Rows(w, 2).Length);

                var item = (ToolStripMenuItem)F(w.Form, "mSearchByAttachments");
                item.PerformClick();
                Assert.False(item.Checked);
                Assert.True(PreviewSaveWindow.Pump(() => Tabs(w).TabCount == 1 && !w.Busy && ((IEnumerable)F(Esr(w), "_selectedNodes")).Cast<object>().Any()));
                Type(w, "has:attachment");
                Assert.True(PreviewSaveWindow.Pump(() => Tabs(w).SelectedTab.Text == "Search: «has:attachment» (0)" && Messages(w).Any(m => m.EndsWith("No results"))));
            }
        }
    }
}
