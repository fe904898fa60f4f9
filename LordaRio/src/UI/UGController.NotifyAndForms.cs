/*
 * Receives engine callbacks and turns them into UI events, status-bar updates or Notify commands
 * to the UI layer, and builds and shows the dialog forms that go with them. Most handlers return
 * early once StopActions is set. Progress, recovery and notification dispatch take _syncObj, and
 * CurrentState decides whether status text goes to the main area or the recovery area. Some
 * notification codes set StopActions and StopSaving and start a background thread that closes the
 * client and may reopen the file. Forms are ordered lists of controls, text first and buttons
 * after. ShowForm first closes any active form on the UI thread, then shows the new form and sends
 * the chosen control's command back to the client.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using static LordaRio.UI.UserControls.ServiceButtons;
using LordaRio.UI.UserForms;
using Utils = LordaRio.ServiceClasses.Utils;
using Icon = System.Drawing.Icon;

namespace LordaRio.UI
{
    public partial class UGController
    {
        /// <summary>
        /// Passes highlighted words to FilteredWordsGot subscribers. Unlike the handlers below, it
        /// does not check StopActions, so it still fires after a close.
        /// </summary>
        public QueryState OnGotFilteredWords(FindQuery query, HighlightedWords data, string controlOwned)
        {
            if (FilteredWordsGot != null)
            {
                FilteredWordsGot(query, data, controlOwned);
            }
            return QueryState.Default;
        }

        public QueryState OnReadedItems(ObjId obj)
        {
            // StopActions is set by CloseFile and by the fatal notification codes in OnGotNotify;
            // from then on, read notifications are dropped. Every path returns QueryState.Default.
            if (StopActions)
            {
                return QueryState.Default;
            }
            if (ReadedItems != null)
            {
                ReadedItems(obj);
            }
            return QueryState.Default;
        }

        /// <summary>
        /// event fires, when ItemPage readied from engine
        /// </summary>
        /// <param name="page"></param>
        /// <returns></returns>
        public QueryState OnReadedItemsPage(ItemPage page)
        {
            if (StopActions)
            {
                return QueryState.Default;
            }
            
            if (ItemPageRead != null)
            {
                // The owner comes from GetControlOwned for the page id and is passed as a string,
                // so subscribers can tell which view requested the page.
                ItemPageRead(page, GetControlOwned(page.Id).ToString());               
            }
            return QueryState.Default;
        }

        /// <summary>
        /// Is called when a hierarchy is received.
        /// </summary>
        /// <param name="obj">The object whose hierarchy was received.</param>
        /// <param name="fullPath">The full path of the element.</param>
        /// <param name="nodes">Tree elements.</param>
        /// <returns>Result continuation of all events.</returns>
        public QueryState OnGotHierarchy(ObjId obj, string fullPath, List<NodeInfo> nodes)
        {
            // Hierarchy results that arrive after a close are discarded rather than applied to a
            // cleared tree.
            if (StopActions)
            {
                return QueryState.Default;
            }
            if (AfterGetHierarchy != null)
            {
                AfterGetHierarchy(obj, fullPath, nodes);
            }

            return QueryState.Default;
        }

        public QueryState OnStartedSearch(Searcher searcher)
        {
            if (StopActions)
            {
                return QueryState.Default;
            }
            if (StartedSearch != null)
            {
                StartedSearch(searcher);
            }
            return QueryState.Default;
        }

        /// <summary>
        /// The end of a search raises no event and changes no state.
        /// </summary>
        public QueryState OnEndedSearch()
        {
            return QueryState.Default;
        }

        public QueryState OnRecoverFinished()
        {
            // Holds _syncObj, the lock the progress handlers and notification dispatch also take,
            // so the ready status cannot interleave with a late progress update.
            lock (_syncObj)
            {
                // In console recovery mode the subscriber's own result is returned at once, and
                // the status bar is never touched.
                if ((RecoverFinished != null) && ConsoleRecoverer)
                {
                    return RecoverFinished();
                }

                // StopSaving is set together with StopActions when a file is closed. After that,
                // neither the status reset nor the RecoverFinished event happens.
                if (StopSaving)
                {
                    return QueryState.Default;
                }

                SetStatus(StatusMessagePriority.MP_RECOVER, UGStatusBar.ReadyText, -1, -1, false, RecoveryControlOwned);

                // While saving, the ready text is also set at normal priority, in addition to the
                // recovery-priority entry set just above.
                if (CurrentState == State.ST_SAVING)
                {
                    SetStatus(StatusMessagePriority.MP_NORMAL, UGStatusBar.ReadyText, -1, -1, false, RecoveryControlOwned);
                }

                if (RecoverFinished != null)
                {
                    // In this path the subscriber's result is ignored and Default is returned.
                    RecoverFinished();
                }
            }

            return QueryState.Default;
        }

        /// <summary>
        /// Is called when progress changes.
        /// </summary>
        /// <param name="data">Changed progress record.</param>
        /// <returns>Result continuation of all events.</returns>
        public QueryState OnProgressChanged(Progress data)
        {
            lock (_syncObj)
            {
                if (StopActions)
                {
                    return QueryState.Default;
                }
                // The parsed text replaces Action on the caller's record, so anyone holding data
                // afterwards sees the parsed form.
                data.Action = Utils.ParseString(data.Action, false, false);

                // Parsing progress goes to the main area at MP_PARSE priority. Saving, or combined
                // parsing and saving, goes to the recovery area at MP_RECOVER. The percent is cast
                // to int against a fixed total of 100. Any other state shows nothing.
                if (CurrentState == State.ST_PARSING)
                {
                    SetStatus(StatusMessagePriority.MP_PARSE, data.Action, (int)data.Percent, 100, false, ControlOwned.Main);
                }
                if (CurrentState == State.ST_SAVING || CurrentState == State.ST_PARSINGSAVING)
                {
                    SetStatus(StatusMessagePriority.MP_RECOVER, data.Action, (int)data.Percent, 100, false, RecoveryControlOwned);
                }

                return QueryState.Default;
            }
        }

        public QueryState OnProgressExChanged(ProgressEx data)
        {
            lock (_syncObj)
            {
            
                if (StopActions)
                {
                    return QueryState.Default;
                }

                data.Action = Utils.ParseString(data.Action, false, false);
                // Each row keeps its unparsed description in XmlPath before Description is parsed
                // for display, so both forms stay available. Null rows are skipped.
                if (data.Report != null)
                {
                    foreach (ReportRow row in data.Report)
                    {
                        if (row != null)
                        {
                            row.XmlPath = row.Description;
                            row.Description = Utils.ParseString(row.Description, false, false);
                        }
                    }
                }
                // Extended progress also carries the read average and report rows. As in
                // OnProgressChanged, the priority is chosen by CurrentState.
                if (CurrentState == State.ST_PARSING)
                {
                    SetStatusEx(StatusMessagePriority.MP_PARSE, data.Action, data.Percent, 100, data.ReadAverage, data.Report, false, (int)RecoveryControlOwned);
                }
                if (CurrentState == State.ST_SAVING || CurrentState == State.ST_PARSINGSAVING)
                {
                    SetStatusEx(StatusMessagePriority.MP_RECOVER, data.Action, data.Percent, 100, data.ReadAverage, data.Report, false, (int)RecoveryControlOwned);
                }

                return QueryState.Default;
            }
        }

        /// <summary>
        /// Present to CorruptionChanged
        /// </summary>
        /// <param name="data">Changed corruption.</param>
        /// <returns>Result continuation of all events.</returns>
        public QueryState OnCorruptionChanged(Corruption data)
        {
            if (StopActions)
            {
                return QueryState.Default;
            }
            // Corruption updates after a close are dropped; otherwise they are passed straight to
            // subscribers.
            if (CorruptionChanged != null)
            {
                CorruptionChanged(data);
            }

            return QueryState.Default;
        }

        

        /// <summary>
        /// Builds a three-control form: message text, a second static line, then a default OK
        /// button. IdDialog is uint.MaxValue. In the resource text, a literal backslash-n is
        /// replaced with the platform newline. Codes other than the three handled ones leave the
        /// first control's text unset.
        /// </summary>
        public UserForm ConstructNdrUserForm(NotifyCode code)
        {
            var ret = new UserForm();

            var control = new Control();
            switch (code)
            {
                case NotifyCode.Nxdf:
                    // For Nxdf, the wording depends on whether the EDB or SQL library is
                    // initialised. Otherwise the PST variant is used.
                    control.Text = IsEdbDllInited || IsSqlDllInited ? Dialogs.NdrFormText.Replace(@"\n", Environment.NewLine) : Dialogs.NdrFormPst.Replace(@"\n", Environment.NewLine);
                    break;
                case NotifyCode.NoMemory:
                    control.Text = System.Environment.NewLine + Messages.NoMoreMemoryText.Replace(@"\n", Environment.NewLine);
                    break;
                case NotifyCode.ConnectionBreak:
                    control.Text = System.Environment.NewLine + Messages.ConnectionBreakText.Replace(@"\n", Environment.NewLine);
                    break;
            }

            control.Type = ControlType.Static;
            control.DefaultButton = false;
            ret.Controls.Add(control);

            var control1 = new Control();
            // The URL line is filled only for Nxdf, but the control is added for every code. The
            // form therefore always has three controls, with OK at index 2.
            if (code == NotifyCode.Nxdf)
            {
                control1.Text = ProductManager.NdrUrl;
                control1.Type = ControlType.Static;
                control1.DefaultButton = false;
            }
            ret.Controls.Add(control1);
           
            ret.Controls.Add(ConstructButton("&OK", true, GuiCommand.None));
            ret.IdDialog = uint.MaxValue;
            return ret;
        }

        /// <summary>
        /// Builds two controls, text then a default OK button. ShowForm turns any two-control form
        /// into a notification-panel message rather than a dialog, and returns 0.
        /// </summary>
        public UserForm ConstructOkForm(string text)
        {
            var ret = new UserForm();

            var control = new Control() { Text = text, Type = ControlType.Static, DefaultButton = false };

            ret.Controls.Add(control);
            ret.Controls.Add(ConstructButton("&OK", true, GuiCommand.None));
            ret.IdDialog = 0;
            return ret;
        }

        /// <summary>
        /// Controls are ordered text, No, Yes, with Yes as the default. The index returned by
        /// ShowForm points into this list, so 2 means Yes and 1 means No.
        /// </summary>
        public UserForm ConstructYesNoForm(string text, GuiCommand yes, GuiCommand no)
        {
            var ret = new UserForm();

            var control = new Control() { Text = text, Type = ControlType.Static, DefaultButton = false };

            ret.Controls.Add(control);
            ret.Controls.Add(ConstructButton(Buttons.No, false, no));
            ret.Controls.Add(ConstructButton(Buttons.Yes, true, yes));
            ret.IdDialog = 1;
            return ret;
        }

        private Control ConstructButton(string name, bool isDefault, GuiCommand command)
        {
            // A button's Cmd is left unset; only the text, the default flag and the GUI command
            // are filled.
            return new Control() { Text = name, Type = ControlType.Button, DefaultButton = isDefault, CmdGui = command };
        }

        public void CloseFile(bool showDialog = true)
        {
            try
            {
                // res starts at 0, so when showDialog is true the close goes ahead only if
                // ShowForm returns 2, the Yes button.
                int res = 0;
                if (showDialog)
                {
                    var body = ProductManager.ReadResource("App/Strings/DialogForms/CloseFileConfirmBody");
                    var caption = ProductManager.ReadResource("App/Strings/DialogForms/CloseFileConfirmCaption");
                    var form = ConstructYesNoForm(body, GuiCommand.None, GuiCommand.None);
                    // internalCall is true, so the choice is not sent to the client. Both buttons
                    // carry GuiCommand.None, so only the returned index matters.
                    res = ShowForm(form, null, caption, SystemIcons.Question, false, true);
                }
                if (res == 2 || !showDialog)
                {
                    LastOpenedFile = string.Empty;
                    Notify(UGCommand.DisableSaveButton, null, "");
                    // Both flags are set before clearing and dispatching. Engine callbacks that
                    // arrive during shutdown then return early instead of repopulating the UI.
                    StopActions = true;
                    StopSaving = true;
                    Notify(UGCommand.ClearStatusBar, null, "");
                    // A DeClient notification is dispatched straight to the main view, without
                    // passing through OnGotNotify.
                    Notify(UGCommand.DspchNotifyGot, new Notify { Code = NotifyCode.DeClient }, ControlOwned.Main.ToString());
                    Notify(UGCommand.DisableAllMessages, null, "");
                    Notify(UGCommand.ClearSearchPanel, null, ControlOwned.Main.ToString());
                    Notify(UGCommand.ClearSearchStructs, null, ControlOwned.Main.ToString());
                    Notify(UGCommand.ResetSearchControl, null, ControlOwned.Main.ToString());
                    
                    if (showDialog)
                    {
                        // The message names FileName in the database wording when the EDB library
                        // is initialised, and in the file wording otherwise. It is added only when
                        // the user confirmed through the dialog.
                        string msg = IsEdbDllInited ? string.Format(LordaRio.Resources.Messages.DatabaseClosedByUserMsgMask, FileName) : string.Format(Messages.FileClosedByUserMsgMask, FileName);
                        NotificationMessage message = new NotificationMessage(NotificationMessage.MessageTypes.Information, msg, "");
                        Notify(UGCommand.AddMessage, message, "");
                    }
                    Notify(UGCommand.ReloadRecentFiles, null, "");
                
                    // Client.Close runs on a separate STA thread, so this method returns without
                    // waiting for it. UpdateLiveServerMode runs at once, possibly before the close
                    // completes.
                    var th = new Thread(CloseClientThread) { Name = @"CloseFileThread" };
                    th.SetApartmentState(ApartmentState.STA);
                    th.Start();
                    
                    UpdateLiveServerMode();
                }
            }
            catch (Exception exc)
            {
                // Errors are written to the log file only and are not rethrown, so the caller
                // cannot tell whether the close happened.
                Logger.Log(LogType.FileOnly, @"[UGController]CloseFile error " + exc.Message + " " + exc.StackTrace);
            }
        }

        public void UpdateLiveServerMode()
        {
            // Either Exchange flag together with UseDrSqlDlls gives All. Either Exchange flag
            // alone gives Exchange. Anything else, including no flags at all, gives Sql. For
            // example, OLR only gives Exchange.
            if (UseEsrDlls || UseOlrDlls)
            {
                if (UseDrSqlDlls)
                {
                    SetLiveServerMode(LiveServerMode.All);
                    return;
                }
            }
            
            if (UseEsrDlls || UseOlrDlls)
            {
                SetLiveServerMode(LiveServerMode.Exchange);
                return;
            }
            
            SetLiveServerMode(LiveServerMode.Sql);
        }


        private void CloseClientThread()
        {
            try
            {
                Logger.Log(LogType.Console, "[UGController]CloseClientThread Start");
                // Reopening below depends on FileName, which the close does not change.
                Client.Close();

                // A pending password reopen takes priority over log removal. Its flag is cleared
                // before reopening, so the reopen happens once, and the file name is recorded for
                // the password prompt.
                if (ReopenPasswordProtectionPstAfterClose)
                {
                    LastRequestedPasswordFileName = FileName;
                    ReopenPasswordProtectionPstAfterClose = false;

                    var param = new OpenFileParams
                    {
                        FileName = FileName,
                        UseCache = true,
                        ShowDeletedItemsMode = ShowDeletedItems,
                        TimeZone = TimeZone,
                        LogsPath = string.Empty,
                        CheckNetwork = true
                    };

                    Notify(UGCommand.OpenFileByName, param, "");
                }
                else
                {                   
                    // With no removal option pending, the session simply stays closed.
                    if (RemoveLogsAndTempDatabaseMode != RemoveLogsAndTempDatabaseOptions.None)             //check if have log mode after close session
                    {
                        // The chosen option removes the logs, the temporary database, or both,
                        // through Logger or ProductManager. The file is then reopened with the
                        // cache enabled.
                        switch (RemoveLogsAndTempDatabaseMode)
                        {
                            case RemoveLogsAndTempDatabaseOptions.RemoveLogsAfterCloseDB:
                                Logger.RemoveLogs();
                                break;
                            case RemoveLogsAndTempDatabaseOptions.RemoveTempDatabaseAfterCloseDB:
                                ProductManager.RemoveTempDatabase();
                                break;
                            case RemoveLogsAndTempDatabaseOptions.RemoveLogsAndTempDatabaseAfterCloseDB:
                                ProductManager.RemoveLogAndTempDatabase();
                                break;
                        }

                        // The option is reset before reopening, so the next close does not repeat
                        // the removal.
                        RemoveLogsAndTempDatabaseMode = RemoveLogsAndTempDatabaseOptions.None;

                        OpenFileParams param = new OpenFileParams
                        {
                            FileName = FileName,
                            UseCache = true,
                            ShowDeletedItemsMode = ShowDeletedItems,
                            TimeZone = TimeZone,
                            LogsPath = string.Empty,
                            CheckNetwork = true
                        };

                        // The logs folder is passed only when the file was first opened with logs.
                        // Otherwise LogsPath stays empty.
                        if (FileOpenedWithLogs)
                            param.LogsPath = LastLogsFolderName;                       

                        Notify(UGCommand.OpenFileByName, param, "");
                    }                 
                }

                Logger.Log(LogType.Console, "[UGController]CloseClientThread End");
            }
            catch (Exception exc)
            {
                // Failures in Close or in the reopen are logged to file and end the thread
                // quietly.
                Logger.Log(LogType.FileOnly, @"[UGController]CloseClientThread error " + exc.Message + " " + exc.StackTrace);
            }
        }

        /// <summary>
        /// Is called when a notification is received from the server.
        /// </summary>
        /// <param name="data">Received notification.</param>
        /// <returns>Result continuation of all events.</returns>
        public QueryState OnGotNotify(Notify data)
        {
            Logger.Log(LogType.Console, "[UGController]OnGotNotify " + data.Code);
            
            // In console recovery mode the subscriber handles every notification and its result is
            // returned. Nothing below runs, not even the StopActions check.
            if ((NotifyGot != null) && ConsoleRecoverer)
            {
                return NotifyGot(data);
            }
            if (StopActions)
            {
                return QueryState.Default;
            }

            data.Description = Utils.ParseString(data.Description, false, false);
            // The password prompt and Nxdf also count as the database having been opened.
            if (data.Code == NotifyCode.OpenDs || data.Code == NotifyCode.Nxdf || data.Code == NotifyCode.PromptPassword)
            {
                DatabaseOpened = true;
            }
            // A restart request is ignored while parsing or parsing-and-saving is under way.
            if (data.Code == NotifyCode.Restart)
            {
                if (CurrentState == State.ST_PARSING || CurrentState == State.ST_PARSINGSAVING)
                {
                    return QueryState.Default;
                }
            }
            // A pending cancel absorbs one Nxdf or PromptPassword notification and then resets.
            // Other codes pass through without clearing it.
            if (CancelOpening)
            {
                if (data.Code == NotifyCode.Nxdf || data.Code == NotifyCode.PromptPassword)
                {
                    CancelOpening = false;
                    return QueryState.Default;
                }
            }
            // The NDR form is shown before StopActions is set, because OnShowFormGot drops forms
            // when StopActions is true and needShow is false.
            if (data.Code == NotifyCode.Nxdf)
            {
                Notify(UGCommand.SetStatus, new UGStatusInfo(StatusMessagePriority.MP_PARSE, -1, -1, "", false, 0), "");
                UserForm form = ConstructNdrUserForm(data.Code);
                OnShowFormGot(form, false, SystemIcons.Information);
                StopActions = true;
                StopSaving = true;
                // The status bar is kept only when an injection is running during saving. Every
                // other case clears it.
                if (CurrentState != State.ST_SAVING || !IsInjection)
                {
                    Notify(UGCommand.ClearStatusBar, null, "");
                }
            }
            // A password prompt is dispatched here, before RequestPassword. The general dispatch
            // below skips this code, so it goes out once.
            if (data.Code == NotifyCode.PromptPassword)
            {
                StopActions = true;
                StopSaving = true;
                Notify(UGCommand.DspchNotifyGot, data, ControlOwned.Main.ToString());
                Notify(UGCommand.RequestPassword, null, "");
            }
            // These codes disable saving only while still connected, then close the client on a
            // named STA thread, as CloseFile does.
            if (data.Code == NotifyCode.NoMemory || data.Code == NotifyCode.ConnectionBreak )
            {
                if (Client.IsConnected)
                {
                    Notify(UGCommand.DisableSaveButton, null, "");
                }

                StopActions = true;
                StopSaving = true;
                Notify(UGCommand.ClearStatusBar, null, "");
                ThreadStart threadstart = CloseClientThread;
                var action = new Thread(threadstart) { Name = @"CloseClientThread" };
                action.SetApartmentState(ApartmentState.STA);
                action.Start();
            }
            if (data.Code != NotifyCode.PromptPassword)
            {
                // Dispatch happens under _syncObj, so it cannot interleave with progress or
                // recovery status updates.
                lock (_syncObj)
                { 
                    Notify(UGCommand.DspchNotifyGot, data, ControlOwned.Main.ToString()); 
                }
            }
            if (data.Code == NotifyCode.NoPassword)
            {
                // A NoPassword notification discards the stored PST password, so a later open will
                // not reuse it.
                PstPassword = string.Empty;
            }
            if (NotifyGot != null)
            {
                // Subscribers see every code that reached this point, including the fatal ones
                // above. Their result is ignored.
                NotifyGot(data);
            }
            if (data.Code == NotifyCode.ConnectionLost)
            {
                string value;
                if (IsEdbDllInited)
                {
                    value = ProductManager.ReadResource(@"App/Strings/CommandLine/Testing/ConnectionIsLost");
                }
                else
                {
                    value = ProductManager.ReadResource(@"App/Strings/CommandLine/Testing/ConnectionIsLostFile");
                }
                if (!string.IsNullOrEmpty(data.Description))
                {
                    // The description must be exactly two parts joined by a semicolon. For
                    // example, "a;b" fills the format with "a" as the IP and "b" as the port. Any
                    // other shape produces no message.
                    var strs = data.Description.Split(';');
                    if (strs.Length == 2)
                    {
                        string ip = strs[0], port = strs[1];
                        value = string.Format(value, ip, port);
                        Notify(UGCommand.AddMessage,
                            new NotificationMessage(NotificationMessage.MessageId.NetworkProblem,
                                NotificationMessage.MessageTypes.Warning, value, "", true, true), "");
                    }
                }
            }
            if (data.Code == NotifyCode.ConnectionRestored)
            {
                // The export-restart wording is used only when working on a file, not an EDB
                // database, while saving.
                if (!IsEdbDllInited && CurrentState == State.ST_SAVING)
                {
                    string conRestoredMsg = ProductManager.ReadResource("App/Strings/CommandLine/Testing/ConnectionRestoredExportRestart");
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Information, conRestoredMsg, ""), "");
                }
                else
                {
                    string conRestoredMsg = ProductManager.ReadResource("App/Strings/CommandLine/Testing/ConnectionRestored");
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Information, conRestoredMsg, ""), "");
                }
            }
            // ReOpenDb follows the same close path as NoMemory, but its thread is unnamed and
            // keeps the default apartment state.
            if (data.Code == NotifyCode.ReOpenDb)
            {
                if (Client.IsConnected)
                {
                    Notify(UGCommand.DisableSaveButton, null, "");
                }
                StopActions = true;
                StopSaving = true;
                Notify(UGCommand.ClearStatusBar, null, "");
                ThreadStart threadstart = CloseClientThread;
                var action = new Thread(threadstart);
                action.Start();
            }
         
            if (data.Code == NotifyCode.CantFindLogs)
            {
                // Both log-related warnings set the same flag, so other code cannot tell from it
                // which of the two occurred.
                ReceivedLogsNotFoundNotify = true;

                string message = ProductManager.ReadResource(@"App/Strings/NotificationPanelOperationMessages/CantFindLogs");
                if (message.Contains("{0}"))
                {
                    // The folder is normalised to exactly one trailing backslash. For example, a
                    // path ending in two backslashes is trimmed to none and then given one.
                    message = string.Format(message, LastLogsFolderName.TrimEnd('\\') + "\\");
                }

                Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.None, NotificationMessage.MessageTypes.Warning, message, "", true, true), "");
            }

            if (data.Code == NotifyCode.LogsDoNotMatchDatabase)
            {
                ReceivedLogsNotFoundNotify = true;

                string message = ProductManager.ReadResource(@"App/Strings/NotificationPanelOperationMessages/LogsDoNotMatchDatabase");
                Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.None, NotificationMessage.MessageTypes.Warning, message, "", true, true), "");
            }

            return QueryState.Default;
        }


        /// <summary>
        /// It is called when the user form is received from the server.
        /// </summary>
        /// <param name="form">Transmitted to the user form.</param>
        /// <param name="needShow">If TRUE - then the user form will be passed to the layer, even if there is stop.</param>
        /// <returns>Result continuation of all events.</returns>
        public QueryState OnShowFormGot(UserForm form, bool needShow = false, Icon icon = null)
        {
            // needShow lets a form through after a stop. OnGotNotify instead shows the NDR form
            // before it sets the stop flags.
            if (StopActions && !needShow)
            {
                return QueryState.Default;
            }
            form.StringParam = Utils.ParseString(form.StringParam, false, false);
            if (form.Controls != null)
            {
                foreach (var ctrl in form.Controls)
                {
                    if (ctrl!=null)
                    {
                        // The third ParseString argument is true only for a two-control form whose
                        // second control has Cmd 0, when not running on a Server Core system.
                        ctrl.Text = Utils.ParseString(ctrl.Text,
                            false,
                            form.Controls.Count == 2 && form.Controls[1].Cmd == 0 && !CommonUtils.CheckServerCoreOs());
                    }                
                }
            }

            Logger.Log(LogType.Console, "[UGController]OnShowFormGot");
            // With RunMode at 256, no window is shown and only the first control's text goes to
            // the console. Otherwise the form is shown non-internally, so the user's choice is
            // sent to the client.
            if ((int)UGStartup.RunMode!=256)
            {
                ShowForm(form, MainForm.Icon, ProductManager.ProductName, null, true, false, icon);                
            }
            else if (form.Controls.Count>=1)
            {
                Console.WriteLine(form.Controls[0].Text);
            }
            return QueryState.Default;
        }

        /// <summary>
        /// Returns the index of the chosen control. Two-control forms return 0 without a dialog,
        /// and the reload shortcut returns 2.
        /// </summary>
        public int ShowForm(UserForm form, Icon icon, string caption, Icon bodyIcon, bool pauseUi, bool internalCall, Icon pictureIcon = null)
        {
            if (icon == null)
            {
                icon = MainForm.Icon;
            }
            // Any form already open is forced closed on the UI thread, with short pauses around
            // the close, before the new form is handled.
            var ret = new FormRet(() =>
            {
                if (UserFormManager.MActiveForm != null)
                {
                    Thread.Sleep(20);
                    UserFormManager.MActiveForm.AllowClosing = true;
                    UserFormManager.MActiveForm.Close();
                    UserFormManager.MActiveForm = null;
                    Thread.Sleep(20);
                }
                return 0;
            });
            // On the UI thread the call runs at once: waiting there for its own queued call never
            // ends under Mono.
            IAsyncResult obj;
            if (MainForm.InvokeRequired)
            {
                obj = MainForm.BeginInvoke(ret);
                MainForm.EndInvoke(obj);
            }
            else
            {
                ret();
            }

            // Two-control forms become panel messages, typed by FormRole: 2 is a warning, 0 is
            // information and 1 is an error. Other roles add no message. The second control's GUI
            // and server commands still run, as if it had been pressed.
            if (form.Controls.Count == 2)
            {
                if (form.FormRole == 2)
                {
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warning, form.Controls[0].Text, ""), "");
                }
                else if (form.FormRole == 0)
                {
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Information, form.Controls[0].Text, ""), "");
                }
                else if (form.FormRole == 1)
                {
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, form.Controls[0].Text, ""), "");
                }

                if (form.Controls[1].CmdGui != GuiCommand.None)
                {
                    ExecuteGuiCommand(form.Controls[1], form);
                }

                if (form.Controls[1].Cmd != 0)
                {
                    Client.SendFormCommand(form.Controls[1].Cmd, form);
                }

                return 0;
            }

            // Reload shortcut: no dialog is shown. On a non-internal call, the third control's
            // command is sent if the open cache is in use. Otherwise the second control's command
            // is sent and the cache is switched on for next time.
            if (ProductManager.CanReloadFile && form.Controls.Count == 3 && form.Controls[2].Cmd == 104)
            {
                if (!internalCall)
                {
                    if (UseOpenCache)
                    {
                        Client.SendFormCommand(form.Controls[2].Cmd, form);
                    }
                    else
                    {
                        Client.SendFormCommand(form.Controls[1].Cmd, form);
                        UseOpenCache = true;
                    }
                }
                return 2;
            }
           
            // The delegate is reused to show the dialog on the UI thread. UserFormManager returns
            // an index into form.Controls.
            ret = () =>
            {
                var ret1 = UserFormManager.ShowForm(form, icon, caption, bodyIcon, pauseUi, pictureIcon);

                var ctrl = form.Controls[ret1];
                try
                {
                    // Cmd 102 with a Restart GUI command runs RunLowLevel instead of contacting
                    // the client. Otherwise the command is sent unless the call is internal.
                    if (ctrl.Cmd == 102 && ctrl.CmdGui == GuiCommand.Restart)
                    {
                        RunLowLevel();
                    }
                    else if (!internalCall)
                    {
                        Client.SendFormCommand(ctrl.Cmd, form);
                    }
                }
                catch (Exception exc)
                {
                    Logger.Log(LogType.FileOnly, "[UGController]ShowForm error " + exc.Message + " " + exc.StackTrace);
                }

                // The GUI command runs even when sending the command threw, because the catch
                // above only logs.
                ExecuteGuiCommand(ctrl, form);

                return ret1;
            };
            if (MainForm.InvokeRequired)
            {
                obj = MainForm.BeginInvoke(ret);
                // EndInvoke returns the delegate's result as an object, which is then cast back to
                // the index.
                return (int)MainForm.EndInvoke(obj);
            }
            return ret();
        }

        protected void ExecuteGuiCommand(Control ctrl, UserForm form)
        {
            // Each GUI command maps to one or more UI Notify commands. Codes not listed here do
            // nothing.
            switch (ctrl.CmdGui)
            {
                case GuiCommand.Restart: //REOPEN FILE
                    Notify(UGCommand.ReOpenFile, null, "");
                    Notify(UGCommand.ClearCtrl, "~UGStatusBar", "");
                    SetStatus(StatusMessagePriority.MP_PARSE, UGStatusBar.StGetFileText, 0, 100, false, ControlOwned.Main);
                    break;
                case GuiCommand.StartSession:
                    // The file name comes from column 1 of the selected row in the second control,
                    // which must be a TableEx. An empty name starts nothing.
                    Control control1 = form.Controls[1];
                    if (control1.Type == ControlType.TableEx)
                    {
                        var table1 = control1.Table;
                        var str = ((FieldTable)table1).Rows[table1.SelectedRow][1].Text;

                        if (str.Length > 0)
                        {
                            var init = new Init
                            {
                                InContainer = false,
                                OpenExisting = false,
                                SilentMode = false,
                                FullScan = false,
                                IndexLength = 26,
                                Fname = str
                            };

                            // The Init record is kept in _mInit before OpenContainer is sent, so
                            // the open parameters stay available afterwards.
                            _mInit = init;
                            
                            Notify(UGCommand.OpenContainer, _mInit, "");                            
                        }
                    }
                    break;
                case GuiCommand.CloseFile:
                    Notify(UGCommand.ClearCtrl, null, "");
                    Notify(UGCommand.CloseFile, null, "");                    
                    SetStatus(StatusMessagePriority.MP_NORMAL, UGStatusBar.ReadyText, -1, -1, false, ControlOwned.Main);
                    
                    // The calling thread is blocked for half a second after the close and status
                    // reset are requested.
                    Thread.Sleep(500);
                    break;
                case GuiCommand.ResetProcessing:
                    // ResetProcessing sends RunRecover with true and clears the recovery status.
                    // CloseApp checks the tree root and sends RunRecover with false.
                    Notify(UGCommand.RunRecover, true, "");
                    SetStatus(StatusMessagePriority.MP_RECOVER, "", -1, -1, false, ControlOwned.Main);
                    break;
                case GuiCommand.CloseApp:
                    Notify(UGCommand.TreeCheckRoot, null, "");
                    Notify(UGCommand.RunRecover, false, "");
                    break;
                case GuiCommand.ClearCtrl:
                    Notify(UGCommand.ClearCtrl, null, "");
                    break;
                case GuiCommand.HelpTopic:
                    // A synthetic Nxdf notification, with description "NDR", is dispatched
                    // straight to the UI. It bypasses OnGotNotify, so no stop flags change.
                    Notify nfy = new Notify
                    {
                        Code = NotifyCode.Nxdf,
                        Description = "NDR",
                    };
                    Notify(UGCommand.DspchNotifyGot, nfy, "");
                    break;
            }
        }

        public QueryState OnRealtimeIndexEnded(IndexTask task)
        {
            // Index completion after a close is dropped; otherwise the task is passed to
            // subscribers.
            if (StopActions)
            {
                return QueryState.Default;
            }           
            if (RealtimeIndexEnded != null)
            {
                RealtimeIndexEnded(task);
            }
            return QueryState.Default;
        }
    }
}
