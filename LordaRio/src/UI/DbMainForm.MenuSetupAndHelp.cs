/*
 * Sets up and localizes the main form's menus and handles their clicks for files, options, help
 * and licensing. InitializeMenuItems decides once which items are available from product,
 * licensing and platform settings. InitializeMenuStrings fills in every caption from resources and
 * runs again through ChangedLanguage when the user picks another language. The search-mode and
 * incomplete-message options share one pattern: if a file is open and parsed, they ask for
 * confirmation, store the new mode in the controller and reopen the same file so the mode takes
 * effect. The help items open the local help file or product links, and the License Manager item
 * can close the form for a restart.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Diagnostics;
using LordaRio.ServiceClasses;
using LordaRio.Resources;
using LordaRio.UI.UserControls;
using LordaRio.UI.Common;
using LordaRio.LicenseManager;

namespace LordaRio.UI
{
    /// <summary>
    /// The main form on which the other controls are placed.
    /// </summary>
    partial class DbMainForm
    {
        /// <summary>
        /// Reads every menu caption and several tab and label captions from the resource store, so
        /// it must run again after the current language changes. Shortcut keys are assigned here
        /// next to their captions; setting them again on a later call just replaces the same
        /// values.
        /// </summary>
        private void InitializeMenuStrings()
        {
            mOpenFile.Text = _openFileText;
            SetSaveFileText();
            mOpenLogFolder.Text = _openLogFolderText;
            mReloadFile.Text = MenuStrings.ReloadFile;
            mReloadFile.ShortcutKeys = Keys.R | Keys.Alt;
            mExit.Text = _exitText;
            mSearchByAttachments.Text = MenuStrings.SearchByAttachments;
            mExtendedSearch.Text = MenuStrings.ExtendedSearch;
            mShowProgressDialog.Text = MenuStrings.ShowProgressDialog;
            mExtendedLogPanel.Text = MenuStrings.ExtendedLogPanel;
            mShowNotificationPanel.Text = MenuStrings.ShowNotificationPanel;
            mShowDeletedItems.Text = MenuStrings.ShowDeletedItems;
            mShowOnlyNonDeleted.Text = MenuStrings.ShowNonDeletedOnly;
            mShowOnlyDeleted.Text = MenuStrings.ShowDeletedOnly;
            mShowBoth.Text = MenuStrings.ShowBoth;
            mTime.Text = MenuStrings.Time;
            mTimeLocal.Text = MenuStrings.TimeLocal;
            mTimeGmt.Text = MenuStrings.TimeGmt;
            mIncompleteMessages.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/IncompleteMessages");
            mIncompleteMessagesShow.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/IncompleteMessagesShow");
            mIncompleteMessagesHide.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/IncompleteMessagesHide");

            mOptions.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/Options");
            mHelpAbout.Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/About");
            mHelpContents.Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/Contents");
            mHelpLM.Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/LicenseManager");
            mHelpOrder.Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/Order");
            mHelpSupport.Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/Support");
            // The product name is fetched so it can fill the placeholder in the website caption.
            var productInfo = new ORProduct(ProductManager.InternalProductHandle);
            mHelpWebsite.Text = string.Format(ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/Website"), productInfo.Name);
            PSTEncoding.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/PSTEncoding");
            PSTAnsi.Text = MenuStrings.PstEncodingAnsiText;
            PSTUnicode.Text = MenuStrings.PstEncodingUnicodeText;
            Language.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/Language");
            mFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/File");
            mHelp.Text = ProductManager.ReadResource("App/Strings/MenuStrings/HelpMenu/Help");
            tabPageBrowse.Text = ProductManager.ReadResource("App/Strings/TabPagesNames/Browse");
            mNewConnection.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/NewEsConnection");
            mAttachToEs.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/AttachToES");
            mAttachToEs.ShortcutKeys = Keys.T | Keys.Control;
            mCreateMailbox.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CreateMailbox");
            mAttachToO365.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/AttachToO365");
            mAttachToSqlServer.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/AttachToSqlServer");
            mAttachToSqlServer.ShortcutKeys = Keys.Q | Keys.Control;
            saveToES.Text = MenuStrings.SaveToServerText;
            saveToES.ShortcutKeys = Keys.E | Keys.Control;
            tabPageDestination.Text =
                ProductManager.ReadResource("App/Strings/ESStrings/DestinationTab");
            workspaceDestination.InfoLable.Text =
                ProductManager.ReadResource("App/Strings/ESStrings/InfoPanel");
            mShowMailboxMismatchWarning.Text =
                ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/ShowMailboxMismatchWarning");
            mAllowConnections.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/AllowConnectionsToLiveServers");
            standardSaveToES.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/StandardExport");
            standardSaveToES.ShortcutKeys = Keys.G | Keys.Control;
            mCancelOperation.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CancelCurrentOperation");
            mCancelOperation.ShortcutKeys = Keys.N | Keys.Control;
            
            mShowRemoveFolderWarning.Text =
                ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/ShowRemoveFolder");
            var restorePrefix = ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefixMenu");
            // The restore prefix is formatted in only when the localized text has a {0}
            // placeholder, wrapped in single quotes; a prefix of X gives 'X' inside the caption.
            // Without the placeholder the text is used unchanged, so string.Format never sees a
            // string it can't fill.
            mRestorePrefix.Text = restorePrefix.Contains("{0}") ? string.Format(restorePrefix, "'" + RestorePrefixOptions.RestorePrefix + "'") : restorePrefix;
            mRestorePrefixNo.Text = ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefixNo");
            mRestorePrefixInjection.Text = ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefixInjection");
            mRestorePrefixPst.Text = ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefixPst");
            mRestorePrefixBoth.Text = ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefixBoth");

            DisconnectAll.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/DisconnectAll");
            mCloseFile.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/CloseFile");
            // The same Recent caption goes on both the connections submenu and the recent-files
            // menu.
            mRecentConnections.Text = menuRecent.Text = MenuStrings.Recent;
            mRecentConnectionsClear.Text = Resources.UGSearchControl.ClearAll;
            menuRecentEmpty.Text = MenuStrings.MenuRecentEmptyText;
            mShowFilterPanel.Text = MenuStrings.ShowFilteringPanel;
            mSearchEDBs.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SearchForEdbs");
            mUpdateOptions.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/UpdateOptions");
            mUpdateAutomatically.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/UpdateAutomatically");
            mCheckForUpdates.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/CheckForUpdates");
            mDisableAutoUpdates.Text = ProductManager.ReadResource("App/Strings/MenuStrings/OptionsMenu/CheckUpdatesOnStartup");
            mRemoveLogAndTempDatabase.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/RemoveLogAndTempDatabase");

            mRecentEs.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/ExchangeServer");
            mRecentSql.Text = ProductManager.ReadResource("App/Strings/MenuStrings/FileMenu/SqlServer");
            mRecentEsClear.Text = Resources.UGSearchControl.ClearAll;
            // ClearTagString marks the Clear All entries so later code can tell them apart from
            // recent-connection entries in the same drop-down.
            mRecentEsClear.Tag = ClearTagString;
            mRecentSqlClear.Text = Resources.UGSearchControl.ClearAll;
            mRecentSqlClear.Tag = ClearTagString;
            // update client context menu
            foreach (var item in _connectedMenuItems)
            {
                item.Text = MenuStrings.ConnectMailbox;
            }
            foreach (var item in _removeMenuItems)
            {
                item.Text = MenuStrings.RemoveMailbox;
            }
            foreach (var item in _selectMenuItems)
            {
                item.Text = MenuStrings.SelectMailbox;
            }
            foreach (var item in _disconnectMenuItems)
            {
                item.Text = MenuStrings.DisconnectMailbox;
            }
            foreach (var item in _refreshMenuItems)
            {
                item.Text = MenuStrings.RefreshMailbox;
            }
            //main menu
            foreach (ToolStripItem item in mRecentConnections.DropDownItems)
            {
                if (item.Tag is string && ClearTagString.Equals((string)item.Tag))
                {
                    item.Text = Resources.UGSearchControl.ClearAll;
                }
            }

            SetReopenDatabaseLogsMenuState();
        }

        // main menu's and popup menu's event handlers.

        private void mOpenFile_Click(object sender, System.EventArgs e)
        {
            serviceButtons1.OpenFile();
        }

        private void CancelOpenFile()
        {
            serviceButtons1.CancelOpenFile();
        }

        private void mSaveFile_Click(object sender, System.EventArgs e)
        {
            serviceButtons1.SaveFile();
        }

        private void CancelSaveFile()
        {
            serviceButtons1.CancelSaveFile();
        }


        private void mOpenLogFolder_Click(object sender, System.EventArgs e)
        {
            serviceButtons1.OpenLogFolder();
        }

        /// <summary>
        /// Removes the log folder and temporary database after a Yes/No confirmation. When a
        /// database is open, removal is handed to the controller to run after the file closes;
        /// otherwise it happens at once.
        /// </summary>
        private void mRemoveLogAndTempDatabase_Click(object sender, EventArgs e)
        {
            try
            {
                var askText = ProductManager.ReadResource("App/Strings/DialogForms/RemoveLogsAndTempDbBody");
                // The confirmation text may hold a {0} slot for an extra warning. When connected,
                // the reload warning fills it. When not connected, the slot is removed together
                // with a following newline where there is one, so the message keeps no blank line.
                if (askText.Contains("{0}"))
                {
                    if (_controller.Client.IsConnected)
                    {
                        askText = string.Format(askText,
                            ProductManager.ReadResource("App/Strings/DialogForms/RemoveLogsAndTempDbReloadFileWarning"));
                    }
                    else if (askText.Contains("{0}\n"))
                    {
                        askText = askText.Replace("{0}\n", "");
                    }
                    else
                    {
                        askText = askText.Replace("{0}", "");
                    }
                }
                if (_controller.ShowYesNoDialog(askText,
                    ProductManager.ReadResource("App/Strings/DialogForms/RemoveLogsAndTempDbCaption"),
                    Icon, SystemIcons.Question, this) == System.Windows.Forms.DialogResult.No)
                {
                    return;
                }
                // An open database holds these files, so removal can't run directly; the mode flag
                // tells the controller to remove them once CloseFile has finished.
                if (_controller.Client.IsConnected)
                {
                    _controller.RemoveLogsAndTempDatabaseMode = UGController.RemoveLogsAndTempDatabaseOptions.RemoveLogsAndTempDatabaseAfterCloseDB;
                    _controller.CloseFile(false);
                }
                else
                {
                    ProductManager.RemoveLogAndTempDatabase();
                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged, so the click never raises an error to the user.
                Log(LogType.logError, "mRemoveLogAndTempDatabaseFolders_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void mExit_Click(object sender, System.EventArgs e)
        {
            CloseForm();
        }

        //Sets the state of menu items.

        private void InitializeMenuItems()
        {
            // Attaches the click handlers for the top-level menus and the search and
            // incomplete-message options; calling this more than once would attach them again.
            InitializeMenuClicks();
            // File Menu
            mCloseFile.Enabled = false;
            // Reload is shown only if the product allows it, and stays disabled until a file is
            // open.
            mReloadFile.Available = ProductManager.CanReloadFile;
            mReloadFile.Enabled = false;
            // Options Menu
            PSTEncoding.Available = true;
            mSeparator3.Available = true;
            mNewConnection.Available = true;
            saveToES.Available = true;
            mShowMailboxMismatchWarning.Available = true;
            mShowRemoveFolderWarning.Available = true;
            mSearchByAttachments.Available = true;
            mExtendedSearch.Available = true;
            mRestorePrefix.Available = _controller.ShowRestorePrefixMenuItem;
            mShowFilterPanel.Available = _controller.ShowFilteringPanelMenuItem;
            // Help Menu
            mHelpLM.Available = true;
            menuItem29.Available = false;
            // Custom-license and demo modes hide the License Manager item and the separator before
            // it. Custom mode also hides the Order item.
            if (ProductManager.UseCustomLicenseMode)
            {
                menuItem27.Available = false;
                mHelpLM.Available = false;
                mHelpOrder.Available = false;
            }
            if (ProductManager.IsDemo)
            {
                menuItem27.Available = false;
                mHelpLM.Available = false;
            }
            // Without a company name resource, the support and website items and their separator
            // are hidden.
            if (String.IsNullOrEmpty(ProductManager.ReadResource("App/CompanyNameStr")))
            {
                menuItem27.Available = false;
                mHelpSupport.Available = false;
                mHelpWebsite.Available = false;
            }
            // This line sets the website item from its own hide flag, replacing whatever the
            // company-name check above assigned.
            mHelpWebsite.Available = !ProductManager.CheckBooleanResource("App/Strings/MenuStrings/HelpMenu/HideHelpWebsite");

            // progres menu items
            if (!CanShowProgress(ProductManager.InternalProductHandle))
            {
                mShowProgressDialog.Checked = false;
                mShowProgressDialog.Available = false;
            }
            else
            {
                mShowProgressDialog.Checked = true;
                mShowProgressDialog.Available = true;
            }

            // The Options menu is shown only if at least one of its menu-item children is
            // available; separators don't count.
            mOptions.Available = IsMenuItemVisible(mOptions);

            // The language list is built only when more than one language exists. Each item's Name
            // holds the language abbreviation, which LanguageMenuClick and ChangedLanguage compare
            // with XmlManager.CurrentLanguage.
            if (ProductManager.Languages.Count > 1)
            {
                foreach (ProductManager.Language language in ProductManager.Languages)
                {
                    ToolStripMenuItem item = new ToolStripMenuItem(language.Name);
                    item.Click += new System.EventHandler(LanguageMenuClick);
                    item.Name = language.Abbreviation;
                    if (XmlManager.CurrentLanguage == language.Abbreviation)
                    {
                        item.Checked = true;
                    }
                    Language.DropDownItems.Add(item);
                }
                Language.Available = true;
            }
            else
            {
                Language.Available = false;
            }
            // When opening files is disabled, the recent-files menu and the EDB search are
            // disabled too.
            if (Program.IsFileOpenDisabled)
            {
                menuRecent.Enabled = false;
                mSearchEDBs.Enabled = false;
            }
            // On a Server Core system, the items that open folders, the help file or web pages are
            // disabled.
            if (CommonUtils.CheckServerCoreOs())
            {
                mOpenLogFolder.Enabled = false;
                mHelpContents.Enabled = false;
                mHelpOrder.Enabled = false;
                mHelpSupport.Enabled = false;
                mHelpWebsite.Enabled = false;                
            }

            // The recent-connections submenu, the disconnect items and the reopen-logs item start
            // hidden.
            mRecentConnections.Available = false;
            SetNewConnectionMenuSeparatorsVisibility(sepRecentConnections, false);
            sepDisconnect.Available = false;
            DisconnectAll.Available = false;
            // Connection items depend on which back-end libraries the controller loaded. Each
            // separator is updated right after its item, because
            // SetNewConnectionMenuSeparatorsVisibility reads the Available state of the items
            // above it.
            mAttachToSqlServer.Available = UGController.UseDrSqlDlls;
            SetNewConnectionMenuSeparatorsVisibility(sepAttachToSql, UGController.UseDrSqlDlls);
            mAttachToEs.Available = UGController.UseEsrDlls || UGController.UseOlrDlls;
            mCreateMailbox.Available = ProductManager.CreateNewMailboxEnabled && (UGController.UseEsrDlls || UGController.UseOlrDlls);
            mAttachToO365.Available = ProductManager.EnableO365Connection;
            SetNewConnectionMenuSeparatorsVisibility(sepAttachToO365, ProductManager.EnableO365Connection);
            mReopenDatabaseLogs.Available = false;
            mIncompleteMessages.Available = ProductManager.ShowIncompleteMessagesMenu;
            mSearchByAttachments.Available = ProductManager.ShowSearchByAttachmentsMenu;
            mExtendedSearch.Available = ProductManager.ShowExtendedSearchMenu;
            SetIncompleteMessagesChecks(ProductManager.ShowIncompleteMessagesByDefalut);
            SetMenuItemsByProduct();
        }

        /// <summary>
        /// Decides whether a separator in the New Connection drop-down should show, so that
        /// separators never stack or lead the list. It walks upward from the separator. If the item
        /// just above is a visible separator, this one is hidden. Otherwise the first visible item
        /// above makes it take isAvailable. If nothing above is visible, it is hidden.
        /// </summary>
        private void SetNewConnectionMenuSeparatorsVisibility(ToolStripSeparator separator, bool isAvailable)
        {
            // If the separator isn't in the list, IndexOf returns -1, the loop doesn't run, and
            // the separator is hidden.
            var index = mNewConnection.DropDownItems.IndexOf(separator);
            for (var i = index - 1; i >= 0; i--)
            {
                var item = mNewConnection.DropDownItems[i];
                // Example: with items [A hidden, sep1 visible, sep2], calling this for sep2 finds
                // sep1 just above it and hides sep2. With [A visible, B hidden, sep2], B is
                // skipped and A makes sep2 follow isAvailable.
                if (i == index - 1 && item.Available && item is ToolStripSeparator)
                {
                    separator.Available = false;
                    return;
                }
                if (item.Available)
                {
                    separator.Available = isAvailable;
                    return;
                }
            }
            separator.Available = false;
        }

        /// <summary>
        /// Keeps the Show and Hide items mutually exclusive, so exactly one is checked.
        /// </summary>
        private void SetIncompleteMessagesChecks(bool showIncomplete)
        {
            if (showIncomplete)
            {
                mIncompleteMessagesShow.Checked = true;
                mIncompleteMessagesHide.Checked = false;
            }
            else
            {
                mIncompleteMessagesShow.Checked = false;
                mIncompleteMessagesHide.Checked = true;
            }
        }

        //Called when langage menu item was pressed.
        public void LanguageMenuClick(Object sender, System.EventArgs args)
        {
            try
            {
                ToolStripMenuItem clickedItem = (ToolStripMenuItem)sender;
                if (clickedItem == null)
                {
                    return;
                }
                // A checked item is already the current language, so nothing is reloaded.
                if (clickedItem.Checked)
                {
                    return;
                }
                // The old language is saved before switching, so code elsewhere can still compare
                // against it.
                XmlManager.PreviousLanguage = XmlManager.CurrentLanguage;
                XmlManager.CurrentLanguage = clickedItem.Name;
                ChangedLanguage();
            }
            catch (Exception e)
            {
                Log(LogType.logError, "Mainform_LanguageMenuClick Error: " + e.Message + " " + e.StackTrace);
            }
        }

        //Called when langage was changed.
        public void ChangedLanguage()
        {
            foreach (ToolStripMenuItem item in Language.DropDownItems)
            {
                item.Checked = item.Name == XmlManager.CurrentLanguage;
            }
            InitializeStrings();
            InitializeMenuStrings();
            UGController.TextBoxMenu.InitializeStrings();
            ugStatusBar1.InitializeStrings();
            serviceButtons1.InitializeStrings();
            _progressDialog.InitializeStrings();
            _destinationDialogTree.InitializeStrings();
            workspaceMain.PreviewTab.InitializeStrings();
            workspaceDestination.PreviewTab.InitializeStrings();
            workspaceDestination.TreeControl.InitializeStrings();
            if (_controller != null)
            {
                _controller.Notify(UGCommand.ReinizializeStrings, null, "");
                _controller.Notify(UGCommand.ReinitializeMenu, null, "");
                _controller.Notify(UGCommand.ReloadLicense, null, "");
                _controller.Notify(UGCommand.UpdateSearchControlText, null, "");
                _controller.Notify(UGCommand.ClearAllNodesCache, null, "");
                _controller.Notify(UGCommand.ReloadCurrentNodeData, null, "");
                // This command names its target control in the second argument instead of the
                // third.
                _controller.Notify(UGCommand.ClearCtrl, "UGMessageControl", null);
            }
            
            UpdateSearchTabsCaptions();
        }

        //determins should the 'Show progress dialog' menu item be enabled or not.
        public static bool CanShowProgress(string handle)
        {
            return true;
        }

        /// <summary>
        /// Returns true as soon as one child of the given item is a ToolStripMenuItem with
        /// Available set. Separators and other item types are ignored. An empty drop-down gives
        /// false.
        /// </summary>
        private bool IsMenuItemVisible(ToolStripMenuItem parentItem)
        {
            bool res = false;
            foreach (ToolStripItem dropDownItem in parentItem.DropDownItems)
            {
                ToolStripMenuItem item = dropDownItem as ToolStripMenuItem;
                if (item != null && item.Available)
                {
                    res = true;
                    break;
                }
            }
            return res;
        }

        // add event handlers to main menus.
        private void InitializeMenuClicks()
        {
            mFile.Click += MainMenuItemClick;
            mOptions.Click += MainMenuItemClick;
            mHelp.Click += MainMenuItemClick;
            mSearchByAttachments.Click += mSearchByAttachments_Click;
            mExtendedSearch.Click += mExtendedSearchOnClick;
            mIncompleteMessagesShow.Click += mIncompleteMessagesShow_Click;
            mIncompleteMessagesHide.Click += mIncompleteMessagesHide_Click;
        }

        private void mExtendedSearchOnClick(object sender, EventArgs eventArgs)
        {
            // The item's current Checked value is passed on, and SetExtendedSearchMode stores its
            // inverse, so each click flips the mode.
            SetExtendedSearchMode(mExtendedSearch.Checked);
        }

        private void mSearchByAttachments_Click(object sender, EventArgs eventArgs)
        {
            SetSearchByAttachmentsMode(mSearchByAttachments.Checked);
        }

        private void mIncompleteMessagesHide_Click(object sender, EventArgs e)
        {
            // Clicking the option that is already active returns early, which avoids a
            // confirmation dialog and a reload.
            if (!_controller.ShowIncompleteMessages)
            {
                return;
            }
            SetIncompleteMessagesMode(false);
        }

        private void mIncompleteMessagesShow_Click(object sender, EventArgs e)
        {
            if (_controller.ShowIncompleteMessages)
            {
                return;
            }
            SetIncompleteMessagesMode(true);
        }

        /// <summary>
        /// Switches whether incomplete messages are shown. If a file is open, parsing wasn't
        /// canceled and the SQL libraries aren't in use, the change needs a re-parse: the user must
        /// confirm, then the same file is reopened with its last logs folder. In any other state
        /// only the flag and the check marks change.
        /// </summary>
        private void SetIncompleteMessagesMode(bool showIncomplete)
        {
            if (_controller.Client.IsConnected && !_controller.ParseCanceled && !UGController.IsSqlDllInited)
            {
                if (_controller.ShowYesNoDialog(ProductManager.ReadResource("App/Strings/DialogForms/IncompleteMessagesModeWarning"),
                    LordaRio.Resources.Common.WarningDialogTitle,
                    Icon, SystemIcons.Question, this) == DialogResult.No)
                {
                    // On No, neither the controller flag nor the check marks change.
                    return;
                }
                _controller.ShowIncompleteMessages = showIncomplete;
                SetIncompleteMessagesChecks(showIncomplete);
                serviceButtons1.OpenFile(_controller.FileName, true,
                    _controller.LastLogsFolderName);
            }
            else
            {
                _controller.ShowIncompleteMessages = showIncomplete;
                SetIncompleteMessagesChecks(showIncomplete);
            }
        }

        /// <summary>
        /// Same confirm-and-reopen pattern as SetIncompleteMessagesMode. isEnabled is the check
        /// state the handler saw, and the stored value is its inverse. Example: unchecked, so false
        /// is passed, the item becomes checked and attachment search is turned on.
        /// </summary>
        private void SetSearchByAttachmentsMode(bool isEnabled)
        {
            if (_controller.Client.IsConnected && !_controller.ParseCanceled && !UGController.IsSqlDllInited)
            {
                if (_controller.ShowYesNoDialog(ProductManager.ReadResource("App/Strings/DialogForms/ChangeSearchModeWarning"),
                    LordaRio.Resources.Common.WarningDialogTitle,
                    Icon, SystemIcons.Question, this) == DialogResult.No)
                {
                    return;
                }
                // The check mark and the controller flag are set before OpenFile, so the reopened
                // parse uses the new mode.
                mSearchByAttachments.Checked = !isEnabled;
                _controller.SearchByAttachmentsEnabled = !isEnabled;
                serviceButtons1.OpenFile(_controller.FileName, true,
                    _controller.LastLogsFolderName);
            }
            else
            {
                mSearchByAttachments.Checked = !isEnabled;
                _controller.SearchByAttachmentsEnabled = !isEnabled;
            }
        }

        /// <summary>
        /// Flips extended search using the same inverse rule. The temporary database is removed in
        /// both branches, since it was built under the old mode. When the mode is turned on
        /// (isEnabled false), a warning notification is posted after the change. A No answer
        /// returns before any change or warning.
        /// </summary>
        private void SetExtendedSearchMode(bool isEnabled)
        {
            if (_controller.Client.IsConnected && !_controller.ParseCanceled && !UGController.IsSqlDllInited)
            {
                if (_controller.ShowYesNoDialog(ProductManager.ReadResource("App/Strings/DialogForms/ChangeSearchModeWarning"),
                        LordaRio.Resources.Common.WarningDialogTitle,
                        Icon, SystemIcons.Question, this) == DialogResult.No)
                {
                    return;
                }
                mExtendedSearch.Checked = !isEnabled;
                _controller.ExtendedSearchEnabled = !isEnabled;
                // In the open-file branch, the temp database is removed after the flags change but
                // before the reopen, so parsing starts without the old data.
                ProductManager.RemoveTempDatabase();
                serviceButtons1.OpenFile(_controller.FileName, true,
                    _controller.LastLogsFolderName);
            }
            else
            {
                ProductManager.RemoveTempDatabase();
                mExtendedSearch.Checked = !isEnabled;
                _controller.ExtendedSearchEnabled = !isEnabled;
            }
            if (!isEnabled)
            {
                _controller.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warning, ProductManager.ReadResource("App/Strings/DialogForms/ExtendedSearchModeWarning"), ""), "");
            }
        }

        // parent menu item clicked.

        private void MainMenuItemClick(object sender, System.EventArgs e)
        {
            if (_controller != null)
            {
                _controller.Notify(UGCommand.HideAdvancedSearch, null, "");
            }
        }

        // Shows the internal help window with specified page.
        public void ShowHelp(string page)
        {
            try
            {
                Log(LogType.logInfo, "ShowHelp");
                string helpName = ProductManager.ReadResource("App/Help/HelpFile");
                if (helpName == "" || !File.Exists(helpName))
                {
                    // An empty resource is the normal case and isn't logged; only a named file
                    // that is missing gets logged.
                    if (helpName != "")
                    {
                        Log(LogType.logInfo, "Show help: File " + helpName + " not exists.");
                    }
                    helpName = ProductManager.ProductPath();
                    if (!helpName.EndsWith("\\"))
                    {
                        helpName = helpName + "\\";
                    }
                    string CHMname = ProductManager.InternalProductHandle + ".chm";
                    helpName = helpName + CHMname;
                }
                Log(LogType.logInfo, "Show help: " + page);
                // Help.ShowHelp with HelpNavigator.Topic opens the help file at the page given as
                // the topic.
                System.Windows.Forms.Help.ShowHelp(this, helpName, HelpNavigator.Topic, page);
            }
            catch (Exception e)
            {
                Log(LogType.logError, "ShowHelp Error: " + e.Message + " " + e.StackTrace);
            }
        }

        // Called when 'Help' menu item was clicked.
        private void mHelpContents_Click(object sender, System.EventArgs e)
        {
            try
            {
                Log(LogType.logInfo, "HelpContents");
                // The start page comes from the common resources, so the Contents item opens the
                // help file at that page.
                string page = LordaRio.Resources.Common.HelpStartPage;
                ShowHelp(page);
            }
            catch (Exception ex)
            {
                Log(LogType.logError, "mHelpContents_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        // Called when 'Help-Order' menu item was clicked.
        private void mHelpOrder_Click(object sender, System.EventArgs e)
        {
            try
            {
                Log(LogType.logInfo, "HelpOrder");
                // Process.Start with a URL opens it through the shell; a failure, such as no
                // registered handler, is caught and only logged.
                System.Diagnostics.Process.Start(ProductManager.OrderUrl);
            }
            catch (Exception ex)
            {
                Log(LogType.logError, "mHelpOrder_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        // Called when 'Help-Support' menu item was clicked.
        private void mHelpSupport_Click(object sender, System.EventArgs e)
        {
            try
            {
                Log(LogType.logInfo, "HelpSupport");
                System.Diagnostics.Process.Start(ProductManager.SupportUrl);
            }
            catch (Exception ex)
            {
                Log(LogType.logError, "mHelpSupport_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        // Called when 'Help-Website' menu item was clicked.
        private void mHelpWebsite_Click(object sender, System.EventArgs e)
        {
            try
            {
                Log(LogType.logInfo, "HelpWebsite");
                System.Diagnostics.Process.Start(ProductManager.ProductUrl);
            }
            catch (Exception ex)
            {
                Log(LogType.logError, "mHelpWebsite_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        // Called when 'License Manager' menu item was clicked.
        private void mHelpLM_Click(object sender, System.EventArgs e)
        {
            // The RMC authentication resource adds the RmcAuthentication flag to
            // ConnectionSettings; without it, only ConnectionSettings is passed.
            MainMode mode = ProductManager.CheckBooleanResource("Options/UseRMCAuthentication") ? MainMode.RmcAuthentication | MainMode.ConnectionSettings : MainMode.ConnectionSettings; 
            LaunchLicenseManager(mode);
        }

        // Shows the License Manager dialog.
        private void LaunchLicenseManager(MainMode mode)
        {
            try
            {
                Log(LogType.logInfo, "LaunchLicenseManager");
                bool isAx = ProductManager.ReadResource("App/FormTitle").Contains("Ixvomex");
                Logger.Log(LogType.logInfo, "Axbrand is  " + isAx.ToString(), false);

                if (!isAx)
                {
                    WizardMainForm wizardForm = new WizardMainForm(mode);
                    wizardForm.ShowDialog(this);

                    // The wizard can ask the application to quit, or report a changed license. A
                    // changed license clears the stored error, reloads the license and closes the
                    // form with the restart flag set, so the application is started again.
                    if (wizardForm.ShouldClose)
                    {
                        Close();
                    }
                    else
                    {
                        if (wizardForm.NeedReloadLicense)
                        {
                            LicenseError = KeyErrors.NoErrors;
                            InitializeLicense();
                            _restartApplicationAfterClose = true;
                            Close();
                        }
                    }
                }
                else
                {
                    WizardActivationPortal Form = new WizardActivationPortal();
                    Form.ShowDialog(this);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                MessageBox.Show("License Manager failed to load. LicenseManager.dll is missing", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Log(LogType.logError, "LaunchLicenseManager Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
    }
}
