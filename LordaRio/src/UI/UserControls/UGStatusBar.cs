/*
 * Shows the application's status line: a status message, a progress bar, an elapsed-time counter
 * and a summary of checked elements. Commands arrive through Notification, often from other
 * threads, so any work that touches the UI is wrapped in a delegate and passed to BeginInvoke or
 * Invoke when InvokeRequired. Status messages are kept in one StatusStack per workspace, with one
 * entry per priority, and UpdateStatus picks the entry to show from the active workspace's stack.
 * A SendTimerInfo start command launches TimeThread, which ticks every 200 ms until the publisher
 * state returns to ST_NONE; it shares the start times and the started flag with the command
 * handler under _syncObjSendTimerInfo. Each resize, text change or visibility change reruns
 * SetStatusTextSize, which splits the width among the four strip items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using AutoEllipsis;

namespace LordaRio.UI.UserControls
{
    public partial class UGStatusBar : UGContainer
    {
        /// <summary>
        /// Left margin given to the progress bar and the timer; when either is hidden, its width
        /// plus this value is added to the selection label's offset.
        /// </summary>
        private const int StatusBarLeftOffset = 30;
        /// <summary>
        /// Smallest left margin the selection label may get in SetStatusTextSize.
        /// </summary>
        private const int SelectedLeftOffset = 40;
        /// <summary>
        /// In this file it is only the divisor in SetStatusTextSize, so the 49, 20 and 31
        /// multipliers there act as percentages of the width.
        /// </summary>
        public const int GetItemsProgressRange = 100;
        /// <summary>
        /// Holds one stack per workspace id. ClearStatusStack() leaves only workspace 0. Because
        /// UpdateStatus scans each stack from the end, entries later in the list take precedence.
        /// </summary>
        private readonly List<StatusStack> _statusesStack = new List<StatusStack>();
        /// <summary>
        /// Guards the three start times and _timerThreadStarted. Both the ST_START handler and
        /// TimeThread's final reset take this lock.
        /// </summary>
        private readonly object _syncObjSendTimerInfo = new object();
        /// <summary>
        /// Outer lock, taken only by TimeThread around its end-of-run reset and reporting.
        /// </summary>
        private readonly object _thisLock = new object();
        /// <summary>
        /// Picks which workspace's stack UpdateStatus displays. The timer and progress bar are
        /// shown on ST_START only while this is 0.
        /// </summary>
        private int _activeWorkspaceId;
        /// <summary>
        /// The last counts received, kept so InitializeStrings can rebuild the selection text from
        /// them.
        /// </summary>
        private CheckedElementsCnt _checkedElementsCnt = new CheckedElementsCnt();
        /// <summary>
        /// Report numbers in report order. They are filled by LoadInjectionObjectsCount and turned
        /// into text by FormInjectionObjectsText.
        /// </summary>
        private List<uint> _injectionObjectsCount = new List<uint>();
        /// <summary>
        /// Flipped by every ST_PAUSE. While it is true, TimeThread moves the start times forward
        /// and stops refreshing the timer text.
        /// </summary>
        private bool _needPauseTimer;
        /// <summary>
        /// DateTime.MinValue means the phase has not been timed yet. ST_START sets the value once,
        /// and TimeThread clears it when the phase changes or the run ends.
        /// </summary>
        private DateTime _parseStartTime = DateTime.MinValue;
        private DateTime _saveStartTime = DateTime.MinValue;
        private bool _stStatusReadyText;
        /// <summary>
        /// Set under the lock before the thread starts, so a second ST_START arriving during a run
        /// does not launch another TimeThread.
        /// </summary>
        private bool _timerThreadStarted;
        private DateTime _workStartTime = DateTime.MinValue;
        /// <summary>
        /// Widest status-label width used since the progress bar was last hidden. While progress is
        /// shown, the label keeps this width so it does not shrink as the text changes.
        /// </summary>
        private int _maxTextLength;

        public UGStatusBar()
        {
            ContainerName = "UGStatusBar";
            InitializeComponent();
            // Must follow InitializeComponent because it writes to the strip items. It also
            // creates the stack for workspace 0, which every later lookup starts from.
            ClearStatusBar();   
            // The bar's own click: Mono's tool strip host does not pass it on as the item's click.
            stProgressBar.ProgressBar.Click += StProgressBarOnDoubleClick;

            BackColor = Colors.StatusBarBackColor;
            stStatusBar.BackColor = Colors.StatusBarBackColor;
            stStatusBar.Font = new Font(stStatusBar.Font.FontFamily, 
                Resources.Common.FontSize);
        }

        /// <summary>
        /// The mask holds numbered placeholders that FormInjectionObjectsText fills. A different
        /// mask is used when the SQL module is initialised.
        /// </summary>
        private string InjectionStatusMask
        {
            get
            {
                return UGController.IsSqlDllInited
                    ? Resources.UGStatusBar.InjectionSqlStatusMask
                    : Resources.UGStatusBar.InjectionEsStatusMask;
            }
        }

        /// <summary>
        /// The strip is not docked (Dock is None), so its width is copied from the control by hand
        /// on every size change.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            stStatusBar.Width = Width;
            base.OnSizeChanged(e);
        }

        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[UGStatusBar]{0}", text), false);
        }

        /// <summary>
        /// Wired to the progress bar's Click despite its name. It asks the publisher to show the
        /// progress dialog only when DbMainForm allows it for the current product handle, and logs
        /// any error instead of rethrowing it.
        /// </summary>
        private void StProgressBarOnDoubleClick(object sender, EventArgs eventArgs)
        {
            try
            {
                if (DbMainForm.CanShowProgress(ProductManager.InternalProductHandle))
                {
                    Log(LogType.FullInfo, "ProgressBarClick");
                    mPublisher.Notify(UGCommand.EnableProgressDialog, true);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "StProgressBarOnDoubleClick Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        protected override void InitDelegates()
        {
        }


        /// <summary>
        /// Refills a stack with one empty entry per priority in the fixed order NORMAL, PARSE,
        /// RECOVER, SEARCH, GETITEMS, TOPLEVEL. This order gives TOPLEVEL the highest precedence in
        /// UpdateStatus.
        /// </summary>
        private void ClearStatuses(StatusStack stack)
        {
            if (stack == null) return;
            stack.Statuses.Clear();
            stack.Statuses.Add(ConstructEmptyStackEntry(StatusMessagePriority.MP_NORMAL));
            stack.Statuses.Add(ConstructEmptyStackEntry(StatusMessagePriority.MP_PARSE));
            stack.Statuses.Add(ConstructEmptyStackEntry(StatusMessagePriority.MP_RECOVER));
            stack.Statuses.Add(ConstructEmptyStackEntry(StatusMessagePriority.MP_SEARCH));
            stack.Statuses.Add(ConstructEmptyStackEntry(StatusMessagePriority.MP_GETITEMS));
            stack.Statuses.Add(ConstructEmptyStackEntry(StatusMessagePriority.MP_TOPLEVEL));
        }

        /// <summary>
        /// Drops every workspace's stack and recreates only workspace 0 with empty entries.
        /// </summary>
        private void ClearStatusStack()
        {
            _statusesStack.Clear();
            var stack = new StatusStack(0);
            ClearStatuses(stack);
            _statusesStack.Add(stack);
        }

        /// <summary>
        /// Resets the first stack with this id. An unknown id changes nothing.
        /// </summary>
        private void ClearStatusStack(int workspaceId)
        {
            foreach (var stack in _statusesStack)
            {
                if (stack.WorkspaceId == workspaceId)
                {
                    ClearStatuses(stack);
                    return;
                }
            }
        }

        /// <summary>
        /// Both progress numbers are -1, which UpdateStatus treats as "no progress", so an empty
        /// entry is never chosen for display over a real message.
        /// </summary>
        private UGStatusInfo ConstructEmptyStackEntry(StatusMessagePriority priority)
        {
            return new UGStatusInfo(priority, -1, -1, Resources.UGStatusBar.ReadyText, false);
        }

        private void ClearStatusBar()
        {
            stStatusText.Text = Resources.UGStatusBar.ReadyText;
            _stStatusReadyText = true;
            stStatusText.BorderSides = ToolStripStatusLabelBorderSides.None;
            ChangeProgressBarVisibility(false);
            stProgressBar.Minimum = 0;
            stProgressBar.Value = 0;
            stTimer.Visible = false;
            stSelected.Visible = false;
            ConstructSelectedText(new CheckedElementsCnt());
            _checkedElementsCnt = new CheckedElementsCnt();
            ClearStatusStack();
        }

        /// <summary>
        /// Returns the existing stack for the id or creates one filled with empty entries. In every
        /// case a stack is returned.
        /// </summary>
        private StatusStack GetStatusStack(int workspaceId)
        {
            foreach (var stack in _statusesStack)
            {
                if (stack.WorkspaceId == workspaceId)
                    return stack;
            }
            var newStack = new StatusStack(workspaceId);
            _statusesStack.Add(newStack);
            ClearStatusStack(workspaceId);
            return newStack;
        }

        /// <summary>
        /// When the stack has no entry for the priority, an empty one is appended and returned, so
        /// the caller always gets an entry.
        /// </summary>
        private UGStatusInfo GetStatusInfoByPriority(StatusMessagePriority priority, int workspaceId)
        {
            var stack = GetStatusStack(workspaceId);
            if (stack == null) return null;
            foreach (var st in stack.Statuses)
            {
                if (st.Priority == priority)
                    return st;
            }
            stack.Statuses.Add(ConstructEmptyStackEntry(priority));
            return stack.Statuses[stack.Statuses.Count - 1];
        }

        private UGStatusInfo GetStatusInfoByPriority(StatusMessagePriority priority)
        {
            return GetStatusInfoByPriority(priority, _activeWorkspaceId);
        }

        /// <summary>
        /// Looks up the stack by the info's own WorkspaceId rather than the active one, and
        /// replaces every entry whose priority matches.
        /// </summary>
        private void SetStatusInfoByPriority(StatusMessagePriority priority, UGStatusInfo info)
        {
            var stack = GetStatusStack(info.WorkspaceId);
            if (stack == null) return;
            for (var i = 0; i < stack.Statuses.Count; i++)
            {
                if (stack.Statuses[i].Priority == priority)
                    stack.Statuses[i] = info;
            }
        }

        /// <summary>
        /// Replaces the stored entry for the info's priority and workspace with the incoming
        /// object. A stored range of -2 is written onto the incoming info before it is saved. For
        /// example, a stored range of -2 and an incoming range of 50 leave the saved entry with
        /// range -2.
        /// </summary>
        private void AddStackMessage(UGStatusInfo info)
        {
            var curMsg = GetStatusInfoByPriority(info.Priority, info.WorkspaceId);
            var oldRange = curMsg.ProgressRange;
            curMsg = info;
            // update progressRange, if it isn't filled
            if (oldRange == -2)
                curMsg.ProgressRange = oldRange;

            SetStatusInfoByPriority(info.Priority, curMsg);
        }

        /// <summary>
        /// Advances the entry of this priority in the active workspace by one step. Entries with a
        /// negative range are ignored. With range 100 and value 98, the value becomes 99, which is
        /// still below the range, so the display is redrawn. From value 99 the value reaches 100,
        /// and the publisher is asked to clear the MP_GETITEMS status instead.
        /// </summary>
        private void StepPriorityMessage(StatusMessagePriority priority, ControlOwned controlOwned = ControlOwned.Main)
        {
            var st = GetStatusInfoByPriority(priority);
            if (st.ProgressRange < 0) return;
            st.ProgressValue++;
            if (st.ProgressValue < st.ProgressRange)
            {
                EmptyDel update = UpdateStatus;
                if (InvokeRequired)
                    BeginInvoke(update);
                else
                    update();
            }
            else
            {
                // send command to mPublisher clear getitems status
                mPublisher.SetStatus(StatusMessagePriority.MP_GETITEMS, "", -1, -1, false, controlOwned);
            }
        }

        /// <summary>
        /// Scans the active stack from the end and takes the first entry whose ProgressValue is not
        /// -1 and whose text is non-empty. If there is none, it falls back to an empty normal entry
        /// showing the ready text.
        /// </summary>
        private void UpdateStatus()
        {
            UGStatusInfo status = null;
            var stack = GetStatusStack(_activeWorkspaceId);
            if (stack == null) return;
            for (var i = stack.Statuses.Count - 1; i >= 0; i--)
            {
                if (stack.Statuses[i].ProgressValue != -1 && stack.Statuses[i].Text.Length > 0)
                {
                    status = stack.Statuses[i];
                    break;
                }
            }
            if (status == null)
                status = ConstructEmptyStackEntry(StatusMessagePriority.MP_NORMAL);
                
            // A value of -5, as set by SetCreateMailboxStatus, marks progress of unknown length
            // and switches the bar to marquee style.
            stProgressBar.Style = status.ProgressValue == -5 
                ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            // Injection statuses never show the progress bar. Instead, their text gets the
            // formatted object counts appended.
            if (status.ProgressValue != -1
                && status.ProgressRange != -1
                && !stProgressBar.Visible
                && !status.Injection)
                ChangeProgressBarVisibility(true);

            if (stProgressBar.Visible && status.Injection)
                ChangeProgressBarVisibility(false);

            if (status.Injection)
                stStatusText.Text = string.Format("{0} {1}", status.Text, FormInjectionObjectsText());
            else
                stStatusText.Text = status.Text;
            
            // Records whether the ready text is showing, so InitializeStrings refreshes the label
            // from resources only in that case.
            _stStatusReadyText = stStatusText.Text == Resources.UGStatusBar.ReadyText;

            // A range of -3 changes the text only and leaves the timer and progress bar as they
            // are.
            if (status.ProgressRange != -3)
            {
                // The timer shows only for priorities other than GETITEMS and SEARCH that carry a
                // value, and only while the active workspace id is 0 or below.
                stTimer.Visible = status.Priority != StatusMessagePriority.MP_GETITEMS
                                && status.Priority != StatusMessagePriority.MP_SEARCH
                                && status.ProgressValue != -1 && _activeWorkspaceId <= 0;
                if (status.ProgressValue != -1 && status.ProgressRange != -1)
                {
                    // Maximum is updated before Value so the bounds check below uses the new
                    // range. A value outside Minimum..Maximum is skipped, because ProgressBar
                    // rejects out-of-range values with an exception.
                    if (stProgressBar.Maximum != status.ProgressRange && status.ProgressRange >= 0)
                        stProgressBar.Maximum = status.ProgressRange;

                    if (stProgressBar.Value != status.ProgressValue
                        && status.ProgressValue >= stProgressBar.Minimum
                        && status.ProgressValue <= stProgressBar.Maximum)
                        stProgressBar.Value = status.ProgressValue;
                }
                else
                    ChangeProgressBarVisibility(false);
            }
        }

        /// <summary>
        /// Dispatches publisher commands. Any exception is logged with the command name and never
        /// leaves this method.
        /// </summary>
        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                switch (command)
                {
                    case UGCommand.ClearCtrl:
                        var name = (string)obj;
                        // Responds only to a null or empty name, this container's name, or the
                        // name with a leading "~". The "~" form also makes the timer and selection
                        // label visible again after clearing.
                        if (!string.IsNullOrEmpty(name) && !string.Equals(name, ContainerName)
                            && !string.Equals(name, "~" + ContainerName))
                            return;
                        if (!IsDisposed)
                        {
                            EmptyDel dl = () =>
                            {
                                ClearStatusBar();
                                if (obj != null && (obj as string) == "~" + ContainerName)
                                {
                                    stTimer.Visible = true;
                                    stSelected.Visible = true;
                                }
                            };
                            if (InvokeRequired)
                                BeginInvoke(dl);
                            else
                                dl();
                        }
                        break;

                    // Stores the new counts and shows the label. The cast requires obj to be a
                    // CheckedElementsCnt.
                    case UGCommand.FillCheckedElementsCount:
                        EmptyDel del = () =>
                        {
                            _checkedElementsCnt = (CheckedElementsCnt)obj;
                            stSelected.Visible = true;
                            ConstructSelectedText(_checkedElementsCnt);
                        };
                        if (InvokeRequired)
                            BeginInvoke(del);
                        else
                            del();
                        break;
                    // The listed progress notifications reset every workspace's stack.
                    // ParseProgress also sets the ready text, updates the progress dialog and
                    // starts its close animation, with DoEvents between steps so queued messages
                    // are processed in between.
                    case UGCommand.DspchNotifyGot:
                        var notify = (Notify)obj;
                        if (notify.Code == NotifyCode.LogonProgress
                            || notify.Code == NotifyCode.ParseProgress
                            || notify.Code == NotifyCode.ParseWaiting
                            || notify.Code == NotifyCode.SaveProgress
                            || notify.Code == NotifyCode.SearchProgress
                            || notify.Code == NotifyCode.WaitingForExchange)
                        {
                            EmptyDel delNotif = () =>
                            {
                                ClearStatusStack();
                                if (notify.Code == NotifyCode.ParseProgress)
                                {
                                    var st = new UGStatusInfo(StatusMessagePriority.MP_NORMAL, -1, -1, Resources.UGStatusBar.ReadyText, false);
                                    Application.DoEvents();
                                    Notification(UGCommand.SetStatus, st);
                                    Application.DoEvents();
                                    mPublisher.Notify(UGCommand.SetStatusProgressDialog, st);
                                    Application.DoEvents();
                                    mPublisher.Notify(UGCommand.StartDialogCloseAnimation);
                                }
                                else
                                    Notification(UGCommand.SetStatus, 
                                        new UGStatusInfo(StatusMessagePriority.MP_NORMAL, -1, -1, "", false));
                                // When this runs on the UI thread, the 200 ms sleep holds that
                                // thread. Afterwards the progress bar is hidden unless an
                                // injection save is in progress.
                                Thread.Sleep(200);
                                if (stProgressBar.Visible)
                                {
                                    if (mPublisher.CurrentState != State.ST_SAVING || !mPublisher.IsInjection)
                                        ChangeProgressBarVisibility(false);
                                }
                            };
                            if (InvokeRequired)
                                BeginInvoke(delNotif);
                            else
                                delNotif();
                        }
                        break;
                    case UGCommand.SetStatus:
                    case UGCommand.SetStatusEx:
                        var info = (UGStatusInfo)obj;
                        // A GETITEMS message with range -4 is a step request rather than a new
                        // status. Its WorkspaceId field is cast to ControlOwned and passed on to
                        // the clear request.
                        if (info.Priority == StatusMessagePriority.MP_GETITEMS
                            && info.ProgressRange == -4)
                        {
                            StepPriorityMessage(StatusMessagePriority.MP_GETITEMS, (ControlOwned)info.WorkspaceId);
                            break;
                        }
                        // The exact type check means only UGStatusInfoEx itself, not a subclass,
                        // supplies the report counts.
                        if (info.Injection && obj.GetType() == typeof(UGStatusInfoEx))
                        {
                            var infoEx = (UGStatusInfoEx)obj;
                            LoadInjectionObjectsCount(infoEx.Report);
                        }
                        // The message is stored even when the redraw below is skipped, so the next
                        // UpdateStatus still sees it.
                        AddStackMessage(info);
                        if (mPublisher.NeedStopActions && !UGController.IsDestinationOpened)
                            break;
                        EmptyDel update = UpdateStatus;
                        if (InvokeRequired)
                            BeginInvoke(update);
                        else
                            update();
                        break;
                    case UGCommand.SendTimerInfo:
                        var state = (TimerStateInfo)obj;
                        switch (state)
                        {
                            // ST_START shows the progress bar, timer and selection label as
                            // allowed, records a start time for the current state only if none is
                            // set yet, and starts one TimeThread per run.
                            case TimerStateInfo.ST_START:
                                EmptyDel del1 = () =>
                                {
                                    if (!stProgressBar.Visible && _activeWorkspaceId == 0
                                        && !mPublisher.IsInjection)
                                        ChangeProgressBarVisibility(true);
                                    if (!stTimer.Visible && _activeWorkspaceId == 0)
                                        stTimer.Visible = true;
                                    if (!stSelected.Visible)
                                        stSelected.Visible = true;
                                };
                                if (InvokeRequired)
                                    BeginInvoke(del1);
                                else
                                    del1();

                                lock (_syncObjSendTimerInfo)
                                {
                                    if (mPublisher.CurrentState == State.ST_PARSING
                                        && _parseStartTime == DateTime.MinValue)
                                        _parseStartTime = DateTime.Now;

                                    if ((mPublisher.CurrentState == State.ST_SAVING
                                        || mPublisher.CurrentState == State.ST_PARSINGSAVING) 
                                        && _saveStartTime == DateTime.MinValue)
                                            _saveStartTime = DateTime.Now;

                                    if (mPublisher.CurrentState == State.ST_WORK
                                        && _workStartTime == DateTime.MinValue)
                                        _workStartTime = DateTime.Now;

                                    // This break leaves the switch case and releases the lock.
                                    // Only the start times are updated when the thread is already
                                    // running.
                                    if (_timerThreadStarted)
                                        break;

                                    MethodInvoker del2 = () =>
                                    {
                                        stProgressBar.Value = 0;
                                        if (!stTimer.Visible && _activeWorkspaceId == 0)
                                            stTimer.Visible = true;
                                    };
                                    // Invoke is synchronous, so the progress value is reset to 0
                                    // before the timer thread starts reading the state.
                                    if (InvokeRequired)
                                        Invoke(del2);
                                    else
                                        del2();
                                    var tmrSender = new Thread(TimeThread) { Name = "TimeThread" };
                                    tmrSender.SetApartmentState(ApartmentState.STA);
                                    _timerThreadStarted = true;
                                    tmrSender.Start();
                                }
                                break;
                            // Each ST_PAUSE toggles the flag. The first one hides the bar (flag
                            // false) and sets the flag to true; the next one shows the bar again
                            // if the state is not ST_NONE, and sets the flag back to false.
                            case TimerStateInfo.ST_PAUSE:
                                ChangeProgressBarVisibility(mPublisher.CurrentState != State.ST_NONE
                                                            && _needPauseTimer);
                                _needPauseTimer = !_needPauseTimer;
                                break;
                        }
                        break;
                    // Updates the range of active GETITEMS entries in place; entries whose value
                    // or range is -1 are left alone. No redraw is triggered here.
                    case UGCommand.UpdateStatusRange:
                        var curSt = GetStatusStack(_activeWorkspaceId);
                        if (curSt == null) return;
                        var range = (int)obj;
                        foreach (var st in curSt.Statuses)
                        {
                            if (st.Priority == StatusMessagePriority.MP_GETITEMS
                                && st.ProgressValue != -1
                                && st.ProgressRange != -1 && st.ProgressRange != range)
                            {
                                st.ProgressRange = range;
                            }
                        }
                        break;
                    // The stack is captured before the delegate runs. The last GETITEMS entry is
                    // replaced with an empty one tagged with the active workspace, and the display
                    // is redrawn.
                    case UGCommand.ClearGetitemsStatus:
                        var stack = GetStatusStack(_activeWorkspaceId);
                        if (stack == null) return;
                        EmptyDel del4 = () =>
                        {
                            for (var i = stack.Statuses.Count - 1; i >= 0; i--)
                            {
                                if (stack.Statuses[i].Priority != StatusMessagePriority.MP_GETITEMS)
                                    continue;
                                stack.Statuses[i] = new UGStatusInfo(StatusMessagePriority.MP_GETITEMS, -1, -1,
                                    Resources.UGStatusBar.ReadyText, false, _activeWorkspaceId);
                                UpdateStatus();
                                break;
                            }
                        };
                        if (InvokeRequired)
                            BeginInvoke(del4);
                        else
                            del4();
                        break;
                    // Replaces the PARSE entry with the "Initializing" text. A stored progress
                    // value of -1 is passed as 0, other values as they are, and the second number
                    // is 0. Unlike its neighbours, this branch runs on the calling thread without
                    // marshalling.
                    case UGCommand.SetInitializingStatus:
                        var statusStack = GetStatusStack(_activeWorkspaceId);
                        if (statusStack == null) break;
                        for (var i = statusStack.Statuses.Count - 1; i >= 0; i--)
                        {
                            if (statusStack.Statuses[i].Priority != StatusMessagePriority.MP_PARSE)
                                continue;
                            var statusRef = statusStack.Statuses[i];
                            var rangeVal = statusRef.ProgressValue == -1 ? 0 : statusRef.ProgressValue;
                            statusStack.Statuses[i] = new UGStatusInfo(StatusMessagePriority.MP_PARSE, rangeVal, 0,
                                Resources.UGStatusBar.Initializing, false);
                            UpdateStatus();
                            break;
                        }
                        break;
                    // Sets the normal entry to the -5/-5 pair, which UpdateStatus draws as a
                    // marquee bar with the mailbox-creation text.
                    case UGCommand.SetCreateMailboxStatus:
                        var statusStackCreateMb = GetStatusStack(_activeWorkspaceId);
                        if (statusStackCreateMb == null)
                            break;

                        EmptyDel delCreateMb = () =>
                        {
                            for (var i = statusStackCreateMb.Statuses.Count - 1; i >= 0; i--)
                            {
                                if (statusStackCreateMb.Statuses[i].Priority != StatusMessagePriority.MP_NORMAL)
                                    continue;
                                statusStackCreateMb.Statuses[i] = new UGStatusInfo(StatusMessagePriority.MP_NORMAL, -5, -5,
                                    ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/CreatingMailboxProgress"), false);
                                UpdateStatus();
                                break;
                            }
                        };
                        if (InvokeRequired)
                            BeginInvoke(delCreateMb);
                        else
                            delCreateMb();
                        break;
                    case UGCommand.ClearStatusBar:
                        EmptyDel delClearStatusBar = () =>
                        {
                            ClearStatusBar();
                        };
                        if (InvokeRequired)
                            BeginInvoke(delClearStatusBar);
                        else
                            delClearStatusBar();
                        break;
                    // Switches the displayed stack and redraws it at once, on the calling thread.
                    case UGCommand.SetActiveWorkspace:
                        var workspaceId = (int)obj;
                        _activeWorkspaceId = workspaceId;
                        UpdateStatus();
                        break;
                    case UGCommand.ReOpenFile:
                        break;
                    default:
                        base.Notification(command, obj);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Replaces the stored counts with each row's Number, in report order.
        /// </summary>
        private void LoadInjectionObjectsCount(IEnumerable<ReportRow> reports)
        {
            _injectionObjectsCount.Clear();
            foreach (var rpt in reports)
            {
                _injectionObjectsCount.Add(rpt.Number);
            }
        }

        /// <summary>
        /// Fills the mask's placeholders in order, stopping at the first index whose digit does not
        /// appear in the mask, so extra counts are dropped. For example, a mask containing only {0}
        /// and {1} with counts 1200, 5 and 7 gives "1,200" and "5" under an en-US culture. With no
        /// counts, or if formatting throws, the raw mask is returned.
        /// </summary>
        private string FormInjectionObjectsText()
        {
            try
            {
                var injCountList = new List<string>();

                for (var i = 0; i < _injectionObjectsCount.Count; i++)
                {
                    if (!InjectionStatusMask.Contains(string.Format("{0}", i)))
                        break;
                    injCountList.Add(_injectionObjectsCount[i].ToString("N0", CultureInfo.CurrentCulture));
                }

                if (injCountList.Count > 0)
                    return string.Format(InjectionStatusMask, injCountList.ToArray());
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "FormInjectionObjectsText Error: " + ex.Message + " " + ex.StackTrace);
            }

            return InjectionStatusMask;
        }

        /// <summary>
        /// Runs on its own thread. Every 200 ms it computes the elapsed time of the current phase,
        /// shows it as HH:MM:SS and broadcasts it. When the state returns to ST_NONE, it resets the
        /// shared timing state, hides the timer and posts the load and save times as debug
        /// messages.
        /// </summary>
        private void TimeThread()
        {
            try
            {
                Log(LogType.FullInfo, "TimeThread Start");
                _timerThreadStarted = true;
                _needPauseTimer = false;
                var showParseMessage = false;
                var showParseTime = false;
                var ts = new TimeSpan();
                var tsSave = new TimeSpan();

                var tmParse = DateTime.Now;
                var tmSave = DateTime.Now;

                while (mPublisher.CurrentState != State.ST_NONE)
                {
                    // close Thread if program is closed
                    if ((bool)mPublisher.Request(UGCommand.GetMainFormDisposedFlag, null))
                    {
                        Log(LogType.FullInfo, "TimeThread End (formDisposed)");
                        return;
                    }

                    var curTime = DateTime.Now;
                    TimeSpan curTimer = TimeSpan.MinValue;
                    // Parse timing also runs while no database is open, not just in the parsing
                    // states.
                    if (mPublisher.CurrentState == State.ST_PARSING
                        || mPublisher.CurrentState == State.ST_PARSINGSAVING
                        || !mPublisher.DatabaseOpened)
                    {
                        if (_parseStartTime != DateTime.MinValue)
                        {
                            // While paused, the start time moves forward by the time since the
                            // last tick, so the paused interval is not counted. For example, start
                            // 10:00:00, last tick 10:00:05 and now 10:00:05.2 while paused give a
                            // start of 10:00:00.2, and the elapsed time stays at 5 s.
                            if (_needPauseTimer)
                                _parseStartTime += curTime - tmParse;
                            // Clamping keeps the elapsed time from going negative after the pause
                            // shifts.
                            if (_parseStartTime > curTime)
                                _parseStartTime = curTime;

                            curTimer = ts = curTime - _parseStartTime;
                            tmParse = curTime;
                            showParseMessage = true;
                        }
                    }
                    // Later blocks overwrite curTimer, so the save time takes precedence over the
                    // work time, which takes precedence over the parse time.
                    if (mPublisher.CurrentState == State.ST_WORK
                        && _workStartTime != DateTime.MinValue)
                    {
                        curTimer = curTime - _workStartTime;
                    }
                    // Saving clears the parse start and parsing clears the save start, so the next
                    // phase is timed from its own ST_START.
                    if (mPublisher.CurrentState == State.ST_SAVING)
                    {
                        _parseStartTime = DateTime.MinValue;
                    }
                    if (mPublisher.CurrentState == State.ST_PARSING)
                    {
                        _saveStartTime = DateTime.MinValue;
                    }

                    if (mPublisher.CurrentState == State.ST_SAVING
                        || mPublisher.CurrentState == State.ST_PARSINGSAVING)
                    {
                        if (_saveStartTime != DateTime.MinValue)
                        {
                            if (_needPauseTimer)
                                _saveStartTime += curTime - tmSave;
                            if (_saveStartTime > curTime)
                                _saveStartTime = curTime;

                            curTimer = tsSave = curTime - _saveStartTime;
                            tmSave = curTime;
                            showParseTime = true;
                        }
                    }
                    // While paused, the label and the SendTimerTime broadcast both stop. The time
                    // keeps counting through the start-time shift above.
                    if (!_needPauseTimer)
                    {
                        EmptyDel update = () =>
                        {
                            // Casting TotalHours lets hours exceed 23. For example, 25 h 3 min 4 s
                            // is shown as "25:03:04".
                            stTimer.Text = string.Format("{0:d2}:{1:d2}:{2:d2}",
                                (int)curTimer.TotalHours, curTimer.Minutes, curTimer.Seconds);
                            mPublisher.Notify(UGCommand.SendTimerTime, curTimer);
                        };
                        if (InvokeRequired)
                            BeginInvoke(update);
                        else
                            update();
                    }
                    Thread.Sleep(200);
                }
                // The reset happens under the sync lock, so a new ST_START after this point sees
                // cleared start times and starts a fresh thread.
                lock (_thisLock)
                {
                    lock (_syncObjSendTimerInfo)
                    {
                        _timerThreadStarted = false;
                        _saveStartTime = DateTime.MinValue;
                        _parseStartTime = DateTime.MinValue;
                        _workStartTime = DateTime.MinValue;
                        _needPauseTimer = false;
                    }

                    MethodInvoker updateTimer = () =>
                    {
                        stTimer.Visible = false;
                    };

                    // When a stop is requested, the method returns after the reset, skipping the
                    // timer hide and the time messages.
                    if (mPublisher.NeedStopActions)
                        return;

                    if (InvokeRequired)
                        Invoke(updateTimer);
                    else
                        updateTimer();

                    // Reported only if a parse phase was timed during the run. The message uses
                    // ts.Hours, which excludes whole days.
                    if (showParseMessage)
                    {
                        mPublisher.ParseTime = ts;
                        mPublisher.Notify(UGCommand.RefreshRootNodePreview, null, ControlOwned.Main.ToString());

                        // The load-time format comes from the product resource when the EDB or SQL
                        // module is initialised, and from a fixed message otherwise.
                        var format = UGController.IsEdbDllInited || UGController.IsSqlDllInited 
                            ? ProductManager.ReadResource("App/Strings/ProgressDialogStatuses/DatabaseLoadTime")
                            : Messages.DatabaseLoadTimeMsgPst;

                        if (!mPublisher.NeedStopActions) mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.ShowDebugInfo,
                            string.Format(format, ts.Hours, ts.Minutes, ts.Seconds)));
                    }
                    if (showParseTime)
                    {
                        var format = ProductManager.ReadResource(
                                    "App/Strings/ProgressDialogStatuses/SaveTime");

                        mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.ShowDebugInfo,
                            string.Format(format, tsSave.Hours, tsSave.Minutes, tsSave.Seconds)));
                    }
                }
                Log(LogType.FullInfo, "TimeThread End");
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "TimeThread Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        public override void PerformContextScroll(Point p, int delta)
        {
        }

        /// <summary>
        /// Re-reads localised texts. The status label is reset only while it shows the ready text,
        /// so an operation message is left alone.
        /// </summary>
        public void InitializeStrings()
        {
            if (_stStatusReadyText)
                stStatusText.Text = Resources.UGStatusBar.ReadyText;
            ConstructSelectedText(_checkedElementsCnt);
        }

        #region StatusStack class

        /// <summary>
        /// One workspace's status entries, searched by priority. The list itself is replaced only
        /// through the constructor.
        /// </summary>
        private class StatusStack
        {
            public StatusStack(int workspaceId)
            {
                WorkspaceId = workspaceId;
                Statuses = new List<UGStatusInfo>();
            }

            public int WorkspaceId { get; private set; }
            public List<UGStatusInfo> Statuses { get; private set; }
        }

        #endregion

        /// <summary>
        /// Chooses a format from the initialised module and from which counts are non-zero. For
        /// example, EDB with 2 mailboxes and no folders or items uses CntMailboxesMask with 2.
        /// Combinations that match no branch leave the previous text in place, except in the SQL
        /// branch, which empties it.
        /// </summary>
        private void ConstructSelectedText(CheckedElementsCnt cnt)
        {
            if (cnt.IsEmpty)
            {
                stSelected.Text = string.Empty;
                return;
            }
            if (UGController.IsEdbDllInited)
            {
                if (cnt.CheckedMailboxes > 0 && cnt.CheckedFolders == 0 && cnt.CheckedItemes == 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntMailboxesMask, cnt.CheckedMailboxes);
                    return;
                }
                // Reached with checked mailboxes plus folders or items. It applies only when some
                // mailboxes are also in the third (partial) state.
                if (cnt.CheckedMailboxes > 0 && cnt.ThirdstateMailboxes > 0)
                {
                    if (cnt.CheckedFolders > 0 && cnt.CheckedItemes > 0)
                    {
                        stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntMailboxesFoldersItemsMask,
                            cnt.CheckedMailboxes, cnt.CheckedFolders, cnt.CheckedItemes, cnt.ThirdstateMailboxes);
                        return;
                    }
                    if (cnt.CheckedFolders > 0)
                    {
                        stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntMailboxesFoldersMask,
                            cnt.CheckedMailboxes, cnt.CheckedFolders, cnt.ThirdstateMailboxes);
                        return;
                    }
                    if (cnt.CheckedItemes > 0)
                    {
                        stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntMailboxesItemsMask,
                            cnt.CheckedMailboxes, cnt.CheckedItemes, cnt.ThirdstateMailboxes);
                        return;
                    }

                }
                else if (cnt.CheckedMailboxes == 0)
                {
                    if (cnt.CheckedFolders > 0 && cnt.CheckedItemes > 0)
                    {
                        stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntFoldersItemsMask,
                            cnt.CheckedFolders, cnt.CheckedItemes, cnt.ThirdstateMailboxes);
                        return;
                    }
                    if (cnt.CheckedFolders > 0)
                    {
                        stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntFoldersMask,
                            cnt.CheckedFolders, cnt.ThirdstateMailboxes);
                        return;
                    }
                    if (cnt.CheckedItemes > 0)
                    {
                        stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntItemsMask,
                            cnt.CheckedItemes, cnt.ThirdstateMailboxes);
                        return;
                    }
                }
            }
            else if (UGController.IsOlrDllInited)
            {
                if (cnt.CheckedFolders > 0 && cnt.CheckedItemes > 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntFoldersItemsPstMask,
                        cnt.CheckedFolders, cnt.CheckedItemes, cnt.ThirdstateMailboxes);
                    return;
                }
                if (cnt.CheckedFolders > 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntFoldersPstMask,
                        cnt.CheckedFolders, cnt.ThirdstateMailboxes);
                    return;
                }
                if (cnt.CheckedItemes > 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntItemsPstMask,
                        cnt.CheckedItemes, cnt.ThirdstateMailboxes);
                    return;
                }
            }
            else if (UGController.IsSqlDllInited)
            {
                if (cnt.CheckObjects > 0 && cnt.CheckedItemes > 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntObjectsRowsDrsql,
                        cnt.CheckObjects, cnt.CheckedItemes);
                    return;
                }
                if (cnt.CheckObjects > 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntObjectsDrsql,
                        cnt.CheckObjects);
                    return;
                }
                if (cnt.CheckedItemes > 0)
                {
                    stSelected.Text = Utils.FormatCultureStr(Resources.UGStatusBar.CntRowsDrsql,
                        cnt.CheckedItemes);
                    return;
                }
                stSelected.Text = string.Empty;
            }
        }

        /// <summary>
        /// Hiding the bar resets _maxTextLength so the status label may shrink again. When no
        /// operation is running, the timer is hidden too. Calls after disposal are ignored.
        /// </summary>
        private void ChangeProgressBarVisibility(bool state)
        {
            if (IsDisposed) return;
            stProgressBar.Visible = state;
            if (!state)
                _maxTextLength = 0;
            if (mPublisher != null && !state && mPublisher.CurrentState == State.ST_NONE)
                stTimer.Visible = false;
        }

        /// <summary>
        /// Every layout trigger (resize, text change, progress or timer visibility) recomputes the
        /// item sizes the same way.
        /// </summary>
        private void UGStatusBar_Resize(object sender, EventArgs e)
        {
            SetStatusTextSize();
        }

        private void stStatusText_TextChanged(object sender, EventArgs e)
        {
            SetStatusTextSize();
        }

        private void stProgressBar_VisibleChanged(object sender, EventArgs e)
        {
            SetStatusTextSize();
        }

        private void stTimer_VisibleChanged(object sender, EventArgs e)
        {
            SetStatusTextSize();
        }

        /// <summary>
        /// Gives the text about 49% of the width minus fixed gaps, the progress bar 20% and the
        /// selection label 31%. For example, with width 889 and a 70-pixel timer: maxWidth = 435 -
        /// 60 - 40 - 70 = 265, progWidth = 177, selectedWidth = 275, and selOffset = 889 - 265 - 60
        /// - 177 - 70 - 275 = 42. A hidden progress bar adds 177 + 30 to that offset.
        /// </summary>
        private void SetStatusTextSize()
        {
            SetMargins();
            var maxWidth = ClientSize.Width*49/GetItemsProgressRange - 60 - SelectedLeftOffset - stTimer.Width;
            // Measures the ellipsis label's FullText and adds 5 pixels. The result is capped at
            // maxWidth below.
            var width = TextRenderer.MeasureText(stStatusText.FullText, stStatusText.Font).Width + 5; // 5 right padding

            var textWidth = maxWidth > width ? width : maxWidth;

            if (textWidth > _maxTextLength)
            {
                stStatusText.Size = new Size(textWidth, stStatusText.Height);
                _maxTextLength = textWidth;
            }
            else
                stStatusText.Size = new Size(_maxTextLength, stStatusText.Height);

            var progWidth = ClientSize.Width*20/GetItemsProgressRange;
            stProgressBar.Width = progWidth;

            var selectedWidth = Width*31/GetItemsProgressRange;

            // Uses the status label's actual width, which may be the remembered _maxTextLength
            // rather than this pass's textWidth.
            var selOffset = ClientSize.Width - stStatusText.Width - 60 - progWidth - stTimer.Width - selectedWidth;
    
            if (selOffset < SelectedLeftOffset)
            {
                selOffset = SelectedLeftOffset;
            }
            if (!stProgressBar.Visible)
                selOffset += stProgressBar.Width + StatusBarLeftOffset;
            if (!stTimer.Visible)
            {
                selOffset += stTimer.Width + StatusBarLeftOffset;
            }

            stSelected.Margin = new Padding(selOffset, stSelected.Margin.Top, stSelected.Margin.Right, stSelected.Margin.Bottom);
            stSelected.Size = new Size(selectedWidth - 15, stSelected.Height);
        }

        /// <summary>
        /// Keeps the progress bar and timer aligned vertically with the status label by copying its
        /// top, right and bottom margins.
        /// </summary>
        private void SetMargins()
        {
            stProgressBar.Margin = new Padding(StatusBarLeftOffset, stStatusText.Margin.Top, stStatusText.Margin.Right,
                stStatusText.Margin.Bottom);
            stTimer.Margin = new Padding(0, stStatusText.Margin.Top, stStatusText.Margin.Right, stStatusText.Margin.Bottom);
        }


        #region Component Designer generated code

        private System.ComponentModel.IContainer components;
        private StatusStrip stStatusBar;
        private ToolStripStatusLabelEllipsis stStatusText;
        private ToolStripProgressBar stProgressBar;
        private ToolStripStatusLabel stTimer;
        private ToolStripStatusLabelEllipsis stSelected;

        /// <summary>
        /// Releases designer-created components before the base class disposes the control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The order of the strip items fixes the left-to-right layout: status text, progress bar,
        /// timer, selection label. SetStatusTextSize relies on this order when it computes the
        /// selection label's left margin.
        /// </summary>
        private void InitializeComponent()
        {
            this.stStatusBar = new System.Windows.Forms.StatusStrip();
            this.stStatusText = new AutoEllipsis.ToolStripStatusLabelEllipsis();
            this.stProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.stTimer = new System.Windows.Forms.ToolStripStatusLabel();
            this.stSelected = new AutoEllipsis.ToolStripStatusLabelEllipsis();
            this.stStatusBar.SuspendLayout();
            this.SuspendLayout();
            // 
            // stStatusBar
            // 
            this.stStatusBar.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right;
            this.stStatusBar.AutoSize = false;
            this.stStatusBar.Dock = System.Windows.Forms.DockStyle.None;
            this.stStatusBar.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.stStatusText,
            this.stProgressBar,
            this.stTimer,
            this.stSelected});
            this.stStatusBar.Location = new System.Drawing.Point(0, -1);
            this.stStatusBar.Name = "stStatusBar";
            this.stStatusBar.ShowItemToolTips = true;
            this.stStatusBar.Size = new System.Drawing.Size(889, 20);
            this.stStatusBar.TabIndex = 0;
            // 
            // stStatusText
            // 
            this.stStatusText.AutoSize = false;
            this.stStatusText.Name = "stStatusText";
            this.stStatusText.Size = new System.Drawing.Size(600, 15);
            this.stStatusText.Text = "Status text";
            this.stStatusText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.stStatusText.TextChanged += new System.EventHandler(this.stStatusText_TextChanged);
            // 
            // stProgressBar
            // 
            this.stProgressBar.AutoSize = false;
            this.stProgressBar.Margin = new System.Windows.Forms.Padding(StatusBarLeftOffset, 3, 1, 3);
            this.stProgressBar.Name = "stProgressBar";
            this.stProgressBar.Size = new System.Drawing.Size(140, 14);
            this.stProgressBar.VisibleChanged += new System.EventHandler(this.stProgressBar_VisibleChanged);
            // 
            // stTimer
            // 
            this.stTimer.AutoSize = false;
            this.stTimer.Margin = new System.Windows.Forms.Padding(StatusBarLeftOffset, 3, 0, 2);
            this.stTimer.Name = "stTimer";
            this.stTimer.Size = new System.Drawing.Size(70, 15);
            this.stTimer.Text = "00:00:00";
            this.stTimer.VisibleChanged += new System.EventHandler(this.stTimer_VisibleChanged);
            // 
            // stSelected
            // 
            this.stSelected.AutoSize = false;
            this.stSelected.Margin = new System.Windows.Forms.Padding(SelectedLeftOffset, 3, 0, 2);
            this.stSelected.Name = "stSelected";
            this.stSelected.Size = new System.Drawing.Size(190, 15);
            this.stSelected.Text = "Selected:";
            this.stSelected.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // UGStatusBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(this.stStatusBar);
            this.DoubleBuffered = true;
            this.Name = "UGStatusBar";
            this.Size = new System.Drawing.Size(889, 21);
            this.Resize += new System.EventHandler(this.UGStatusBar_Resize);
            this.stStatusBar.ResumeLayout(false);
            this.stStatusBar.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
