/*
 * Builds the Init request that opens a file in the worker client, connects and later tears the
 * connection down, and turns the client's callbacks into controller events and UI notifications.
 * Opening runs from Init through GetInitialize, which picks a stream source and gathers init
 * params such as the logs folder and the PST password, then on to Connect. Closing runs from Close
 * or ForseClose into InternalClose, which starts InternalCloseThread to cancel work, wait for
 * state ST_NONE and close the client. StopActions, StopSaving and ParseCanceled are shared between
 * these paths: cancel and close set them, OnCancelFinished clears the first two unless closing,
 * and most callbacks test them first and return QueryState.Done without raising anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.IO;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.UserForms;
using LordaRio.UI.UserControls;
using Control = System.Windows.Forms.Control;
using GuiControl = AsyncClient.DataTypes.Full.Control;
using Timer = System.Threading.Timer;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;
using Icon = System.Drawing.Icon;
using UGStatusBar = LordaRio.Resources.UGStatusBar;

namespace LordaRio.UI
{
    public partial class UGController
    {
        // events
        public event MethodInvoker Initted;
        /// <summary>
        /// Raised by OnGotDataNode with true and by OnGotDataItem with false, together with the
        /// name of the control that owns the object.
        /// </summary>
        public event OnPreviewGot DataPreviewGot;
        /// <summary>
        /// Raised by OnGotHighlightedWords, with the owning control taken from the query's first
        /// FindIn object.
        /// </summary>
        public event OnHighlightedWordsGot HighlightedWordsGot;
        public event OnFilteredWordsGot FilteredWordsGot;
        public event OnNotifyGot NotifyGot;
        public event OnSearchStartDelegate StartedSearch;
        public event OnRealtimeIndexEndedDelegate RealtimeIndexEnded;
        public event OnGotParamsDelegate GotParams;
        public event OnGotInjectionDataDelegate GotInjectionData;
        public event OnGotCreationScriptDelegate GotCreationScript;

        /// <summary>
        /// Add logs path paramater -edb_log_dir for edb.
        /// </summary>
        /// <param name="logFilesPath">Logs path</param>
        /// <param name="initParams">List of init params</param>
        /// <returns></returns>
        private bool AddLogsPathParam(string logFilesPath, List<InitParam> initParams)
        {
            // Any exception from the path checks is logged and false is returned, so opening goes
            // on without the logs parameter.
            try
            {
                // An empty path means no logs folder was requested, so neither the parameter nor
                // the missing-folder message is produced.
                if (string.IsNullOrEmpty(logFilesPath))
                    return false;

                // The missing-folder message is armed only for a syntactically valid path; a path
                // containing an invalid character such as '|' fails without any message.
                bool notify = logFilesPath.IndexOfAny(Path.GetInvalidPathChars()) < 0;
                // Uses ZlpIOHelper so folders with long paths are also found.
                if (ZetaLongPaths.ZlpIOHelper.DirectoryExists(logFilesPath))
                {
                    // The worker receives the folder under the key edb_log_dir, and the true
                    // result becomes FileOpenedWithLogs.
                    initParams.Add(new InitParam { Key = "edb_log_dir", Value = logFilesPath });
                    return true;
                }
                // Init reads this flag after Connect, shows the CantFindLogsDirectory message and
                // clears it again.
                _showCantFindLogsMsg = notify;
            }
            catch (Exception e)
            {
                Logger.Log(LogType.Error, "[UGController]AddEsrLogsPathParam Error: " + e.Message + " " + e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Returns null only when a stream could not be opened; the error has then been reported
        /// and the state reset to ST_NONE, and Init skips Connect.
        /// </summary>
        protected Init GetInitialize(string fileName, bool fullscan = false, ShowDeletedItemsMode showDeletedItems = ShowDeletedItemsMode.NonDeletedOnly, TimeZones timeZone = TimeZones.Local, string logFilesPath = "", byte indexLength = 26)
        {
            // fullName keeps the real path for the init params even after fileName is replaced by
            // ":stream:"; GetInputStream may change it through the ref argument.
            var fullName = fileName;
            // A prepared MhdStream takes priority over UGStartup.UseStream; in both cases the
            // worker reads Client.InputStream and is given the name ":stream:" in place of a path.
            if (UseMhdStream)
            {
                Client.InputStream = MhdStream;
                fileName = ":stream:";
            }
            else if (UGStartup.UseStream)
            {
                try
                {
                    Client.InputStream = StreamUtils.GetInputStream(fileName, ref fullName);
                    fileName = ":stream:";
                }
                catch (Exception e)
                {
                    // The outer message and, if present, the inner exception's message are each
                    // added as separate error messages.
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, e.Message, ""));
                    if (e.InnerException != null)
                    {
                        Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, e.InnerException.Message, ""));
                    }
                    CurrentState = State.ST_NONE;
                    return null;
                }
            }

            // Built from fullName rather than fileName, so the params still carry the real file
            // path when a stream is used.
            var initParams = GetInitParams(fullName, showDeletedItems, timeZone);

            // FileOpenedWithLogs is true only when the edb_log_dir parameter was actually added.
            FileOpenedWithLogs = AddLogsPathParam(logFilesPath, initParams);
            GetPasswordParam(initParams);

            // Always a fresh, non-silent open of a file outside a container; indexLength defaults
            // to 26 when callers do not pass it.
            Init init = new Init
                            {
                                Fname = fileName,
                                InContainer = false,
                                LicenseVersion = Convert.ToByte(ProductManager.ProductNumber),
                                OpenExisting = false,
                                SilentMode = false,
                                FullScan = fullscan,
                                WorkDir = ProductManager.WorkDir,
                                IndexLength = indexLength,
                                InitParams = initParams,
                            };
            return init;
        }

        /// <summary>
        /// Adds at most one pstpassword parameter. When the product requests PST passwords, it adds
        /// PstPassword only if one was entered. Otherwise, while the EDB library is not
        /// initialised, it adds _masterPassword decoded with the system default encoding.
        /// </summary>
        private void GetPasswordParam(List<InitParam> initParams)
        {
            if (ProductManager.RequestPstFilesPassword)
            {
                if (!string.IsNullOrEmpty(PstPassword))
                    initParams.Add(new InitParam { Key = "pstpassword", Value = PstPassword });
            }
            else if (!IsEdbDllInited)
            {
                string mPassword = Encoding.Default.GetString(_masterPassword);
                initParams.Add(new InitParam { Key = "pstpassword", Value = mPassword });
            }
        }

        /// <summary>
        /// Init controller, connect to worker.
        /// </summary>
        public virtual void Init(string filename)
        {
            // Opens without full scan, with the current ShowDeletedItems and TimeZone settings and
            // no logs folder.
            Init(filename, false, ShowDeletedItems, TimeZone, "");
        }

        /// <summary>
        /// Init controller, connect to worker.
        /// </summary>
        public virtual void Init(string filename, bool fullscan)
        {
            // Same as the single-argument overload but lets the caller request a full scan.
            Init(filename, fullscan, ShowDeletedItems, TimeZone, "");
        }

        /// <summary>
        /// Init controller, connect to worker.
        /// </summary>
        public virtual void Init(string filename, bool fullscan, ShowDeletedItemsMode showDeletedItems, TimeZones timeZone, string logFilesPath)
        {
            // Drops controls added after the first InitialControlsCount entries; for example, with
            // 5 initial and 8 present, RemoveRange(5, 3) removes the last three. Nothing is
            // removed while InitialControlsCount is 0.
            if (Controls.Count > InitialControlsCount && InitialControlsCount > 0)
            {
                Controls.RemoveRange(InitialControlsCount, Controls.Count - InitialControlsCount);
            }

            // Adds the long-path prefix when needed, using 250 as the length threshold, so
            // FileName and the worker both see the prefixed form.
            filename = ZetaLongPaths.ZlpIOHelper.CheckAddLongPathPrefix(filename, 250);

            // Per-file state is reset before the new request is built, so values from the previous
            // file do not leak into it.
            FileName = filename;
            _rootGuids = string.Empty;
            DatabaseOpened = false;
            LastLogsFolderName = logFilesPath;

            // Reset so a logs-not-found notification for this file is handled again.
            ReceivedLogsNotFoundNotify = false;

            Init init = GetInitialize(filename, fullscan, showDeletedItems, timeZone, logFilesPath);
            if (init != null)
            {
                // Connect is skipped when GetInitialize returned null after a stream error.
                Connect(init);
            }
            // The flag was set by AddLogsPathParam inside GetInitialize, so the message is added
            // only after the connect attempt; clearing it stops a later open from repeating it.
            if (_showCantFindLogsMsg)
            {
                string message = ProductManager.ReadResource(@"App/Strings/NotificationPanelOperationMessages/CantFindLogsDirectory");
                // The folder name is inserted only when the resource text has a {0} placeholder;
                // otherwise the text is shown unchanged.
                if (message.Contains("{0}"))
                    message = string.Format(message, LastLogsFolderName);
                Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.CantFindLogsDirectory, NotificationMessage.MessageTypes.Error, message, "", true, true));
                _showCantFindLogsMsg = false;
            }
        }

        public void SetDebugLevel(int enable)
        {
            Client.SetDebugLevel(enable);
        }

        protected void InitDispetcher(Init init)
        {
            // Passes the request straight to the client without resetting any controller state.
            Client.Init(init);
        }

        /// <summary>
        /// StopActions is set at once so callbacks arriving before the close thread runs are
        /// already ignored.
        /// </summary>
        protected virtual void InternalClose()
        {
            StopActions = true;
            // Closing runs on its own STA thread so the wait loop and Client.Close do not block
            // the caller. Its Application.DoEvents calls pump only on the main form's thread: the
            // close thread has no windows, and under Mono it would handle the main form's window
            // events from this thread.
            var thread = new Thread(InternalCloseThread) {Name = "InternalCloseThread"};
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Cancels parsing and recovery, updates the status bar if the main form is still alive,
        /// waits for the worker to reach ST_NONE, then closes the client. Every failure is logged
        /// and does not propagate.
        /// </summary>
        public void InternalCloseThread()
        {
            try
            {
                // _isClosing keeps OnCancelFinished from clearing the stop flags and from adding
                // its cancel messages during shutdown.
                _isClosing = true;
                StopActions = true;
                StopSaving = true;
                Logger.Log(LogType.FileInfo, "[UGController]Internal close start...");
                // Cancel forwards to the client only while _mIsConnected is still true, which is
                // why it runs before the flag is cleared below.
                Cancel(true, true);
                StopActions = true;
                StopSaving = true;
                // A null answer means the UI did not reply; the clear and status steps then run
                // only when the main form is not disposed and the form is not closing.
                object objMainFormDisposed = Request(UGCommand.GetMainFormDisposedFlag, null);
                try
                {
                    if (objMainFormDisposed != null && ((bool) objMainFormDisposed == false) && (!FormClosing))
                    {
                        Notify(UGCommand.ClearCtrl, null);
                        SetStatus(StatusMessagePriority.MP_PARSE, UGStatusBar.StCloseEngText,
                                  -1, 100, false, ControlOwned.Main);
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogType.FileInfo, "[UGController]InternalCloseThread request mainFormDisposedFlag error: " + e.Message + " " + e.StackTrace);
                }

                // Gives the cancel request half a second before the flag is read again for the
                // wait below.
                Thread.Sleep(500);

                // The wait loop uses this value, read once here, together with the live
                // CurrentState and FormClosing.
                objMainFormDisposed = Request(UGCommand.GetMainFormDisposedFlag, null);

                if (objMainFormDisposed != null)
                {
                    // Polls every 50 ms until the worker state returns to ST_NONE or FormClosing
                    // is set; when the UI gave no answer the wait is skipped entirely.
                    while (CurrentState != State.ST_NONE && (bool) objMainFormDisposed == false && (!FormClosing))
                    {
                        Thread.Sleep(50);
                        if (MainForm != null && !MainForm.InvokeRequired) Application.DoEvents();
                    }
                }
                Logger.Log(LogType.FileInfo, "[UGController]Disconnecting...");
                // Marks the controller disconnected so later Cancel calls no longer reach the
                // client.
                _mIsConnected = false;
                StopActions = true;
                StopSaving = true;
                if (Client != null)
                {
                    Thread.Sleep(300);
                    if (MainForm != null && !MainForm.InvokeRequired) Application.DoEvents();
                    // Runs after a further 300 ms pause and only when a client exists.
                    Client.Close();
                }
                Logger.Log(LogType.FileInfo, "[UGController]Internal close end");
            }
            catch (Exception e)
            {
                Logger.Log(LogType.Error, "[UGController]InternalCloseThread Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Close the controller
        /// </summary>
        public bool Close()
        {
            // The confirmation dialog appears only while work is in progress and ShowCloseDialog
            // is set; a dialog result of 2 confirms. Returns true when closing proceeds, false
            // when the user declines.
            if (CurrentState != State.ST_NONE && ShowCloseDialog)
            {
                UserForm form = ConstructYesNoForm(Dialogs.ExitFormText, GuiCommand.None, GuiCommand.None);

                int dialogResult = ShowForm(form, null, Dialogs.ExitFormCaption,
                                                     SystemIcons.Question, false, true);
                if (dialogResult == 2)
                {
                    FormClosing = true;
                    // Settings are flushed and the close mutex released only when the whole
                    // application is exiting, and this happens before the background close starts.
                    if (IsApplicationClosing)
                    {
                        Notify(UGCommand.SaveAndFlushSettings, null);
                        CommonUtils.ReleaseCloseMutex();
                    }
                    // Only the confirmed path hides the form before closing; the no-dialog path
                    // below does not.
                    Notify(UGCommand.HideForm, null);
                    InternalClose();
                    return true;
                }
                // Declining leaves the controller running and tells the caller not to close.
                FormClosing = false;
                return false;
            }
            // With no work in progress, or with the dialog disabled, closing goes ahead without
            // asking.
            FormClosing = true;
            if (IsApplicationClosing)
            {
                Notify(UGCommand.SaveAndFlushSettings, null);
                CommonUtils.ReleaseCloseMutex();
            }
            InternalClose();
            return true;
        }

        /// <summary>
        /// Force Close the controller
        /// </summary>
        public bool ForseClose()
        {
            // Skips the dialog, the FormClosing flag and the settings flush, and always reports
            // true.
            InternalClose();
            return true;
        }

        /// <summary>
        /// Cancel operation
        /// </summary>
        public virtual void Cancel(bool stopParse, bool stopRecover)
        {
            // stopParse raises both stop flags, while stopRecover raises only StopSaving. The
            // request reaches the client only while connected, and the client reports completion
            // through OnCancelFinished.
            if (stopParse)
            {
                StopActions = true;
                StopSaving = true;
            }
            if (stopRecover)
            {
                StopSaving = true;
            }
            if (_mIsConnected)
            {
                Client.Cancel(stopParse, stopRecover);
            }
        }

        public bool CheckFileNameLenght(string fileName)
        {
            // Names of 260 characters or more are rejected, so 259 passes and 260 fails.
            if (fileName.Length >= 260)
                return false;
            return true;
        }

        /// <summary>
        /// Strips a menu-style label. For example, "&amp;Open...\tCtrl+O" is cut at the tab to
        /// "&amp;Open...", loses "..." to become "&amp;Open", and loses "&amp;" to end as "Open".
        /// </summary>
        public string NormalizeString(string input)
        {
            int index = input.IndexOf('\t');
            if (index >= 0)
                input = input.Substring(0, index);
            input = input.Replace(@"...", "");
            input = input.Replace(@"&", "");
            return input;
        }

        /// <summary>
        /// Hides the list, preview and paging controls, enables tree checkboxes, clears the search
        /// panel and asks the UI to reopen. It then opens the same FileName again with a full scan.
        /// </summary>
        private void RunLowLevel()
        {
            Notify(UGCommand.HideCtrl, "UGListControl", ControlOwned.Main.ToString());
            Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.Main.ToString());
            Notify(UGCommand.HideCtrl, "PageNavigation", ControlOwned.Main.ToString());
            Notify(UGCommand.EnableTreeCheckBoxes, true);
            Notify(UGCommand.ClearSearchPanel, null);
            Notify(UGCommand.ReOpenFile, null);
            Init(FileName, true);
        }

        /// <summary>
        /// The same four UI steps that start RunLowLevel, without clearing the search or reopening
        /// anything.
        /// </summary>
        protected void PrepareToOpenFile()
        {
            Notify(UGCommand.HideCtrl, "UGListControl", ControlOwned.Main.ToString());
            Notify(UGCommand.HideCtrl, "UGPreviewTab", ControlOwned.Main.ToString());
            Notify(UGCommand.HideCtrl, "PageNavigation", ControlOwned.Main.ToString());
            Notify(UGCommand.EnableTreeCheckBoxes, true);
        }

        /// <summary>
        /// Get icon for currently opened file, i.e. App of the file
        /// </summary>
        /// <returns></returns>
        public Icon GetApplicationIcon()
        {
            // Returns the main form's icon, or null before a main form exists.
            if (MainForm==null)
                return null;
            return MainForm.Icon;
        }

        /// <summary>
        /// Appends the controller's PstEncoding to rec.Additional. A null array becomes a
        /// one-element array, and [a, b] becomes [a, b, enc].
        /// </summary>
        public static void SetEncoding(ref Recover rec, UGController controller)
        {
            if (rec.Additional == null)
            {
                rec.Additional = new[] { controller.PstEncoding };
                return;
            }
            var oldArray = rec.Additional;
            // Array.Resize allocates a new array, which is then assigned back to rec.Additional.
            Array.Resize(ref oldArray, oldArray.Length + 1);
            oldArray[oldArray.Length - 1] = controller.PstEncoding;
            rec.Additional = oldArray;
        }

        /// <summary>
        /// Creates or overwrites the output file and writes the first attach.Size bytes of Body. A
        /// null attachment or empty path does nothing, and I/O errors are logged, not thrown.
        /// </summary>
        public static void SaveAttachFile(FileInfo attach, string outputFilePath, UGController mPublisher)
        {
            if (attach == null || string.IsNullOrEmpty(outputFilePath))
                return;
            try
            {
                using (var iOStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    // A missing body is replaced by an empty array before writing.
                    if (attach.Body == null) attach.Body = new byte[]{};
                    iOStream.Write(attach.Body, 0, attach.Size);
                    iOStream.Flush();
                    iOStream.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.Error, "[UGController]SaveAttachFile Error: " + e.Message + " " + e.StackTrace);
            }
        }

        public void SetImageList(int searchIndex)
        {
            // The index is sent as an invariant-culture string so its text does not depend on the
            // user's locale.
            Notify(UGCommand.SetImageList, _imageList, searchIndex.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Method check that we can't work with current app
        /// </summary>
        /// <returns>True if we cant work, false - we can</returns>
        public bool CheckDemoLimitations()
        {
            if (DemoMode == DemoModes.None)
                return false;

            if ((DemoMode == DemoModes.Green || DemoMode == DemoModes.Yellow)
                && ExchangeVersion != "Exchange Server 2013"
                || DemoMode == DemoModes.Red)
            {
                var msg = string.Format(Dialogs.DemoLimitMessageText, ProductManager.OrderUrl);
                // In Worker mode there is no UI, so the message goes to the console instead of a
                // dialog.
                if (UGStartup.RunMode == MainMode.Worker)
                {
                    Console.WriteLine(msg);
                    return true;
                }
                var form = new UserForm
                               {
                                   Controls = new List<GuiControl>
                                       {
                                           new GuiControl{ Type = ControlType.Label, Text = msg},
                                           new GuiControl(){Type = ControlType.Label, Text = ProductManager.OrderUrl},
                                           new GuiControl(){Type = ControlType.Button, Text = Dialogs.Ok, DefaultButton = true}
                                       }
                               };

                Icon iconLogo = Images.GetProductIcon(ProductManager.InternalProductHandle, new Size(64, 64));

                var dlgForm = new UGHyperLinkForm(form, MainForm.Icon,
                                        Dialogs.DemoLimitMessageCaption, true, iconLogo);
                // Making OK the cancel button lets Esc close the dialog as well.
                dlgForm.CancelButton = dlgForm.okButton;
                dlgForm.ShowDialog(MainForm);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A ReturnValue of 1 maps to No and any other value maps to Yes, with Yes as the default
        /// button.
        /// </summary>
        public DialogResult ShowYesNoDialog(string text, string caption, Icon formIcon, Icon bodyIcon,IWin32Window owner)
        {
            var form = new UserForm
            {
                Controls = new List<GuiControl>
                                       {
                                           new GuiControl{ Type = ControlType.Label, Text = text},
                                           new GuiControl(){Type = ControlType.Button, Text = Buttons.No, DefaultButton = false},
                                           new GuiControl(){Type = ControlType.Button, Text = Buttons.Yes, DefaultButton =  true}
                                       }
            };
            var dlgForm = new UGYesNoForm(form,formIcon, caption, bodyIcon);
            dlgForm.ShowDialog(owner);
            return dlgForm.ReturnValue == 1 ? DialogResult.No : DialogResult.Yes;
        }

        /// <summary>
        /// Copies the ids and the parent's ids; itemId.Parent must not be null, or a
        /// NullReferenceException is thrown.
        /// </summary>
        public static ItemId ConstructItemIdFromObjId(ObjId itemId)
        {
            return new ItemId
            {
                Id = itemId.Id,
                SubId = itemId.SubId,
                RootId = itemId.RootId,
                ParentId = itemId.Parent.Id,
                ParentRootId = itemId.Parent.RootId,
            };
        }

        /// <summary>
        /// A null answer from the UI counts as disabled; otherwise the returned bool is the open
        /// button's state.
        /// </summary>
        public bool IsFileOpenEnabled()
        {
            object objMainFormDisposed = Request(UGCommand.GetBtOpenFileState, null);
            if (objMainFormDisposed == null)
                return false;
            return (bool)objMainFormDisposed;
        }

        /// <summary>
        /// Gets focused control
        /// </summary>
        /// <param name="control">Base Control</param>
        /// <returns>Focused control</returns>
        public static Control FocusedControl(Control control)
        {
            try
            {
                if (control == null)
                {
                    return null;
                }
                if (control.Focused)
                {
                    return control;
                }
                foreach (Control childControl in control.Controls)
                {
                    Control focused = FocusedControl(childControl);
                    if (focused != null)
                    {
                        return focused;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.Error, "[UGController]FocusedControl Error: " + e.Message + " " + e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Check the focused control
        /// </summary>
        /// <param name="control">Base Control</param>
        /// <returns>true - if has focused control</returns>
        public static bool ControlIsFocused(Control control)
        {
            try
            {
                if (FocusedControl(control) != null)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.Error, "[UGController]ControlIsFocused Error: " + e.Message + " " + e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// With a destination open, leaving the Destination focuses the active page's tree. Leaving
        /// any other control focuses the active page in StandardExportMode and the Destination tree
        /// otherwise. Without a destination, the current control's tree keeps focus.
        /// </summary>
        public void SelectTreeAfterTab(ControlOwned currentControlOwned)
        {
            try
            {
                if (IsDestinationOpened)
                {
                    // A null answer makes this cast throw, and the handler below logs the error
                    // and leaves focus unchanged.
                    var controlOwned = (ControlOwned) Request(UGCommand.GetActivePageControlOwned, null);
                    if (currentControlOwned == ControlOwned.Destination)
                        Notify(UGCommand.FocusTree, null, controlOwned.ToString());
                    else
                        Notify(UGCommand.FocusTree, null, StandardExportMode ? controlOwned.ToString() : ControlOwned.Destination.ToString());
                }
                else
                {
                    Notify(UGCommand.FocusTree, null, currentControlOwned.ToString());
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "[UGController]SelectTreeAfterTab Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// A null answer from the UI counts as false.
        /// </summary>
        public bool GetPreventCloseSearchFlag()
        {
            object safeObject = Request(UGCommand.GetPreventCloseSearchFlag, null);
            if (safeObject == null)
                return false;
            return (bool)safeObject;
        }

        /// <summary>
        /// Checks run in order: the global ShowPreview switch, a per-workspace override, then the
        /// source type. Edb sources preview only while the SQL library is not initialised, File
        /// sources never preview, and any other type always does.
        /// </summary>
        public static bool ShowItemPreview(ObjectSourcesTypes objectSourceType, int workspaceId)
        {
            if (!ShowPreview)
                return false;

            if (UGPreviewTab.ShowListPreviewBySearchId.ContainsKey(workspaceId) && UGPreviewTab.ShowListPreviewBySearchId[workspaceId])
                return true;

            if (objectSourceType == ObjectSourcesTypes.Edb)
            {
                return !IsSqlDllInited;
            }
            if (objectSourceType != ObjectSourcesTypes.File)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles a one-shot copy request: when the data belongs to the object waiting in
        /// CopyItemPreviewToClipboard, the first view's text goes to the clipboard and the request
        /// is cleared. A true result tells OnGotDataItem the data was consumed.
        /// </summary>
        public bool CheckForCopyToClipboard(ObjId id, DataInfo data)
        {
            bool result = false;
            try
            {
                if (CopyItemPreviewToClipboard != null && id == CopyItemPreviewToClipboard)
                {
                    // result is set before the copy, so a failed Clipboard.SetText is logged but
                    // still reports the data as consumed.
                    result = true;
                    CopyItemPreviewToClipboard = null;
                    Clipboard.SetText(data.Views[0].StringValue);
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "[UGController]CheckForCopyToClipboard Error: " + e.Message + " " + e.StackTrace);
            }
            return result;
        }

        // event handlers
        public QueryState OnGotNode(NodeInfo node)
        {
            // Client callbacks always return QueryState.Done; here nothing is forwarded while
            // stopping, after a parse cancel, or with no NodeGot subscriber.
            if (StopActions || ParseCanceled || NodeGot == null)
                return QueryState.Done;

            node.Name = Utils.ParseString(node.Name, false, false);

            bool isFolderNode = false;

            // An Id of ulong.MaxValue marks the node with NoFolderNode, and such a node is checked
            // against the wait-injection list only after NodeGot has run.
            if (node.Description.Id == ulong.MaxValue)
            {
                isFolderNode = true;
                node.NoFolderNode = true;
            }

            NodeGot(node, ControlOwned.Main.ToString());

            if (isFolderNode)
                CheckNodeInWaitInjectionList(node.Description.obj_id);

            return QueryState.Done;
        }

        /// <summary>
        /// Cleans every node name, treats only a single-node batch as a possible ulong.MaxValue
        /// folder, and lets SqlController claim search nodes before NodesGot is raised.
        /// </summary>
        public QueryState OnGotNodes(List<NodeInfo> nodes)
        {
            if (StopActions || ParseCanceled)
                return QueryState.Done;

            foreach (NodeInfo node in nodes)
            {
                node.Name = Utils.ParseString(node.Name, false, false);
            }

            bool isFolderNode = false;

            if (nodes.Count == 1 && nodes[0].Description.Id == ulong.MaxValue)
            {
                isFolderNode = true;
                nodes[0].NoFolderNode = true;
            }

            // A batch claimed by SqlController returns early, so neither NodesGot nor the
            // injection check runs for it.
            if (SqlController != null && SqlController.CheckSearchNode(nodes))
                return QueryState.Done;

            if (NodesGot != null)
            {
                NodesGot(nodes, ControlOwned.Main.ToString());
            }

            if (isFolderNode)
                CheckNodeInWaitInjectionList(nodes[0].Description.obj_id);

            return QueryState.Done;
        }

        public void OnInitFinished()
        {
            if (Initted != null)
            {
                Initted();
            }
        }

        /// <summary>
        /// Runs when the client confirms a cancel. It clears the stop flags unless closing, then
        /// resets status and adds warnings for each cancelled activity. It finally marks the
        /// database opened and raises CancelFinished.
        /// </summary>
        public void OnCancelFinished(bool stopParse, bool stopRecover)
        {
            if (!_isClosing)
            {
                StopActions = false;
                StopSaving = false;
            }
            // The half-second pause runs on the calling thread before any status or notification
            // updates.
            Thread.Sleep(500);

            if (stopParse)
            {
                Notify(UGCommand.DeleteProcessing, null, ControlOwned.Main.ToString());
                // ParseCanceled stays set after the stop flags are cleared, so the node and item
                // callbacks that test it keep returning early.
                ParseCanceled = true;
                var notify = new Notify { Code = NotifyCode.NC_PARSE_CANCELED };
                OnGotNotify(notify);
                SetStatus(StatusMessagePriority.MP_PARSE, "", -1, -1, false, ControlOwned.Main);
                // The parse status is cleared first, then the Ready text is set at normal
                // priority.
                string readyText = UGStatusBar.ReadyText;
                SetStatus(StatusMessagePriority.MP_NORMAL, readyText, -1, -1, false, ControlOwned.Main);
                if (!_isClosing)
                {
                    // EDB and SQL sources use the general parse-cancelled text, and other sources
                    // use the file-specific text.
                    string messageText = (IsEdbDllInited || IsSqlDllInited) ? Messages.ParseCanceled : Messages.ParseFileCancelled;
                    var message = new NotificationMessage(NotificationMessage.MessageId.ParseCanceled, NotificationMessage.MessageTypes.Warning,
                                                           messageText, "", true, true);
                    Notify(UGCommand.AddMessage, message);
                }
            }
            if (stopRecover)
            {
                SetStatus(StatusMessagePriority.MP_RECOVER, "", -1, -1, false, ControlOwned.Main);
                // When parsing is still running after only recovery was cancelled, a processing
                // node is restored instead of showing Ready.
                if (CurrentState != State.ST_PARSING)
                {
                    SetStatus(StatusMessagePriority.MP_NORMAL, UGStatusBar.ReadyText, -1, -1, false, ControlOwned.Main);
                }
                else
                {
                    Notify(UGCommand.AddProcessingNode, null);
                }
                if (!_isClosing)
                {
                    var message = new NotificationMessage(NotificationMessage.MessageId.ParseCanceled, NotificationMessage.MessageTypes.Warning,
                                                          Messages.SavingCanceled, "", true, true);
                    Notify(UGCommand.AddMessage, message);
                }
            }
            // Set in every case, including during shutdown.
            DatabaseOpened = true;
            if (CancelFinished != null)
            {
                CancelFinished(stopParse, stopRecover);
            }
        }

        /// <summary>
        /// Only StopActions blocks the root, not ParseCanceled.
        /// </summary>
        public QueryState OnGotTreeRoot(NodeInfo root, string fname)
        {
            if (StopActions)
                return QueryState.Done;

            if (TreeRootGot != null)
            {
                TreeRootGot(root, ControlOwned.Main.ToString());
            }
            return QueryState.Done;
        }

        /// <summary>
        /// Only ParseCanceled blocks this callback; StopActions does not.
        /// </summary>
        public QueryState OnGotRootLayer()
        {
            if (ParseCanceled)
                return QueryState.Done;

            if (RootLayerGetted != null)
            {
                RootLayerGetted();
            }
            return QueryState.Done;
        }

        public QueryState OnGotSubLayer(ObjId obj)
        {
            if (StopActions || ParseCanceled)
                return QueryState.Done;

            if (SubLayerGot != null)
            {
                SubLayerGot(obj);
            }
            return QueryState.Done;
        }

        /// <summary>
        /// The injection-list check runs even when SubCntGot has no subscriber.
        /// </summary>
        public QueryState OnGotSubCnt(ObjId obj, int count)
        {
            if (StopActions || ParseCanceled)
                return QueryState.Done;

            if (SubCntGot != null)
            {
                SubCntGot(obj, count, ControlOwned.Main.ToString());
            }
            CheckNodeInWaitInjectionList(obj);
            return QueryState.Done;
        }

        /// <summary>
        /// Returns the subscriber's own QueryState, so the handler can influence what the client
        /// does next.
        /// </summary>
        public QueryState OnReadedNodes(ObjId obj)
        {
            if (StopActions)
                return QueryState.Done;

            if (NodesReaded != null)
            {
                return NodesReaded(obj);
            }
            return QueryState.Done;
        }

        /// <summary>
        /// Like OnReadedNodes, the subscriber's QueryState is passed back, and ParseCanceled also
        /// blocks here.
        /// </summary>
        public QueryState OnGotItems(ObjId obj)
        {
            if (StopActions || ParseCanceled)
                return QueryState.Done;

            if (ItemsGot != null)
            {
                return ItemsGot(obj);
            }
            return QueryState.Done;
        }

        /// <summary>
        /// The target control is chosen from the owner of the item's parent object.
        /// </summary>
        public QueryState OnGotItem(ItemInfo item)
        {
            if (StopActions || ParseCanceled)
                return QueryState.Done;

            item = ParseItemInfo(item);

            if (ItemGot != null)
            {
                return ItemGot(item, GetControlOwned(item.Description.obj_id.Parent).ToString());
            }
            return QueryState.Done;
        }

        /// <summary>
        /// Items from a connection always go to the Destination control and ignore the stop flags;
        /// a null item or a handler exception results in Done.
        /// </summary>
        public QueryState OnGotItemConnection(ItemInfo item)
        {
            try
            {
                if (item == null)
                {
                    return QueryState.Done;
                }
                item = ParseItemInfo(item);
                if (ItemGot != null)
                {
                    return ItemGot(item, ControlOwned.Destination.ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.Error, "OnGotItemConnection Error: " + e.Message + " " + e.StackTrace);
            }
            return QueryState.Done;
        }

        /// <summary>
        /// Event triggered when such Object was received successfully
        /// </summary>
        public QueryState OnGotSearchItem(ItemInfo item)
        {
            if (StopActions || ParseCanceled)
                return QueryState.Done;

            item = ParseItemInfo(item);

            if (SearchItemGot != null)
            {
                SearchItemGot(item, ControlOwned.Main.ToString());
            }
            return QueryState.Done;
        }

        /// <summary>
        /// This one count value is reported as 0, and the mapping happens before the stop check.
        /// </summary>
        public QueryState OnGotItemsCnt(ObjId obj, int count)
        {
            if (count == -1163005939)
            {
                count = 0;
            }
            if (StopActions)
                return QueryState.Done;

            if (ItemsCntGot != null)
            {
                ItemsCntGot(obj, count, ControlOwned.Main.ToString());
            }
            CheckNodeInWaitInjectionList(obj);
            return QueryState.Done;
        }

        /// <summary>
        /// No stop-flag check here; the second ParseDataInfo argument is true except when
        /// CheckServerCoreOs reports a Server Core system.
        /// </summary>
        public QueryState OnGotDataNode(ObjId obj, DataInfo data)
        {
            data = ParseDataInfo(data, !CommonUtils.CheckServerCoreOs());

            if (DataPreviewGot != null)
            {
                DataPreviewGot(obj, data, true, GetControlOwned(obj).ToString());
            }
            return QueryState.Done;
        }

        /// <summary>
        /// Data claimed by a pending clipboard copy is not raised as a preview.
        /// </summary>
        public QueryState OnGotDataItem(ObjId obj, DataInfo data)
        {
            if (StopActions)
                return QueryState.Done;

            data = ParseDataInfo(data, false);

            if (CheckForCopyToClipboard(obj, data))
                return QueryState.Done;

            if (DataPreviewGot != null)
            {
                DataPreviewGot(obj, data, false, GetControlOwned(obj).ToString());
            }
            return QueryState.Done;
        }

        /// <summary>
        /// Event that is triggered that Highlighted data was successfully downloaded.
        /// </summary>
        public QueryState OnGotHighlightedWords(FindQuery query, HighlightedWords data)
        {
            if (StopActions)
                return QueryState.Done;

            if (HighlightedWordsGot != null)
            {
                HighlightedWordsGot(query, data, GetControlOwned(query.FindIn[0]).ToString());
            }
            return QueryState.Done;
        }
    }
}
