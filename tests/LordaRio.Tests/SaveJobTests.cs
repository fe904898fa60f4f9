using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>Saving to files, progress and logs.</summary>
    public class SaveJobTests
    {
        private const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
        private static readonly string Mail = PreviewJobTests.Data("standin-mail.edb");

        private static string NewFolder(string name)
        {
            var folder = Path.Combine(TestEnvironment.Home, name + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A mail store with one folder of 3000 messages: saving it takes seconds.</summary>
        private static string BigStore()
        {
            var file = Path.Combine(TestEnvironment.Home, "big.pst");
            var text = new StringBuilder("<StandInSource kind=\"mail\" name=\"Big\"><Folder name=\"Inbox\">");
            for (var i = 0; i < 3000; i++)
            {
                text.Append("<Message from=\"u" + i + "@contoso.test\" subject=\"Message " + i + "\"><Body>Body " + i + "</Body></Message>");
            }
            File.WriteAllText(file, text.Append("</Folder></StandInSource>").ToString());
            return file;
        }

        private static UGProgressDialog Dialog(PreviewSaveWindow w) => (UGProgressDialog)typeof(DbMainForm).GetField("_progressDialog", Own).GetValue(w.Form);

        private static ToolStripMenuItem Menu(PreviewSaveWindow w, string name) =>
            w.Form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Name == name);

        private static int Saved(string folder) => Directory.GetFiles(folder, "*.eml", SearchOption.AllDirectories).Length;

        /// <summary>Checks the folder in the tree (its check box or Space) and starts saving as File > Save does.</summary>
        private static void StartSaving(PreviewSaveWindow w, params string[] path)
        {
            w.Tree.SetNextState(w.Select(path));
            w.Buttons.SaveFile();
        }

        [Fact]
        public void SavingWritesTheCheckedFolderWithProgressReportAndCountdown()
        {
            var folder = NewFolder("save");
            using (var w = new PreviewSaveWindow(Mail) { Folder = folder })
            {
                StartSaving(w, "Contoso", "Alice", "Inbox");
                var report = Path.Combine(folder, "recovery-report.txt");
                Assert.True(PreviewSaveWindow.Pump(() => File.Exists(report) && !w.Busy));

                var inbox = Path.Combine(folder, "Alice Smith", "Inbox");
                var budget = File.ReadAllText(Path.Combine(inbox, "0001_Budget Q3.eml"));
                Assert.Contains("From: bob@contoso.test", budget);
                Assert.Contains("Subject: Budget Q3", budget);
                Assert.EndsWith("Hi Alice, the Q3 numbers are attached.\nBob\n", budget.Replace("\r\n", "\n"));
                Assert.Equal("quarter,amount\nQ3,1200", File.ReadAllText(Path.Combine(inbox, "0001_Budget Q3.attachments", "q3.csv")));
                Assert.Equal("Invoice 1042: 300 EUR", File.ReadAllText(Path.Combine(inbox, "0003_Invoice 1042.attachments", "invoice-1042.txt")));
                Assert.True(File.Exists(Path.Combine(inbox, "Projects", "0001_Project plan.eml")));
                Assert.Equal(4, Saved(folder));

                var dialog = Dialog(w);
                var rows = (TableLayoutPanel)dialog.Controls.Find("tlpReports", true)[0];
                var messages = rows.Controls.Cast<Control>().First(c => c.Text == "Messages");
                Assert.Equal("4", rows.GetControlFromPosition(1, rows.GetRow(messages)).Text);
                var close = dialog.Controls.Find("bClose", true)[0];
                Assert.True(PreviewSaveWindow.Pump(() => close.Text.EndsWith(")"), 3000));
                Assert.True(PreviewSaveWindow.Pump(() => !dialog.Visible, 6000));
            }
        }

        [Fact]
        public void NothingCheckedLeavesSaveDisabledAndWritesNothing()
        {
            var folder = NewFolder("none");
            using (var w = new PreviewSaveWindow(Mail) { Folder = folder })
            {
                var inbox = w.Select("Contoso", "Alice", "Inbox");
                Assert.False(Menu(w, "mSaveFile").Enabled);
                w.Buttons.SaveFile();
                PreviewSaveWindow.Pump(() => w.Busy, 1000);
                Assert.Empty(Directory.GetFileSystemEntries(folder));

                w.Tree.SetNextState(inbox);
                Assert.True(PreviewSaveWindow.Pump(() => Menu(w, "mSaveFile").Enabled, 3000));
                w.Tree.SetNextState(inbox);
                Assert.True(PreviewSaveWindow.Pump(() => !Menu(w, "mSaveFile").Enabled, 3000));
            }
        }

        [Fact]
        public void CancellingStopsTheSave()
        {
            var folder = NewFolder("cancel");
            using (var w = new PreviewSaveWindow(BigStore()) { Folder = folder })
            {
                // The controller's lock is held from the start: the engine writes its first message,
                // then waits in its first progress report, so the cancel arrives before the end
                // however fast the machine is.
                var engineReports = typeof(UGController).GetField("_syncObj", Own).GetValue(w.Controller);
                Assert.True(System.Threading.Monitor.TryEnter(engineReports));
                try
                {
                    StartSaving(w, "Big", "Inbox");
                    Assert.True(PreviewSaveWindow.Pump(() => Saved(folder) > 0));
                    // Ctrl+N, the toolbar or the dialog's link; the confirmation is answered Yes.
                    w.Buttons.CancelSaveFile();
                }
                finally
                {
                    System.Threading.Monitor.Exit(engineReports);
                }
                // The cancel ends the operation only after the save has stopped.
                Assert.True(PreviewSaveWindow.Pump(() => !w.Busy));
                Assert.Equal(1, Saved(folder));
            }
        }

        [Fact]
        public void ProgressDialogFollowsItsBoxTheMenuAndTheStatusBar()
        {
            using (var w = new PreviewSaveWindow(BigStore()) { Folder = NewFolder("dialog") })
            {
                StartSaving(w, "Big", "Inbox");
                var dialog = Dialog(w);
                var menu = Menu(w, "mShowProgressDialog");
                Assert.True(PreviewSaveWindow.Pump(() => dialog.Visible));

                dialog.cbShowDialog.Checked = false;
                Assert.False(menu.Checked);
                menu.PerformClick();
                Assert.True(menu.Checked && dialog.cbShowDialog.Checked);

                ((Button)dialog.Controls.Find("bClose", true)[0]).PerformClick();
                Assert.False(dialog.Visible);
                var bar = (ToolStripProgressBar)typeof(UGStatusBar).GetField("stProgressBar", Own | BindingFlags.Public).GetValue(FindAll(w.Form).OfType<UGStatusBar>().First());
                typeof(Control).GetMethod("OnClick", Own).Invoke(bar.ProgressBar, new object[] { EventArgs.Empty });
                Assert.True(PreviewSaveWindow.Pump(() => dialog.Visible, 3000));

                w.Buttons.CancelSaveFile();
                Assert.True(PreviewSaveWindow.Pump(() => !w.Busy));
            }
        }

        [Fact]
        public void FailedExportItemsAreSavedFromTheNotificationLink()
        {
            var folder = NewFolder("failed");
            using (var w = new PreviewSaveWindow(Mail) { Folder = folder })
            {
                w.Select("Contoso", "Alice", "Sent Items");
                // What an export into a server leaves when an item was not created there.
                w.Controller.FailedIdList.Add(((UGListItem)w.List.ListItems[0]).ItemInfo.Description.obj_id);
                var panel = FindAll(w.Form).OfType<UGMessageControl>().First();
                typeof(UGMessageControl).GetMethod("ExecuteCommand", Own).Invoke(panel, new object[] { "exportfailedinjectionitems" });

                Assert.True(PreviewSaveWindow.Pump(() => File.Exists(Path.Combine(folder, "recovery-report.txt")) && !w.Busy));
                Assert.Contains("Thanks Bob, looks good.", File.ReadAllText(Path.Combine(folder, "Alice Smith", "Sent Items", "0001_Re_ Budget Q3.eml")));
                Assert.Equal(1, Saved(folder));
            }
        }

        [Fact]
        public void RemovingLogsAndTempDatabaseReopensTheFile()
        {
            using (var w = new PreviewSaveWindow(Mail))
            {
                var temp = Path.Combine(ProductManager.WorkDir, "engine.tmp");
                var oldLog = Path.Combine(ProductManager.GetLogFolder(), "old.log");
                File.WriteAllText(temp, "x");
                File.WriteAllText(oldLog, "x");
                typeof(DbMainForm).GetMethod("mRemoveLogAndTempDatabase_Click", Own).Invoke(w.Form, new object[] { null, EventArgs.Empty });

                Assert.True(PreviewSaveWindow.Pump(() => !File.Exists(oldLog) && !File.Exists(temp)));
                Assert.NotEmpty(Directory.GetFiles(ProductManager.GetLogFolder(), "*.log"));
                Assert.True(PreviewSaveWindow.Pump(() => w.Tree.Nodes.Count > 0 && w.Tree.Nodes[0].Nodes.Count > 0 && !w.Busy));
                // The log folder is opened by the shell, which the plain path (no desktop
                // browser) does not offer, so its menu item is off here.
                Assert.Equal(!CommonUtils.CheckServerCoreOs(), Menu(w, "mOpenLogFolder").Enabled);
            }
        }

        private static System.Collections.Generic.IEnumerable<Control> FindAll(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(FindAll(c)));
    }
}
