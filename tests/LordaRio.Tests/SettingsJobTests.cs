using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Protection;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Common;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using UiCommon.src;
using Xunit;
using Control = System.Windows.Forms.Control;
using Ctrl = AsyncClient.DataTypes.Full.Control;
using Timer = System.Windows.Forms.Timer;

namespace LordaRio.Tests
{
    /// <summary>
    /// Licence, demo, options, updates, help and the engine's dialogs, run from the main window
    /// behind the licence check.
    /// </summary>
    public class SettingsJobTests
    {
        private const string Source = "<StandInSource kind='mail' name='Opts'><Mailbox name='Eve'><Folder name='Inbox'>" +
            "<Message subject='Café' date='2024-03-05T23:30:00Z'><Body>Crème</Body></Message>" +
            "<Message subject='Cut' incomplete='true'/><Message subject='Gone' deleted='true'/></Folder></Mailbox></StandInSource>";

        private readonly string _dir = Path.Combine(TestEnvironment.Home, "settings-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void SetKeyAtStartIsStoredAndTheWindowRefusesIt()
        {
            var args = new[] { "/setkey=LRIO-7Q2M-X8KD-4NPA" };
            UGStartup.ProcessCommandLine(ref args);
            Assert.Equal("LRIO-7Q2M-X8KD-4NPA", new Key().DecryptStringForCurrentMachine(ProductManager.ReadResource("User/Activation/Key")));
            ((Key)CommonUtils.GetKeyWorker()).SerialProcessingWas = false;
            using (var form = new DbMainForm())
            {
                Assert.True(form.IsLicenseInvalid);
            }
        }

        [Fact]
        public void LicenceManagerFromHelpRefusesATypedKeyAndClosesTheWindow()
        {
            var form = Window();
            string status = null;
            Answer(f => f is LicenseManager.WizardMainForm, f =>
            {
                f.Controls["tbKey"].Text = "LRIO-0000-1111-2222";
                Press(f, "&Save");
                status = f.Controls["lStatus"].Text;
                f.Close();
            });
            Click(form, "mHelpLM");
            Assert.Contains("not valid", status);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void LicensedWindowShowsNoDemoBannerAndNoDemoLimit()
        {
            using (var form = Window())
            {
                Assert.False(form.Controls.Find("demoBanner", true)[0].Visible);
                Assert.False(Ctl(form).CheckDemoLimitations());
            }
        }

        [Fact]
        public void NotificationPanelAndExtendedLogAreShownLoggedAndKept()
        {
            var log = Path.Combine(ProductManager.WorkDir, AsyncClient.UGClient.DebugLogName);
            File.Delete(log);
            Option("mExtendedLogPanel", "ExtendedLogPanel", "1", "0", form =>
            {
                Click(form, "mShowNotificationPanel");
                Pump(() => Item(form, "mExtendedLogPanel").Checked, 5000);
                Reopen(form, () => ((ServiceButtons)form.Controls.Find("serviceButtons1", true)[0]).OpenFile(Ctl(form).FileName), false);
                Assert.False(((SplitContainer)form.Controls.Find("splitMessages", true)[0]).Panel2Collapsed);
                Assert.Contains("Init ", File.ReadAllText(log));
            }, false);
            Assert.Equal("1", ProductManager.ReadResource("User/ShowNotificationPanel"));
        }

        [Fact]
        public void AnsiEncodingSavesMailInTheAnsiCodePage()
        {
            Option("PSTAnsi", "PSTEncodingUnicode", "0", "1", form =>
            {
                var eml = File.ReadAllBytes(Saved(form).Single(f => f.Contains("Caf")));
                Assert.Contains("charset=windows-1252", System.Text.Encoding.ASCII.GetString(eml).ToLowerInvariant());
                Assert.Contains((byte)0xE8, eml);
            }, false);
        }

        [Fact]
        public void DeletedItemsModeReopensTheFileAndIsKept()
        {
            Option("mShowOnlyDeleted", "ShowDeletedItems", "2", "1", form => Assert.Equal(new[] { "0003_Gone.eml" }, Saved(form).Select(Path.GetFileName)));
        }

        [Fact]
        public void IncompleteMessagesCanBeHiddenAndTheChoiceIsKept()
        {
            Option("mIncompleteMessagesHide", "ShowIncompleteMessages", "False", "True", form => Assert.Equal(new[] { "0001_Café.eml" }, Saved(form).Select(Path.GetFileName)));
        }

        [Fact]
        public void RestorePrefixWhenSavingNamesTheTopFolderAndIsKept()
        {
            Option("mRestorePrefixPst", "RestorePrefix", "2", "4", form => Assert.All(Saved(form), f => Assert.Contains("Restored_Inbox", f)));
        }

        [Fact]
        public void GmtShowsTheEngineDatesInGmtAndIsKept()
        {
            // Local time is nine hours ahead of GMT here, so the two dates differ.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                Option("mTimeGmt", "TimeZone", "1", "0", form =>
                {
                    string preview = null;
                    UGController.OnPreviewGot got = (id, data, node, to) => { preview = data.Views[0].StringValue; return AsyncClient.QueryState.Default; };
                    Ctl(form).DataPreviewGot += got;
                    Ctl(form).GetDataNode(((UI.Controls.UGTreeNode)Node(form, "Inbox")).NodeInfo.Description.obj_id, true);
                    Pump(() => preview != null, 5000);
                    Assert.Contains(new DateTime(2024, 3, 5, 23, 30, 0).ToString("g"), preview);
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", null);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public void StandardExportModeHidesTheDestinationAndWarningsCanBeTurnedOff()
        {
            TestLicence.PassedCheck();
            using (var form = new DbMainForm())
            {
                Click(form, "mAllowConnections");
                Assert.True(Ctl(form).StandardExportMode && ((SplitContainer)form.Controls.Find("splitDBs", true)[0]).Panel2Collapsed);
                Assert.Equal("1", ProductManager.ReadResource("User/ExportMode"));
                Click(form, "mAllowConnections");
                Click(form, "mShowRemoveFolderWarning");
                Click(form, "mShowMailboxMismatchWarning");
                Assert.False(Ctl(form).StandardExportMode || Ctl(form).ShowRemoveFolderWarning || Ctl(form).ShowMailboxMismatchWarning);
            }
        }

        [Fact]
        public void UpdateCheckComparesWithTheServerVersionAndOptionsAreKept()
        {
            ProductManager.SetUserResource("UpdateServerVersion", ProductManager.ShortBuildVersion);
            try
            {
                using (var form = Window())
                {
                    string text = null;
                    Answer(f => f is ORMessageBox, f => { text = Text(f); f.Close(); });
                    Click(form, "mCheckForUpdates");
                    Pump(() => text != null, 15000);
                    Assert.Contains(ProductManager.ReadResource("App/Strings/AutoUpdate/DialogMessages/LatestVersionInstalled"), text);
                    Click(form, "mUpdateAutomatically");
                    Click(form, "mDisableAutoUpdates");
                    Assert.Equal("00", ProductManager.ReadResource("User/UpdateAutomatically") + ProductManager.ReadResource("User/AutoUpdateEnable"));
                }
            }
            finally
            {
                ProductManager.SetUserResource("UpdateAutomatically", "1");
                ProductManager.SetUserResource("AutoUpdateEnable", "1");
                AutoUpdateCommonResources.UpdateExitCodes = null;
            }
        }

        [Fact]
        public void HelpShowsAboutAndShipsItsPageWhileBrowserItemsStayOffHere()
        {
            TestLicence.PassedCheck();
            using (var form = new DbMainForm())
            {
                string text = null;
                Answer(f => f is About, f => { text = Text(f); f.Close(); });
                Click(form, "mHelpAbout");
                Assert.Contains(typeof(DbMainForm).Assembly.GetName().Version.ToString(), text);
                Assert.True(File.Exists(Path.Combine(ProductManager.ProductPath(), ProductManager.ReadResource("App/Help/HelpFile"))));
                Assert.False(Item(form, "mHelpContents").Enabled || Item(form, "mHelpWebsite").Enabled);
            }
        }

        [Fact]
        public void EngineYesNoAndListDialogsReturnTheUsersChoice()
        {
            TestLicence.PassedCheck();
            using (var form = new DbMainForm())
            {
                Answer(f => f is UGYesNoForm, f => Press(f, "Yes"));
                RunAsEngine(form, Engine(1, new Ctrl { Text = "Go on?" }, Btn("No"), Btn("Yes")));
                Assert.Equal(2, form.LastShownYesNoForm.ReturnValue);
                var table = new TableEx { Headers = { "#", "Name" }, Rows = { new List<SimpleField> { new SimpleField { Text = "1" }, new SimpleField { Text = "Sales" } } }, SelectedRow = -1 };
                string shown = null;
                Answer(f => f is UGListOptionsForm, f => { shown = All(f).OfType<ListView>().Single().Items[0].SubItems[1].Text; Press(f, "OK"); });
                RunAsEngine(form, Engine(6, new Ctrl { Text = "Pick" }, new Ctrl { Type = ControlType.ListView, Table = table }, Btn("Cancel"), Btn("OK")));
                Assert.Equal("Sales", shown);
                Assert.Equal(0, table.SelectedRow);
            }
        }

        /// <summary>
        /// Opens the source, picks an option (saying Yes to the reopen), checks what the program
        /// then does, and that the choice is in the user settings after the window closes.
        /// </summary>
        private void Option(string choice, string setting, string chosen, string before, Action<DbMainForm> check, bool reopens = true)
        {
            try
            {
                using (var form = Window())
                {
                    if (reopens)
                        Reopen(form, () => Click(form, choice));
                    else
                        Click(form, choice);
                    check(form);
                    form.Close();
                }
                Assert.Equal(chosen, ProductManager.ReadResource("User/" + setting));
            }
            finally
            {
                ProductManager.SetUserResource(setting, before);
            }
        }

        /// <summary>The main window behind the licence check, shown with the source open.</summary>
        private DbMainForm Window()
        {
            TestLicence.PassedCheck();
            Directory.CreateDirectory(_dir);
            var file = Path.Combine(_dir, "opts.edb");
            File.WriteAllText(file, Source);
            ProductManager.SetUserResource("LastOpenedFile", file);
            ProductManager.SetUserResource("ExtendedLogPanel", "0");
            var form = new DbMainForm();
            form.Show();
            Pump(() => Ctl(form).DatabaseOpened && Ctl(form).CurrentState == State.ST_NONE && Ctl(form).ParseDbIsCompleted, 20000);
            return form;
        }

        /// <summary>Runs an action that reopens the file (saying Yes to its question) and waits for the open.</summary>
        private static void Reopen(DbMainForm form, Action action, bool ask = true)
        {
            var timer = ask ? Answer(f => f is UGForm, f => Press(f, "Yes")) : null;
            var opened = false;
            UGController.OnNotifyGot parsed = n => { opened |= n.Code == NotifyCode.ParseProgress; return AsyncClient.QueryState.Default; };
            Ctl(form).NotifyGot += parsed;
            action();
            Pump(() => opened && Ctl(form).CurrentState == State.ST_NONE, 20000);
            Ctl(form).NotifyGot -= parsed;
            timer?.Dispose();
            Assert.True(opened);
        }

        /// <summary>The mail files that saving the whole file writes (the auto-save path of File > Save).</summary>
        private string[] Saved(DbMainForm form)
        {
            var folder = Path.Combine(_dir, "out");
            var buttons = form.Controls.Find("serviceButtons1", true)[0];
            buttons.GetType().GetMethod("SaveFile", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(ControlOwned) }, null)
                .Invoke(buttons, new object[] { folder, ControlOwned.Main });
            // The save has ended when the window is idle again: closing it before then would ask first.
            Pump(() => File.Exists(Path.Combine(folder, "recovery-report.txt")) && Ctl(form).CurrentState == State.ST_NONE, 10000);
            return Directory.GetFiles(folder, "*.eml", SearchOption.AllDirectories);
        }

        /// <summary>Calls the controller from a worker thread, as the engine does, while the window's messages run.</summary>
        private static void RunAsEngine(DbMainForm form, UserForm engineForm)
        {
            var done = false;
            new Thread(() => { Ctl(form).OnShowFormGot(engineForm); done = true; }).Start();
            Pump(() => done, 15000);
            Assert.True(done);
        }

        private static UserForm Engine(uint id, params Ctrl[] controls)
        {
            var form = new UserForm { IdDialog = id };
            form.Controls.AddRange(controls);
            return form;
        }

        private static Ctrl Btn(string text) => new Ctrl { Type = ControlType.Button, Text = text, Cmd = text.Length };

        private static UGController Ctl(DbMainForm form) => ((UGWorkspace)form.Controls.Find("workspaceMain", true)[0]).GetPublisher();

        private static IEnumerable<T> Flat<T>(IEnumerable<T> items, Func<T, IEnumerable<T>> children) => items.SelectMany(i => new[] { i }.Concat(Flat(children(i), children)));

        private static ToolStripMenuItem Item(Form form, string name) =>
            Flat(form.MainMenuStrip.Items.OfType<ToolStripMenuItem>(), i => i.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Name == name);

        private static void Click(Form form, string name) => Item(form, name).PerformClick();

        private static TreeNode Node(DbMainForm form, string name) =>
            Flat(((UGWorkspace)form.Controls.Find("workspaceMain", true)[0]).TreeControl.NodeTree.Nodes.Cast<TreeNode>(), n => n.Nodes.Cast<TreeNode>()).First(n => n.Text.StartsWith(name));

        private static IEnumerable<Control> All(Control form) => Flat(form.Controls.Cast<Control>(), c => c.Controls.Cast<Control>());

        private static string Text(Form form) => string.Join(" ", All(form).Select(c => c.Text));

        private static void Press(Form form, string button) => All(form).OfType<Button>().First(b => b.Text == button).PerformClick();

        /// <summary>Handles the next window that matches, from a timer, while a modal loop runs.</summary>
        private static Timer Answer(Func<Form, bool> match, Action<Form> answer)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (found == null)
                    return;
                timer.Dispose();
                answer(found);
            };
            timer.Start();
            return timer;
        }

        private static void Pump(Func<bool> done, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
