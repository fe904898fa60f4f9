/*
 * Handles work on the main window after it first appears and manages the saved and live connection
 * menus. After showing, the form notifies the controller, may open the file-search dialog, and
 * updates the update menu after checking for an external updater process, whose exit later resets
 * the shared flag again. Recent connections are written and read through XmlManager. Each parsed
 * entry becomes a ConnectInfo with FromFile set, and the menu counters use that flag to tell saved
 * entries from live ones. The rest covers the restore-prefix and deleted-items options, tab sizing
 * that pushes tab borders outside their panels, and helpers that pick the focused workspace
 * controls on the UI thread.
 */
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using UiCommon.src;
using AsyncClient.DataTypes.Enums;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using System.Xml;
using System.Xml.Serialization;
using AsyncClient.DataTypes.Full;

namespace LordaRio.UI
{
    public partial class DbMainForm : Form, LordaRio.UI.UserControls.IContainer, IMessageFilter, IAutoUpdateMainForm
    {        
        /// <summary>
        /// Runs when the form is first shown. All steps share one try block, so an exception in an
        /// early step skips every later step and is only logged.
        /// </summary>
        private void MainFrame_Shown(object sender, EventArgs e)
        {
            try
            {
                // The panels finish their start (reopening the last file or offering the open
                // dialog) once the window is up and the controller is known to it.
                _controller.Notify(UGCommand.ControllerInitialized);
                // The search form is offered only when startup requested it and file opening is
                // not disabled. Passing true lets a newly created form load the selected drives.
                if (UGStartup.ShowSearchEdbForm && !Program.IsFileOpenDisabled)
                {
                    ShowSearchEdbForm(true);
                }
                // The updater checks run before SetCheckForUpdateState, so the menu state is set
                // after HasUpdateProcess and UpdateFormHandle are refreshed. updateProcess_Exited
                // uses the same order when the updater ends.
                CheckExistingUpdateProcess();
                SetUpdateFormOwner();
                CheckUpdaterExitCode();
                SetCheckForUpdateState();
                // The debug-log prompt appears only while the extended-log menu item is checked.
                if (mExtendedLogPanel.Checked)
                {
                    ShowDebugLogWarning();
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "Shown Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// The stored flag is a resource string. When it reads as true, the prompt is skipped
        /// entirely. Answering No turns extended logging off and stores "0", so the prompt returns
        /// if logging is enabled again, even when "don't show again" was ticked. Any other answer
        /// keeps logging on, and "1" is stored only when the user ticked "don't show again".
        /// </summary>
        private void ShowDebugLogWarning()
        {
            bool skipConfirm = ProductManager.ConvertResourceStringToBoolean(ProductManager.DontShowDebugWarning);
            if (!skipConfirm)
            {
                string caption = ProductManager.ReadResource("App/Strings/DebugLog/Title");
                string debugMsg = ProductManager.ReadResource("App/Strings/DebugLog/Warning");
                // ReadResource returns the "[NORESOURCE]" marker when a text is missing, so
                // built-in English texts take its place.
                if (caption.Equals("[NORESOURCE]")) caption = "LordaRio";
                if (debugMsg.Equals("[NORESOURCE]")) debugMsg = "Debug logging is enabled.\nIt saves additional diagnostics data but might affect performance.\n\nDo you want to keep it enabled?";
                UserChoose result = CustomMessageForm.ShowMessage(caption, debugMsg);
                if (result.result == DialogResult.No)
                {
                    Notification(UGCommand.EnableExtendedLog, false, "");
                    ProductManager.DontShowDebugWarning = "0";
                }
                else
                {
                    if(result.dont_show_msg_again) {
                        ProductManager.DontShowDebugWarning = "1";
                    }
                }
            }
        }
        /// <summary>
        /// Looks for an updater that is already running, by matching the update file name without
        /// its extension; for example "Setup.exe" is searched as "Setup". The search runs only
        /// while no updater window handle is known and the flag is not yet set.
        /// </summary>
        private void CheckExistingUpdateProcess()
        {
            try
            {
                //If update form is not handled and there is no existing update process start checking update process
                if (AutoUpdateCommonResources.UpdateFormHandle == IntPtr.Zero && !AutoUpdateCommonResources.HasUpdateProcess)
                {
                    //Get processes with update app name
                    Process[] processList = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(AutoUpdateCommonResources.UpdateFileName));
                    // Only the first matching process is tracked. Any others are ignored.
                    if (processList.Length > 0)
                    {
                        // EnableRaisingEvents must be set, or the Exited handler attached below
                        // would never be raised.
                        Process updateProcess = processList[0];
                        //If an update process exists set is as an existing process
                        updateProcess.EnableRaisingEvents = true;
                        // The shared flag is set before the handler is attached. A later call
                        // therefore skips the search while this process is tracked.
                        AutoUpdateCommonResources.HasUpdateProcess = true;
                        updateProcess.Exited += updateProcess_Exited;
                        //Set update process's handle if it has a visible form.
                        if (updateProcess.MainWindowHandle != IntPtr.Zero)
                        {
                            // MainWindowHandle is zero when the process has no visible main
                            // window. In that case UpdateFormHandle stays unset.
                            AutoUpdateCommonResources.UpdateFormHandle = updateProcess.MainWindowHandle;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CheckExistingUpdatesProcess Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Raised by the tracked updater process when it ends. It clears the shared flag first, so
        /// that SetCheckForUpdateState sees no running update.
        /// </summary>
        private void updateProcess_Exited(object sender, EventArgs e)
        {
            try
            {
                //Reset the flag if update process exited
                AutoUpdateCommonResources.HasUpdateProcess = false;                
                //Update check for update menu
                SetCheckForUpdateState();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "updateProcess_Exited Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds the values to persist and hands them to XmlManager, together with
        /// MaxSavedConnections as the cap on stored entries. The username is blank when the current
        /// Windows account is used. The plain password is passed only when the save-password option
        /// is on and one was entered. The mailbox owner is passed only with impersonation. Failures
        /// are logged, so the connection simply isn't saved.
        /// </summary>
        private void SaveConnection(ConnectInfo ci)
        {
            try
            {
                string menuText = ci.MenuItemText;
                string host = ci.Host;
                string username = "";
                if (!ci.UseCurrentUserCredential)
                    username = ci.Username; // do not save username if using current Windows user account credential
                string password = "";
                if (CommonUtils.SavePasswordWhenConnecting && !string.IsNullOrEmpty(ci.Password))
                    password = ci.Password;
                string mailboxOwner = "";
                if (ci.UseImpersonation)
                {
                    mailboxOwner = ci.SourceName;
                }
                XmlManager.SaveConnection(menuText, host, MaxSavedConnections, ci.InjectionType, username, password, mailboxOwner, ci.EncryptedPassword, ci.UseImpersonation);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "SaveESConnection Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Parses the XML again on every call. It returns false when nothing is saved or parsing
        /// failed, because GetRecentConnections returns null in both cases.
        /// </summary>
        private bool HasSavedConnections(InjectionTypes type)
        {
            List<ConnectInfo> connectList = GetRecentConnections();
            if (connectList == null)
                return false;
            foreach (ConnectInfo ci in connectList)
            {
                if (ci.InjectionType == type)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Reads the user's Connections node into ConnectInfo objects. It returns null when the
        /// node is missing, has no children, or any exception occurs; otherwise it returns a list
        /// that may be empty. For example, a child with ID="Srv1" and Host text "db01" yields
        /// MenuItemText "Srv1", Host "db01" and FromFile true.
        /// </summary>
        private List<ConnectInfo> GetRecentConnections()
        {
            try
            {
                XmlNode connections = XmlManager.GetUserNode("Connections");
                if (connections == null || connections.ChildNodes.Count == 0)
                    return null;
                List<ConnectInfo> connectList = new List<ConnectInfo>();
                foreach (XmlNode node in connections.ChildNodes)
                {
                    // GetConnectionType maps the element name to a connection type through the ref
                    // argument. Unknown names return false and the node is skipped.
                    InjectionTypes type = default(InjectionTypes);
                    // Validate the structure of the node before trying to acces its child nodes
                    if (!XmlManager.GetConnectionType(node.Name, ref type) || node.ChildNodes.Count == 0 ||
                        node.Attributes.Count != 1 || node.Attributes[0].Name != "ID" || string.IsNullOrEmpty(node.Attributes[0].Value))
                        continue;
                    // FromFile marks the entry as saved rather than live. GetConnectedSourcesCnt,
                    // SavedSourcesCnt and HasSameConnection all rely on this flag.
                    ConnectInfo ci = new ConnectInfo() { FromFile = true, MenuItemText = node.Attributes[0].Value, InjectionType = type };
                    XmlNode hostNode = node.SelectSingleNode("Host");
                    // Requiring exactly one child node ensures that ChildNodes[0] holds the whole
                    // text. Entries without such a Host are never added to the list.
                    if (hostNode != null && hostNode.ChildNodes.Count == 1 && !string.IsNullOrEmpty(hostNode.InnerText))
                    {
                        ci.Host = hostNode.ChildNodes[0].Value;
                        // The Office 365 host is matched case-insensitively and sets
                        // KeepDomainInUsername.
                        if (string.Equals(ci.Host, "outlook.office365.com", StringComparison.OrdinalIgnoreCase))
                        {
                            ci.KeepDomainInUsername = true;
                        }
                        XmlNode usernameNode = node.SelectSingleNode("UserName");
                        if (usernameNode != null && !string.IsNullOrEmpty(usernameNode.InnerText) && usernameNode.ChildNodes.Count == 1)
                        {
                            ci.Username = usernameNode.ChildNodes[0].Value;
                        }
                        XmlNode passwordNode = node.SelectSingleNode("Password");
                        if (passwordNode != null && !string.IsNullOrEmpty(passwordNode.InnerText) && passwordNode.ChildNodes.Count == 1)
                        {
                            // HasSameConnection later decrypts this value with CommonUtils.Decrypt
                            // to compare it against a typed password.
                            ci.EncryptedPassword = passwordNode.ChildNodes[0].Value; // encrypted password is stored
                        }
                        XmlNode sourceNode = node.SelectSingleNode("MailboxOwnerAddress");
                        if (sourceNode != null && !string.IsNullOrEmpty(sourceNode.InnerText) && sourceNode.ChildNodes.Count == 1)
                        {
                            ci.SourceName = sourceNode.ChildNodes[0].Value;
                        }
                        XmlNode useImpersonationNode = node.SelectSingleNode("UseImpersonation");
                        if (useImpersonationNode != null && !string.IsNullOrEmpty(useImpersonationNode.InnerText) && useImpersonationNode.ChildNodes.Count == 1)
                        {
                            // Convert.ToBoolean accepts only "True" or "False", in any case. Any
                            // other text throws FormatException, which the catch below turns into
                            // a null result for the whole list.
                            ci.UseImpersonation = Convert.ToBoolean(useImpersonationNode.ChildNodes[0].Value);
                        }
                        connectList.Add(ci);
                    }
                }
                return connectList;
            }
            catch (Exception ex)
            {
                // After an exception, entries parsed so far are discarded and callers see the same
                // null as for an empty store.
                Log(LogType.Error, "LoadConnections Error: " + ex.Message + " " + ex.StackTrace);
                return null;
            }
        }
        /// <summary>
        /// Sends each saved connection to the panels through LoadConnectionInfo notifications. The
        /// default, All, disables the type filter. Nothing is sent when there are no saved
        /// connections.
        /// </summary>
        private void LoadConnections(InjectionTypes injectionType = InjectionTypes.All)
        {
            try
            {
                List<ConnectInfo> connectList = GetRecentConnections();
                if (connectList != null)
                {
                    foreach (ConnectInfo ci in connectList)
                    {
                        if (injectionType == InjectionTypes.All || ci.InjectionType == injectionType)
                            Notification(UGCommand.LoadConnectionInfo, ci, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "LoadConnections Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// The id is the entry's ID attribute, which GetRecentConnections reads into MenuItemText.
        /// </summary>
        private void RemoveConnection(string id)
        {
            try
            {
                XmlManager.RemoveConnection(id);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "RemoveConnection Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Searches the Recent submenu for the connection's type for a saved item that matches on
        /// menu text, host, username test and source name. The password is compared only when
        /// checkPassword is set. The first match is updated: its stored password is refreshed, it
        /// is enabled or disabled, and it is optionally moved to the top. The method then returns
        /// true. It returns false when nothing matches or an exception is logged.
        /// </summary>
        private bool HasSameConnection(ConnectInfo ci, bool enable, bool checkPassword, bool moveUp)
        {
            try
            {
                ToolStripMenuItemEx mRecent = GetRecentMenuByType(ci.InjectionType);
                for (int i = 0; i < mRecent.DropDownItems.Count; i++)
                {
                    // The exact type test skips separators and derived items such as
                    // ToolStripMenuItemEx, so only plain connection items are compared.
                    if (mRecent.DropDownItems[i].GetType() != typeof(ToolStripMenuItem))
                        continue;
                    ToolStripMenuItem item = (ToolStripMenuItem)mRecent.DropDownItems[i];
                    if (item.Tag == null)
                        continue;
                    // A non-null tag is cast directly. A tag of another type throws
                    // InvalidCastException, and the catch makes the method return false.
                    ConnectInfo ci1 = (ConnectInfo)item.Tag;
                    if (ci1.FromFile && ci1.MenuItemText == ci.MenuItemText && ci1.Host == ci.Host &&
                        (ci1.Username == ci.Username || string.IsNullOrEmpty(ci1.Username) == string.IsNullOrEmpty(ci.Username)) 
                        && ci1.SourceName == ci.SourceName && (CommonUtils.Decrypt(ci1.EncryptedPassword) == ci.Password || !checkPassword))
                    {
                        // When passwords are saved, ci1 receives the newly encrypted password and
                        // is also assigned as the tag of the item's first subitem.
                        if (CommonUtils.SavePasswordWhenConnecting && !string.IsNullOrEmpty(ci.Password))
                        {
                            ci1.EncryptedPassword = CommonUtils.Encrypt(ci.Password);
                            item.DropDownItems[0].Tag = ci1;
                        }
                        item.Enabled = enable;
                        if (item.DropDown != null)
                        {
                            // Every subitem is cast to ToolStripMenuItem, so this loop expects the
                            // submenu to hold nothing else.
                            foreach (ToolStripMenuItem ssi in item.DropDown.Items)
                            {
                                ssi.Available = enable;
                            }
                        }
                        // Removing and re-inserting at index 0 moves the most recently used
                        // connection to the top of its Recent list.
                        if (moveUp)
                        {
                            mRecent.DropDownItems.Remove(item);
                            mRecent.DropDownItems.Insert(0, item);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "HasSameConnection Error: " + ex.Message + " " + ex.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Counts live connections, meaning tagged menu items whose ConnectInfo has FromFile false.
        /// A null collection gives 0. Items with tags of other types are skipped through the
        /// swallowed cast exception. The "as" cast also accepts derived menu item types.
        /// </summary>
        public static int GetConnectedSourcesCnt(ToolStripItemCollection items)
        {
            if (items == null)
                return 0;
            int cnt = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ToolStripMenuItem item = items[i] as ToolStripMenuItem;
                if (item != null && item.Tag != null)
                {
                    try
                    {
                        if (((ConnectInfo)item.Tag).FromFile == false)
                            cnt++;
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
            }
            return cnt;
        }
        /// <summary>
        /// Counts saved entries recursively. A ToolStripMenuItemEx without a ConnectInfo tag is
        /// treated as a submenu and its items are counted. For example, a menu holding one submenu
        /// with 3 saved entries and another with 2 gives 5. Any exception stops the scan and
        /// returns the partial count.
        /// </summary>
        public static int SavedSourcesCnt(ToolStripItemCollection items)
        {
            if (items == null)
                return 0;
            int cnt = 0;
            try
            {
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].GetType() == typeof(ToolStripMenuItemEx)
                            && (null == items[i].Tag || items[i].Tag.GetType() != typeof(ConnectInfo)))
                    {
                        cnt += SavedSourcesCnt(((ToolStripMenuItemEx)items[i]).DropDownItems);
                        continue;
                    }
                    if (items[i].GetType() == typeof(ToolStripMenuItem))
                    {
                        ToolStripMenuItem item = (ToolStripMenuItem)items[i];
                        if (item.Tag != null && item.Tag.GetType() == typeof(ConnectInfo) && ((ConnectInfo)item.Tag).FromFile)
                            cnt++;
                    }
                }
            }
            catch
            {
                // ignored
            }
            return cnt;
        }
        /// <summary>
        /// Trims saved entries down to maxCnt. For example, 7 saved entries with maxCnt 5 gives
        /// removeCnt 2, and the last two saved items in this collection are removed. The scan runs
        /// backward so removals don't shift the indexes still to be visited. It stops as soon as
        /// removeCnt items are gone.
        /// </summary>
        public static void RemoveExtraItems(ToolStripItemCollection items, int maxCnt)
        {
            int removeCnt = SavedSourcesCnt(items) - maxCnt;
            if (removeCnt <= 0)
                return;
            int removedCnt = 0;
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ToolStripMenuItem item = items[i] as ToolStripMenuItem;
                if (item != null && item.Tag != null && item.Tag is ConnectInfo && ((ConnectInfo)item.Tag).FromFile)
                {
                    items.Remove(item);
                    removedCnt++;
                    if (removeCnt == removedCnt)
                        return;
                }
            }
        }
        /// <summary>
        /// Recomputes menu visibility from the saved XML and the live connection menu. The Recent
        /// Exchange and Recent SQL submenus appear only when entries of that type exist and the
        /// controller's LiveServerMode is None or matches the type. The Recent menu and its
        /// separator appear when either submenu does.
        /// </summary>
        private void CheckSeparatorVisibility()
        {
            try
            {
                bool connectionsMenuVisibility = GetConnectedSourcesCnt(mNewConnection.DropDownItems) > 0;
                bool esConnectionVisibility = false;
                bool sqlConnectionVisibility = false;
                List<ConnectInfo> connectList = GetRecentConnections();
                if (connectList != null)
                {
                    foreach (ConnectInfo ci in connectList)
                    {
                        if (ci.InjectionType == InjectionTypes.Exchange)
                        {
                            if (_controller.LiveServerMode == LiveServerMode.None || _controller.LiveServerMode == LiveServerMode.Exchange)
                                esConnectionVisibility = true;
                            // The continue statements make each entry count toward at most one
                            // type. Entries of other types change nothing.
                            continue;
                        }
                        if (ci.InjectionType == InjectionTypes.Sql)
                        {
                            if (_controller.LiveServerMode == LiveServerMode.None || _controller.LiveServerMode == LiveServerMode.Sql)
                                sqlConnectionVisibility = true;
                            continue;
                        }
                    }
                }
                bool recentVisibility = esConnectionVisibility || sqlConnectionVisibility;
                mRecentConnections.Available = recentVisibility;
                SetNewConnectionMenuSeparatorsVisibility(sepRecentConnections, recentVisibility);
                mRecentEs.Available = esConnectionVisibility;
                mRecentSql.Available = sqlConnectionVisibility;
                if (connectionsMenuVisibility)
                {
                    sepDisconnect.Available = true;
                }
                else
                {
                    sepDisconnect.Available = false;
                    DisconnectAll.Available = false;
                }
                // This assignment decides DisconnectAll's final state: it needs at least two live
                // connections. With exactly one, the separator shows but "Disconnect all" is
                // hidden.
                DisconnectAll.Available = (GetConnectedSourcesCnt(mNewConnection.DropDownItems) > 1);
                serviceButtons1.UpdateOpenButtonState(_controller);
               
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "CheckSeparatorVisibility Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Sets Enabled on each item. Exceptions are swallowed per item, so one failure does not
        /// stop the rest. A null list throws from the foreach.
        /// </summary>
        public static void EnableMenuItems(List<ToolStripMenuItem> itemList, bool state)
        {
            foreach (ToolStripMenuItem item in itemList)
            {
                try
                {
                    item.Enabled = state;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Asks for confirmation, and only a ShowForm result of 2 proceeds. Live connections
        /// (FromFile false) are collected first and disconnected afterwards, so the menu collection
        /// is not being enumerated while DisconnectConnection runs.
        /// </summary>
        private void DisconnectAll_Click(object sender, EventArgs e)
        {
            try
            {
                Log(LogType.Activity, "DisconnectAllConnections.");
                string dConMess = ProductManager.ReadResource("App/Strings/DialogForms/DisconnectAllConfirmBody");
                string dConCaption = ProductManager.ReadResource("App/Strings/DialogForms/DisconnectAllConfirmCaption");
                UserForm dConMessObj = _controller.ConstructYesNoForm(dConMess, default(GuiCommand), default(GuiCommand));
                if (_controller.ShowForm(dConMessObj, null, dConCaption, SystemIcons.Question) == 2)
                {
                    List<ConnectInfo> ciList = new List<ConnectInfo>();
                    foreach (object o in mNewConnection.DropDownItems)
                    {
                        ToolStripMenuItem item = o as ToolStripMenuItem;
                        if (item != null && item.Tag != null && item.Tag is ConnectInfo)
                        {
                            ConnectInfo ci = (ConnectInfo)item.Tag;
                            if (!ci.FromFile)
                                ciList.Add(ci);
                        }
                    }
                    foreach (ConnectInfo ci in ciList)
                    {
                        DisconnectConnection(ci);
                    }
                }
            }
            catch (Exception ex)
            {
                _controller.Log(LogType.Error, "DisconnectAllConnections error " + ex.Message + "  " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Chooses which Recent menus to clear from the sender: the main Clear item clears both,
        /// and the type-specific items clear their own. Any other sender must be a
        /// ToolStripMenuItemEx tagged with ClearTagString, and its owner menu is cleared. A sender
        /// of another type throws, and the error is logged. Every clear also deletes the entries
        /// from the XML, and the menus are refreshed afterwards.
        /// </summary>
        private void mRecentConnectionsClear_Click(object sender, EventArgs e)
        {
            try
            {
                if (sender == mRecentConnectionsClear)
                {
                    ClearConnectionMenu(mRecentEs, true);
                    ClearConnectionMenu(mRecentSql, true);
                }
                else if (sender == mRecentEsClear)
                {
                    ClearConnectionMenu(mRecentEs, true);
                }
                else if (sender == mRecentSqlClear)
                {
                    ClearConnectionMenu(mRecentSql, true);
                }
                else
                {
                    string tagValue = ((ToolStripMenuItemEx)sender).Tag as string;
                    if (tagValue != null && tagValue == ClearTagString)
                    {
                        ToolStripMenuItemEx parent = (ToolStripMenuItemEx)sender;
                        ClearConnectionMenu((ToolStripMenuItemEx)parent.OwnerItem, true);
                    }
                }
                CheckSeparatorVisibility();
                SetServiceButtonsConnectionsMenu();
                serviceButtons1.SetExportMode(_controller);
            }
            catch (Exception ex)
            {
                _controller.Log(LogType.Error, "mRecentConnectionsClear_Click error " + ex.Message + "  " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Removes every plain menu item tagged with a ConnectInfo. The i-- after RemoveAt keeps
        /// the index on the item that moved into the freed slot. With removeFromXml set, each entry
        /// is also deleted from storage by its MenuItemText, which is its ID. For example, [conn A,
        /// conn B, separator, Clear] leaves [separator, Clear]. That two-item shape hides the whole
        /// submenu.
        /// </summary>
        private void ClearConnectionMenu(ToolStripMenuItemEx menu, bool removeFromXml)
        {
            for (int i = 0; i < menu.DropDownItems.Count; i++)
            {
                if (menu.DropDownItems[i].GetType() != typeof(ToolStripMenuItem))
                    continue;
                ToolStripMenuItem item = (ToolStripMenuItem)menu.DropDownItems[i];
                if (item.Tag == null || item.Tag.GetType() != typeof(ConnectInfo))
                    continue;
                menu.DropDownItems.RemoveAt(i); //remove the connection info from the menu..
                i--; //..and step back..
                if (removeFromXml)
                {
                    RemoveConnection(((ConnectInfo)item.Tag).MenuItemText);
                }
            }
            //disabled the 'Clear recent connections' menu and the sub recent connections menu because they are empty
            if (menu.DropDownItems.Count == 2 && menu.DropDownItems[0] is ToolStripSeparator && (string)menu.DropDownItems[1].Tag == ClearTagString)
            {
                menu.Available = false;
            }
        }
        
        /// <summary>
        /// Right-aligns the toggle button inside Panel2 and keeps its Y position. For example, a
        /// panel width of 400 and a button width of 24 place it at x = 376. The offset argument is
        /// not read.
        /// </summary>
        private void ChangeShowConnectionButtonLocation(int offset)
        {
            cbShowConnectionItemList.Location = new Point(splitDBs.Panel2.ClientSize.Width - cbShowConnectionItemList.Width, cbShowConnectionItemList.Location.Y);
        }
        /// <summary>
        /// All four restore-prefix handlers follow the same steps. Clicking the option that is
        /// already checked does nothing. Otherwise the change is confirmed, the menu checks and the
        /// controller setting are updated, and an open file is reopened so the new prefix mode
        /// applies.
        /// </summary>
        private void mRestorePrefixNo_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (mRestorePrefixNo.Checked)
                    return;
                //check if ESR is connected
                if (ShowRestorePrefixChangeForm())
                {
                    SetRestorePrefixMenuChecks(RestorePrefixMod.No);
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.No;
                    //open same file again
                    if (_controller.Client.IsConnected)
                    {
                        serviceButtons1.OpenFile(_controller.FileName, true, _controller.LastLogsFolderName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "mRestorePrefixNo_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Same flow as the No handler, selecting the Injection mode.
        /// </summary>
        private void mRestorePrefixInjection_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (mRestorePrefixInjection.Checked)
                    return;
                //check if ESR is connected
                if (ShowRestorePrefixChangeForm())
                {
                    SetRestorePrefixMenuChecks(RestorePrefixMod.Injection);
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.Injection;
                    //open same file again
                    if (_controller.Client.IsConnected)
                    {
                        serviceButtons1.OpenFile(_controller.FileName, true, _controller.LastLogsFolderName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "mRestorePrefixInjection_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Same flow as the No handler, selecting the Pst mode.
        /// </summary>
        private void mRestorePrefixPst_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (mRestorePrefixPst.Checked)
                    return;
                //check if ESR is connected
                if (ShowRestorePrefixChangeForm())
                {
                    SetRestorePrefixMenuChecks(RestorePrefixMod.Pst);
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.Pst;
                    //open same file again
                    if (_controller.Client.IsConnected)
                    {
                        serviceButtons1.OpenFile(_controller.FileName, true, _controller.LastLogsFolderName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "mRestorePrefixPst_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Same flow as the No handler, selecting the Both mode.
        /// </summary>
        private void mRestorePrefixBoth_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (mRestorePrefixBoth.Checked)
                    return;
                //check if ESR is connected
                if (ShowRestorePrefixChangeForm())
                {
                    SetRestorePrefixMenuChecks(RestorePrefixMod.Both);
                    _controller.RestorePrefixSelectedMenuItem = RestorePrefixMod.Both;
                    //open same file again
                    if (_controller.Client.IsConnected)
                    {
                        serviceButtons1.OpenFile(_controller.FileName, true, _controller.LastLogsFolderName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "mRestorePrefixBoth_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns true without asking when no file is open. Otherwise it shows a modal warning
        /// with No and Yes buttons, Yes being the default. A ReturnValue of 1 returns false, which
        /// keeps the current setting. Any other value lets the change proceed.
        /// </summary>
        private bool ShowRestorePrefixChangeForm()
        {
            //if there isn't an opened file, don't show warning form
            if (!(_controller.Client.IsConnected))
                return true;
            UGYesNoForm frmYesNo = new UGYesNoForm(new UserForm()
            {
                Controls = new List<AsyncClient.DataTypes.Full.Control>()
                {
                    new AsyncClient.DataTypes.Full.Control() { Type = ControlType.Label, Text = ProductManager.ReadResource("App/Strings/RestorePrefixOptions/RestorePrefixSwitchWarning") },
                    new AsyncClient.DataTypes.Full.Control() { Type = ControlType.Button, Text = Resources.Buttons.No, DefaultButton = false },
                    new AsyncClient.DataTypes.Full.Control() { Type = ControlType.Button, Text = Resources.Buttons.Yes, DefaultButton = true }
                }
            }, Icon, Resources.Common.WarningDialogTitle, SystemIcons.Question, false, "");

            frmYesNo.ShowDialog(this);

            if (frmYesNo.ReturnValue == 1)
                return false;
            return true;
        }
        /// <summary>
        /// Returns whether the deleted-items menu should stay offered. Without either DLL set, the
        /// mode is None, the menu is hidden and the result is false. Otherwise the lowercased
        /// resource is matched by prefix. For example, "NonDeletedOnly" becomes "nondeletedonly"
        /// and selects NonDeletedOnly. A recognized value fixes the mode, hides the menu and
        /// returns false. An empty or unknown value sets None and returns true.
        /// </summary>
        private bool CheckShowDeletedItemsMenu()
        {
            if (!UGController.UseEsrDlls && !UGController.UseOlrDlls)
            {
                //do not show Deleted Items extraction, if acces to EseLib/EseLibOL is not avaliable
                _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.None;
                mShowDeletedItems.Available = false;
                return false;
            }
            string showDelRes = ProductManager.ReadResourceDefault("Options/ShowDeletedItemsMode", "").ToLower();
            if (showDelRes.StartsWith("nondeleted"))
            {
                _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.NonDeletedOnly;
            }
            else if (showDelRes.StartsWith("deleted"))
            {
                _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.DeletedOnly;
            }
            else if (showDelRes.StartsWith("both"))
            {
                _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.Both;
            }
            else
            {
                _controller.ShowDeletedItems = UGController.ShowDeletedItemsMode.None;
                return true;
            }
            mShowDeletedItems.Available = false;
            return false;
        }
        /// <summary>
        /// The close request is passed to the controller with true.
        /// </summary>
        private void mCloseFile_Click(object sender, System.EventArgs e)
        {
            _controller.CloseFile(true);
        }
        /// <summary>
        /// Makes the message control fill its area, then rescales the service buttons and both tab
        /// areas.
        /// </summary>
        private void SetScalingOptions()
        {
            ugMessageControl1.Dock = DockStyle.Fill;
            serviceButtons1.SetScalingOptions();
            SetTabControlsScalingOptions(false);
        }
        /// <summary>
        /// Reforms the main form based on the dimensions needed of the tab controls
        /// </summary>
        /// <param name="onlyDestTab">Sets only the Destination Panel tab</param>
        private void SetTabControlsScalingOptions(bool onlyDestTab = false)
        {
            // Resizes the main tab unless only the destination tab is requested. The destination
            // tab is resized only outside standard export mode, so with onlyDestTab set in that
            // mode nothing changes.
            if (!onlyDestTab)
            {
                SetMainTabSize();
            }
            if (!_controller.StandardExportMode)
            {
                SetDestinationTabSize();
            }
            //add resizing adjustments
            int sizediff = -6;
            // The workspace is normally 6 px narrower than its tab control. At 144 DPI (150%) or
            // below 96 DPI it is 5 px narrower and 1 px taller. For example, an 800 px tab gives
            // 794 at 96 DPI and 795 at 144 DPI.
            int sizediff2 = 0;
            if (Program.DpiX == 144 || Program.DpiX < 96)
            {
                sizediff = -5;
                sizediff2 = 1;
            }
            if (!onlyDestTab)
            {
                workspaceMain.Size = new Size(MainTabControl.Width + sizediff, workspaceMain.Height + sizediff2);
            }
            if (!_controller.StandardExportMode)
            {
                workspaceDestination.Size = new Size(DestinationTabControl.Width + sizediff, workspaceDestination.Height + sizediff2);
            }
        }
        private void SetMainTabSize()
        {
            // GetBorderRectangle gives the tab's inner area. Shifting the tab left by rec.Left and
            // enlarging it by the border amounts places the borders outside the panel, where they
            // are clipped.
            Rectangle rec = MainTabControl.GetBorderRectangle();
            //if the export mode is on, substract the width of the right panel from the splitter size..
            int rightPanelWidth = 0;
            if (!_controller.StandardExportMode)
            {
                rightPanelWidth = splitPanel.Width;
            }
            //.. and expand the Tab's width and height by the amount outside of the panel. (this part of tabpages should be clipped to the panel)
            MainTabControl.Location = new Point(-rec.Left, 0);
            // Example: Panel1 width 1000, right panel 300, bounds width 500 and border width 492
            // give 1000 − 300 + 8 − 1 = 707.
            MainTabControl.Size = new Size(splitDBs.Panel1.Width - rightPanelWidth + MainTabControl.Bounds.Width - rec.Width - 1, //-1, because the tab is too wide in scaled modes
                splitDBs.Panel1.Size.Height + MainTabControl.Bounds.Height - rec.Height - 1); //-1, because of rounding errors
        }
        /// <summary>
        /// Applies the same border clipping to the destination tab inside Panel2, using 2 px less
        /// width.
        /// </summary>
        private void SetDestinationTabSize()
        {
            Rectangle rec = DestinationTabControl.GetBorderRectangle();
            DestinationTabControl.Location = new Point(-rec.Left, 0);
            // The destination tab is resized only when its bounds are wider than its inner border
            // area, so there is a border to push outside the panel.
            if (DestinationTabControl.Bounds.Width > rec.Width)
            {
                DestinationTabControl.Size = new Size(splitDBs.Panel2.Width + DestinationTabControl.Bounds.Width - rec.Width - 2, splitDBs.Panel2.Size.Height + DestinationTabControl.Bounds.Height - rec.Height - 1); //-2, because the tab is too wide in scaled modes
            }
        }
        private void workspaceMain_SizeChanged(object sender, System.EventArgs e)
        {
            try
            {
                // Repaint the splitter to fix the UI.
                splitPanel.Invalidate();
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "workspaceMain_SizeChanged Error: " + ex.Message + " " + ex.StackTrace);
            }
        }
        /// <summary>
        /// Does nothing without a controller or outside demo mode. Invoke runs the banner setup
        /// synchronously on the form's UI thread, so the method can be called from a worker thread
        /// once the handle exists.
        /// </summary>
        private void InitializeDemoBanner()
        {
            if (_controller == null)
                return;
            if (_controller.DemoMode == UGController.DemoModes.None)
                return;
            Invoke(new MethodInvoker(delegate ()
            {
                demoBanner.Visible = true;
                demoBanner.InitializeBanner(_controller);
            }));
        }
        /// <summary>
        /// Hands the service buttons the main form's own connection dropdown and Recent menu
        /// objects.
        /// </summary>
        private void SetServiceButtonsConnectionsMenu()
        {
            serviceButtons1.ConnectMenu = mNewConnection.DropDown;
            serviceButtons1.MRecentConnections = mRecentConnections;
        }

        /// <summary>
        /// Focus in the destination workspace's tree, list or preview, or on the connection-list
        /// toggle, counts as the right panel.
        /// </summary>
        private bool RightPanelFocused()
        {
            if (UGController.ControlIsFocused(workspaceDestination.TreeControl) || UGController.ControlIsFocused(workspaceDestination.ListControl) || UGController.ControlIsFocused(workspaceDestination.PreviewTab) || cbShowConnectionItemList.Focused)
                return true;
            return false;
        }
        /// <summary>
        /// The list that commands act on follows focus: the destination list when the right panel
        /// is focused, otherwise the active tab page's list.
        /// </summary>
        private UGListControl GetCurrentListControl()
        {
            if (RightPanelFocused())
                return workspaceDestination.ListControl;
            return GetActivePageWorkspace().ListControl;
        }
        /// <summary>
        /// Uses the same focus rule as GetCurrentListControl to pick the preview tab.
        /// </summary>
        private UGPreviewTab GetCurrentPreviewControl()
        {
            if (RightPanelFocused())
                return workspaceDestination.PreviewTab;
            return GetActivePageWorkspace().PreviewTab;
        }
        /// <summary>
        /// Collects one UGWorkspace per main tab page, in tab order. The work runs on the UI
        /// thread, and because Invoke is synchronous, ws is filled before it is returned. If an
        /// error is logged, the partial list is returned.
        /// </summary>
        private List<UGWorkspace> GetWorkspaceList()
        {
            List<UGWorkspace> ws = new List<UGWorkspace>();
            try
            {
                MethodInvoker method = new MethodInvoker(() =>
                {
                    foreach (TabPage page in MainTabControl.TabPages)
                    {
                        foreach (object o in page.Controls)
                        {
                            if (o is UGWorkspace)
                            {
                                ws.Add((UGWorkspace)o);
                                // Only the first workspace found on each page is taken.
                                break;
                            }
                        }
                    }
                });
                InvokeIfRequired(method);
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "GetWorkspaceList Error: " + ex.Message + " " + ex.StackTrace);
            }
            return ws;
        }
        /// <summary>
        /// Runs the delegate directly on the UI thread, or marshals it there with Invoke and waits
        /// for it to finish.
        /// </summary>
        private void InvokeIfRequired(MethodInvoker method)
        {
            if (InvokeRequired)
            {
                Invoke(method);
            }
            else
            {
                method();
            }
        }
        private void mSearchEDBs_Click(object sender, System.EventArgs e)
        {
            ShowSearchEdbForm();
        }
        /// <summary>
        /// The search form is created once and kept in a field, so loadSelectedDrives has an effect
        /// only on the first call. After the dialog, the branches are checked in order. A request
        /// for admin rights closes the main form with a flag set. A chosen file is opened by path.
        /// A chosen stream is opened through the controller's stream mode.
        /// </summary>
        private void ShowSearchEdbForm(bool loadSelectedDrives = false)
        {
            try
            {
                if (_frmSearchFiles == null)
                {
                    _frmSearchFiles = new SearchFilesForm(_controller, Icon, loadSelectedDrives);
                }
                _frmSearchFiles.Execute(this);
                if (_frmSearchFiles.NeedAdminRights)
                {
                    // The flag is set before Close, so the close handling can see that an admin
                    // restart was requested.
                    _openAdminRoleAfterClose = true;
                    Close();
                }
                else if (_frmSearchFiles.SelectedFile != null)
                {
                    serviceButtons1.OpenFile(_frmSearchFiles.SelectedFile.FullName, true, _frmSearchFiles.LogFilesPath);
                }
                else if (_frmSearchFiles.SelectedFileStream != null)
                {
                    // UseMhdStream is set only around the OpenFile call, which reads the stream
                    // from the controller instead of opening the file name from disk.
                    _controller.UseMhdStream = true;
                    _controller.MhdStream = _frmSearchFiles.SelectedFileStream;
                    string selectedMhdFileName = _frmSearchFiles.SelectedMhdFileName;
                    serviceButtons1.OpenFile(selectedMhdFileName, true, _frmSearchFiles.LogFilesPath);
                    _controller.UseMhdStream = false;
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "ShowSearchEdbForm error: " + ex.Message + "  " + ex.StackTrace);
            }
        }
    }
}
