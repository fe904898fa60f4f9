/*
 * Sets the main window's caption and on-screen position, shows or hides menu items according to
 * the loaded product library, and links the form to a separate update process. Menu handlers
 * change update settings, save them as "1"/"0" user resources through ProductManager, and send
 * bracketed command strings to the updater with AutoUpdateCommonResources.UpdaterInputStream.
 * CheckUpdaterExitCode reads the updater's exit code and reports it. When mCheckForUpdates_Click
 * has set _showUpdaterResultMessageBox, the report is a modal dialog; otherwise it is a message in
 * the notification control. Methods that may run off the UI thread change controls through
 * InvokeIfRequired, and most methods catch any exception and log it instead of rethrowing.
 */
namespace LordaRio.UI
{
    #region using
    // System
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;

    // UI.Common
    using LordaRio.UI.Common;

    // UI.Controls
    using LordaRio.UI.Controls;

    // UI.UserControls
    using LordaRio.UI.UserControls;

    //  UI.UserForms
    using LordaRio.UI.UserForms;

    // ServiceClasses
    using LordaRio.ServiceClasses;

    // Protection
    using LordaRio.Protection;

    // Resources
    using Resources = LordaRio.Resources;
    using UiCommon.src;
    using orui_classic.src.WELVATOR.UserControls.FileDlgExtenders;
    using Microsoft.API;
    using AutoUpdateCommonResources = UiCommon.src.AutoUpdateCommonResources;
    using NotificationMessage = LordaRio.UI.Common.NotificationMessage;
    using ZetaLongPaths;
    #endregion using

    public partial class DbMainForm : Form, UserControls.IContainer, IMessageFilter, IAutoUpdateMainForm
    {
        /// <summary>
        /// Builds the caption from the App/FormTitle resource and, when versions are shown, from
        /// the version label, the short build version and the license string. Example: title
        /// "Tool", label "Version:", version "2.1" and license "Trial" give the mask "{0} - Version
        /// {1} - {2}" and the caption "Tool - Version 2.1 - Trial".
        /// </summary>
        private void SetFormCaption()
        {
            string strCaption = ProductManager.ReadResource("App/FormTitle").TrimEnd(' ');
            if (ProductManager.ShowVersionInFormCaption)
            {
                string strVersion =
                    ProductManager.ReadResource("App/Strings/About/Version").TrimEnd(' ').TrimEnd(':');
                // {0} - caption, {1} - short version, {2} - lic. details
                _mainWindowCaptionMask = "{0} - " + strVersion + " {1} - {2}";
                // The mask is kept in _mainWindowCaptionMask, so the same layout can be formatted
                // again with other values.
                strCaption = string.Format(_mainWindowCaptionMask,
                    strCaption,
                    ProductManager.ShortBuildVersion,
                    _keyWorker.GetLicenseString(_license));
            }
            // With an empty license string the formatted text ends in " - "; these trims drop the
            // trailing spaces and then the dash.
            strCaption = strCaption.TrimEnd(' ').TrimEnd('-');
            Text = strCaption;
        }

        /// <summary>
        /// Pulls the window back onto the screen if its right or bottom edge lies past the screen
        /// edge, and applies both coordinates in a single Location assignment at the end.
        /// Horizontal checks use the virtual screen, which spans all monitors. Vertical checks use
        /// the primary screen's working area and run only when the taskbar is at the bottom.
        /// </summary>
        private void CalculateFormLocation()
        {
            try
            {
                #region computer_width
                int pointX = Location.X;
                // A negative value is how many pixels the right edge sticks out. Example: virtual
                // width 1920, X 1500 and Width 600 give -180, so X moves to 1320.
                int pointX_shiftWidth =
                    SystemInformation.VirtualScreen.Width - Location.X - Width;
                if (pointX_shiftWidth < 0)
                {
                    int pointX_try = pointX + pointX_shiftWidth;
                    // If the shift would push the left edge to zero or below, the window is pinned
                    // at X = 0 instead. Example: X 100 and Width 2000 give a shift of -180 and a
                    // try of -80, so X becomes 0.
                    if (pointX_try > 0)
                    {
                        pointX = pointX_try;
                    }
                    else
                    {
                        if (Width > SystemInformation.VirtualScreen.Width)
                        {
                            // When the window is wider than the whole virtual screen, its width
                            // becomes the smaller of the screen width and MinimumSize.Width.
                            Width = SystemInformation.VirtualScreen.Width < MinimumSize.Width
                                ? SystemInformation.VirtualScreen.Width
                                : MinimumSize.Width;
                        }
                        pointX = 0;
                    }
                }
                #endregion computer_width

                #region computer_height

                int pointY = Location.Y;
                // For a top, left or right taskbar the Y coordinate is left unchanged.
                if (_taskBarLocation == TaskBarLocation.Bottom)
                {
                    // The working area excludes the taskbar, so a negative value means the bottom
                    // edge is hidden behind it or lies off screen.
                    int pointY_shiftHeight =
                        Screen.PrimaryScreen.WorkingArea.Height - Location.Y - Height;
                    if (pointY_shiftHeight < 0)
                    {
                        if (pointY + pointY_shiftHeight > 0)
                            pointY = pointY + pointY_shiftHeight;
                        else
                        {
                            // The fallback size check uses the virtual screen height, not the
                            // working area used above.
                            if (Height > SystemInformation.VirtualScreen.Height)
                            {
                                Height = SystemInformation.VirtualScreen.Height < MinimumSize.Height
                                    ? SystemInformation.VirtualScreen.Height
                                    : MinimumSize.Height;
                            }
                            pointY = 0;
                        }
                    }
                }
                #endregion computer_height

                Location = new Point(pointX, pointY);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CalculateFormLocation error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Infers the taskbar position on the primary screen by comparing its working area with its
        /// full bounds. Equal widths mean a horizontal taskbar: Top if the working area starts
        /// below zero, otherwise Bottom, which is also the result when no space is taken. Unequal
        /// widths mean a vertical taskbar: Left if the working area starts right of zero, otherwise
        /// Right. Example: bounds 1920x1080 with the working area at (0,40) give Top.
        /// </summary>
        private TaskBarLocation _taskBarLocation
        {
            get
            {
                TaskBarLocation locValue = TaskBarLocation.Bottom;
                if (Screen.PrimaryScreen.WorkingArea.Width == Screen.PrimaryScreen.Bounds.Width)
                {
                    if (Screen.PrimaryScreen.WorkingArea.Top > 0)
                    {
                        locValue = TaskBarLocation.Top;
                    }
                }
                else
                {
                    locValue = (Screen.PrimaryScreen.WorkingArea.Left > 0)
                        ? TaskBarLocation.Left
                        : TaskBarLocation.Right;
                }

                return locValue;
            }
        }

        private int SplitDBsSplitterDistance
        {
            get
            {
                // In standard export mode the first panel's width is reported in place of
                // SplitterDistance; a null controller falls back to SplitterDistance.
                if (_controller != null && _controller.StandardExportMode)
                {
                    return splitDBs.Panel1.Width;
                }
                else
                    return splitDBs.SplitterDistance;
            }
        }

        #region Update functional

        /// <summary>
        /// Answers the updater's request to close the application. It refuses, and replies
        /// "[CantClose]", when there is no controller or the controller is in the saving state.
        /// </summary>
        public void CloseToUpdate()
        {
            try
            {
                if (this._controller != null && this._controller.CurrentState != State.ST_SAVING)
                {
                    this.Log(LogType.Info, "CloseToUpdate");
                    // The success reply is sent before CloseForm runs, and ShowCloseDialog is
                    // cleared first, so the form closes with the close dialog turned off.
                    UiCommon.src.AutoUpdateCommonResources.UpdaterInputStream("[ClosingSuccess]");
                    _controller.ShowCloseDialog = false;
                    CloseForm();
                }
                else
                {
                    UiCommon.src.AutoUpdateCommonResources.UpdaterInputStream("[CantClose]");
                }
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "CloseToUpdate error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        #region Menu item click handler

        private void mDisableAutoUpdates_Click(object sender, EventArgs e)
        {
            try
            {
                // The flag is toggled first, then ChangeUpdateMenusStates(true) copies it to the
                // menu check mark and saves it under AutoUpdateEnable.
                this._autoUpdateEnable = !this._autoUpdateEnable;
                this.ChangeUpdateMenusStates(true);
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "mDisableAutoUpdates_Click error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        private void mUpdateAutomatically_Click(object sender, EventArgs e)
        {
            try
            {
                // The check state is flipped in code, and the new state is then both saved and
                // sent to the updater.
                mUpdateAutomatically.CheckState = mUpdateAutomatically.CheckState == CheckState.Checked
                    ? CheckState.Unchecked
                    : CheckState.Checked;
                // Saved as "1" when checked and "0" when unchecked. Example: checking the item
                // saves "1" and sends "[RefreshAutoUpdateFlag]1".
                ProductManager.SetUserResource("UpdateAutomatically",
                    string.Format("{0}", Convert.ToInt32(mUpdateAutomatically.CheckState == CheckState.Checked)));

                UiCommon.src.AutoUpdateCommonResources.UpdaterInputStream("[RefreshAutoUpdateFlag]" +
                                                                   (this.mUpdateAutomatically.Checked ? "1" : "0"));
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "mUpdateAutomatically_Click error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        private void mCheckForUpdates_Click(object sender, EventArgs e)
        {
            try
            {
                // Setting this flag makes CheckUpdaterExitCode report the result in a modal dialog
                // rather than as a notification message.
                this._showUpdaterResultMessageBox = true;
                Program.LaunchUpdateProcess(true);
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "mCheckForUpdates_Click error: " + ex.Message + "  " + ex.StackTrace);
            }
        }
        #endregion Menu item click handler

        #region Update Process Functions

        /// <summary>
        /// Reports the result of the last updater run from
        /// AutoUpdateCommonResources.UpdateExitCodes, and does nothing when auto updates are
        /// disabled in ProductManager.
        /// </summary>
        public void CheckUpdaterExitCode()
        {
            try
            {
                if (!ProductManager.AutoUpdatesEnable)
                {
                    return;
                }
                if (this._showUpdaterResultMessageBox)
                {
                    switch (AutoUpdateCommonResources.UpdateExitCodes)
                    {
                        case AutoUpdateCommonResources.ExitCodes.AlreadyLatestOrNoUpdates:
                            string messageAlreadyLatestVersion = ProductManager.ReadResource("App/Strings/AutoUpdate/DialogMessages/LatestVersionInstalled");
                            // The resource text may hold a {0} placeholder for the product name,
                            // which is filled in only when present.
                            if (messageAlreadyLatestVersion.Contains("{0}"))
                            {
                                messageAlreadyLatestVersion = string.Format(messageAlreadyLatestVersion, ProductManager.ProductName);
                            }
                            ORMessageBox.Execute(Resources.Common.CompanyName, messageAlreadyLatestVersion, "", SystemIcons.Information, this);
                            break;

                        case AutoUpdateCommonResources.ExitCodes.SomeErrorOccured:
                            // This is the only dialog case routed through InvokeIfRequired; the
                            // other cases show their dialogs on the calling thread.
                            MethodInvoker hideAction =
                                () =>
                                {
                                    string message =
                                        ProductManager.ReadResource("App/Strings/AutoUpdate/DialogMessages/SomeErrorOccurred");
                                    // Unlike a plain message box, this dialog also shows
                                    // ProductManager.SupportUrl as a link.
                                    UGHyperLinkForm dlg = new UGHyperLinkForm(this.Icon, Resources.Common.CompanyName,
                                        message, ProductManager.SupportUrl, SystemIcons.Exclamation);
                                    dlg.ShowDialog(this);
                                };
                            InvokeIfRequired(hideAction);
                            break;

                        case AutoUpdateCommonResources.ExitCodes.NoConection:
                            string messageNoConnection = ProductManager.ReadResource("App/Strings/AutoUpdate/DialogMessages/NoConnection");
                            ORMessageBox.Execute(Resources.Common.CompanyName, messageNoConnection, "", SystemIcons.Exclamation, this);
                            break;

                        case AutoUpdateCommonResources.ExitCodes.NotFound:
                            string message5 = ProductManager.ReadResource("App/Strings/AutoUpdate/DialogMessages/NotFound");
                            UGHyperLinkForm dlg5 = new UGHyperLinkForm(this.Icon, Resources.Common.CompanyName,
                                message5, ProductManager.SupportUrl, SystemIcons.Exclamation);
                            dlg5.ShowDialog(this);
                            break;

                        case AutoUpdateCommonResources.ExitCodes.ServiceUnavailable:
                            string message6 = ProductManager.ReadResource("App/Strings/AutoUpdate/DialogMessages/ServiceUnavailable");
                            UGHyperLinkForm dlg6 = new UGHyperLinkForm(this.Icon, Resources.Common.CompanyName,
                                message6, ProductManager.SupportUrl, SystemIcons.Exclamation);
                            dlg6.ShowDialog(this);
                            break;
                        // Any other exit code shows no dialog.
                        default:

                            break;
                    }

                }
                else
                {
                    // For exit codes not listed below, informMessage stays empty and no
                    // notification is added. "No updates" keeps the ClosableText type; every
                    // failure code switches to Error.
                    string informMessage = string.Empty;
                    NotificationMessage.MessageTypes messageType = Common.NotificationMessage.MessageTypes.ClosableText;
                    switch (AutoUpdateCommonResources.UpdateExitCodes)
                    {
                        case AutoUpdateCommonResources.ExitCodes.AlreadyLatestOrNoUpdates:
                            informMessage = ProductManager.ReadResource("App/Strings/AutoUpdate/Messages/CheckingSuccessNoUpdates");
                            break;

                        case AutoUpdateCommonResources.ExitCodes.NoConection:
                            informMessage = ProductManager.ReadResource("App/Strings/AutoUpdate/Messages/NoConnection");
                            messageType = Common.NotificationMessage.MessageTypes.Error;
                            break;
                        case AutoUpdateCommonResources.ExitCodes.NotFound:
                            informMessage = ProductManager.ReadResource("App/Strings/AutoUpdate/Messages/NotFound");
                            messageType = Common.NotificationMessage.MessageTypes.Error;
                            break;
                        case AutoUpdateCommonResources.ExitCodes.ServiceUnavailable:
                            informMessage = ProductManager.ReadResource("App/Strings/AutoUpdate/Messages/ServiceUnavailable");
                            messageType = Common.NotificationMessage.MessageTypes.Error;
                            break;
                        case AutoUpdateCommonResources.ExitCodes.SomeErrorOccured:
                            informMessage = ProductManager.ReadResource("App/Strings/AutoUpdate/Messages/CheckingFaildSomeError");
                            messageType = Common.NotificationMessage.MessageTypes.Error;
                            break;

                    }

                    if (!string.IsNullOrEmpty(informMessage))
                    {
                        // For errors, the notification panel is opened before the message is
                        // added.
                        if (messageType == Common.NotificationMessage.MessageTypes.Error)
                        {
                            Notification(UGCommand.ShowNotificationPanel, null, "");
                        }

                        // The message carries the CheckingForUpdatesResult id and can be removed
                        // by the user.
                        ugMessageControl1.AddMessage(new NotificationMessage(NotificationMessage.MessageId.CheckingForUpdatesResult,
                            messageType, informMessage, "", true, enableRemoving: true));
                    }
                }


            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "mCheckForUpdates_Click error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        #endregion Update Process Functions

        #region Update UI Functions

        /// <summary>
        /// With saveSatting false, only the check mark is synced from _autoUpdateEnable and nothing
        /// is saved.
        /// </summary>
        private void ChangeUpdateMenusStates(bool saveSatting)
        {
            try
            {
                mDisableAutoUpdates.Checked = _autoUpdateEnable;
                if (saveSatting)
                {
                    ProductManager.SetUserResource("AutoUpdateEnable",
                        string.Format("{0}", Convert.ToInt32(this._autoUpdateEnable)));
                }
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "ChangeUpdateMenusStates error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        public void SetUpdateFormOwner()
        {
            try
            {
                // Hands this form and a resource string to AutoUpdateCommonResources, which
                // handles the owner setup of the update form.
                AutoUpdateCommonResources.SetUpdateFormOwner(this, Resources.OpenFileDialog.Title);
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "SetUpdateFormOwner error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        private void BringToFrontUpdateForm()
        {
            try
            {
                // Does nothing unless both an updater window handle and a running update process
                // are known.
                if (AutoUpdateCommonResources.UpdateFormHandle == IntPtr.Zero || !AutoUpdateCommonResources.HasUpdateProcess) return;


                Win32.SetForegroundWindow(AutoUpdateCommonResources.UpdateFormHandle);
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "BringToFrontUpdateForm error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Applies an auto-update flag sent by the updater: "1" checks the menu item, and any other
        /// value, null included, unchecks it. Unlike the click handler, it neither saves the
        /// setting nor sends a command back.
        /// </summary>
        public void RefreshAutoUpdateFlag(string value)
        {
            try
            {
                MethodInvoker hideAction =
                    () =>
                    {
                        mUpdateAutomatically.CheckState = value == "1" ? CheckState.Checked : CheckState.Unchecked;
                    };
                InvokeIfRequired(hideAction);
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "RefreshAutoUpdateFlag error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        public void SetCheckForUpdateState()
        {
            try
            {
                MethodInvoker hideAction =
                () =>
                {
                    // "Check for updates" is disabled while an update process exists, so a second
                    // check cannot be started from the menu.
                    mCheckForUpdates.Enabled = !AutoUpdateCommonResources.HasUpdateProcess;
                };
                InvokeIfRequired(hideAction);
            }
            catch (Exception ex)
            {
                this.Log(LogType.Error, "SetCheckForUpdateState error: " + ex.Message + "  " + ex.StackTrace);
            }
        }
        #endregion Update UI Functions

        #endregion Update functional

        private void SetMenuItemsByProduct()
        {
            // isEsr is true only when the initialised library is Esr and the Esr DLLs are in use;
            // several items below follow it directly.
            bool isEsr = ((UGController.InitedDll == UGController.ProductsNames.Esr) &&
                         UGController.UseEsrDlls);
            standardSaveToES.Available = isEsr;
            // The deleted-items item follows isEsr only when a show-deleted mode is set; otherwise
            // its availability is left as it was.
            if (_controller.ShowDeletedItems != UGController.ShowDeletedItemsMode.None)
            {
                mShowDeletedItems.Available = isEsr;
            }

            string showDeletedConfigStringValue = ProductManager.ReadResourceDefault("Options/ShowDeletedItemsMode", "").ToLower();
            // Any non-empty Options/ShowDeletedItemsMode setting hides the item, whatever was
            // decided above.
            if (!string.IsNullOrEmpty(showDeletedConfigStringValue))
            {
                mShowDeletedItems.Available = false;
            }

            PSTEncoding.Available = isEsr;

            mShowMailboxMismatchWarning.Available = isEsr;

            // Because && binds tighter than ||, this reads as isEsr or (Olr library with Olr DLLs
            // in use).
            mTime.Available = isEsr || UGController.InitedDll == UGController.ProductsNames.Olr && UGController.UseOlrDlls;

            CheckInjectionMode();

            SetSaveFileText();

            // Incomplete messages need the Esr library, either the Esr or the Olr DLLs, and the
            // ProductManager menu switch.
            if ((UGController.InitedDll == UGController.ProductsNames.Esr &&
                (UGController.UseEsrDlls || UGController.UseOlrDlls) &&
                ProductManager.ShowIncompleteMessagesMenu))
            {
                mIncompleteMessages.Available = true;
            }
            else
            {
                mIncompleteMessages.Available = false;
            }
            // The separator is hidden only when all seven listed items are hidden, so it never
            // separates an empty group.
            if ((!Language.Available)
                && (!PSTEncoding.Available)
                && (!mIncompleteMessages.Available)
                && (!mShowDeletedItems.Available)
                && (!mTime.Available)
                && (!mRestorePrefix.Available)
                && (!mUpdateOptions.Available))
                mSeparator3.Available = false;
            else
                mSeparator3.Available = true;

        }

        /// <summary>
        /// Picks the text for the save menu item from the product library in use. For Esr or Olr,
        /// the resource's {0} receives a file extension: "ost" in any letter case gives "OST", and
        /// anything else, including null or empty, gives "PST".
        /// </summary>
        private void SetSaveFileText()
        {
            if (UGController.UseEsrDlls && UGController.InitedDll == UGController.ProductsNames.Esr
                || UGController.UseOlrDlls && UGController.InitedDll == UGController.ProductsNames.Olr)
            {
                string fileExt = (!String.IsNullOrEmpty(UGController.OpenedFileExtension) &&
                                  (UGController.OpenedFileExtension.ToUpper() == "OST" ||
                                   UGController.OpenedFileExtension.ToLower() == "PST"))
                    ? UGController.OpenedFileExtension.ToUpper()
                    : "PST";
                mSaveFile.Text = string.Format(ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SaveFile"), fileExt);
            }
            else if (UGController.UseDrSqlDlls && UGController.InitedDll == UGController.ProductsNames.DrSql)
            {
                mSaveFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SaveFileDrsql");
            }
            else
            {
                mSaveFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SaveFileCmn");
            }
        }

        private void splitPanel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            try
            {
                // Acts only on a left double-click and only when at least one source in the
                // new-connection menu is connected.
                if (e.Button == MouseButtons.Left && GetConnectedSourcesCnt(this.mNewConnection.DropDownItems) > 0)
                {
                    // Moves the splitter to the middle, offset by half the splitter panel's width.
                    // Example: widths 1000 and 8 give 504.
                    splitDBs.SplitterDistance = splitDBs.Width / 2 + splitPanel.Width / 2;
                    // The moving handler is called directly with the new distance as the split X,
                    // so the same follow-up as for a drag runs.
                    splitDBs_SplitterMoving(null, new SplitterCancelEventArgs(0, 0, splitDBs.SplitterDistance, 0));
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "splitPanel_MouseDoubleClick error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        private void mAttachToSqlServer_Click(object sender, EventArgs e)
        {
            serviceButtons1.OpenSqlServer();
        }

        /// <summary>
        /// Without a live server mode, Extends maps to the SQL recent list and any other type to
        /// the Es list. In any live server mode the shared recent-connections menu is returned
        /// whatever the type.
        /// </summary>
        private ToolStripMenuItemEx GetRecentMenuByType(InjectionTypes injectionTypes)
        {
            if (_controller.LiveServerMode == LiveServerMode.None)
                return injectionTypes == InjectionTypes.Extends ? this.mRecentSql : this.mRecentEs;

            return this.mRecentConnections;
        }

        private ToolStripSeparator GetRecentMenuSeparatorByType(InjectionTypes injectionTypes)
        {
            // The separator depends only on the injection type, not on the live server mode.
            return injectionTypes == InjectionTypes.Extends ? this.mRecentSqlSeparator : this.mRecentEsSeparator;
        }

        /// <summary>
        /// Reloads the current file after a yes/no confirmation; any answer other than Yes aborts.
        /// If the file is open without logs, or a logs-not-found notice has been received, the user
        /// picks a logs folder, starting in the file's own directory. Otherwise the file is
        /// reloaded with an empty logs folder.
        /// </summary>
        private void ReopenDatabaseWithLogs()
        {
            try
            {
                string messageProp1 = ProductManager.ReadResource("App/Strings/DialogForms/ReloadFileConfirmationBody");
                string messageProp2 = ProductManager.ReadResource("App/Strings/DialogForms/ReloadFileConfirmationCaption");
                var result = _controller.ShowYesNoDialog(messageProp1, messageProp2, Icon, SystemIcons.Question, this);
                if (result != DialogResult.Yes)
                {
                    return;
                }

                if (!_controller.FileOpenedWithLogs || _controller.ReceivedLogsNotFoundNotify)
                {
                    string selectedLogsFolder =
                        orui_classic.src.WELVATOR.UserControls.FileDlgExtenders.CustomOpenFileDialog.SelectLogsFolderDialog(
                            ZlpPathHelper.GetDirectoryName(_controller.FileName), Handle);
                    // An empty or cancelled folder choice aborts without reloading.
                    if (string.IsNullOrEmpty(selectedLogsFolder))
                    {
                        return;
                    }
                    _controller.Notify(UGCommand.ReloadFile, new ReloadFileArgs(_controller.FileName, false, selectedLogsFolder), "");
                }
                else
                {
                    _controller.Notify(UGCommand.ReloadFile, new ReloadFileArgs(_controller.FileName, false, ""), "");
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "mReopenDatabaseLogs_Click error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        private void mReopenDatabaseLogs_Click(object sender, EventArgs e)
        {
            ReopenDatabaseWithLogs();
        }

        private void SetReopenDatabaseLogsMenuState()
        {
            try
            {
                // With no known log types, the menu item is left exactly as it is.
                if (UGController.LogsTypesList.Count == 0)
                {
                    return;
                }

                MethodInvoker setMenuSate = () =>
                    {
                        // The item is hidden for files that cannot have log files. Otherwise its
                        // text uses the same condition as ReopenDatabaseWithLogs, so the label
                        // matches what a click will do.
                        if (UGController.CanHaveLogsFiles(_controller.FileName))
                        {
                            mReopenDatabaseLogs.Available = true;
                            if (_controller.FileOpenedWithLogs && !_controller.ReceivedLogsNotFoundNotify)
                            {
                                mReopenDatabaseLogs.Text =
                                    ProductManager.ReadResource(
                                        "App/Strings/MenuStrings/FileMenu/ReopenDatabaseWithoutLogs");
                            }
                            else
                            {
                                mReopenDatabaseLogs.Text =
                                    ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/ReopenDatabaseWithLogs");
                            }
                        }
                        else
                        {
                            mReopenDatabaseLogs.Available = false;
                        }
                    };
                InvokeIfRequired(setMenuSate);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SetReopenDatabaseLogsMenuState error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        private void workspaceMain_Load(object sender, System.EventArgs e)
        {
            //  Nothing to do here
        }

        private void mainMenu1_MenuActivate(object sender, System.EventArgs e)
        {
            // Hotkeys are turned off while the main menu is active and turned back on by the
            // deactivate handler below; the two handlers work as a pair.
            _hotKeys.DisableHotkeys();
        }

        private void mainMenu1_MenuDeactivate(object sender, System.EventArgs e)
        {
            _hotKeys.EnableHotkeys();
        }


        /// <summary>
        /// Follows the standard Dispose pattern: the components container is released only on an
        /// explicit dispose, and then the base form is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
