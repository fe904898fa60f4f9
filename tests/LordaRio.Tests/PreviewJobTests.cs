using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LordaRio.UI;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace LordaRio.Tests
{
    /// <summary>
    /// The main window as Program.StartWindow builds it, behind the licence check, with a
    /// StandInSource file opened as File > Open does. Modal dialogs are answered from a timer:
    /// the folder dialog gets <see cref="Folder"/> (or is cancelled), yes/no forms get their
    /// default button, any other dialog (the open dialog at first start) is cancelled.
    /// </summary>
    internal sealed class PreviewSaveWindow : IDisposable
    {
        public readonly DbMainForm Form;
        public readonly UGWorkspace Ws;
        public readonly ServiceButtons Buttons;
        public string Folder;
        private readonly Timer _timer = new Timer { Interval = 150 };

        public PreviewSaveWindow(string file)
        {
            TestLicence.PassedCheck();
            ProductManager.SetUserResource("LastOpenedFile", "");
            Form = new DbMainForm();
            Ws = (UGWorkspace)Form.Controls.Find("workspaceMain", true)[0];
            Buttons = (ServiceButtons)Form.Controls.Find("serviceButtons1", true)[0];
            _timer.Tick += (s, e) => Answer();
            _timer.Start();
            Form.Show();
            Pump(() => false, 1000);
            Buttons.OpenFile(file);
            Assert.True(Pump(() => Tree.Nodes.Count > 0 && Tree.Nodes[0].Nodes.Count > 0 && !Busy));
        }

        public UGTree Tree => Ws.TreeControl.NodeTree;
        public UGList List => Ws.ListControl.ItemList;
        public UGController Controller => Ws.GetPublisher();
        public bool Busy => Controller.CurrentState != LordaRio.ServiceClasses.State.ST_NONE;

        /// <summary>Runs the window's messages until the condition holds or the time is up.</summary>
        public static bool Pump(Func<bool> done, int milliseconds = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                if (done())
                {
                    return true;
                }
                Thread.Sleep(10);
            }
            return false;
        }

        /// <summary>Selects the tree node at the path of names, as a click on it does.</summary>
        public UGTreeNode Select(params string[] path)
        {
            var nodes = Tree.Nodes;
            UGTreeNode node = null;
            foreach (var name in path)
            {
                node = (UGTreeNode)nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(name));
                node.Expand();
                Pump(() => false, 300);
                nodes = node.Nodes;
            }
            Tree.SelectedNode = node;
            Pump(() => !Busy && List.ListItems.Count > 0 || node.TotalItemsCount == 0, 5000);
            return node;
        }

        /// <summary>Selects a list row as a click on it does: it is focused, then selected.</summary>
        public void SelectRow(int index)
        {
            List.FocusedItem = List.Items[index];
            List.SelectedIndices.Clear();
            List.SelectedIndices.Add(index);
        }

        private void Answer()
        {
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && f.Modal).ToList())
            {
                var path = form.Controls.OfType<TextBox>().FirstOrDefault();
                if (form is UGYesNoForm && form.AcceptButton != null)
                {
                    form.AcceptButton.PerformClick();
                }
                else if (path != null && form.AcceptButton != null && Folder != null)
                {
                    path.Text = Folder;
                    form.AcceptButton.PerformClick();
                }
                else
                {
                    form.DialogResult = DialogResult.Cancel;
                }
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            Form.Dispose();
        }
    }

    /// <summary>Preview jobs on the stand-in example files.</summary>
    public class PreviewJobTests
    {
        internal static string Data(string name) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "data", name));

        private static UGItemPreview PreviewRow(PreviewSaveWindow w, int row)
        {
            w.SelectRow(row);
            Assert.True(PreviewSaveWindow.Pump(() => w.Ws.PreviewTab.CurrentItemPreview != null));
            return w.Ws.PreviewTab.CurrentItemPreview;
        }

        private static string Text(Control preview, string name) => preview.Controls.Find(name, true)[0].Text;

        [Fact]
        public void SelectingAMessageShowsItsHeaderBodyAndAttachments()
        {
            using (var w = new PreviewSaveWindow(Data("standin-mail.edb")))
            {
                w.Select("Contoso", "Alice", "Inbox");
                Assert.Contains("Alice Smith/Inbox", w.Ws.PreviewTab.GetTabControl().TabPages[0].Controls[0].Text);

                var preview = PreviewRow(w, 0);
                Assert.False(w.Ws.PreviewSplitter.Panel2Collapsed);
                Assert.Equal("Budget Q3", Text(preview, "tSubject"));
                Assert.Equal("bob@contoso.test", Text(preview, "tFrom"));
                Assert.Equal("alice@contoso.test", Text(preview, "tToList"));
                Assert.Equal("carol@contoso.test", Text(preview, "tCcList"));
                Assert.Equal("Hi Alice, the Q3 numbers are attached.\nBob", preview._bodyControl.Text);
                Assert.Equal(new[] { "q3.csv" }, preview.AttachmentsList.Select(a => a.Name));

                var next = PreviewRow(w, 1);
                Assert.Equal("Lunch on Friday?", Text(next, "tSubject"));
                Assert.Empty(next.AttachmentsList);
            }
        }

        [Fact]
        public void PreviewFollowsTheRowMovedByTheKeyboard()
        {
            using (var w = new PreviewSaveWindow(Data("standin-mail.edb")))
            {
                w.Select("Contoso", "Alice", "Inbox");
                PreviewRow(w, 0);
                // Down, as the window's message loop hands it to the list.
                var down = Message.Create(w.List.Handle, Microsoft.API.Win32.WM_KEYDOWN, (IntPtr)Keys.Down, IntPtr.Zero);
                w.List.PreProcessControlMessage(ref down);
                Assert.True(PreviewSaveWindow.Pump(() => Text(w.Ws.PreviewTab.CurrentItemPreview, "tSubject") == "Lunch on Friday?"));
            }
        }

        [Fact]
        public void FindMarksTheWordsAndCloseFoldsThePreviewAway()
        {
            using (var w = new PreviewSaveWindow(Data("standin-mail.edb")))
            {
                w.Select("Contoso", "Alice", "Inbox");
                var preview = PreviewRow(w, 0);
                preview.ShowFilterPanel();
                var panel = preview.Controls.Find("FilterPanel", true)[0];
                panel.Controls.OfType<TextBox>().First().Text = "alice";
                panel.Controls.OfType<Button>().First(b => b.Text == "Find").PerformClick();

                var body = (RichTextBox)preview._bodyControl;
                body.Select(3, 5);
                Assert.Equal(System.Drawing.Color.Red, body.SelectionColor);
                body.Select(0, 2);
                Assert.NotEqual(System.Drawing.Color.Red, body.SelectionColor);
                panel.Controls.OfType<Button>().First(b => b.Text == "×").PerformClick();
                Assert.False(panel.Visible);
                // Escape with the panel already closed leaves the header where it is.
                var subject = preview.Controls.Find("tSubject", true)[0];
                var top = subject.Top;
                var escape = Message.Create(preview.Handle, Microsoft.API.Win32.WM_KEYDOWN, (IntPtr)Keys.Escape, IntPtr.Zero);
                preview.PreProcessControlMessage(ref escape);
                Assert.Equal(top, subject.Top);

                var close = preview.Controls.Find("bCloseControl", true)[0];
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(close, new object[] { EventArgs.Empty });
                PreviewSaveWindow.Pump(() => w.Ws.PreviewSplitter.Panel2Collapsed, 3000);
                Assert.True(w.Ws.PreviewSplitter.Panel2Collapsed);
                Assert.Equal(0, w.Ws.PreviewTab.GetTabControl().TabCount);
            }
        }

        private static readonly string Readers = string.Join("; ", Enumerable.Range(0, 16).Select(i => "reader" + i + "@contoso.test"));

        /// <summary>
        /// Opens a mail file whose Inbox holds the one message given, shows the message and hands
        /// its preview to the check; an exception raised in the window's messages fails the test.
        /// </summary>
        private static void WithMessage(string message, Action<UGItemPreview> check)
        {
            var file = Path.Combine(TestEnvironment.Home, "readers.pst");
            File.WriteAllText(file, "<StandInSource kind=\"mail\" name=\"Readers\"><Folder name=\"Inbox\">" + message + "</Folder></StandInSource>");
            Exception thrown = null;
            ThreadExceptionEventHandler record = (s, e) => thrown = e.Exception;
            Application.ThreadException += record;
            try
            {
                using (var w = new PreviewSaveWindow(file))
                {
                    w.Select("Readers", "Inbox");
                    check(PreviewRow(w, 0));
                    Assert.Null(thrown);
                }
            }
            finally
            {
                Application.ThreadException -= record;
            }
        }

        [Fact]
        public void ExpandedHeaderCollapsesAndTakesTheFindPanelWithTheWindowUp()
        {
            WithMessage("<Message from=\"bob@contoso.test\" to=\"" + Readers + "\" subject=\"To all\"><Body>Hi all.</Body><Attachment name=\"plan.txt\">plan</Attachment></Message>", preview =>
            {
                var expand = (Button)preview.Controls.Find("bExpand", true)[0];
                var collapse = (Button)preview.Controls.Find("bCollapse", true)[0];
                expand.PerformClick();
                Assert.True(PreviewSaveWindow.Pump(() => collapse.Visible, 3000));
                collapse.PerformClick();
                Assert.True(PreviewSaveWindow.Pump(() => expand.Visible, 3000));
                expand.PerformClick();
                preview.ShowFilterPanel();
                Assert.True(preview.Controls.Find("FilterPanel", true)[0].Visible);
            });
        }

        [Fact]
        public void FindPanelOpensWithTheLayoutSettledAndFindMarksTheWordOnACrowdedHeader()
        {
            WithMessage("<Message from=\"bob@contoso.test\" to=\"" + Readers + "\" subject=\"Crowded header\"><Body>Many readers of kestrel news.\nLine two.</Body></Message>", preview =>
            {
                var body = (RichTextBox)preview._bodyControl;
                var resizes = 0;
                body.Resize += (s, e) => resizes++;
                preview.ShowFilterPanel();
                PreviewSaveWindow.Pump(() => false, 1000);
                var panel = preview.Controls.Find("FilterPanel", true)[0];
                panel.Controls.OfType<TextBox>().First().Text = "kestrel";
                panel.Controls.OfType<Button>().First(b => b.Text == "Find").PerformClick();
                // The body is resized a few times while the layout settles, not dozens of times
                // back and forth.
                Assert.InRange(resizes, 0, 10);
                body.Select(body.Text.IndexOf("kestrel"), 7);
                Assert.Equal(System.Drawing.Color.Red, body.SelectionColor);
            });
        }

        [Fact]
        public void AttachmentsAreSavedAndOpenedWithTheirBytes()
        {
            var folder = Path.Combine(TestEnvironment.Home, "attachments");
            Directory.CreateDirectory(folder);
            using (var w = new PreviewSaveWindow(Data("standin-mail.edb")) { Folder = folder })
            {
                w.Select("Contoso", "Alice", "Inbox");
                var preview = PreviewRow(w, 0);
                // Ctrl+Shift+A (hot key 1162) asks the preview pane of the current page.
                w.Ws.PreviewTab.SaveAllAttachments();
                var saved = Path.Combine(folder, "q3.csv");
                Assert.True(PreviewSaveWindow.Pump(() => File.Exists(saved), 5000));
                Assert.Equal("quarter,amount\nQ3,1200", File.ReadAllText(saved));

                // A double click on the attachment opens it from the temporary folder.
                w.Controller.Notify(LordaRio.ServiceClasses.UGCommand.OpenAttachment, preview.AttachmentsList[0], w.Ws.ControlOwned.ToString());
                Assert.Equal("quarter,amount\nQ3,1200", File.ReadAllText(Path.Combine(ProductManager.GetTempPath(), "q3.csv")));
            }
        }

        [Fact]
        public void TableScriptIsShownFromTheTreeAndRowScriptCopiedFromTheList()
        {
            using (var w = new PreviewSaveWindow(Data("standin-sales.mdf")))
            {
                w.Select("Sales", "dbo.Orders");
                var script = typeof(UGTreeControl).GetMethod("drSqlShowScriptToolStripMenuItem_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                script.Invoke(w.Ws.TreeControl, new object[] { null, EventArgs.Empty });
                Assert.True(PreviewSaveWindow.Pump(() => w.Ws.PreviewTab.GetTabControl().TabCount > 0 &&
                    w.Ws.PreviewTab.GetTabControl().TabPages[0].Controls[0].Text.StartsWith("CREATE TABLE [dbo].[Orders]")));

                var row = (UGListItem)w.List.ListItems[1];
                typeof(UGListControl).GetField("_contextMenuItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(w.Ws.ListControl, row);
                typeof(UGListControl).GetMethod("copySqlScriptToolStripMenuItem_Click", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(w.Ws.ListControl, new object[] { null, EventArgs.Empty });
                Assert.True(PreviewSaveWindow.Pump(() => Clipboard.GetText().StartsWith("INSERT INTO [dbo].[Orders]"), 5000));
                Assert.Contains("VALUES (11, 1, 80.00, NULL)", Clipboard.GetText());
            }
        }
    }
}
