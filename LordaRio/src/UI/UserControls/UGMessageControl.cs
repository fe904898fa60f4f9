/*
 * Keeps a list of notification messages and shows them newest first in an embedded message view.
 * Commands arrive through Notification: they add, update, disable or clear entries, and the
 * control reports back through mPublisher. Every change to the list ends in DrawMessages. That
 * method rebuilds the whole view on the UI thread, either as an HTML page made from an embedded
 * template or, when CommonUtils.CheckServerCoreOs is true, as a list of colored text entries.
 * Links clicked in the view are routed to ExecuteCommand, which turns keywords in the link into
 * publisher notifications. The context menu and the close button act on the same view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;

namespace LordaRio.UI.UserControls
{
    public class UGMessageControl : UGContainer
    {
        /// <summary>
        /// HTML head read from an embedded resource. DrawMessages puts it in front of every
        /// rendered page, then appends the body and the closing html tag.
        /// </summary>
        readonly string _template;
        /// <summary>
        /// Window in seconds during which an UpdateMessage survives a clear. CheckUpdateMessage
        /// compares against it using the message's AddTime.
        /// </summary>
        const int UpdateMessageShowTime = 5;
        System.ComponentModel.IContainer components;
        ContextMenuStrip ctxMenuBrowser;
        ToolStripMenuItem mCopy;
        PictureBox bCloseControl;
        ToolTip closeToolTip;
        /// <summary>
        /// Kept in insertion order, oldest first. Both renderers walk it backwards so the newest
        /// message is shown on top.
        /// </summary>
        readonly List<NotificationMessage> _messages = new List<NotificationMessage>();
        private ToolStripMenuItem mSelect;
        private ToolStripMenuItem mClear;
        private MainMessageControl _mainMessageControl;
        /// <summary>
        /// Decides whether a FileWasChanged notification adds the reload tip. ReOpenFile clears it
        /// and EnableReloadFile sets it.
        /// </summary>
        private bool _showReopenTip = true;
        /// <summary>
        /// Format for injection error text, with {0} as the count and {1} as the error text: count
        /// 3 and text "X" give "Count: 3. X". InitializeStrings replaces this default with a
        /// resource string.
        /// </summary>
        private string _injectionErrorMask = @"Count: {0}. {1}";

        public UGMessageControl()
        {
            // Must run first, because every line below uses the child controls it creates.
            InitializeComponent();

            _mainMessageControl.VerticalPosition = 0;
            _mainMessageControl.ContextMenuStripEx = ctxMenuBrowser;
            bCloseControl.Image = Images.CrossGrey.ToBitmap();
            ctxMenuBrowser.Opening += CtxMessageControlMenuOnOpening;

            ContainerName = "UGMessageControl";
            ControlFiller();

            // Loads a blank page so the browser view gets a document. DrawMessages draws nothing
            // while Document is null.
            _mainMessageControl.Navigate("about:blank");

            _template = CommonUtils.ReadEmbedded("UiCommon.src.Template.htm");

            // The close button's size and location are set here, after the designer has placed it.
            // The x value keeps it clear of the view's vertical scroll bar: with Width 869 and a
            // 17-pixel scroll bar it is 869 - 10 - 17 - 4 = 838.
            bCloseControl.Size = new Size(10, 10);
            bCloseControl.Location = new Point(Width - bCloseControl.Width - SystemInformation.VerticalScrollBarWidth - 4, 4);

            // Replaces the designer's menu texts and the default injection mask with resource
            // strings, so it has to run after InitializeComponent.
            InitializeStrings();
        }
        protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			// Draws a one-pixel grey frame around the clip area.
			var cr = new Pen(Color.FromArgb(180, 180, 180), 1);

			// Width and height are reduced by one because DrawRectangle's outline covers width + 1
			// pixels. Without this, the right and bottom lines would fall outside the area.
			var rectangle = new Rectangle(e.ClipRectangle.X, e.ClipRectangle.Y, e.ClipRectangle.Width - 1, e.ClipRectangle.Height - 1);
			e.Graphics.DrawRectangle(cr, rectangle);
		}

        void Log(LogType type, string text)
        {
            Logger.Log(type, $"[UGMessageControl]{text}");
        }

        void InitializeStrings()
        {
            closeToolTip.SetToolTip(bCloseControl, ProductManager.ReadResource("App/Strings/UGMessageControl/CloseToolTip"));
            _injectionErrorMask = ProductManager.ReadResource("App/Strings/UGMessageControl/ErrorsCountMask");

            mSelect.Text = ProductManager.ReadResource("App/Strings/UGMessageControl/SelectAll");
            mCopy.Text = ProductManager.ReadResource("App/Strings/UGMessageControl/Copy");
            mClear.Text = ProductManager.ReadResource("App/Strings/UGMessageControl/Clear");
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            try
            {
                // Repeats the constructor's placement so the close button follows the right edge
                // after a resize. An exception is logged rather than thrown.
                bCloseControl.Location = new Point(Width - bCloseControl.Width - SystemInformation.VerticalScrollBarWidth - 4, 4);
                base.OnSizeChanged(e);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnSizeChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        void CtxMessageControlMenuOnOpening(object sender, CancelEventArgs e)
        {
            try
            {
                var ctx = (ContextMenuStrip)sender;

                // Select all is enabled only while there is text that is not already fully
                // selected (see HasSelectedAllText). Copy needs a non-empty selection and Clear
                // needs any text at all.
                mSelect.Enabled = HasSelectedAllText(ctx.SourceControl);
                mCopy.Enabled = HasSelectedText(ctx.SourceControl);
                mClear.Enabled = HasText(ctx.SourceControl);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CtxMessageControlMenuOnOpening Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Handles the two kinds of view the menu can open on. Any other control, or a browser with
        /// no document or body yet, counts as having no text.
        /// </summary>
        bool HasText(Control sourceControl)
        {
            if (sourceControl is UGWebBrowser)
            {
                var webBrowser = sourceControl as UGWebBrowser;

                if (webBrowser.Document != null && webBrowser.Document.Body != null)
                {
                    return !string.IsNullOrEmpty(webBrowser.Document.Body.InnerText);
                }
            }
            else if (sourceControl is RichTextBox50W)
            {
                var rtb50W = sourceControl as RichTextBox50W;

                return !string.IsNullOrEmpty(rtb50W.Text);
            }

            return false;
        }

        /// <summary>
        /// Despite its name, returns true when selecting all would change something: there is text
        /// and the current selection is empty or differs from the full text. It returns false when
        /// everything is already selected or there is nothing to select.
        /// </summary>
        bool HasSelectedAllText(Control sourceControl)
        {           
            if (sourceControl is UGWebBrowser)
            {
                var selectedInnerText = string.Empty;
                var webBrowser = sourceControl as UGWebBrowser;

                if (!HasText(sourceControl))
                {
                    return false;
                }
                if (webBrowser.Document != null && webBrowser.Document.Body != null)
                {
                    selectedInnerText = webBrowser.GetSelectedBrowserText();
                    // An empty selection counts as "not all selected" here, so Select all stays
                    // enabled for a page with text and nothing selected.
                    return string.IsNullOrEmpty(selectedInnerText) || !webBrowser.Document.Body.InnerText.Equals(selectedInnerText);
                }
            }
            else if (sourceControl is RichTextBox50W)
            {
                var rtb50W = sourceControl as RichTextBox50W;

                if (string.IsNullOrEmpty(rtb50W.Text))
                {
                    return false;
                }
                return !rtb50W.Text.Equals(rtb50W.SelectedText);
            }

            return false;
        }
        bool HasSelectedText(Control sourceControl)
        {
            if (sourceControl is UGWebBrowser)
            {
                var webBrowser = sourceControl as UGWebBrowser;

                return !string.IsNullOrEmpty(webBrowser.GetSelectedBrowserText());
            }
            else if (sourceControl is RichTextBox50W)
            {
                var rtb50 = sourceControl as RichTextBox50W;
                return !string.IsNullOrEmpty(rtb50.SelectedText);
            }

            return false;
        }

        /// <summary>
        /// Empties the list and wipes the view directly, without DrawMessages.
        /// </summary>
        void ClearCtrl()
        {
            _messages.Clear();
            if (_mainMessageControl != null)
            {
                _mainMessageControl.ClearAllText();
            }
        }

        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                switch (command)
                {
                    case UGCommand.SetPublisher:
                        // Only the first publisher is accepted. Later SetPublisher commands are
                        // ignored.
                        if (mPublisher == null)
                        {
                            base.Notification(command, obj);
                        }
                        break;
                    case UGCommand.ClearCtrl:
                    case UGCommand.DeleteProcessing:
                        // obj must be a string, or the cast throws and the catch below logs it. A
                        // null or empty string, or this control's ContainerName, targets this
                        // control; any other name is ignored.
                        var objS = (string)obj;
                        if (string.IsNullOrEmpty(objS) || string.Equals(objS, ContainerName))
                        {
                            if (!_mainMessageControl.IsDisposed)
                            {
                                var invoker = new UGContainer.EmptyDel(
                                    () =>
                                    {
                                        // An UpdateMessage younger than UpdateMessageShowTime
                                        // seconds survives the clear. The list is emptied and only
                                        // that message is put back, keeping its text and AddTime.
                                        // For example, an update added 3 seconds ago is kept,
                                        // while one added 6 seconds ago is cleared with the rest.
                                        var message = CheckUpdateMessage();
                                        if (message != null)
                                        {
                                            _messages.Clear();
                                            ReAddMessage(message);
                                            return;
                                        }
                                        ClearCtrl();
                                        _messages.Clear();
                                        return;
                                    });

                                // The clear may come from a worker thread, so it is queued on the
                                // UI thread without waiting for it.
                                if (InvokeRequired)
                                {
                                    BeginInvoke(invoker);
                                    return;
                                }
                                invoker();
                            }
                        }
                        break;
                    case UGCommand.AddMessage:
                        var msg = (NotificationMessage) obj;
                        // Injection errors take their own path, which can update an existing entry
                        // instead of adding a new one.
                        if (msg.InjectionError != null)
                        {
                            AddInjectionErrorMessage(msg);
                            return;
                        }
                        AddMessage(msg);
                        break;
                    case UGCommand.DspchNotifyGot:
                        var notify = (AsyncClient.DataTypes.Full.Notify)obj;
                        if (notify.Code == AsyncClient.DataTypes.Enums.NotifyCode.NotEnoughMemory)
                        {
                            // Replace(@"\n", ...) removes the two-character sequence backslash-n,
                            // not line breaks.
                            Notification(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, Messages.NoMoreMemoryText.Replace(@"\n", string.Empty)));
                        }
                        if (notify.Code == AsyncClient.DataTypes.Enums.NotifyCode.ConnectionBreak)
                        {
                            // The connection break text depends on UGController.IsEdbDllInited. It
                            // is added with its own message id, so AddMessage's duplicate check
                            // applies to it.
                            var text = UGController.IsEdbDllInited ? Messages.ConnectionBreakText : ProductManager.ReadResource("App/Strings/CommandLine/Testing/ConnectionBreakFile");
                            Notification(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.ConnectionBreakMessage, NotificationMessage.MessageTypes.Error, text.Replace(@"\n", string.Empty), string.Empty, true, true));
                        }
                        // The checks below are separate ifs, but a notify has a single Code, so at
                        // most one of them fires per call.
                        if (notify.Code == AsyncClient.DataTypes.Enums.NotifyCode.FileWasChanged
                            && ProductManager.CanReloadFile
                            && _showReopenTip)
                        {
                            Notification(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.ReOpenFileMessage, NotificationMessage.MessageTypes.Tip, Messages.ReloadFileTip, string.Empty, true, true));
                        }
                        if (notify.Code == AsyncClient.DataTypes.Enums.NotifyCode.FileConverted)
                        {
                            // A converted file makes the format-update message inactive, not
                            // removed.
                            DisableMessage(NotificationMessage.MessageId.NeedsUpdateFileFormatMessage);
                        }
                    break;
                    case UGCommand.ReOpenFile:
                        _showReopenTip = false;
                        // Besides hiding future reload tips here, tells the publisher to disable
                        // reloading.
                        mPublisher.Notify(UGCommand.EnableReloadFile, false);
                        break;
                    case UGCommand.EnableReloadFile:
                        var enable = (bool) obj;
                        _showReopenTip = enable;
                    break;
                    case UGCommand.DisableErrorMessages:
                        // Only Error entries are turned into UnknownError. Tips and warnings keep
                        // their type.
                        foreach (var msgItem in _messages)
                        {
                            if (msgItem.Type == NotificationMessage.MessageTypes.Error)
                            {
                                msgItem.Type = NotificationMessage.MessageTypes.UnknownError;
                            }
                        }
                        DrawMessages();
                        break;
                    case UGCommand.DisableMessage:
                        var id = (NotificationMessage.MessageId)obj;
                        DisableMessage(id);
                        break;
                    case UGCommand.DisableAllMessages:
                        DisableAllMessages();
                    break;
                    default:
                        // Other commands go to UGContainer's handling.
                        base.Notification(command, obj);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a bad cast of obj for the command, is logged with the
                // command name and swallowed.
                Log(LogType.Error, "Notification Error: " + command + " " + ex.Message + " " + ex.StackTrace);
            }
        }
        public override object Query(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                // Every branch returns null, whether or not toElement names this control.
                // Exceptions are logged and also give null.
                if (!string.IsNullOrEmpty(toElement))
                {
                    if (ControlOwned.ToString() != toElement)
                    {
                        return null;
                    }
                    return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Query Error: " + command + " " + ex.Message + " " + ex.StackTrace);
                return null;
            }
        }
        /// <summary>
        /// Marks every entry as UnknownError, whatever its current type, and redraws.
        /// </summary>
        void DisableAllMessages()
        {
            foreach (var message in _messages)
            {
                message.Type = NotificationMessage.MessageTypes.UnknownError;
            }
            DrawMessages();
        }

        /// <summary>
        /// Merges repeated injection errors by InjectionError.Id when Refresh is set. Otherwise it
        /// builds the text and adds it as a normal message.
        /// </summary>
        public void AddInjectionErrorMessage(NotificationMessage msg)
        {
            var injError = msg.InjectionError;
            // GetInjectionErrorMessage searches newest first, so with several matching entries the
            // most recent one is updated.
            var foundedInjErrorMessage = msg.InjectionError.Refresh ? GetInjectionErrorMessage(injError.Id) : null;
            if (foundedInjErrorMessage != null)
            {
                // The existing entry is rewritten in place: the new count, the stored entry's
                // original error text, the prefix from the incoming msg, then a fresh timestamp.
                // Its AddTime is not changed and the panel is not asked to show.
                foundedInjErrorMessage.Message = msg.AddPrefix(string.Format(_injectionErrorMask, injError.Count, foundedInjErrorMessage.InjectionError.Message));
                foundedInjErrorMessage.Message = AddTimeToMessage(foundedInjErrorMessage.Message);

                DrawMessages();
            }
            else
            {
                // The text is formatted before AddMessage checks for duplicates, so the check
                // compares the full "Count: n. text" string with its prefix.
                msg.Message = string.Format(_injectionErrorMask, injError.Count, injError.Message);
                msg.Message = msg.AddPrefix(msg.Message);

                AddMessage(msg);
            }
        }

        /// <summary>
        /// Adds one message unless an equal one is already active. The timestamp goes on front of
        /// the text, an error asks the publisher to show the panel, and the view is redrawn.
        /// </summary>
        public void AddMessage(NotificationMessage msg)
        {
            foreach (var message in _messages)
            {
                // An entry blocks the new message only if all of these hold: the ids match, the id
                // is not CommonMessage, the existing entry has not been turned into UnknownError,
                // and the new message does not allow duplicates.
                if (message.ID == msg.ID && msg.ID != NotificationMessage.MessageId.CommonMessage && message.Type != NotificationMessage.MessageTypes.UnknownError && !msg.AllowDuplicates)
                {
                    // Stored texts carry a timestamp prefix that the incoming text lacks, so the
                    // prefix is removed before comparing.
                    var currMsg = RemoveTimeFromMessage(message.Message);
                    if (currMsg.Equals(msg.Message))
                    {
                        return;
                    }
                }
            }

            // Must happen after the duplicate check, or the timestamp would make every comparison
            // differ.
            msg.Message = AddTimeToMessage(msg.Message);

            if (mPublisher != null)
            {
                if (msg.Type == NotificationMessage.MessageTypes.Error)
                {
                    mPublisher.Notify(UGCommand.ShowNotificationPanel, null);
                }
            }
            // CheckUpdateMessage uses AddTime to decide whether an update message survives a
            // clear.
            msg.AddTime = DateTime.Now;
            _messages.Add(msg);
            DrawMessages();
        }
        string AddTimeToMessage(string msg)
        {
            // Formats as "[time] text" using the current culture. RemoveTimeFromMessage relies on
            // the leading "[" and the first "] ".
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "[{0}] {1}", DateTime.Now, msg);
        }

        /// <summary>
        /// Removes everything up to and including the first "] ", then trims the rest. "[T] Hello"
        /// has "] " at index 2, so the text from index 4 is kept, giving "Hello". Text without a
        /// leading "[", or without "] ", is returned unchanged.
        /// </summary>
        string RemoveTimeFromMessage(string msg)
        {
            if (msg.StartsWith("["))
            {
                var endIndex = msg.IndexOf("] ", StringComparison.Ordinal);
                if (endIndex != -1)
                {
                    msg = msg.Substring(endIndex + "] ".Length, msg.Length - (endIndex + "] ".Length)).Trim();
                }
            }
            return msg;
        }

        private NotificationMessage GetInjectionErrorMessage(int id)
        {
            for (var i = _messages.Count - 1; i >= 0; i--)
            {
                var msg = _messages[i];
                if (msg.InjectionError != null && msg.InjectionError.Id == id)
                {
                    return msg;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the message back without a duplicate check, a new timestamp or a new AddTime. It is
        /// used for the update message kept across a clear.
        /// </summary>
        private void ReAddMessage(NotificationMessage msg)
        {
            if (mPublisher != null)
            {
                if (msg.Type == NotificationMessage.MessageTypes.Error)
                {
                    mPublisher.Notify(UGCommand.ShowNotificationPanel, null);
                }
            }
            _messages.Add(msg);

            DrawMessages();
        }

        void DrawMessages()
        {
            var invoker = new UGContainer.EmptyDel(
                () =>
                {
                    // On Server Core systems the view is filled with colored text entries instead
                    // of an HTML page.
                    if (!CommonUtils.CheckServerCoreOs())
                    {
                        if (_mainMessageControl.Document == null)
                        {
                            return;
                        }
                        string backColor = Utils.GetHexColor(Colors.MessagesBackColor);
                        // Message markup is placed into the format string itself. Braces are
                        // therefore doubled, so that a "{" in a message is not read as a
                        // placeholder, which would make string.Format throw. The "<!" sequence is
                        // altered so that message text cannot open a markup declaration or comment
                        // in the page.
                        var innerHtml = _template + string.Format(@"<body bgcolor=""{0}""><div class=""messages"">" +
                                                                GetMessages().Replace("{", "{{")
                                                                             .Replace("}", "}}")
                                                                             .Replace("<!","˂!") +
                                                                @"</div></body></html>",
                                                                  backColor);
                        _mainMessageControl.OpenNew(innerHtml);
                    }
                    else
                    {
                        List<TextBoxMessage> list = GetMessagesList();
                        _mainMessageControl.OpenNew(list);
                    }
                });

            // Uses a blocking Invoke, so a caller on another thread waits until the view has been
            // rebuilt.
            if (InvokeRequired)
            {
                Invoke(invoker);
            }
            else
            {
                invoker();
            }
        }
        /// <summary>
        /// Builds one div per message, newest first. The class is the name of the message type,
        /// such as "Error" or "Tip", so the template's styles can color it.
        /// </summary>
        string GetMessages()
        {
            if (_messages.Count == 0)
            {
                return string.Empty;
            }

            var msgs = "";
            for (var i = _messages.Count - 1; i >= 0; i--)
            {
                var msg = _messages[i];
                msgs += (@"<div class=" + Enum.GetName(typeof(NotificationMessage.MessageTypes), msg.Type) + ">" + msg.Message +
                         @"</div>");
            }
            return msgs;
        }

        /// <summary>
        /// Builds the same newest-first order for the text renderer. Tip is green, Error red,
        /// Warning coral and UnknownError dim grey; any other type uses the window text color.
        /// </summary>
        List<TextBoxMessage> GetMessagesList()
        {
            var list = new List<TextBoxMessage>();
            if (_messages.Count == 0)
            {
                return list;
            }

            for (var i = _messages.Count - 1; i >= 0; i--)
            {
                var clr = SystemColors.WindowText;
                var msg = _messages[i];
                if (msg.Type == NotificationMessage.MessageTypes.Tip)
                {
                    clr = Color.Green;
                }
                else if (msg.Type == NotificationMessage.MessageTypes.Error)
                {
                    clr = Color.Red;
                }
                else if (msg.Type == NotificationMessage.MessageTypes.Warning)
                {
                    clr = Color.Coral;
                }
                else if (msg.Type == NotificationMessage.MessageTypes.UnknownError)
                {
                    clr = Color.DimGray;
                }
                list.Add(new TextBoxMessage() { Color = clr, Message = msg.Message, Type = msg.Type, });
            }
            return list;
        }

        void wbBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            try
            {
                // The blank page loaded by the constructor is let through. Without this, the
                // initial navigation would be cancelled.
                if (e.Url.Scheme == "about" && e.Url.LocalPath == "blank")
                {
                    Log(LogType.Info, "Navigating " + e.Url.AbsolutePath + " " + e.Url.Scheme + " " + e.Url.LocalPath);
                    return;
                }
                Log(LogType.Info, "Navigating " + e.Url.AbsolutePath);
                // Any other navigation is treated as a command: quotes are stripped from the path,
                // and the navigation is cancelled so the page stays as it is. If ExecuteCommand
                // throws, Cancel is not set.
                var cmd = e.Url.AbsolutePath.Replace(@"""", string.Empty);
                Log(LogType.Info, "wbBrowser_Navigating " + cmd);

                ExecuteCommand(cmd);

                e.Cancel = true;
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "wbBrowser_Navigating Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        void rtbBrowser_Navigating(object sender, NavigatingEventArgs cmd)
        {
            try
            {
                ExecuteCommand(cmd.Link);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "rtbBrowser_Navigating Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Matches by substring, and the first match in this order wins. A link containing both
        /// "support" and "reloadfile" only triggers the reload.
        /// </summary>
        void ExecuteCommand(string cmd)
        {
            if (cmd.Contains("reloadfile"))
            {
                mPublisher.Notify(UGCommand.ReloadFile, new ReloadFileArgs(mPublisher.FileName, false));
            }
            else if (cmd.Contains("support"))
            {
                Process.Start(ProductManager.SupportUrl);
            }
            else if (cmd.Contains("InjectionManual"))
            {
                var directory = ProductManager.ReadResource("App/Help/InjectionStartPage");
                mPublisher.Notify(UGCommand.ShowHelp, directory);
            }
            else if (cmd.Contains("InjectionMatchesHelpPage"))
            {
                var directory = ProductManager.ReadResource("App/Help/InjectionMatchesHelpPage");
                mPublisher.Notify(UGCommand.ShowHelp, directory);
            }
            else if (cmd.Contains("exportfailedinjectionitems"))
            {
                mPublisher.Notify(UGCommand.SaveItems, mPublisher.FailedIdList);
            }
            else if (cmd.Contains("cancelSearch"))
            {
                var intCancelSearch = 0;
                // The number must follow "cancelSearch" directly and be positive. "cancelSearch12"
                // cancels search 12 and disables message id int.MinValue + 12. "cancelSearch0", or
                // a value with trailing text, does nothing.
                var success = int.TryParse(cmd.Substring(cmd.IndexOf("cancelSearch") + "cancelSearch".Length), out intCancelSearch);
                if (success  && intCancelSearch > 0)
                {
                    mPublisher.Notify(UGCommand.CancelRealTimeSearch, intCancelSearch);
                    mPublisher.Notify(UGCommand.DisableMessage, int.MinValue + intCancelSearch);
                }
            }
            else if (cmd.Contains("reopenDBWithLogs"))
            {
                mPublisher.Notify(UGCommand.ReopenDatabaseWithLogs, null);
            }
        }

        /// <summary>
        /// Affects every entry with the given id. Entries are kept but turned into UnknownError,
        /// which stops them from blocking duplicates in AddMessage.
        /// </summary>
        void DisableMessage(NotificationMessage.MessageId messageId)
        {
            foreach (var msgItem in _messages)
            {
                if (msgItem.ID == messageId)
                {
                    msgItem.Type = NotificationMessage.MessageTypes.UnknownError;
                }
            }
            DrawMessages();
        }

        void mCopy_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.Info, "CopyText");
                CopyText();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "mCopy_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies only a non-empty selection. Any exception from Clipboard.SetText, for example
        /// when another process holds the clipboard, is dropped and nothing is copied.
        /// </summary>
        void CopyText()
        {
            string selectedText = _mainMessageControl.GetSelectedText();
            if (!string.IsNullOrEmpty(selectedText))
            {
                try
                {
                    Clipboard.SetText(selectedText);
                }
                catch
                {
                }
            }
        }


        void bCloseControl_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.Info,"Close");
                // Closing asks the publisher to disable the notification panel. The messages
                // themselves are kept.
                mPublisher.Notify(UGCommand.EnableNotificationPanel, false);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "bCloseControl_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        void bCloseControl_MouseEnter(object sender, EventArgs e)
        {
            try
            {
                // Mouse enter and leave swap the black and grey cross images as hover feedback.
                bCloseControl.Image = Images.CrossBlack.ToBitmap();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "bCloseControl_MouseEnter Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        void bCloseControl_MouseLeave(object sender, EventArgs e)
        {
            try
            {
                bCloseControl.Image = Images.CrossGrey.ToBitmap();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "bCloseControl_MouseLeave Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        public void ShowExportTipMsg()
        {
            var mes = ProductManager.ReadResource("App/Strings/ESStrings/ExportTip");
            // Goes through Notification so that an exception is logged rather than thrown.
            Notification(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Tip, mes));
        }

        /// <summary>
        /// Returns the first UpdateMessage added no more than UpdateMessageShowTime seconds ago, or
        /// null. An exception during the scan also gives null.
        /// </summary>
        NotificationMessage CheckUpdateMessage()
        {
            try
            {
                foreach (var message in _messages)
                {
                    if (message.ID == NotificationMessage.MessageId.UpdateMessage)
                    {
                        if ((DateTime.Now - message.AddTime).TotalSeconds <= UpdateMessageShowTime)
                        {
                            return message;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        void mSelect_Click(object sender, EventArgs e)
        {
            // Select all and Clear act on the message view directly. Clear also empties the list.
            _mainMessageControl.SelectAllText();
        }

        private void mClear_Click(object sender, EventArgs e)
        {
            ClearCtrl();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the context menu with its three items, the close button anchored top-right, and
        /// the message view filling the control, and wires their events. The constructor then
        /// overrides the close button's image, size and location, and InitializeStrings replaces
        /// the menu texts.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UGMessageControl));
            this.ctxMenuBrowser = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mSelect = new System.Windows.Forms.ToolStripMenuItem();
            this.mCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.mClear = new System.Windows.Forms.ToolStripMenuItem();
            this.bCloseControl = new System.Windows.Forms.PictureBox();
            this.closeToolTip = new System.Windows.Forms.ToolTip(this.components);
            this._mainMessageControl = new LordaRio.UI.UserControls.MainMessageControl();
            this.ctxMenuBrowser.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.bCloseControl)).BeginInit();
            this.SuspendLayout();
            // 
            // ctxMenuBrowser
            // 
            this.ctxMenuBrowser.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mSelect,
            this.mCopy,
            this.mClear});
            this.ctxMenuBrowser.Name = "contextMenuStrip1";
            this.ctxMenuBrowser.Size = new System.Drawing.Size(121, 70);
            // 
            // mSelect
            // 
            this.mSelect.Name = "mSelect";
            this.mSelect.Size = new System.Drawing.Size(120, 22);
            this.mSelect.Text = "Select all";
            this.mSelect.Click += new System.EventHandler(this.mSelect_Click);
            // 
            // mCopy
            // 
            this.mCopy.Name = "mCopy";
            this.mCopy.Size = new System.Drawing.Size(120, 22);
            this.mCopy.Text = "Copy";
            this.mCopy.Click += new System.EventHandler(this.mCopy_Click);
            // 
            // mClear
            // 
            this.mClear.Name = "mClear";
            this.mClear.Size = new System.Drawing.Size(120, 22);
            this.mClear.Text = "Clear";
            this.mClear.Click += new System.EventHandler(this.mClear_Click);
            // 
            // bCloseControl
            // 
            this.bCloseControl.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.bCloseControl.Image = ((System.Drawing.Image)(resources.GetObject("bCloseControl.Image")));
            this.bCloseControl.Location = new System.Drawing.Point(840, 1);
            this.bCloseControl.Name = "bCloseControl";
            this.bCloseControl.Size = new System.Drawing.Size(10, 10);
            this.bCloseControl.TabIndex = 1;
            this.bCloseControl.TabStop = false;
            this.bCloseControl.Click += new System.EventHandler(this.bCloseControl_Click);
            this.bCloseControl.MouseEnter += new System.EventHandler(this.bCloseControl_MouseEnter);
            this.bCloseControl.MouseLeave += new System.EventHandler(this.bCloseControl_MouseLeave);
            // 
            // _mainMessageControl
            // 
            this._mainMessageControl.BackColor = System.Drawing.SystemColors.Control;
            this._mainMessageControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._mainMessageControl.DocumentText = "";
            this._mainMessageControl.IsWebBrowserContextMenuEnabled = false;
            this._mainMessageControl.Location = new System.Drawing.Point(1, 1);
            this._mainMessageControl.MinimumSize = new System.Drawing.Size(20, 20);
            this._mainMessageControl.Name = "_mainMessageControl";
            this._mainMessageControl.Size = new System.Drawing.Size(867, 65);
            this._mainMessageControl.TabIndex = 0;
            this._mainMessageControl.NavigatingRtb += new LordaRio.UI.Common.NavigatingEventHandler(this.rtbBrowser_Navigating);
            this._mainMessageControl.NavigatingWb += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.wbBrowser_Navigating);
            // 
            // UGMessageControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.bCloseControl);
            this.Controls.Add(this._mainMessageControl);
            this.DoubleBuffered = true;
            this.Name = "UGMessageControl";
            this.Padding = new System.Windows.Forms.Padding(1);
            this.Size = new System.Drawing.Size(869, 67);
            this.ctxMenuBrowser.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.bCloseControl)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
