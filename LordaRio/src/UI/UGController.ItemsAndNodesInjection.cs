/*
 * Copies folders and items from a source tree into a destination store, and handles the async
 * callbacks that go with this. The callbacks pass parameters, injection data and creation scripts
 * on to subscribed events unless StopActions is set. An injection starts with StartInjection or
 * StartItemsInjection, which reset the shared counters through ClearInjectionStatus.
 * PerformNodeInjection then walks the source tree recursively: it creates a folder per node
 * through the injector chosen by ObjectSource, queues an InjectionNodeStruct in InjectionNodes and
 * requests item XML data. A source tree whose subfolders are not fully loaded is parked in
 * WaitInjectionNodes; CheckNodeInWaitInjectionList restarts it on a new STA thread once
 * AllNodesGot reports it complete. The counters, lists and flags are shared across these threads
 * and feed ConstructStatus and CheckInjectionEnd.
 */
using AsyncClient;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.UserForms;
using injector.eswrapper;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace LordaRio.UI
{
    public partial class UGController
    {
        #region Async events

        /// <summary>
        /// Scans the received parameters. The value keyed "Version" goes to ExchangeVersion, and
        /// the value keyed "switchlist" (the literal with its leading slash removed and
        /// lower-cased) is written to the console. It then raises GotParams. The result is DontWait
        /// on every path, including the StopActions exit, where nothing is read or raised.
        /// </summary>
        public QueryState OnGotParams(ParamList paramList)
        {
            if (StopActions)
            {
                return QueryState.DontWait;
            }

            foreach (InitParam p in paramList.Params)
            {
                if (p.Key == "Version")
                {
                    ExchangeVersion = p.Value;
                }
                else if (p.Key == "/switchlist".Substring(1).ToLower())
                {
                    string path = p.Value;
                    Console.WriteLine(path);
                }
            }

            // Skipping the raise when no handler is attached avoids a NullReferenceException from
            // invoking a null delegate.
            if (GotParams != null)
            {
                GotParams(paramList);
            }
            return QueryState.DontWait;
        }

        /// <summary>
        /// Finds the control that owns an object by its Id and SubId pair alone. A hit in
        /// EsrSearchList returns the stored value directly. A hit in SqlSearchList returns that
        /// search node's ControlOwned. Anything else falls back to Main. Two BaseIds that differ
        /// only in RootId or Type therefore get the same answer.
        /// </summary>
        public ControlOwned GetControlOwned(BaseId objId)
        {
            UGTreeNode searchNode = null;
            // The lookup key is built fresh from Id and SubId, so both dictionaries must be keyed
            // by IdSubId values that compare by content for ContainsKey to hit.
            IdSubId id = new IdSubId(objId.Id, objId.SubId);
            if (EsrSearchList.ContainsKey(id))
            {
                return EsrSearchList[id];
            }
            if (SqlSearchList.ContainsKey(id))
            {
                searchNode = SqlSearchList[id];
                // Empty corzinas are absent in Search list, that's why we return Main control if no SearchNode for object id and no need to check Items Existence
            }
            return searchNode != null ? searchNode.ControlOwned : ControlOwned.Main;
        }

        #region InjectionData

        /// <summary>
        /// Passes injection data on to GotInjectionData subscribers unless StopActions is set, and
        /// returns DontWait in both cases.
        /// </summary>
        public QueryState OnGotInjectionData(InjectionData injectionInfo)
        {
            if (StopActions)
            {
                return QueryState.DontWait;
            }

            if (GotInjectionData != null)
            {
                GotInjectionData(injectionInfo);
            }

            return QueryState.DontWait;
        }

        #endregion InjectionData

        #region GotCreationScript

        /// <summary>
        /// Passes an object's id and creation script on to GotCreationScript subscribers unless
        /// StopActions is set, and returns DontWait in both cases.
        /// </summary>
        public QueryState OnGotCreationScript(ObjId id, String script)
        {
            if (StopActions)
            {
                return QueryState.DontWait;
            }

            if (GotCreationScript != null)
            {
                GotCreationScript(id, script);
            }

            return QueryState.DontWait;
        }

        #endregion GotCreationScript

        #endregion

        #region Sync commands

        /// <summary>
        /// Creates one item from XML in the folder behind node, using the injector for the node's
        /// ObjectSource. Returns true only when the injector returned an item and the follow-up
        /// bookkeeping did not throw. Each Esw exception type raises CreateItemErrors, sets its own
        /// flag where it has one, logs and returns false. An unexpected exception only raises
        /// UnknownErrorCount and falls through; createdItem is still null, so the else branch below
        /// adds to CreateItemErrors and returns false.
        /// </summary>
        public bool CreateItemInFolder(UGTreeNode node, string inXml)
        {
            try
            {
                ItemInfo createdItem = null;
                try
                {
                    createdItem = GetInjector(node.NodeInfo.ObjectSource).CreateItemInFolder(node.NodeInfo.Description.obj_id, inXml);
                }
                catch (EswBadDestinationException e)
                {
                    CreateItemErrors++;
                    BadDestinationException = true;
                    Logger.Log(LogType.LOG_WRITE_MESSAGE, "CreateItemInFolder Error: " + e.Message + " " + e.StackTrace, false);
                    return false;
                }
                catch (EswExportToMailboxRootException exce)
                {
                    CreateItemErrors++;
                    ExportToMailboxRootException = true;
                    Logger.Log(LogType.LOG_WRITE_MESSAGE, "CreateItemInFolder Error: " + exce.Message + " " + exce.StackTrace, false);
                    return false;
                }
                catch (EswBadItemException e)
                {
                    CreateItemErrors++;
                    BadItemException = true;
                    CreateItemException knownExc = GetExceptionByText(e.Message);
                    bool ShowEx = false;
                    if (knownExc == null)
                    {
                        ShowEx = true;
                        knownExc = new CreateItemException(e.Message, DateTime.Now);
                        ExceptionMessagesList.Add(knownExc);
                    }
                    else if (DateTime.Now.TimeOfDay.TotalSeconds - knownExc.Time.TimeOfDay.TotalSeconds > 60)
                    {
                        ShowEx = true;
                        knownExc.Time = DateTime.Now;
                    }
                    if (ShowEx)
                    {
                        // The resource string is a format pattern whose placeholder receives the
                        // server's message text.
                        string str = ProductManager.ReadResource("App/Strings/ESStrings/ExchangeServerResponse");
                        str = string.Format(str, e.Message);
                        Notify(UGCommand.AddMessage,
                                         new NotificationMessage(NotificationMessage.MessageId.STR_ES_MSG_RCVD, NotificationMessage.MessageTypes.MSG_ERROR, str, ""));
                    }
                    Logger.Log(LogType.LOG_WRITE_MESSAGE, "CreateItemInFolder Error: " + e.Message + " " + e.StackTrace, false);
                    return false;
                }
                catch (EswException e)
                {
                    CreateItemErrors++;

                    string str = ProductManager.ReadResource("App/Strings/ESStrings/ExchangeServerResponse");
                    str = string.Format(str, e.Message);
                    Notify(UGCommand.AddMessage,
                                        new NotificationMessage(NotificationMessage.MessageId.STR_ES_MSG_RCVD, NotificationMessage.MessageTypes.MSG_ERROR, str, ""));
                    Logger.Log(LogType.LOG_WRITE_MESSAGE, "CreateItemInFolder Error: " + e.Message + " " + e.StackTrace, false);
                    return false;
                }
                catch (Exception e)
                {
                    UnknownErrorCount++;
                    CheckWebException(e);
                    Logger.Log(LogType.LOG_WRITE_MESSAGE, "CreateItemInFolder Error: " + e.Message + " " + e.StackTrace, false);
                }

                // Success path: records the new item against the folder, updates counters and the
                // destination view.
                if (createdItem != null)
                {
                    node.ItemsAsked = true;
                    AddCreatedObject(createdItem.Description.obj_id, node);
                    CreatedItemsCount++;
                    bool ReCreateDestinationRoot = false;
                    // An empty folder (TotalItemsCount zero or below) is flagged when it is also
                    // the node selected in the destination control, matched by base_id, so the new
                    // item is passed to ItemGot.
                    if (node.TotalItemsCount <= 0)
                    {
                        UGTreeNode tn = Request(UGCommand.GetSelectedNode, null, ControlOwned.Destination.ToString()) as UGTreeNode;
                        if (tn != null)
                        {
                            if (tn.NodeInfo.Description.base_id == node.NodeInfo.Description.base_id)
                            {
                                ReCreateDestinationRoot = true;
                            }
                        }
                    }
                    // Asks the destination control to raise the item count of the target folder by
                    // one.
                    Notify(UGCommand.IncItemsCount, node.NodeInfo.Description.obj_id, ControlOwned.Destination.ToString());
                    // The item is run through ParseItemInfo before it is passed to subscribers.
                    createdItem = ParseItemInfo(createdItem);
                    if ((ItemGot != null) && (node.ItemsAsked | ReCreateDestinationRoot))
                    {
                        ItemGot(createdItem, ControlOwned.Destination.ToString());
                    }
                    // When the node reports one item or fewer, the destination reloads the current
                    // node's data.
                    if (node.TotalItemsCount <= 1)
                    {
                        Notify(UGCommand.ReloadCurrentNodeData, node, ControlOwned.Destination.ToString());
                    }
                }
                else
                {
                    CreateItemErrors++;
                    return false;
                }
            }
            catch (Exception e)
            {
                // Reached only when the success path itself throws. The failure is logged and
                // false is returned without adding to CreateItemErrors.
                CheckWebException(e);
                Logger.Log(LogType.LOG_WRITE_MESSAGE, "CreateItemInFolder Error: " + e.Message + " " + e.StackTrace, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check mailbox mismatch between destination and current mailbox data
        /// </summary>
        /// <returns>true if not show this warning message prevent  </returns>
        public bool ShowMailboxMismatchForm()
        {
            // Starts at -1, so if the dialog never sets ReturnValue the result is not Cancel and
            // the method returns false.
            int ret = -1;
            // The dialog code is wrapped in a delegate so it can run on MainForm's thread. ret is
            // captured by the closure and read after Invoke, which waits for the delegate to
            // finish.
            MethodInvoker methodShowandgetRet = () =>
                            {
                                string caption = ProductManager.ReadResource("App/Strings/DialogForms/MailboxMismatchCaption");
                                string body =
                                    ProductManager.ReadResource("App/Strings/DialogForms/MailboxMismatchBody").
                                                   Replace("/n", Environment.NewLine);
                                string checkBox = ProductManager.ReadResource("App/Strings/DialogForms/DoNotShowMessage");

                                UGYesNoForm frmansw = new UGYesNoForm(ConstructYesNoForm(body, default(GuiCommand), default(GuiCommand))
                                                                        , MainForm.Icon, caption, SystemIcons.Warning, true, checkBox);
                                frmansw.ShowDialog(MainForm);
                                ret = frmansw.ReturnValue;
                                // Ticking the check box turns the warning off and notifies
                                // SetShowMailboxMismatch, whatever button was pressed.
                                if (frmansw.CheckBox.Checked)
                                {
                                    ShowMailboxMismatchWarning = false;
                                    Notify(UGCommand.SetShowMailboxMismatch, false);
                                }
                            };

            if (MainForm.InvokeRequired)
            {
                MainForm.Invoke(methodShowandgetRet, null);
            }
            else
            {
                methodShowandgetRet();
            }
            // Only a Cancel answer records MailboxMismatchAnswer and returns true; every other
            // result returns false and leaves it unchanged.
            if (ret == (int)DialogResult.Cancel)
            {
                MailboxMismatchAnswer = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Show folder removal warning
        /// </summary>
        /// <returns>true if not show this warning message prevent </returns>
        public bool ShowRemoveFolderWarningForm(bool itContainsItems = false)
        {
            // Follows the same pattern as the mailbox mismatch dialog, but a Cancel answer only
            // returns true and sets no other state.
            int               ret = -1;
            MethodInvoker methodShowandgetRet = () =>
                                                            {
                                                                string caption = ProductManager.ReadResource("App/Strings/DialogForms/DeleteFolderCaption");
                                                                string body = ProductManager.ReadResource("App/Strings/DialogForms/DeleteFolderWithoutItemsBody");
                                                                // The body text depends on itContainsItems, so a
                                                                // folder with items gets its own wording.
                                                                if (itContainsItems)
                                                                {
                                                                    body = ProductManager.ReadResource("App/Strings/DialogForms/DeleteFolderBody");
                                                                }
                                                                string checkBox = ProductManager.ReadResource("App/Strings/DialogForms/DoNotShowMessage");
                                                                UGYesNoForm frmansw = new UGYesNoForm(ConstructYesNoForm(body, default(GuiCommand), default(GuiCommand))
                                                                                                        , MainForm.Icon, caption, SystemIcons.Warning, true, checkBox);
                                                                frmansw.ShowDialog(MainForm);
                                                                ret = frmansw.ReturnValue;
                                                                if (frmansw.CheckBox.Checked)
                                                                {
                                                                    ShowRemoveFolderWarning = false;
                                                                    Notify(UGCommand.SetShowRemoveFolderWarning, false);
                                                                }
                                                            };

            if (MainForm.InvokeRequired)
            {
                MainForm.Invoke(methodShowandgetRet, null);
            }
            else
            {
                methodShowandgetRet();
            }

            if (ret == (int)DialogResult.Cancel)
            {
                return true;
            }
            return false;
        }

        #region Items and Nodes Injections

        /// <summary>
        /// Packages the drop target, item ids and owner control, and hands them to a new STA thread
        /// so the item data requests run off the caller's thread. Failures while starting the
        /// thread are only logged.
        /// </summary>
        public void StartItemsInjection(UGTreeNode node, List<ObjId> items, ControlOwned co = ControlOwned.Unknown, bool dragAndDrop = true)
        {
            try
            {
                DaDInjectionStruct param = new DaDInjectionStruct { DragAndDrop = dragAndDrop, DaDNode = node, Items = items, ControlOwned = co };

                // ClearInjectionStatus sets TotalMsgCount to zero when it acts. Saving and
                // restoring it keeps a count already built up by other requests.
                int savedReservedMsgCnt = TotalMsgCount;
                ClearInjectionStatus(param.ControlOwned);
                TotalMsgCount = savedReservedMsgCnt;
                Thread newThread = new Thread(StartItemsInjectionThread) { Name = "StartItemsInjectionThread" };
                newThread.SetApartmentState(ApartmentState.STA);
                newThread.Start(param);
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_WRITE_MESSAGE, "StartItemsInjection error: " + e.Message + "  " + e.StackTrace, false);
            }
        }

        /// <summary>
        /// Handler for item count replies, attached to ItemsCntGot by StartInjection. When the tree
        /// root of the first queued injection node is not a search node, the total is recomputed
        /// from all queued nodes and the Main status is rebuilt. CheckInjectionEnd runs for every
        /// reply.
        /// </summary>
        private QueryState OnItemsCntGot(ObjId objId, int count, string toElement)
        {
            if (InjectionNodes.Count > 0 && !((UGTreeNode)GetRootNodeForInjectionNode(InjectionNodes[0].SourceNode)).NodeInfo.SearchNode)
            {
                UpdateTotalMsgCountForCurrentInjetionProccess();
                ConstructStatus(ControlOwned.Main);
            }
            CheckInjectionEnd();
            return QueryState.DontWait;
        }

        /// <summary>
        /// Sums over the queued nodes: a mailbox adds its TotalItemsCount and any other node adds
        /// its CheckedItemsCount. Example: a mailbox with 120 items plus a folder with 7 checked
        /// items gives TotalMsgCount 127. With an empty queue, TotalMsgCount is left as it was.
        /// </summary>
        private void UpdateTotalMsgCountForCurrentInjetionProccess()
        {
            long injsCnt = 0;
            if (InjectionNodes.Count > 0)
            {
                foreach (InjectionNodeStruct injNode in InjectionNodes)
                {
                    injsCnt += (injNode.SourceNode.NodeInfo.Type == (int)ItemType.Mailbox) ? injNode.SourceNode.TotalItemsCount : injNode.SourceNode.CheckedItemsCount;
                }
                TotalMsgCount = (int)injsCnt;
            }
        }

        /// <summary>
        /// Follows Parent links recursively and returns the topmost ancestor, or the node itself
        /// when it has no parent.
        /// </summary>
        private TreeNode GetRootNodeForInjectionNode(TreeNode node)
        {
            TreeNode root = node;
            if (node.Parent != null)
            {
                root = GetRootNodeForInjectionNode(node.Parent);
            }
            return root;
        }

        /// <summary>
        /// Thread body for StartItemsInjection. It records the request in DaDItems under the list's
        /// lock, because several of these threads can run at once. It then adds the item count to
        /// TotalMsgCount and requests XML data for each item in list order.
        /// </summary>
        public void StartItemsInjectionThread(object obj)
        {
            try
            {
                DaDInjectionStruct param = (DaDInjectionStruct)obj;
                lock (DaDItems)
                {
                    DaDItems.Add(param);
                }
                // ClearInjectionStatus acts only when no save is running and IsInjection is false.
                // After the reset done by StartItemsInjection it normally does nothing, and the
                // count is kept around it either way.
                int savedReservedMsgCnt = TotalMsgCount;
                ClearInjectionStatus(param.ControlOwned);
                TotalMsgCount = savedReservedMsgCnt;
                // Example: 5 messages already counted and 3 dropped items give TotalMsgCount 8.
                TotalMsgCount += param.Items.Count;
                foreach (ObjId item in param.Items)
                {
                    GetItemXmlData(item);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_WRITE_MESSAGE, "StartItemsInjectionThread error: " + e.Message + "  " + e.StackTrace, false);
            }
        }

        /// <summary>
        /// Thread body started by CheckNodeInWaitInjectionList for a parked request whose subtree
        /// is now loaded. In selected mode it runs StartStandardInjectionThread for the source node
        /// and then checks for the end. Otherwise it builds a root InjectionNodeStruct aimed at the
        /// created node and walks it with PerformNodeInjection.
        /// </summary>
        public void StartDelayedInjection(object obj)
        {
            try
            {
                InjectionNodeStruct param = (InjectionNodeStruct)obj;
                if (SelectedInjectionMode)
                {
                    StartStandardInjectionThread(param.SourceNode);
                    CheckInjectionEnd();
                }
                else
                {
                    InjectionNodeStruct root = new InjectionNodeStruct(param) { DestinationNode = param.CreatedNode, RootNode = true };
                    PerformNodeInjection(root);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_WRITE_MESSAGE, "StartDelayedInjection error: " + e.Message + "  " + e.StackTrace, false);
            }
        }

        /// <summary>
        /// Starts a folder injection. It resets status for the active page's control, attaches
        /// OnItemsCntGot to ItemsCntGot, then picks a route. Pages after Main in enum order go
        /// through CollectNodesForSearchInjection. The Main page counts one more running root and
        /// injects at once if AllNodesGot confirms the subtree is loaded; otherwise the request is
        /// parked in WaitInjectionNodes.
        /// </summary>
        public void StartInjection(object obj)
        {
            try
            {
                InjectionNodeStruct param = (InjectionNodeStruct)obj;
                // The unboxing cast throws if Request returns null; the catch below then only
                // logs, and no injection starts.
                ControlOwned co = (ControlOwned)Request(UGCommand.GetActivePageControlOwned, null);
                ClearInjectionStatus(co);
                ItemsCntGot += new OnObjectCountGot(OnItemsCntGot);

                if (co > ControlOwned.Main)
                {
                    CollectNodesForSearchInjection(param.SourceNode, param.CreatedNode, param.UseChecks, true, param.DontCreateFolder, param.DragAndDrop, co);
                    CheckInjectionEnd();
                }
                else
                {
                    // PerformNodeInjection and CreateFolderEs decrement this again when this root
                    // finishes, fails or cannot be walked.
                    PerformedNodesInjectionCount++;
                    // AllNodesGot also requests missing subfolder layers as it goes, and a parked
                    // request is checked again by CheckNodeInWaitInjectionList.
                    if (AllNodesGot(param.SourceNode))
                    {
                        InjectionNodeStruct root = new InjectionNodeStruct(param) { DestinationNode = param.CreatedNode, RootNode = true };
                        PerformNodeInjection(root);
                    }
                    else
                    {
                        lock (WaitInjectionNodes)
                        {
                            WaitInjectionNodes.Add(param);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_WRITE_MESSAGE, "StartInjection error: " + e.Message + "  " + e.StackTrace, false);
            }
        }

        /// <summary>
        /// Resets every counter, error flag and list, plus the cancel and selected-mode flags. It
        /// then marks the controller as injecting in ST_SAVING state and refreshes messages, export
        /// mode, progress and status. While a save is running or IsInjection is set, it does
        /// nothing, so calls made during an injection keep the running totals.
        /// </summary>
        public void ClearInjectionStatus(ControlOwned controlOwned)
        {
            if (CurrentState != State.ST_SAVING && !IsInjection)
            {
                UnselectItemsList.Clear();
                UnselectNodesList.Clear();
                CreateItemErrors = 0;
                CreateFolderErrors = 0;
                CreatedItemsCount = 0;
                CreatedFoldersCount = 0;
                TotalMsgCount = 0;
                PerformedNodesInjectionCount = 0;
                CancelInjectionFlag = false;
                SelectedInjectionMode = false;

                // item exceptions
                BadItemException = false;
                BadDestinationException = false;
                ExportToMailboxRootException = false;

                // Setting IsInjection and ST_SAVING here is what makes later calls skip the reset
                // until both are cleared.
                IsInjection = true;
                FailedIdList.Clear();
                ExceptionMessagesList.Clear();
                Notify(UGCommand.DisableMessage, NotificationMessage.MessageId.STR_ES_MSG_RCVD);
                Notify(UGCommand.EnableExportMode, true);
                Notify(UGCommand.ReInitProgress, null);
                CurrentState = State.ST_SAVING;
                Notify(UGCommand.CheckStateInform, null);
                ConstructStatus(controlOwned);
            }
        }

        #endregion Items and Nodes Injections

        /// <summary>
        /// Creates one folder under destinationNode through the injector for its ObjectSource,
        /// named by InjectionFolderName and given the source node's injection icon. Returns an
        /// InjectionNodeStruct pairing the source node with a new tree node for the created folder.
        /// Returns null when cancelled or when the injector returns null. In the second case the
        /// folder error count rises, a root gives back its running-root slot, and CheckInjectionEnd
        /// runs.
        /// </summary>
        private InjectionNodeStruct CreateFolderEs(UGTreeNode node, UGTreeNode destinationNode, ControlOwned controlOwned, bool root = false)
        {
            UGTreeNode createdNode = destinationNode;

            IconID imgIndex = GetInjectionIcon(node);

            if (CancelInjectionFlag)
            {
                return null;
            }
            CreateFolderIsProcessing = true;
            NodeInfo createdFolder = GetInjector(destinationNode.NodeInfo.ObjectSource).CreateFolder(destinationNode.NodeInfo.Description.obj_id, InjectionFolderName(node, root), imgIndex);
            if (createdFolder == null)
            {
                CreateFolderErrors++;
                if (root)
                {
                    // if folder not created then injection will be ended before it ends
                    PerformedNodesInjectionCount--;
                }
                CreateFolderIsProcessing = false;
                CheckInjectionEnd();
                return null;
            }
            // Records the new folder's id against the destination node, as CreateItemInFolder does
            // for items.
            AddCreatedObject(createdFolder.Description.obj_id, destinationNode);
            CreatedFoldersCount++;
            ConstructStatus(controlOwned);
            CreateFolderIsProcessing = false;
            InjectionNodeStruct retNodeInfo = new InjectionNodeStruct();
            // The icon id is shifted by UGTree.ImageOffset for both the normal and the selected
            // image index.
            createdNode = new UGTreeNode(createdFolder.Name, createdFolder) { ImageIndex = (int)imgIndex + UGTree.ImageOffset, SelectedImageIndex = (int)imgIndex + UGTree.ImageOffset };

            // The new node is added to the destination tree only when the destination's subfolders
            // are already loaded there. In that case a folder whose count is known to be zero, or
            // a search page whose item list for this node is null or empty, asks for the new
            // folder's item count and marks this folder's injection as already ended.
            if (destinationNode.NodesAsked)
            {
                InjectionNodeStruct newNode = new InjectionNodeStruct { SourceNode = destinationNode, CreatedNode = createdNode };
                UGTreeControl.CreateFolderFromTree = false;
                Notify(UGCommand.AddNodeInTreeRoot, newNode, ControlOwned.Destination.ToString());

                bool searchIsEmpty = false;
                if (controlOwned > ControlOwned.Main)
                {
                    List<ObjId> items = (List<ObjId>)Request(UGCommand.GetSearchItemsIdsList, node, controlOwned.ToString());
                    if (items == null || items.Count <= 0)
                    {
                        searchIsEmpty = true;
                    }
                }

                if ((node.ItemsCountGot && (node.TotalItemsCount <= 0)) || searchIsEmpty)
                {
                    GetItemsCnt(createdNode.NodeInfo.Description.obj_id, createdNode.NodeInfo.ObjectSource);
                    retNodeInfo.InjectionEnd = true;
                }
            }

            retNodeInfo.SourceNode = node;
            retNodeInfo.CreatedNode = createdNode;
            return retNodeInfo;
        }

        public void GetTotalItemsCount()
        {
        }

        /// <summary>
        /// Unpacks the struct into the full overload, so fields such as CreatedNode are not passed
        /// on.
        /// </summary>
        public void PerformNodeInjection(InjectionNodeStruct ins)
        {
            PerformNodeInjection(ins.SourceNode, ins.DestinationNode, ins.UseChecks, ins.RootNode, ins.DontCreateFolder, ins.DragAndDrop, ins.ControlOwned);
        }

        /// <summary>
        /// Recursively copies node under destinationNode. Unless dontCreateFolder is set, it
        /// creates the matching folder, queues an InjectionNodeStruct in InjectionNodes (skipped
        /// after cancellation) and requests item data. It then recurses into the children with the
        /// new folder as their destination. Nodes flagged NoFolderNode are skipped. For a root
        /// call, PerformedNodesInjectionCount drops after the children are walked, in the
        /// incomplete-subtree branch, or on an exception.
        /// </summary>
        public void PerformNodeInjection(UGTreeNode node, UGTreeNode destinationNode, bool useChecks, bool root = false, bool dontCreateFolder = false, bool dragAndDrop = false, ControlOwned co = ControlOwned.Unknown)
        {
            try
            {
                // Recomputed at every level, so the total covers the nodes queued so far.
                UpdateTotalMsgCountForCurrentInjetionProccess();
                if (CancelInjectionFlag || node.NodeInfo.NoFolderNode)
                {
                    return;
                }
                UGTreeNode createdNode = destinationNode;
                if (!dontCreateFolder)
                {
                    InjectionNodeStruct newNode = CreateFolderEs(node, destinationNode, co, root);
                    if (newNode == null)
                    {
                        return;
                    }
                    newNode.DragAndDrop = dragAndDrop;
                    createdNode = newNode.CreatedNode;

                    if (root)
                    {
                        newNode.DestinationNode = destinationNode;
                        newNode.RootNode = true;
                    }
                    // When exporting without drag and drop, with successfully exported items to be
                    // unselected, the node is listed for unchecking in two cases: it has no items
                    // and no subfolders, or it is a mailbox whose only child is a NoFolderNode.
                    if (!dragAndDrop && UnselectSuccessfullyExportedItems)
                    {
                        if ((node.TotalItemsCount <= 0) && (node.TotalNodesCount <= 0) || UGTree.NodeIsMailbox(node) && node.Nodes.Count == 1 && ((UGTreeNode)node.Nodes[0]).NodeInfo.NoFolderNode)
                        {
                            UnselectNodesList.Add(node);
                        }
                    }
                    // A node in state image 2 copies only the items returned by
                    // GetCheckedItemsList. Their number becomes TotalInjectItemsCount and data is
                    // requested per item. With none, the node is queued already ended.
                    if (useChecks && (node.StateImageIndex == 2) && !UGTree.AllNotRequestedItemsCheckInUnknownNodeState(node)) // It's not all not requested items checked in unknown node state
                    {
                        List<ObjId> checkedItems = UGTreeControl.GetCheckedItemsList(node, co, this);
                        if (checkedItems.Count > 0)
                        {
                            newNode.TotalInjectItemsCount = checkedItems.Count;
                            if (!CancelInjectionFlag)
                            {
                                InjectionNodes.Add(newNode);
                            }
                            foreach (ObjId item in checkedItems)
                            {
                                GetItemXmlData(item);
                            }
                        }
                        else
                        {
                            newNode.InjectionEnd = true;
                            if (!CancelInjectionFlag)
                            {
                                InjectionNodes.Add(newNode);
                            }
                        }
                    }
                    else if (!useChecks && (node.ItemsCountGot || node.Parent == null) ||
                             useChecks && ((node.StateImageIndex == 1) || UGTree.AllNotRequestedItemsCheckInUnknownNodeState(node)))
                    {
                        // The whole folder is copied in two cases: without checks when its item
                        // count is known or it has no parent, and with checks when its state image
                        // is 1 or all its unrequested items count as checked. One request by
                        // folder id fetches all its items, and TotalInjectItemsCount takes the
                        // folder total; for example, 42 items give 42.
                        if (node.TotalItemsCount > 0)
                        {
                            newNode.TotalInjectItemsCount = (int)node.TotalItemsCount;
                            if (!CancelInjectionFlag)
                            {
                                InjectionNodes.Add(newNode);
                            }
                            GetItemXmlData(node.NodeInfo.Description.obj_id);
                        }
                        else
                        {
                            newNode.InjectionEnd = true;
                            if (!CancelInjectionFlag)
                            {
                                InjectionNodes.Add(newNode);
                            }
                        }
                    }
                }
                else
                {
                    // Content goes straight into destinationNode, so CreatedNode and
                    // DestinationNode are the same and no folder is created; no item data is
                    // requested at this level.
                    InjectionNodeStruct newNode = new InjectionNodeStruct
                    {
                        RootNode = root,
                        SourceNode = node,
                        CreatedNode = destinationNode,
                        DestinationNode = destinationNode,
                        DontCreateFolder = true,
                        InjectionEnd = false,
                        DragAndDrop = dragAndDrop,
                    };
                    if (!CancelInjectionFlag)
                    {
                        InjectionNodes.Add(newNode);
                    }
                }

                // Children are walked only when the child list can be relied on: subfolders
                // already asked, a node without a parent, or a known subfolder count of zero. With
                // checks, children in state image 0 are skipped. Each child gets its own folder
                // under createdNode and is never treated as a root.
                if (node.NodesAsked || (node.Parent == null) || (node.SubnodesCountGot && node.TotalNodesCount <= 0)) // Root or already asked
                {
                    foreach (UGTreeNode child in node.Nodes)
                    {
                        if (!useChecks || (child.StateImageIndex != 0))
                        {
                            PerformNodeInjection(child, createdNode, useChecks, false, false, dragAndDrop, co);
                        }
                    }

                    if (root)
                    {
                        PerformedNodesInjectionCount--;
                        CheckInjectionEnd();
                    }
                }
                else if (!useChecks || (node.StateImageIndex == 1) || (node.StateBeforeUnknown == 1)) // else wait for child nodes injection 
                {
                    // This branch applies when checks are off, or when the node's state image, or
                    // its state before unknown, is 1. The incomplete node is logged, its children
                    // are not walked, and a root still gives up its running-root slot.
                    Logger.Log(LogType.LOG_WRITE_MESSAGE, "Inject not full node: " + node.NodeInfo.Name + "  " + node.NodesAsked + "  " + node.SubnodesCountGot
                        + "  " + node.TotalNodesCount, false);
                    if (root)
                    {
                        PerformedNodesInjectionCount--;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception counts as a folder error. A root also gives up its slot, rebuilds
                // status and checks for the end.
                CheckWebException(e);
                CreateFolderErrors++;
                if (root)
                {
                    // if folder not created then injection will be ended before it ends
                    PerformedNodesInjectionCount--;
                }
                if (root)
                {
                    ConstructStatus(co);
                    CheckInjectionEnd();
                }

                Logger.Log(LogType.LOG_WRITE_MESSAGE, "PerformNodeInjection error: " + e.Message + "  " + e.StackTrace, false);
            }
        }

        /// <summary>
        /// Returns true only when the node and every descendant reached have their subfolders and
        /// both counts loaded. A node is incomplete when fewer children are loaded than
        /// TotalNodesCount, when it has children but NodesAsked is false, or when either count is
        /// still missing. With useChecks, a node whose state image is neither 1 nor 2 counts as
        /// complete. Children are always checked without useChecks.
        /// </summary>
        public bool AllNodesGot(UGTreeNode node, bool useChecks = false)
        {
            bool allGot = true;

            // Read before the request below may set NodesAsked, so a layer requested in this call
            // is not descended into yet.
            bool childNodesAsked = node.NodesAsked;
            if (useChecks && (node.StateImageIndex != 1) && (node.StateImageIndex != 2))
            {
                return true;
            }
            if (
                (node.Nodes.Count < node.TotalNodesCount) ||
                ((!node.NodesAsked && node.Nodes.Count >= 1)) ||
                (!node.SubnodesCountGot || !node.ItemsCountGot) // Have not got child subnodes count or items count
                )
            {
                // Side effect: a node never asked, with a known nonzero subfolder count, gets its
                // id added to the sub-layer request list and a MAPI sub-layer request. NodesAsked
                // is set first, so the request is not repeated on the next check.
                if (!node.NodesAsked && node.SubnodesCountGot && (node.TotalNodesCount > 0))
                {
                    // The list from GetRequestSubLayersList is changed in place. The Contains
                    // check depends on BaseId equality to avoid adding the same id twice.
                    List<BaseId> nodeList = (List<BaseId>)Request(UGCommand.GetRequestSubLayersList, null, ControlOwned.Main.ToString());
                    BaseId childId = new BaseId { Id = node.NodeInfo.Description.obj_id.Id, RootId = node.NodeInfo.Description.obj_id.RootId, SubId = node.NodeInfo.Description.obj_id.SubId, Type = node.NodeInfo.Description.obj_id.Type };
                    if (!nodeList.Contains(childId))
                    {
                        nodeList.Add(childId);
                    }
                    node.NodesAsked = true;
                    GetSubLayer(node.NodeInfo.Description.obj_id, ObjectSourcesTypes.MAPI);
                }
                allGot = false;
            }
            if (childNodesAsked)
            {
                // A lone NoFolderNode child returns true outright, overriding an incomplete result
                // found above.
                if ((node.Nodes.Count == 1) && ((UGTreeNode)node.Nodes[0]).NodeInfo.NoFolderNode)
                {
                    return true;
                }

                foreach (UGTreeNode child in node.Nodes)
                {
                    if (!AllNodesGot(child))
                    {
                        allGot = false;
                    }
                }
            }
            return allGot;
        }

        /// <summary>
        /// Releases parked injections. For each request in WaitInjectionNodes whose source subtree
        /// contains id and is now fully loaded, it removes the request and starts
        /// StartDelayedInjection on a new STA thread. The lock is held for the whole scan,
        /// including the AllNodesGot calls and thread starts.
        /// </summary>
        private void CheckNodeInWaitInjectionList(ObjId id)
        {
            try
            {
                lock (WaitInjectionNodes)
                {
                    for (int i = 0; i < WaitInjectionNodes.Count; i++)
                    {
                        InjectionNodeStruct temp = WaitInjectionNodes[i];
                        if (NodeInUGTreeNode(temp.SourceNode, id) && AllNodesGot(temp.SourceNode))
                        {
                            WaitInjectionNodes.Remove(temp);
                            // Stepping the index back after removal keeps the element that shifts
                            // into slot i from being skipped.
                            i--;
                            Thread newThread = new Thread(StartDelayedInjection) { Name = "StartDelayedInjection" };
                            newThread.SetApartmentState(ApartmentState.STA);
                            newThread.Start(temp);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_WRITE_MESSAGE, "CheckNodeInWaitInjectionList error: " + e.Message + "  " + e.StackTrace, false);
            }
        }

        /// <summary>
        /// Depth-first search for id under parentNode; returns false when either argument is null.
        /// The parent is matched through EqualsId, while descendants are compared on Id, SubId and
        /// RootId only.
        /// </summary>
        private bool NodeInUGTreeNode(UGTreeNode parentNode, ObjId node)
        {
            if ((parentNode == null) || (node == null))
            {
                return false;
            }
            if (parentNode.EqualsId(node))
            {
                return true;
            }
            foreach (UGTreeNode child in parentNode.Nodes)
            {
                ObjId curNs = child.NodeInfo.Description.obj_id;
                if ((curNs.Id == node.Id) && (curNs.SubId == node.SubId) && (curNs.RootId == node.RootId))
                {
                    return true;
                }
                if (NodeInUGTreeNode(child, node))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the folder node that holds an item. It matches the item's Parent id (Id, SubId,
        /// RootId) against node first, then against descendants depth-first, and returns null when
        /// nothing matches.
        /// </summary>
        private UGTreeNode ItemInUGTreeNode(UGTreeNode node, ObjId item)
        {
            if ((node.NodeInfo.Description.obj_id.Id == item.Parent.Id) && (node.NodeInfo.Description.obj_id.SubId == item.Parent.SubId) && (node.NodeInfo.Description.obj_id.RootId == item.Parent.RootId))
            {
                return node;
            }
            foreach (UGTreeNode child in node.Nodes)
            {
                ObjId curNs = child.NodeInfo.Description.obj_id;
                if ((curNs.Id == item.Parent.Id) && (curNs.SubId == item.Parent.SubId) && (curNs.RootId == item.Parent.RootId))
                {
                    return child;
                }
                UGTreeNode tn = ItemInUGTreeNode(child, item);
                if (tn != null)
                {
                    return tn;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks only direct children, comparing Description's Id, SubId and RootId with id.
        /// Returns the first match or null; deeper descendants are not searched.
        /// </summary>
        private UGTreeNode ItemIsNode(UGTreeNode node, ObjId id)
        {
            foreach (UGTreeNode child in node.Nodes)
            {
                if ((child.NodeInfo.Description.Id == id.Id) && (child.NodeInfo.Description.SubId == id.SubId) && (child.NodeInfo.Description.RootId == id.RootId))
                {
                    return child;
                }
            }
            return null;
        }

        #endregion
    }
}
