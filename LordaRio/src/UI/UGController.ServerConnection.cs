/*
 * Forwards paging, hierarchy, search, parameter and script requests to Client, and skips each one
 * while its guard is set (StopActions, or IsSqlDllInited for the SQL requests). It builds the
 * Exchange, O365 and SQL injectors lazily from UGStartup.InitParams, attaches their events when
 * each is created, and picks one by injection or source type. The connect dialogs and the
 * mailbox-creation wizard end in ConnectToServer, which connects through the chosen injector and
 * sends root and sublayer nodes to the Destination view through events and Notify. Most of the
 * properties read option flags from ProductManager resources each time they are called, and a few
 * clamp or combine those values.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using AsyncClient.DataTypes.Enums;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using Microsoft.Win32;
using System;
using AsyncClient.DataTypes.Full;
using injector.eswrapper;
using injector.sqlwrapper;

namespace LordaRio.UI
{
    public partial class UGController
    {
        /// <summary>
        /// Function for getting results of LastPage operation.
        /// </summary>
        public virtual void GetItemsLastPage(AsyncClient.DataTypes.Full.ObjId obj)
        {
            // While StopActions is set the request is dropped without a trace; nothing is returned
            // to the caller either way, because the method only hands the request to Client.
            if (StopActions)
                return;

            Client.GetItemsLastPage(obj);
        }

        /// <summary>
        /// Function for getting results of PrevPage operation.
        /// </summary>
        public virtual void GetItemsPrevPage(AsyncClient.DataTypes.Full.ObjId obj)
        {
            if (StopActions)
                return;

            Client.GetItemsPrevPage(obj);
        }

        /// <summary>
        /// Function for getting of hierarchy.
        /// </summary>
        public virtual void GetHierarchy(AsyncClient.DataTypes.Full.ObjId obj)
        {
            if (StopActions)
                return;

            Client.GetHierarchy(obj);
        }

        /// <summary>
        /// StartSearch and EndSearch each forward to Client with the same StopActions guard, so a
        /// stop request in between can suppress either call on its own.
        /// </summary>
        public virtual void StartSearch()
        {
            if (StopActions)
                return;

            Client.StartSearch();
        }

        public virtual void EndSearch()
        {
            if (StopActions)
                return;

            Client.EndSearch();
        }

        public virtual void StartRealtimeSearch(AsyncClient.DataTypes.Full.IndexTask task)
        {
            if (StopActions)
                return;

            // The realtime search is started through Client.StartRealtimeIndex with the given
            // task.
            Client.StartRealtimeIndex(task);
        }

        /// <summary>
        /// GetExchangeVersion, GetTableKeys and StartDrSqlSearch all go through this method, so
        /// StopActions also silences them even after their own checks pass.
        /// </summary>
        public virtual void GetParams(AsyncClient.DataTypes.Full.ParamList paramList)
        {
            if (StopActions)
                return;

            Client.GetParams(paramList);
        }

        public void GetExchangeVersion()
        {
            // Clearing first means a version from an earlier call is never left in place,
            // whichever branch runs next.
            if (!string.IsNullOrEmpty(ExchangeVersion))
                ExchangeVersion = string.Empty;

            // Any other initialised product gets the marker "NotEdb" at once; only for Es is the
            // version requested, and this method does not fill ExchangeVersion in that case.
            if (InitedDll != ProductsNames.Es)
                ExchangeVersion = "NotEdb";
            else
            {
                // Builds a one-entry ParamList whose key is "Version" with an empty value, so the
                // request names the parameter without supplying one.
                var pl = new ParamList();
                var version = new InitParam() { Key = "Version", Value = "" };
                pl.Params = new List<InitParam>() { version };

                GetParams(pl);
            }
        }
        public void GetTableKeys(ObjId objId)
        {
            // Does nothing unless the SQL library is initialised.
            if (IsSqlDllInited == false)
                return;

            var pl = new ParamList();
            // The key is "keys" followed by the object id, so an object with Id 42 asks for
            // "keys42".
            var objTableForKeys = new InitParam() { Key = String.Format("keys{0}", objId.Id), Value = "" };
            pl.Params = new List<InitParam>() { objTableForKeys };

            GetParams(pl);
        }
        public void StartDrSqlSearch(string searchXml)
        {
            // Needs both an initialised SQL library and non-empty search XML; otherwise no request
            // is made.
            if (IsSqlDllInited == false || string.IsNullOrEmpty(searchXml))
                return;

            var pl = new ParamList();
            // The whole search XML travels as the value of a single parameter keyed by
            // StartSearchParam.
            var objTableForKeys = new InitParam() { Key = StartSearchParam, Value = searchXml };
            pl.Params = new List<InitParam>() { objTableForKeys };
           
            GetParams(pl);
        }
        public virtual void StartSqlSearch(AsyncClient.DataTypes.Full.SqlSearchRequest search)
        {
            if (StopActions)
                return;

            // Looks up the search source in the Main tree only to show its name; a null result is
            // allowed and just drops the name from the message.
            var searchSource = (UGTreeNode)Request(UGCommand.GetNodeById, search.Id.FullKey.Id, ControlOwned.Main.ToString());

            // The counter is combined with the node name in brackets, e.g. counter 3 and node
            // "Orders" give "3 (Orders)", which is then inserted into the in-progress resource
            // text.
            var message = string.Format(ProductManager.ReadResource("App/Strings/SearchStrings/drsql/SqlSearch/SearchInProgress"), SqlController.SearchCounter.ToString() + (searchSource != null ? " (" + searchSource.Name + ")" : ""));

            // The message id is offset from int.MinValue by SqlRequestId, so each request gets its
            // own id at the low end of the int range (request 7 gives int.MinValue + 7), and the
            // notice is posted before the search is sent.
            Notify(UGCommand.AddMessage, new NotificationMessage((NotificationMessage.MessageId)(int.MinValue + search.SqlRequestId), NotificationMessage.MessageTypes.Ordinary, message, "", true, true), "");

            Client.StartSqlSearch(search);
        }

        public virtual void GetInjectionData(AsyncClient.DataTypes.Full.InjectionData injectionData)
        {
            if (StopActions)
                return;

            Client.GetInjectionData(injectionData);
        }

        public virtual void GetSqlCreationScript(AsyncClient.DataTypes.Full.ObjId objId)
        {
            // Gated by IsSqlDllInited rather than StopActions, so it still runs while other
            // actions are being stopped.
            if (IsSqlDllInited == false)
                return;

            Client.GetCreationScript(objId);
        }

        /// <summary>
        /// Static, so the value is shared by every UGController instance rather than kept per
        /// instance.
        /// </summary>
        public static bool IsDestinationOpened { get; set; }

        #region Wrapper Injectors
        public injector.iInjector EsInjector
        {
            get
            {
                // Created on first access only, so the event handlers are attached exactly once
                // per injector.
                if (_esInjector == null)
                {
                    var initParams = new List<InitParam>();
                    // The factory gets a fresh list holding the startup parameters rather than
                    // UGStartup.InitParams itself.
                    initParams.AddRange(UGStartup.InitParams);
                    _esInjector = injector.InjectorFactory.CreateInjector(initParams, injector.InjectorFactory.ES_INJECTOR_TYPE);
                    // The time zone is taken from TimeZone at creation time; later changes reach
                    // the injector only through SetInjectorsTimeZone.
                    _esInjector.SetLocalTimeZone(TimeZone == TimeZones.Local);
                    _esInjector.OnGetItem += OnGotItemConnection;
                    _esInjector.OnFolderCreate += OnFolderCreateEs;
                }
                return _esInjector;
            }
        }

        public injector.iInjector O365Injector
        {
            get
            {
                if (_o365Injector == null)
                {
                    var initParams = new List<InitParam>();
                    initParams.AddRange(UGStartup.InitParams);
                    _o365Injector = injector.InjectorFactory.CreateInjector(initParams, injector.InjectorFactory.O365_INJECTOR_TYPE);
                    _o365Injector.SetLocalTimeZone(TimeZone == TimeZones.Local);
                    _o365Injector.OnGetItem += OnGotItemConnection;
                    // O365 folder creation uses the same handler as the Exchange injector.
                    _o365Injector.OnFolderCreate += OnFolderCreateEs;
                }
                return _o365Injector;
            }
        }

        public injector.iInjector SqlInjector
        {
            get
            {
                if (_sqlInjector == null)
                {
                    var initParams = new List<InitParam>();
                    initParams.AddRange(UGStartup.InitParams);
                    _sqlInjector = injector.InjectorFactory.CreateInjector(initParams, injector.InjectorFactory.SQL_INJECTOR_TYPE);
                    // Unlike the other two, the SQL injector gets no time zone or item handler at
                    // creation and instead reports reconnection progress through these two events.
                    _sqlInjector.OnReconnectionAttempt += SqlInjectorOnOnReconnectionAttempt;
                    _sqlInjector.OnEndReconnecting += SqlInjectorOnOnEndReconnecting;
                }
                return _sqlInjector;
            }
        }

        private void SqlInjectorOnOnEndReconnecting(bool isConnected)
        {
            string message;
            // A restored connection is reported as an ordinary message, while a failed
            // reconnection is reported as a warning.
            if (isConnected)
            {
                message = ProductManager.ReadResource("App/Strings/CommandLine/Testing/ConnectionRestored");
                Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Ordinary, message, ""), "");
            }
            else
            {
                message = ProductManager.ReadResource("App/Strings/ESStrings/ConnectionError");
                Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warning, message, ""), "");
            }
        }

        private void SqlInjectorOnOnReconnectionAttempt(ObjId serverId, int currentNumber, int totalNumber, bool connectionLost)
        {
            var message = ProductManager.ReadResource("App/Strings/CommandLine/Testing/ConnectionIsLost");
            // The count is formatted in only when the resource text has both placeholders, so text
            // without them is shown as is; e.g. "Lost, attempt {0} of {1}" with 2 and 5 becomes
            // "Lost, attempt 2 of 5".
            if (message.Contains("{0}") && message.Contains("{1}"))
            {
                message = string.Format(message, currentNumber, totalNumber);
            }
            Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warning, message, ""), "");
        }

        public SQLWrapper SqlWrapper
        {
            get
            {
                // Reading this creates the SQL injector if needed, and the cast throws
                // InvalidCastException if the factory returned another iInjector type.
                return (SQLWrapper)SqlInjector;
            }
        }

        public SqlInjectionController SqlInjectionController
        {
            get
            {
                // Created on first access and then reused for the life of this controller.
                return _sqlInjectionController ??
                    (_sqlInjectionController = new SqlInjectionController(this));
            }
        }

        public injector.iInjector GetInjector(InjectionTypes type)
        {
            switch (type)
            {
                case InjectionTypes.Exchange:
                    return EsInjector;
                case InjectionTypes.O365:
                    return O365Injector;
                case InjectionTypes.Sql:
                    return SqlInjector;
                // Any type not listed falls back to the Exchange injector.
                default:
                    return EsInjector;
            }
        }

        public injector.iInjector GetInjector(ObjectSourcesTypes type)
        {
            switch (type)
            {
                case ObjectSourcesTypes.ST_ES:
                    return EsInjector;
                case ObjectSourcesTypes.ST_O365:
                    return O365Injector;
                case ObjectSourcesTypes.ST_SQL:
                    return SqlInjector;
                // Same fallback as the InjectionTypes overload: unlisted source types get the
                // Exchange injector.
                default:
                    return EsInjector;
            }
        }

        public void InitInjectorLogs()
        {
            // Reading each property creates that injector, so this call builds all three; each
            // InitLog result is kept in its own flag.
            EsLogInited = EsInjector.InitLog(ProductManager.GetLogFolder());
            O365LogInited = O365Injector.InitLog(ProductManager.GetLogFolder());
            SqlLogInited = SqlInjector.InitLog(ProductManager.GetLogFolder());
        }

        public void SetInjectorsTimeZone(bool value)
        {
            // Like InitInjectorLogs, this creates any injector not yet built before setting its
            // time zone.
            EsInjector.SetLocalTimeZone(value);
            O365Injector.SetLocalTimeZone(value);
            SqlInjector.SetLocalTimeZone(value);
        }
        #endregion

        #region Init Wizards

        #region Exchange
        public DialogResult InitEs(string originalMailbox = "", string host = "")
        {
            var frm = new ConnectEsForm(this, MainForm.Icon, originalMailbox, host);
            // Shown modally over MainForm; the caller decides what to do with the dialog result.
            return frm.ShowDialog(MainForm);
        }

        public void CreateMailboxForm(ObjId objId = null)
        {
            ServerInfo serverInfo = null;
            if (objId != null)
            {
                // With an object id, the server's stored settings are read from the Exchange
                // injector so the wizard can be pre-filled.
                serverInfo = GetInjector(InjectionTypes.Exchange).GetServerInfo(objId);
            }

            MailboxCreator mailbox = serverInfo != null ? new MailboxCreator
            {
                Server = serverInfo.Domain,
                ServerUserName = string.IsNullOrEmpty(serverInfo.UserDomain) ? serverInfo.UserName : serverInfo.UserDomain + "\\" + serverInfo.UserName,
                ServerPassword = serverInfo.Password
            } : new MailboxCreator();

            var frm = new WizardForm(ProductManager.ReadResource("App/Strings/ESStrings/NewMailbox"), mailbox,
                                   ProductManager.ReadResource("App/Strings/CreatingMailbox/Buttons/Back"),
                                   ProductManager.ReadResource("App/Strings/CreatingMailbox/Buttons/Next"),
                                   ProductManager.ReadResource("App/Strings/CreatingMailbox/Buttons/Create"),
                                   ProductManager.ReadResource("App/Strings/CreatingMailbox/Buttons/Cancel"));
            if (serverInfo != null)
            {
                // The first page is either pre-filled from the server info or left for the user to
                // fill in, and the user information and mailbox settings pages follow it in that
                // order.
                frm.AddPage(new UserControls.ServerSettingsPage(serverInfo.Domain, serverInfo.UserDomain, serverInfo.UserName, serverInfo.Password));
            }
            else
            {
                frm.AddPage(new UserControls.ServerSettingsPage(this));
            }

            frm.AddPage(new UserControls.UserInformationPage());
            frm.AddPage(new UserControls.MailboxSettingsPage());

            frm.RefreshView(1);

            if (frm.ShowDialog(MainForm) == DialogResult.OK)
            {
                // The wizard's data replaces the initial creator, so the values entered on the
                // pages are what gets created.
                mailbox = (MailboxCreator)frm.Data;

                // This local is captured by both thread lambdas and is how the status thread
                // learns that creation has finished.
                var isMailboxCreatingInProgress = true;
                var creatingInProgressThread = new Thread(() =>
                                        {
                                            // After a one-second wait the status is shown only if
                                            // creation is still running, so a creation that
                                            // finishes within a second never shows it.
                                            Thread.Sleep(1000);
                                            if (isMailboxCreatingInProgress)
                                            {
                                                var info = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, 
                                                    -5, -5, "Creating mailbox...", false);
                                                SetStatus(info);
                                            }
                                        });
                // Both threads are STA background threads, so neither keeps the process alive if
                // the application exits.
                creatingInProgressThread.SetApartmentState(ApartmentState.STA);
                creatingInProgressThread.IsBackground = true;
                creatingInProgressThread.Start();

                Thread createMailboxThread = new Thread(() =>
                                        {
                                            CreateMailbox(mailbox);
                                            // Cleared before the status is reset, so a status
                                            // thread that wakes up later does not put the progress
                                            // text back.
                                            isMailboxCreatingInProgress = false;

                                            var info = new UGStatusInfo(StatusMessagePriority.MP_SEARCH,
                                                -1, -1, string.Empty, false);
                                            SetStatus(info);
                                        })
                {
                    Name = "CreateNewMailbox"
                };
                createMailboxThread.SetApartmentState(ApartmentState.STA);
                createMailboxThread.IsBackground = true;
                createMailboxThread.Start();
            }
        }

        private void CreateMailbox(MailboxCreator mailbox)
        {
            try
            {
                IPAddress addr;
                string message;
                bool isMailboxCreated;
                // A server value that parses as an IP address goes through CreateMailboxByIp, and
                // anything else is treated as a host name.
                if (IPAddress.TryParse(mailbox.Server, out addr))
                {
                    isMailboxCreated = mailbox.CreateMailboxByIp(mailbox.ServerUserName,
                                                                                mailbox.ServerPassword,
                                                                                mailbox.Server,
                                                                                out message);
                }
                else
                {
                    isMailboxCreated = (mailbox.CreateMailboxByName(
                                                                                mailbox.ServerUserName,
                                                                                mailbox.ServerPassword,
                                                                                mailbox.Server,
                                                                                out message));
                }
                if (isMailboxCreated)
                {
                    // The new mailbox is connected, with its node selected, only when its database
                    // is mounted, and it logs in with the new mailbox's own logon name and
                    // password rather than the admin credentials.
                    if (mailbox.DatabaseIsMounted)
                    {
                        ConnectInfo ci = new ConnectInfo();
                        ci.Host = mailbox.Server;
                        ci.Username = mailbox.UserLogonName;
                        ci.Password = mailbox.Password;
                        ConnectToEsServer(ci, true);
                    }

                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Ordinary, ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/SuccessfullyCreated"), ""), "");
                }
                else
                {
                    // Create Mailbox Failed
                    if (string.IsNullOrEmpty(message))
                    {
                        // With no message from the creator, a hint about checking the Exchange
                        // settings is shown after the fixed "unable to create" text.
                        message = ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/CheckESSettings");
                    }

                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warning, (ProductManager.ReadResource("App/Strings/CreatingMailbox/Messages/UnableToCreateMailbox") + " " + message), ""), "");
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged, so the user gets no message when creation throws.
                Log(LogType.Error, "Create Mailbox error: " + e.Message + " " + e.StackTrace);
            }

        }

        public bool ConnectToEsServer(ConnectInfo ci, bool selectMailbox = false)
        {
            try
            {
                // OnConnected is sent whenever ConnectToServer returns, true or false, and ci then
                // holds the fields ConnectToServer filled in; if it throws, as with no root nodes,
                // the error is logged, no OnConnected is sent and false is returned.
                var result = ConnectToServer(ref ci, selectMailbox);
                Notify(UGCommand.OnConnected, ci, "");
                return result;
            }
            catch (Exception e)
            {
                Log(LogType.Error, "ConnectToExchangeServer error: " + e.Message + "  " + e.StackTrace);
                return false;
            }
        }
        #endregion

        #region Sql
        public DialogResult InitSql(string originalMailbox = "", string host = "")
        {
            // Opens the SQL connect dialog modally over MainForm without using the mailbox or host
            // arguments.
            var frm = new ConnectSqlForm(this);
            return frm.ShowDialog(MainForm);
        }

        #endregion

        #region O365
        public DialogResult InitO365()
        {
            var frm = new ConnectO365Form(this, MainForm.Icon);
            return frm.ShowDialog(MainForm);
        }

        #endregion
        #endregion

        #region Connection
        public bool ConnectToServer(ref ConnectInfo ci, bool selectMailbox = false)
        {
            // With current-user credentials both the user name and password are passed as null.
            var user = ci.UseCurrentUserCredential ? null : ci.Username;
            var password = ci.UseCurrentUserCredential ? null : ci.Password;
            var connections = GetInjector(ci.InjectionType).Connect(ci.Host, user, password, ci.SourceName, ci.UseCurrentUserCredential, false, ci.KeepDomainInUsername, false, null);

            // An empty or null root list is turned into an exception, which ConnectToEsServer
            // catches and logs.
            if (connections.RootNodes == null || connections.RootNodes.Count == 0)
                throw new Exception("Unable connect to server");

            foreach (var node in connections.RootNodes)
            {
                // These fields are overwritten for each root node, so after the loop ci describes
                // the last one; for SQL the text is "host - name", e.g. "db01 - Sales".
                ci.MenuItemText = node.Name;
                if (ci.InjectionType == InjectionTypes.Sql)
                    ci.MenuItemText = String.Format("{0} - {1}", ci.Host, node.Name);
                ci.MainSourceNode = node.Description.base_id;
                ci.ServerNode = connections.ServerNode.Description.base_id;

                // skip already injected mailboxes
                if (ci.FromOriginal)
                {
                    // All user items will be opened in the destination tab,
                    // but only for detecting credentials on main tab for server mailboxes,
                    // without connection to destination source
                    UGStartup.InjectionUser = ci.Username;
                    UGStartup.InjectionPassword = ci.Password;
                    StandartInjectionHost = ci.Host;
                    // Returns true on the first root node after saving the credentials and host,
                    // without adding any nodes to the Destination tree.
                    Notify(UGCommand.RequestMailboxes, null, "");
                    return true;
                }
                else if (((List<ulong>) Request(UGCommand.GetTreeRootIdList, null, ControlOwned.Destination.ToString())).Contains(node.Description.obj_id.Id))
                {
                    // Reached when the node's object id is already among the Destination tree's
                    // root ids; the existing node is selected and true is returned without loading
                    // it again.
                    Notify(UGCommand.SelectNode, node.Description.base_id, "");
                    return true;
                }

                // From here a new root node is loaded: the Destination tab is enabled, then the
                // server node and mailbox node are raised before the sublayer is fetched.
                Notify(UGCommand.EnableDestinationTab, null, "");

                if (ServerNodeGot != null)
                    ServerNodeGot(connections.ServerNode, ControlOwned.Destination.ToString());
                if (MailboxNodeGot != null)
                    MailboxNodeGot(node, ControlOwned.Destination.ToString());

                // The sublayer may be null, so its names are parsed only when one was returned.
                var nodes = GetInjector(ci.InjectionType).GetSubLayer(node.Description.obj_id);
                if (nodes != null)
                    foreach (var n in nodes)
                        n.Name = Utils.ParseString(n.Name, false, false);

                // NodesGot is raised only for a non-empty sublayer and only if it has a handler.
                if (nodes != null && nodes.Count > 0 && NodesGot != null)
                    NodesGot(nodes, ControlOwned.Destination.ToString());

                if (selectMailbox)
                    Notify(UGCommand.SelectNode, node.Description.base_id, "");
            }
            // False means every root node was newly loaded; both early returns, for the
            // original-mailbox path or an already present node, give true.
            return false;
        }

        #endregion

        #region Properties
        public SqlSearchController SqlController { get; private set; }
        public State CurrentState
        {
            get
            {
                return _mCurState;
            }
            set
            {
                if (_mCurState != value)
                {
                    // The change is announced before the field is assigned, so handlers reading
                    // CurrentState still see the old state.
                    Notify(UGCommand.CurrentStateChanged, value, "");
                }

                // ParseTime is reset only on entering a parsing state from a non-parsing one:
                // ST_NORMAL to ST_PARSING resets it, but ST_PARSING to ST_PARSINGSAVING keeps it.
                if (_mCurState != State.ST_PARSING
                    && _mCurState != State.ST_PARSINGSAVING)
                {
                    if (value == State.ST_PARSING
                        || value == State.ST_PARSINGSAVING)
                    {
                        ParseTime = TimeSpan.FromSeconds(0);
                    }
                }

                _mCurState = value;
                // A timer start is sent on every assignment of a state other than ST_NORMAL, even
                // when the value is unchanged.
                if (_mCurState != State.ST_NORMAL)
                {
                    Notify(UGCommand.SendTimerInfo, TimerStateInfo.ST_START, "");
                }
            }
        }
        public bool IsConnected
        {
            get
            {
                // With no Client yet this reports false instead of throwing.
                if (Client == null)
                    return false;
                else
                    return Client.IsConnected;
            }
        }
        public bool NeedStopActions { get { return StopActions; } }
        public string FileName { get; protected set; }
        public int License { get; set; }
        public DateTime RecoveryStartTime { get; private set; }
        /// <summary>
        /// Read under "User/LastOpenedFile" but written by the bare key "LastOpenedFile" through
        /// SetUserResource; the logs-folder property follows the same pattern.
        /// </summary>
        public string LastOpenedFile { get { return ProductManager.ReadResourceDefault("User/LastOpenedFile", string.Empty); } set { ProductManager.SetUserResource("LastOpenedFile", value); } }
        public string LastOpenedFileLogsFolder { get { return ProductManager.ReadResourceDefault("User/LastOpenedFileLogsFolder", string.Empty); } set { ProductManager.SetUserResource("LastOpenedFileLogsFolder", value); } }
        public bool UseOpenCache { get; set; }
        public TimeSpan ParseTime { get; set; }
        public bool DatabaseOpened { get; private set; }
        public int ItemsOnPage { get; set; }
        public byte PstEncoding
        {
            get
            {
                return _pstEncoding;
            }
            set
            {
                // The root node preview is refreshed only when the encoding actually changes.
                if (_pstEncoding != value)
                {
                    _pstEncoding = value;
                    Notify(UGCommand.RefreshRootNodePreview, null, ControlOwned.Main.ToString());
                }
            }
        }

        public ShowDeletedItemsMode ShowDeletedItems { get; set; }

        public TimeZones TimeZone { get; set; }

        public bool UseRestorePrefix
        {
            get
            {
                // The option is lower-cased before comparison, so the RestorePrefix constants must
                // be lower-case to match.
                var optMode = ProductManager.ReadResourceDefault("Options/RestorePrefixMode", "").ToLower();
                var optText = LordaRio.Resources.RestorePrefixOptions.RestorePrefix;
                // True only when the mode matches RestorePrefixNone, RestorePrefixInjection or
                // RestorePrefixBoth and the prefix text resource is non-empty.
                if ((optMode == RestorePrefixNone || optMode == RestorePrefixInjection || optMode == RestorePrefixBoth) && !string.IsNullOrEmpty(optText))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool ShowRestorePrefixMenuItem
        {
            get
            {
                return ProductManager.CheckBooleanResource("Options/ShowRestorePrefixMenuItem");
            }
        }

        public bool ShowFilteringPanelMenuItem
        {
            get
            {
                return ProductManager.CheckBooleanResource("Options/ShowFilteringPanelMenuItem");
            }
        }

        private static bool ShowPreview
        {
            get { return ProductManager.CheckBooleanResource("Options/ShowPreview"); }
        }

        public bool ShowPreviewBody
        {
            get { return ProductManager.CheckBooleanResource("Options/ShowPreviewBody"); }
        }

        public bool ShowPreviewAttachments
        {
            get { return ProductManager.CheckBooleanResource("Options/ShowPreviewAttachments"); }
        }

        public bool ShowAdditionalMailboxesOption
        {
            get 
            {
                // Always false once the SQL library is initialised, whatever the option says;
                // FindWholeWordsOption below follows the same rule.
                if (IsSqlDllInited)
                    return false;

                return ProductManager.CheckBooleanResource("Options/ShowAdditionalMailboxesOption"); 
            }
        }

        public bool FindWholeWordsOption
        {
            get 
            {
                if (IsSqlDllInited)
                    return false;

                return ProductManager.CheckBooleanResource("Options/FindWholeWordsOption"); 
            }
        }

        public DemoModes DemoMode { get; private set; }

        public bool UseImpersonationAlways
        {
            get { return ProductManager.CheckBooleanResource("Options/UseImpersonationAlways"); }
        }

        /// <summary>
        /// Set only by GetExchangeVersion: cleared there, then set to "NotEdb" for products other
        /// than Es.
        /// </summary>
        public string ExchangeVersion { get; private set; }

        public bool EnableMemoryStatistics
        {
            get { return ProductManager.CheckBooleanResource("Options/EnableMemoryStatistics"); }
        }

        public bool EnablePstSearch
        {
            get { return ProductManager.CheckBooleanResource("Options/EnablePstSearch"); }
        }

        public bool EnableUnmountedDrivesSearch
        {
            get { return ProductManager.CheckBooleanResource("Options/EnableUnmountedDrivesSearch"); }
        }

        public bool ShowIncompleteMessages { get; set; }

        public bool SearchByAttachmentsEnabled { get; set; }

        public bool ExtendedSearchEnabled { get; set; }

        public int MaxMessagesOnPage
        {
            get
            {
                // Clamped to 1..5000: "200" gives 200, while a missing or empty option, "0", "abc"
                // (which TryParse leaves at 0) and "9000" all give 5000.
                var maxMessagesOnPage = ProductManager.ReadResourceDefault("Options/MaxMessagesOnPage", "5000");
                if (string.IsNullOrEmpty(maxMessagesOnPage)) return 5000;
                int value;
                int.TryParse(maxMessagesOnPage, out value);
                if (value <= 0 || value > 5000)
                    return 5000;
                return value;
            }
        }

        public string LastLogsFolderName { get; private set; }

        public LiveServerMode LiveServerMode { get; private set; }
        #endregion
    }
}
