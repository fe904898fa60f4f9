using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LordaRio.UI;
using LordaRio.UI.UserControls;
using Xunit;

namespace LordaRio.Tests
{
    /// <summary>
    /// The main window as Program.StartWindow builds it, behind the licence check.
    /// </summary>
    public class MainWindowTests
    {
        private static readonly string Mail = PreviewJobTests.Data("standin-mail.edb");

        private static ToolStripItem Menu(PreviewSaveWindow w, string name) =>
            (ToolStripItem)typeof(DbMainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w.Form);

        [Fact]
        public void WindowBuildsWithItsPanesControllerAndEngine()
        {
            TestLicence.PassedCheck();
            using (var form = new DbMainForm())
            {
                Assert.False(form.IsLicenseInvalid);
                var workspace = (UGWorkspace)form.Controls.Find("workspaceMain", true)[0];
                Assert.NotNull(workspace.TreeControl);
                Assert.NotNull(workspace.GetPublisher().Client);
                Assert.NotEmpty(form.MainMenuStrip.Items);
            }
        }

        /// <summary>The window answers the password prompt with Cancel.</summary>
        [Fact]
        public void CancelOnThePasswordPromptLeavesTheWindowIdleWithNoFileOpen()
        {
            var file = Path.Combine(TestEnvironment.Home, "locked.pst");
            File.WriteAllText(file, "<StandInSource kind=\"mail\" password=\"secret\"><Folder name=\"Inbox\"/></StandInSource>");
            using (var w = new PreviewSaveWindow(Mail))
            {
                w.Buttons.OpenFile(file);
                Assert.True(PreviewSaveWindow.Pump(() => !w.Busy && w.Controller.LastOpenedFile == "" && !w.Controller.Client.IsConnected));
                Assert.Empty(w.Tree.Nodes);
                Assert.True(Menu(w, "mOpenFile").Enabled && Menu(w, "menuRecent").Enabled);
                Assert.False(Menu(w, "mCloseFile").Enabled);
            }
        }

        /// <summary>File > Close, answered Yes.</summary>
        [Fact]
        public void CloseFileClearsTheTreePreviewCaptionAndFileMenu()
        {
            using (var w = new PreviewSaveWindow(Mail))
            {
                w.Select("Contoso", "Alice", "Inbox");
                w.SelectRow(0);
                Assert.True(PreviewSaveWindow.Pump(() => w.Ws.PreviewTab.CurrentItemPreview != null));
                Menu(w, "mCloseFile").PerformClick();
                Assert.True(PreviewSaveWindow.Pump(() => !w.Controller.Client.IsConnected && w.Tree.Nodes.Count == 0));
                Assert.Equal(0, w.Ws.PreviewTab.GetTabControl().TabCount);
                Assert.DoesNotContain("standin-mail", w.Form.Text);
                Assert.False(Menu(w, "mCloseFile").Enabled || Menu(w, "mReloadFile").Enabled);
            }
        }

        /// <summary>OK on a folder that does not exist keeps the folder dialog; the folder is made only then.</summary>
        [Fact]
        public void SaveToAFolderThatDoesNotExistKeepsTheFolderDialogOpen()
        {
            var folder = Path.Combine(TestEnvironment.Home, "made-later");
            using (var w = new PreviewSaveWindow(Mail) { Folder = folder })
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    if (Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible && f.Controls.OfType<TextBox>().Any(t => t.Text == folder)))
                        Directory.CreateDirectory(folder);
                };
                timer.Start();
                w.Tree.SetNextState(w.Select("Contoso", "Alice", "Inbox"));
                w.Buttons.SaveFile();
                Assert.True(PreviewSaveWindow.Pump(() => File.Exists(Path.Combine(folder, "recovery-report.txt")) && !w.Busy));
            }
        }
    }
}
