/*
 * Restores stored user options into the controller and the menu check marks at startup, and keeps
 * those options in step with later menu clicks. It also manages the layout of the two side-by-side
 * workspaces, which the splitDBs splitter and the custom splitPanel drag handle divide.
 * LoadSettings reads stored values through ProductManager, writes them to _controller and calls
 * CheckInjectionMode and SetExportMode, which show or hide menu items and collapse or expand the
 * destination side. The encoding, deleted-item and time-zone handlers change _controller first,
 * and the deleted-item and time-zone handlers may reopen the current file through serviceButtons1
 * while a connection is live. The splitter and mouse handlers share _splitDbMouseXPosition,
 * _isSplitPanelMoving, _splitDbDistanceBeforeCollapse and _ctrlFocusBeforeSplitter, so their down,
 * move and up events build on each other in that order.
 */
namespace LordaRio.UI
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.Windows.Forms;
    using LordaRio.ServiceClasses;
    using LordaRio.UI;
    using LordaRio.UI.Common;
    using LordaRio.UI.UserControls;
    using Microsoft.API;

    /// <summary>
    /// Definition of a local user interface for control DB.
    /// </summary>
    public partial class DbMainForm
    {
        /// <summary>
        /// Loads the settings.
        /// </summary>
        private void LoadSettings()
        {
            // The fallback string passed for a missing key is "1"; PSTEncodingUnicode below uses
            // the same fallback pattern.
            mShowProgressDialog.Checked = ProductManager.ConvertResourceStringToBoolean(ProductManager.ReadResourceDefault("User/ShowProgressDialog", "1"));
            // Deleted-item options are restored only when CheckShowDeletedItemsMenu returns true;
            // otherwise _controller.ShowDeletedItems keeps whatever value it already had.
            if (CheckShowDeletedItemsMenu())
            {
                // The stored number is cast directly to ShowDeletedItemsMode, and the switch below
                // then normalises two of the modes.
                _controller.ShowDeletedItems = (UGController.ShowDeletedItemsMode)Convert.ToInt32(ProductManager.ReadResourceDefault("User/ShowDeletedItems", "0"));
                // None and DeletedOnly are not kept after loading: None becomes NonDeletedOnly and
                // DeletedOnly becomes Both, so a restart never begins in a deleted-only view or
                // with no mode. Any other value passes through unchanged.
                switch (_controller.ShowDeletedItems)
                {
                    case UGController.ShowDeletedItemsMode.None:
                        _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.NonDeletedOnly;
                        break;
                    case UGController.ShowDeletedItemsMode.DeletedOnly:
                        _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.Both;
                        break;
                }

                // The check marks follow the normalised mode, not the raw stored value.
                SetShowDeletedItemsMenuChecks(_controller.ShowDeletedItems);
            }

            // The time zone is restored from User/TimeZone by the same integer-to-enum cast. A
            // value that is neither Local nor Gmt leaves both menu items as they were, because
            // SetMenuTimeZoneChecks has no default branch.
            _controller.TimeZone = (UGController.TimeZones)Convert.ToInt32(ProductManager.ReadResourceDefault("User/TimeZone", "0"));
            SetMenuTimeZoneChecks(_controller.TimeZone);

            mExtendedLogPanel.Checked = ProductManager.CheckBooleanResource("User/ExtendedLogPanel");
            mShowNotificationPanel.Checked = ProductManager.CheckBooleanResource("User/ShowNotificationPanel");

            // PSTAnsi is set to the inverse of PSTUnicode, so exactly one encoding item is checked
            // after loading.
            PSTUnicode.Checked = ProductManager.ConvertResourceStringToBoolean(ProductManager.ReadResourceDefault("User/PSTEncodingUnicode", "1"));
            PSTAnsi.Checked = !PSTUnicode.Checked;

            // PstEncoding uses 2 for Unicode and 1 for ANSI, the same values PSTUnicode_Click and
            // PSTAnsi_Click assign.
            _controller.PstEncoding = PSTUnicode.Checked ? (byte)2 : (byte)1;

            int maxMessagesNumber;
            // The TryParse result is not checked. When parsing fails, maxMessagesNumber is 0, and
            // the next line treats that like any other non-positive value.
            Int32.TryParse(ProductManager.ReadResourceDefault("User/ItemsOnPage", "100"), out maxMessagesNumber);
            // Positive values are capped at _controller.MaxMessagesOnPage, and zero, negative or
            // unparsable values fall back to 100. For example, a stored "500" with a maximum of
            // 200 gives 200, and a stored "abc" gives 100.
            _controller.ItemsOnPage = maxMessagesNumber > 0 ? Math.Min(maxMessagesNumber, _controller.MaxMessagesOnPage) : 100;

            // CheckInjectionMode decides StandardExportMode and calls SetExportMode itself only if
            // it changed the mode. The SetExportMode call that follows makes sure the layout for
            // the restored mode is applied at least once.
            CheckInjectionMode();
            SetExportMode();

            // -1 means no saved choice: a missing key yields "-1", and a non-numeric value ends in
            // the empty catch, so mode stays -1.
            int mode = -1;
            try
            {
                mode = Convert.ToInt32(ProductManager.ReadResourceDefault("User/RestorePrefix", "-1"));
            }
            catch
            {
            }

            // The per-user prefix choice is used only when the menu item is shown and a value was
            // stored. Otherwise the product-level Options/RestorePrefixMode text is compared with
            // the controller's three mode strings.
            if (_controller.ShowRestorePrefixMenuItem && mode != -1)
            {
                _controller.RestorePrefixSelectedMenuItem = (RestorePrefixMod)mode;
            }
            else
            {
                // The text is lower-cased before the comparisons. If none of the three strings
                // matches, RestorePrefixSelectedMenuItem keeps its previous value.
                string resource = ProductManager.ReadResourceDefault("Options/RestorePrefixMode", "").ToLower();

                if (resource == _controller.RestorePrefixInjection)
                {
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.Injection;
                }
                else if (resource == _controller.RestorePrefixPst)
                {
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.Pst;
                }
                else if (resource == _controller.RestorePrefixBoth)
                {
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.Both;
                }
            }

            // The check marks are set after both branches, so they reflect whichever value the
            // choice above settled on.
            SetRestorePrefixMenuChecks(_controller.RestorePrefixSelectedMenuItem);

            CommonUtils.SavePasswordWhenConnecting = ProductManager.CheckBooleanResource("User/SavePassword");

            ReloadRecentFiles(string.Empty);

            // The update options item appears only when auto-updates are enabled for the product
            // and the update file exists.
            mUpdateOptions.Available = ProductManager.AutoUpdatesEnable && UiCommon.src.AutoUpdateCommonResources.UpdateFileExists;
            // "true" is the fallback for a missing key, so auto-update is on unless the user
            // stored otherwise; UpdateAutomatically below follows the same pattern.
            string stAutoUpdateEnable = "true";
            stAutoUpdateEnable = ProductManager.ReadResourceDefault("User/AutoUpdateEnable", stAutoUpdateEnable);
            _autoUpdateEnable = ProductManager.ConvertResourceStringToBoolean(stAutoUpdateEnable);
            ChangeUpdateMenusStates(false);
            string stUpdateAutomatically = "true";
            stUpdateAutomatically = ProductManager.ReadResourceDefault("User/UpdateAutomatically", stUpdateAutomatically);
            mUpdateAutomatically.CheckState = ProductManager.ConvertResourceStringToBoolean(stUpdateAutomatically) ? CheckState.Checked : CheckState.Unchecked;

            SetCheckForUpdateState();

            // The next three blocks share one pattern. When the product hides the menu, the
            // controller flag is forced to false. When the menu is shown, a stored user value
            // wins, and the sentinel "notset" means the user has made no choice yet.
            if (ProductManager.ShowIncompleteMessagesMenu)
            {
                string notset = "notset";
                string resource = ProductManager.ReadResourceDefault("User/ShowIncompleteMessages", "notset");

                bool showIncompleteMessages = false;

                // With no stored user choice, the product default
                // Options/ShowIncompleteMessagesByDefault decides both the menu checks and the
                // controller flag.
                if (resource == notset)
                {
                    showIncompleteMessages = ProductManager.CheckBooleanResource("Options/ShowIncompleteMessagesByDefault");
                    SetIncompleteMessagesChecks(showIncompleteMessages);
                }
                else
                {
                    showIncompleteMessages = ProductManager.ConvertResourceStringToBoolean(resource);
                    SetIncompleteMessagesChecks(showIncompleteMessages);
                }

                _controller.ShowIncompleteMessages = showIncompleteMessages;
            }
            else
            {
                _controller.ShowIncompleteMessages = false;
            }

            if (ProductManager.ShowSearchByAttachmentsMenu)
            {
                string searchByAttachmentsValue = ProductManager.ReadResourceDefault("User/SearchByAttachmentsEnabled", "notset");

                if (searchByAttachmentsValue != "notset")
                {
                    var searchByAttachmentsValueBool = ProductManager.ConvertResourceStringToBoolean(searchByAttachmentsValue);
                    mSearchByAttachments.Checked = searchByAttachmentsValueBool;
                    _controller.SearchByAttachmentsEnabled = searchByAttachmentsValueBool;
                }
                else
                {
                    // Without a user choice, the product default sets both the menu check and the
                    // controller flag to the same value.
                    mSearchByAttachments.Checked = ProductManager.SearchByAttachmentsMenuDefaultValue;
                    _controller.SearchByAttachmentsEnabled = ProductManager.SearchByAttachmentsMenuDefaultValue;
                }
            }
            else
            {
                _controller.SearchByAttachmentsEnabled = false;
            }

            if (ProductManager.ShowExtendedSearchMenu)
            {
                string extendedSearchValue = ProductManager.ReadResourceDefault("User/ExtendedSearchEnabled", "notset");

                // Unlike the two blocks above, a missing user value applies no product default.
                // mExtendedSearch.Checked and _controller.ExtendedSearchEnabled then keep their
                // current values.
                if (extendedSearchValue != "notset")
                {
                    var extendedSearchValueBool = ProductManager.ConvertResourceStringToBoolean(extendedSearchValue);
                    mExtendedSearch.Checked = extendedSearchValueBool;
                    _controller.ExtendedSearchEnabled = extendedSearchValueBool;
                }
            }
            else
            {
                _controller.ExtendedSearchEnabled = false;
            }

            // This runs after all the options are loaded, so the extended log is enabled only when
            // the restored check mark asks for it.
            if (mExtendedLogPanel.Checked)
            {
                Notification(UGCommand.EnableExtendedLog, true);
            }

            SetMenuItemsByProduct();
        }
        
        /// <summary>
        /// Decides whether exports use standard or direct mode and which related menu items are
        /// available. The mode text comes from Options/EsInjectionMode when either library pair is
        /// initialised and in use, otherwise from Options/SqlInjectionMode, with
        /// DirectInjectionModeAll as the fallback. Only DirectInjectionModeAll lets the user choose
        /// through mAllowConnections; DirectInjectionModeStandard forces standard mode, and any
        /// other text forces direct mode.
        /// </summary>
        private void CheckInjectionMode()
        {
            string injectionMode = DirectInjectionModeAll;

            // The previous mode is remembered so that SetExportMode reruns only when this method
            // actually flips StandardExportMode.
            bool exportModeBefore = _controller.StandardExportMode;

            // True when the EDB library is initialised and the ESR DLLs are used, or when the OLR
            // library is initialised and the OLR DLLs are used. It controls whether the
            // remove-folder warning, extended search and search-by-attachments items are
            // available.
            bool libModeLikeOldDiDbg = (UGController.IsEdbDllInited && UGController.UseEsrDlls) ||
                    (UGController.IsOlrDllInited && UGController.UseOlrDlls);

            if (libModeLikeOldDiDbg)
            {
                injectionMode = ProductManager.ReadResourceDefault("Options/EsInjectionMode", DirectInjectionModeAll);
            }
            else
            {
                injectionMode = ProductManager.ReadResourceDefault("Options/SqlInjectionMode", DirectInjectionModeAll);
            }

            if (injectionMode == DirectInjectionModeAll)
            {
                // Allow choosing between Standard and Direct.
                mAllowConnections.Checked = !(ProductManager.CheckBooleanResource("User/ExportMode"));
                // A set User/ExportMode means standard mode, so the allow-connections item is
                // checked for direct mode and StandardExportMode is the inverse of that check.
                _controller.StandardExportMode = !mAllowConnections.Checked;
                mShowRemoveFolderWarning.Available = libModeLikeOldDiDbg;
                mExtendedSearch.Available = ProductManager.ShowExtendedSearchMenu && libModeLikeOldDiDbg;
                mSearchByAttachments.Available = ProductManager.ShowSearchByAttachmentsMenu && libModeLikeOldDiDbg;
            }
            else
            {
                // Must use the mode specified.
                mAllowConnections.Available = false;

                // Any text other than DirectInjectionModeStandard, including unknown text, falls
                // through to the direct branch.
                if (injectionMode == DirectInjectionModeStandard)
                {
                    // Standard.
                    mShowMailboxMismatchWarning.Available = false;
                    mShowRemoveFolderWarning.Available = false;
                    mExtendedSearch.Available = false;
                    mSearchByAttachments.Available = ProductManager.ShowSearchByAttachmentsMenu && libModeLikeOldDiDbg;
                    _controller.StandardExportMode = true;
                }
                else
                {
                    // Direct.
                    _controller.StandardExportMode = false;
                    mShowRemoveFolderWarning.Available = libModeLikeOldDiDbg;
                    mExtendedSearch.Available = ProductManager.ShowExtendedSearchMenu && libModeLikeOldDiDbg;
                    mSearchByAttachments.Available = ProductManager.ShowSearchByAttachmentsMenu && libModeLikeOldDiDbg;
                }
            }

            // SetExportMode runs only on a real change, because LoadSettings applies the layout
            // itself right after this method returns.
            if (exportModeBefore != _controller.StandardExportMode)
            {
                SetExportMode();
            }

            // The resulting mode is logged to file only, which makes startup decisions traceable
            // without showing anything to the user.
            Log(LogType.FileOnly, "CheckInjectionMode. StandardExportMode: " + _controller.StandardExportMode.ToString());
        }

        /// <summary>
        /// Switches to PST Unicode mode.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void PSTUnicode_Click(object sender, EventArgs e)
        {
            try
            {
                // Clicking the item that is already checked does nothing. Otherwise the encoding
                // is set to 2 and the two check marks are swapped so that exactly one stays
                // checked. Exceptions are logged to both file and event log rather than left to
                // propagate from the menu click.
                if (PSTUnicode.Checked)
                {
                    return;
                }

                Log(LogType.FileOnly, "PSTUnicode");

                _controller.PstEncoding = 2;
                PSTUnicode.Checked = true;
                PSTAnsi.Checked = false;
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "PSTUnicode_Click_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Switches to PST Ansi mode.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void PSTAnsi_Click(object sender, EventArgs e)
        {
            try
            {
                // Mirrors PSTUnicode_Click with encoding value 1, keeping the two items mutually
                // exclusive.
                if (PSTAnsi.Checked)
                {
                    return;
                }

                Log(LogType.FileOnly, "PSTAnsi");

                _controller.PstEncoding = 1;
                PSTUnicode.Checked = false;
                PSTAnsi.Checked = true;
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "PSTAnsi_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Opens only not deleted items.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void mShowOnlyNonDeleted_Click(object sender, EventArgs e)
        {
            try
            {
                // The early return skips the reload prompt in SetShowDeletedItemsMod when the
                // requested mode is already active; the other two mode handlers do the same.
                if (_controller.ShowDeletedItems == UGController.ShowDeletedItemsMode.NonDeletedOnly)
                {
                    return;
                }

                SetShowDeletedItemsMod(UGController.ShowDeletedItemsMode.NonDeletedOnly);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "mShowOnlyNonDeleted_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Opens only deleted items.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void mShowOnlyDeleted_Click(object sender, EventArgs e)
        {
            try
            {
                if (_controller.ShowDeletedItems == UGController.ShowDeletedItemsMode.DeletedOnly)
                {
                    return;
                }

                SetShowDeletedItemsMod(UGController.ShowDeletedItemsMode.DeletedOnly);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "mShowOnlyDeleted_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Opens both deleted and not deleted items.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void mShowBoth_Click(object sender, EventArgs e)
        {
            try
            {
                if (_controller.ShowDeletedItems == UGController.ShowDeletedItemsMode.Both)
                {
                    return;
                }

                SetShowDeletedItemsMod(UGController.ShowDeletedItemsMode.Both);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "mShowBoth_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets show deleted items mode.
        /// </summary>
        /// <param name="mode">Target show deleted item mode.</param>
        private void SetShowDeletedItemsMod(UGController.ShowDeletedItemsMode mode)
        {
            // While connected, and unless parsing was cancelled, the file has to be reopened, so
            // the user is asked first. Otherwise only the controller value and the check marks
            // change.
            if (_controller.Client.IsConnected && !_controller.ParseCanceled)
            {
                if (_controller.ShowYesNoDialog(Resources.Dialogs.DeletedItemsDialogText,
                    Resources.Common.WarningDialogTitle, Icon, SystemIcons.Question, this) == DialogResult.No)
                {
                    return;
                }

                // Saved so that a failed reopen can put the previous mode back.
                UGController.ShowDeletedItemsMode oldMode = _controller.ShowDeletedItems;
                // This must be set before the parameters are built, because ShowDeletedItemsMode
                // below is read back from the controller.
                _controller.ShowDeletedItems = mode;

                // The reopen reuses the current file name and the last logs folder, with cache use
                // and network checking switched on.
                ServiceButtons.OpenFileParams param = new ServiceButtons.OpenFileParams
                {
                    FileName = _controller.FileName,
                    UseCache = true,
                    ShowDeletedItemsMode = _controller.ShowDeletedItems,
                    TimeZone = _controller.TimeZone,
                    CheckNetwork = true,
                    LogsPath = _controller.LastLogsFolderName
                };

                // If OpenFile returns false, the old mode is restored, so the check marks set
                // afterwards show the mode that is actually in effect.
                if (!serviceButtons1.OpenFile(param))
                {
                    _controller.ShowDeletedItems = oldMode;
                }

                SetShowDeletedItemsMenuChecks(_controller.ShowDeletedItems);
            }
            else
            {
                _controller.ShowDeletedItems = mode;
                SetShowDeletedItemsMenuChecks(_controller.ShowDeletedItems);
            }
        }

        /// <summary>
        /// Switches to local time zone.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void mTimeLocal_Click(object sender, EventArgs e)
        {
            try
            {
                if (_controller.TimeZone == UGController.TimeZones.Local)
                {
                    return;
                }

                SetControllerTimeZone(UGController.TimeZones.Local);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "mTimeLocal_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Switches to GMT time zone.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void mTimeGmt_Click(object sender, EventArgs e)
        {
            try
            {
                if (_controller.TimeZone == UGController.TimeZones.Gmt)
                {
                    return;
                }

                SetControllerTimeZone(UGController.TimeZones.Gmt);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "mTimeGmt_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sets time zone.
        /// </summary>
        /// <param name="timeZone">Target time zone.</param>
        private void SetControllerTimeZone(UGController.TimeZones timeZone)
        {
            // The reopen prompt appears only when connected, when parsing was not cancelled and
            // when the SQL library is not initialised. In every other case the time zone is just
            // switched, with no prompt and no reopen.
            if (_controller.Client.IsConnected && !_controller.ParseCanceled && !UGController.IsSqlDllInited)
            {
                if (_controller.ShowYesNoDialog(ProductManager.ReadResource("App/Strings/DialogForms/TimeZoneSwitchWarning"),
                    Resources.Common.WarningDialogTitle, Icon, SystemIcons.Question, this) == DialogResult.No)
                {
                    return;
                }

                _controller.TimeZone = timeZone;
                // SetInjectorsTimeZone receives true for Local and false for Gmt.
                _controller.SetInjectorsTimeZone(_controller.TimeZone == UGController.TimeZones.Local);
                SetMenuTimeZoneChecks(timeZone);

                // The reopen comes after the controller and the injectors have been updated, so it
                // runs with the new time zone already set.
                serviceButtons1.OpenFile(_controller.FileName, true, _controller.LastLogsFolderName);
            }
            else
            {
                _controller.TimeZone = timeZone;
                _controller.SetInjectorsTimeZone(_controller.TimeZone == UGController.TimeZones.Local);
                SetMenuTimeZoneChecks(timeZone);
            }
        }

        /// <summary>
        /// Sets menu time zone checks.
        /// </summary>
        /// <param name="timeZone">Target time zone.</param>
        private void SetMenuTimeZoneChecks(UGController.TimeZones timeZone)
        {
            // Keeps the two time-zone items mutually exclusive; a value that is neither Local nor
            // Gmt changes nothing.
            switch (timeZone)
            {
                case UGController.TimeZones.Local:
                    {
                        mTimeLocal.Checked = true;
                        mTimeGmt.Checked = false;
                        break;
                    }

                case UGController.TimeZones.Gmt:
                    {
                        mTimeGmt.Checked = true;
                        mTimeLocal.Checked = false;
                        break;
                    }
            }
        }

        /// <summary>
        /// Sets splitDBs.Panel1MinSize to the main tree panel's width plus two splitter widths plus
        /// the drag handle's width, so the left side cannot be squeezed past its tree. For example,
        /// a 250px tree, a 4px splitter and an 8px handle give 266. splitPanel_MouseMove also calls
        /// this handler, with a null sender and the new distance in SplitX.
        /// </summary>
        private void splitDBs_SplitterMoving(object sender, SplitterCancelEventArgs e)
        {
            splitDBs.Panel1MinSize = workspaceMain.TreeSplitter.Panel1.Width +
                2 * workspaceMain.TreeSplitter.SplitterWidth + splitPanel.Width;

            serviceButtons1.Notification(UGCommand.SplitterMoving, e.SplitX);
            ChangeShowConnectionButtonLocation(workspaceDestination.TreeSplitter.SplitterDistance);
        }

        private void splitDBs_SplitterMoved(object sender, SplitterEventArgs e)
        {
            // When the destination's list panel is collapsed, the tree panel is stretched to the
            // full width of splitDBs.Panel2 so that the tree fills the right side.
            if (workspaceDestination.TreeSplitter.Panel2Collapsed)
            {
                if (workspaceDestination.TreeSplitter.Panel1.Width != splitDBs.Panel2.Width)
                {
                    workspaceDestination.TreeSplitter.SplitterDistance = splitDBs.Panel2.Width;
                }
            }

            ChangeShowConnectionButtonLocation(workspaceDestination.TreeSplitter.SplitterDistance);
        }

        private void splitDBs_SizeChanged(object sender, EventArgs e)
        {
            // After a resize, the toolbar receives the current SplitDBsSplitterDistance, because
            // the event carries no split position.
            serviceButtons1.Notification(UGCommand.SplitterMoving, SplitDBsSplitterDistance);
            ChangeShowConnectionButtonLocation(workspaceDestination.TreeSplitter.SplitterDistance);
        }

        private void splitPanel_LocationChanged(object sender, EventArgs e)
        {
            // Keeps borderPanel horizontally aligned with splitPanel and places it two pixels
            // above the bottom edge of serviceButtons1.
            borderPanel.Location = new Point(splitPanel.Location.X, serviceButtons1.Size.Height - 2);
        }

        private void saveToES_Click(object sender, EventArgs e)
        {
            serviceButtons1.SaveToEs();
        }

        private void openES_SelectItemClicked(object sender, EventArgs e)
        {
            // The item's Tag holds the ConnectInfo whose MainSourceNode is selected in the
            // destination tree. Focus then moves to that tree.
            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
            _controller.Notify(UGCommand.SelectNode, ((ConnectInfo)menuItem.Tag).MainSourceNode, ControlOwned.Destination.ToString());
            _controller.Notify(UGCommand.FocusTree, null, ControlOwned.Destination.ToString());
        }

        private void openES_DisconnectItemClicked(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;

            // Items whose Tag is null or not a ConnectInfo are ignored.
            if (menuItem.Tag == null)
            {
                return;
            }

            if (menuItem.Tag is ConnectInfo)
            {
                ConnectInfo connectionInfo = (ConnectInfo)menuItem.Tag;
                DisconnectConnection(connectionInfo);
            }
        }

        private void openES_RefreshItemClicked(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
            _controller.Notify(UGCommand.RefreshMailbox, ((ConnectInfo)menuItem.Tag).MainSourceNode, ControlOwned.Destination.ToString());
        }

        private void openConnection_ConnectItemClicked(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
            // Saved-connection commands pass their ConnectInfo with an empty target string rather
            // than the destination name the commands above use.
            _controller.Notify(UGCommand.ConnectToSavedConnection, (ConnectInfo)menuItem.Tag, string.Empty);
        }

        private void openConnection_RemoveItemClicked(object sender, EventArgs e)
        {
            ToolStripMenuItem menuItem = (ToolStripMenuItem)sender;
            _controller.Notify(UGCommand.RemoveSavedConnection, (ConnectInfo)menuItem.Tag, string.Empty);
        }

        private void mAttachToEs_Click(object sender, EventArgs e)
        {
            serviceButtons1.OpenEs();
        }

        private void mCreateMailbox_Click(object sender, EventArgs e)
        {
            serviceButtons1.CreateMailbox();
        }

        private void mAttachToO365_Click(object sender, EventArgs e)
        {
            serviceButtons1.OpenO365();
        }

        private void cbShowConnectionItemList_CheckedChanged(object sender, EventArgs e)
        {
            OnShowConnectionItemListCheckedChanged();
        }

        /// <summary>
        /// Shows or hides the connection item list, which is Panel2 of the destination tree
        /// splitter, while keeping the destination tree the same width. Showing it restores
        /// splitDBs to the distance saved at the last hide, or to half the form width the first
        /// time, and then corrects any drift in the tree width. Hiding it saves that distance and
        /// moves splitDBs so the right side is exactly the tree's width.
        /// </summary>
        private void OnShowConnectionItemListCheckedChanged()
        {
            try
            {
                // Nothing happens while the checkbox is hidden or disabled, so check changes made
                // in that state do not move any splitter.
                if (!cbShowConnectionItemList.Visible ||
                    !cbShowConnectionItemList.Enabled)
                {
                    return;
                }

                // The current tree width is the target width in both branches.
                int distBefore = workspaceDestination.TreeSplitter.Panel1.Width;

                if (cbShowConnectionItemList.Checked)
                {
                    workspaceDestination.TreeSplitter.Panel2Collapsed = false;

                    // A positive saved distance means the list was hidden earlier; zero means no
                    // hide has happened yet.
                    if (_splitDbDistanceBeforeCollapse > 0)
                    {
                        splitDBs.SplitterDistance = _splitDbDistanceBeforeCollapse;
                    }
                    else
                    {
                        // If first collapse then splitting in half
                        splitDBs.SplitterDistance = Size.Width / 2;
                    }

                    workspaceDestination.TreeSplitter.SplitterDistance = distBefore;

                    // When collapsing panel 2 it moves right area to left page side
                    // so we must compensate that movement by moving splitter in the same proportion
                    int dx = distBefore - workspaceDestination.TreeSplitter.SplitterDistance;
                    // For example, if the tree was 300 wide and the splitter now reports 280, dx
                    // is 20: splitDBs moves 20 to the left and the tree distance is set back to
                    // 300. A dx of zero or less is left alone.
                    if (dx > 0)
                    {
                        splitDBs.SplitterDistance -= dx;
                        workspaceDestination.TreeSplitter.SplitterDistance = distBefore;
                    }

                    ChangeShowConnectionButtonLocation(workspaceDestination.TreeSplitter.SplitterDistance);

                    workspaceDestination.SetPreviewSplitterSize();
                    // Only on the first show does the destination preview splitter copy the main
                    // workspace's preview split; later shows keep their own value.
                    if (_firstShowingConnections)
                    {
                        workspaceDestination.PreviewSplitter.SplitterDistance =
                            workspaceMain.PreviewSplitter.SplitterDistance;
                        _firstShowingConnections = false;
                    }

                    // The destination's current node is reloaded now that its list panel is
                    // visible again.
                    _controller.Notify(UGCommand.ReloadCurrentNodeData, null, ControlOwned.Destination.ToString());
                }
                else
                {
                    // The distance is saved before the splitter moves, so the next show can
                    // restore it.
                    _splitDbDistanceBeforeCollapse = splitDBs.SplitterDistance;
                    // For example, a 1200px splitDBs with a 300px tree gives a distance of 900,
                    // which leaves exactly the tree's width on the right.
                    splitDBs.SplitterDistance = splitDBs.Size.Width - distBefore;
                    workspaceDestination.TreeSplitter.Panel2Collapsed = true;

                    // The connection button is positioned for a zero tree distance while the list
                    // is hidden.
                    ChangeShowConnectionButtonLocation(0);
                }

                // Both branches end by telling the toolbar the new split so that its controls
                // follow the moved splitter.
                serviceButtons1.Notification(UGCommand.SplitterMoving, SplitDBsSplitterDistance);

                workspaceDestination.TreeControl.Focus();
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "OnShowConnectionItemListCheckedChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        void CancelSaveToEs()
        {
            serviceButtons1.CancelSaveToEs();
        }

        private void splitDBs_MouseDown(object sender, MouseEventArgs e)
        {
            try
            {
                // Remembers the control that had focus before the splitter was grabbed, so that
                // MouseUp can give focus back to it.
                _ctrlFocusBeforeSplitter = GetFocused(this.Controls);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "splitDBs_MouseDown Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void splitDBs_MouseUp(object sender, MouseEventArgs e)
        {
            try
            {
                if (_ctrlFocusBeforeSplitter != null)
                {
                    _ctrlFocusBeforeSplitter.Focus();

                    // If splitDBs is still focused after the remembered control's Focus call,
                    // focus moves on to that control's parent instead.
                    if (splitDBs.Focused && _ctrlFocusBeforeSplitter.Parent != null)
                    {
                        _ctrlFocusBeforeSplitter.Parent.Focus();
                    }

                    // Cleared so that a later MouseUp without a matching MouseDown or Enter does
                    // nothing.
                    _ctrlFocusBeforeSplitter = null;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "splitDBs_MouseUp Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void splitDBs_Enter(object sender, EventArgs e)
        {
            try
            {
                // Stores the sender when the splitter itself gains focus. If MouseUp later
                // refocuses splitDBs, the focus check there passes focus on to its parent.
                _ctrlFocusBeforeSplitter = (Control)sender;
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "splitDBs_Enter_Enter Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void mShowMailboxMismatchWarning_Click(object sender, EventArgs e)
        {
            // The menu check and the controller flag are toggled together so that they always
            // match; mShowRemoveFolderWarning_Click works the same way.
            if (mShowMailboxMismatchWarning.Checked)
            {
                mShowMailboxMismatchWarning.Checked = false;
                _controller.ShowMailboxMismatchWarning = false;
            }
            else
            {
                mShowMailboxMismatchWarning.Checked = true;
                _controller.ShowMailboxMismatchWarning = true;
            }
        }

        private void mShowRemoveFolderWarning_Click(object sender, EventArgs e)
        {
            if (mShowRemoveFolderWarning.Checked)
            {
                mShowRemoveFolderWarning.Checked = false;
                _controller.ShowRemoveFolderWarning = false;
            }
            else
            {
                mShowRemoveFolderWarning.Checked = true;
                _controller.ShowRemoveFolderWarning = true;
            }
        }

        /// <summary>
        /// Toggles between direct and standard export mode.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Contains event data.</param>
        private void mAllowConnections_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.FileOnly, "mAllowConnections click. Previous check state: " + mAllowConnections.Checked.ToString());

                mAllowConnections.Checked = !mAllowConnections.Checked;
                // The stored ExportMode is 1 when the item ends up unchecked (standard mode) and 0
                // when it is checked (direct mode), the inversion CheckInjectionMode applies when
                // it reads the value back.
                ProductManager.SetUserResource("ExportMode", string.Format("{0}", Convert.ToInt32(!mAllowConnections.Checked)));
                _controller.StandardExportMode = !mAllowConnections.Checked;

                SetExportMode();
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "mAllowConnections_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void standardSaveToES_Click(object sender, EventArgs e)
        {
            serviceButtons1.StandardSaveToEs();
        }

        void CancelStandardSaveToEs()
        {
            serviceButtons1.CancelStandardSaveToEs();
        }

        /// <summary>
        /// Applies StandardExportMode to the layout. Standard mode collapses Panel2 of splitDBs,
        /// hides the drag handle and border, and hides the new-connection and save items. Direct
        /// mode shows the handle and those items again and expands Panel2. Afterwards the toolbar
        /// is told to reposition its controls, take the current split and refresh its open button.
        /// </summary>
        private void SetExportMode()
        {
            serviceButtons1.SetExportMode(_controller);

            Log(LogType.FileOnly, "SetExportMode. StandardExportMode: " + _controller.StandardExportMode.ToString());

            if (_controller.StandardExportMode)
            {
                mShowMailboxMismatchWarning.Enabled = false;
                mShowRemoveFolderWarning.Enabled = false;
                mNewConnection.Available = false;

                saveToES.Available = false;

                // Preview tabs are resized for the new mode before the handle is hidden or shown
                // and the panel is collapsed or expanded.
                ResizeMainSplitterPanel2();
                splitPanel.Visible = false;
                borderPanel.Visible = false;

                splitDBs.Panel2Collapsed = true;
            }
            else
            {
                mShowMailboxMismatchWarning.Enabled = true;
                mShowRemoveFolderWarning.Enabled = true;
                mNewConnection.Available = true;

                saveToES.Available = true;

                ResizeMainSplitterPanel2();
                splitPanel.Visible = true;

                splitDBs.Panel2Collapsed = false;
            }

            // The main tab is resized after the collapse state changes, so it measures the final
            // layout.
            SetMainTabSize();

            serviceButtons1.UpdateControlsPosition(_controller);
            serviceButtons1.Notification(UGCommand.SplitterMoving, SplitDBsSplitterDistance);
            serviceButtons1.UpdateOpenButtonState(_controller);
        }

        private void ResizeMainSplitterPanel2()
        {
            int indexPage = GetActivePageIndex();
            // Only pages after index 1 are adjusted. On those, each control of exact type
            // UGPreviewTab on the selected tab is resized, and subclasses are not matched by this
            // type comparison.
            if (indexPage > 1)
            {
                TabPage tabPage = MainTabControl.SelectedTab;

                if (tabPage == null)
                {
                    return;
                }

                foreach (Control c in tabPage.Controls)
                {
                    if (c.GetType() == typeof(UGPreviewTab))
                    {
                        SetItemPreviewTabSize((UGPreviewTab)c);
                    }
                }
            }
        }

        private void SetItemPreviewTabSize(UGPreviewTab previewTab)
        {
            if (_controller.StandardExportMode)
            {
                previewTab.Dock = DockStyle.Fill;
            }
            else
            {
                previewTab.Location = new Point(0, 0);
                previewTab.Dock = DockStyle.Fill;

                // In direct mode the preview is narrowed by the handle's width minus one pixel;
                // for example, 800 wide with an 8px handle becomes 793.
                previewTab.Size = new Size(previewTab.Size.Width - splitPanel.Size.Width + 1, previewTab.Size.Height);
                previewTab.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom)
                    | AnchorStyles.Left)
                    | AnchorStyles.Right;
            }
        }

        private void mCancelOperation_Click(object sender, EventArgs args)
        {
            CancelCurrentOperation();
        }

        private void CancelCurrentOperation()
        {
            // Dispatches on _currentCancelOperation to the matching cancel routine; any other
            // value does nothing.
            if (_currentCancelOperation == UGMenuItems.CancelOpenFile)
            {
                CancelOpenFile();
            }
            else if (_currentCancelOperation == UGMenuItems.CancelSaveFile)
            {
                CancelSaveFile();
            }
            else if (_currentCancelOperation == UGMenuItems.CancelSaveToEs)
            {
                CancelSaveToEs();
            }
            else if (_currentCancelOperation == UGMenuItems.CancelStandardSaveToEs)
            {
                CancelStandardSaveToEs();
            }
        }

        private void ESSplitter_Panel1SizeChanged(object sender, EventArgs e)
        {
            try
            {
                // splitDBs.Panel2MinSize follows the destination tree. With the list collapsed it
                // is the tree panel's minimum size; otherwise it is the tree's current width plus
                // the splitter width, so splitDBs cannot be dragged into the visible tree.
                if (workspaceDestination.TreeSplitter.Panel2Collapsed)
                {
                    splitDBs.Panel2MinSize = workspaceDestination.TreeSplitter.Panel1MinSize;
                }
                else
                {
                    splitDBs.Panel2MinSize = workspaceDestination.TreeSplitter.Panel1.Width +
                        workspaceDestination.TreeSplitter.SplitterWidth;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "ESSplitter_SplitterMoving Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void splitPanel_MouseMove(object sender, MouseEventArgs e)
        {
            // Drags splitDBs by hand through the splitPanel handle. It moves only while the left
            // button is held, after MouseDown has set _isSplitPanelMoving, and while splitDBs is
            // not fixed.
            if (e.Button != MouseButtons.Left || splitDBs.IsSplitterFixed || !_isSplitPanelMoving)
            {
                return;
            }

            try
            {
                // Cursor X in form client coordinates, the same coordinate space MouseDown used
                // for _splitDbMouseXPosition.
                int mouseX = PointToClient(Win32.GetCursorPosition()).X;

                // magic. Skip unnecessary first step
                if ((mouseX < splitPanel.Location.X && mouseX - _splitDbMouseXPosition > 0)
                    || (mouseX > splitPanel.Location.X + splitPanel.Width && mouseX - _splitDbMouseXPosition < 0))
                {
                    // When the cursor is left of the handle but moving right, or right of it but
                    // moving left, only the position is recorded. For example, with the handle at
                    // 400, a last X of 380 and a current X of 390, nothing moves.
                    _splitDbMouseXPosition = mouseX;
                    return;
                }

                // IsSplitterFixed is set during the move so that splitPanel_Paint and repeated
                // moves skip their work. It is cleared afterwards, in the catch block as well.
                splitDBs.IsSplitterFixed = true;

                int dx = mouseX - _splitDbMouseXPosition;

                // calculating max leftist
                if (splitDBs.SplitterDistance + dx > 0)
                {
                    // For example, a distance of 500 with a dx of -30 gives 470, while a distance
                    // of 20 with a dx of -30 would go negative and is clamped to 0.
                    splitDBs.SplitterDistance += dx;
                }
                else
                {
                    splitDBs.SplitterDistance = 0;
                }

                // Reuses the SplitterMoving handler to update the minimum size, the toolbar and
                // the connection button, with SplitX carrying the new distance.
                splitDBs_SplitterMoving(null, new SplitterCancelEventArgs(0, 0, splitDBs.SplitterDistance, 0));

                // Updated only after a real move, so the next dx is measured from this position.
                _splitDbMouseXPosition = mouseX;
                splitDBs.IsSplitterFixed = false;

                // refreshing for repainting all controls instead of paintbrush on the left
                serviceButtons1.Refresh();
                splitDBs.Refresh();
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "splitPanel_MouseMove Error: " + ex.Message + " " + ex.StackTrace);
                splitDBs.IsSplitterFixed = false;
            }
        }

        private void splitPanel_MouseUp(object sender, MouseEventArgs e)
        {
            // Ends the drag; later MouseMove events are ignored until the next left-button
            // MouseDown.
            _isSplitPanelMoving = false;
        }

        private void splitPanel_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button.Equals(MouseButtons.Left))
            {
                // The starting point from which MouseMove computes dx.
                _splitDbMouseXPosition = PointToClient(Win32.GetCursorPosition()).X;
                _isSplitPanelMoving = true;
            }
        }

        private void splitPanel_Paint(object sender, PaintEventArgs e)
        {
            // Draws three short vertical grip lines three pixels apart on the handle, and skips
            // drawing while a drag move is in progress.
            if (splitDBs.IsSplitterFixed)
            {
                return;
            }

            // calculating center points
            int center = splitPanel.Width / 2 + 2;
            // For example, a handle 10px wide gives a center of 7, with lines at 4, 7 and 10.
            int l = center - 3;
            int r = center + 3;

            // calculating line length
            int lineHeight = splitPanel.Height / 13;

            // calculating top upper point
            int topDelta = (workspaceMain.Height / 2 - lineHeight / 2) + (splitPanel.Height - workspaceMain.Height);

            // Each line is a thirteenth of the handle's height and is centred on workspaceMain,
            // shifted down by how much taller the handle is than workspaceMain. For example, a
            // 650px handle and a 600px workspace give a length of 50 and a top of 275 + 50 = 325.
            using (Pen p = new Pen(SystemColors.ControlDark, 1))
            {
                e.Graphics.DrawLine(p, l, topDelta, l, topDelta + lineHeight);
                e.Graphics.DrawLine(p, center, topDelta, center, topDelta + lineHeight);
                e.Graphics.DrawLine(p, r, topDelta, r, topDelta + lineHeight);
            }
        }

        private void MainFrame_Load(object sender, EventArgs e)
        {
            try
            {
                // At load, serviceButtons1 receives the splitter's X position and its current
                // distance so that its controls line up with the split from the start.
                serviceButtons1.SplitDBsLocationX = splitDBs.Location.X;
                serviceButtons1.SetControlsMargin(_controller, splitDBs.SplitterDistance);
                serviceButtons1.Refresh();
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndEvent, "Load Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
    }
}
