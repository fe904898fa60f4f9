/*
 * Exports selected mail objects into a destination mailbox through EsInjector, driven by
 * asynchronous data callbacks. Each item's XML body reaches OnGotItemXmlData, which hands it to
 * the first handler that claims it, in this order: the mailbox GUID list, drag-and-drop batches,
 * pending mailbox-info requests, standard injection, waiting GUID mailboxes, and finally the
 * injection node whose source folder is the item's parent. Counters, error flags and lists shared
 * with the rest of the controller build up across callbacks, and several lists are guarded by
 * locks on themselves. After each step CheckInjectionEnd decides whether the run is over. If it
 * is, it starts EndInjection on its own thread, which reports the outcome and resets all shared
 * state. CollectNodesForStandardInjection starts a run by connecting each checked node's mailbox
 * and launching a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserForms;
using LordaRio.UI.UserControls;
using injector;
using injector.eswrapper;
using UGStatusBar = LordaRio.Resources.UGStatusBar;
using UGTreeControl = LordaRio.UI.UserControls.UGTreeControl;
using System.Net;
using AsyncClient;
using System.Linq;

namespace LordaRio.UI
{
	public partial class UGController
	{
        /// <summary>
        /// Runs as a thread entry point; objCancel must be a boxed bool. CheckInjectionEnd passes
        /// false. A true value is a cancel request and is ignored while an item or folder is still
        /// being created.
        /// </summary>
        public void EndInjection(object objCancel)
        {
            try
            {
                // Takes the same lock that OnGotItemXmlData holds while it creates items for
                // injection nodes, so the report and reset cannot interleave with an item being
                // created.
                lock (InjectionNodes)
                {
                    // A non-bool argument makes this cast throw; the catch below logs it and the
                    // run is not ended.
                    if ((bool)objCancel && (CreateItemIsProcessing || CreateFolderIsProcessing))
                        return;
                    // Several EndInjection threads can be queued one after another on the lock.
                    // Only the first sees IsInjection set, because IsInjection is cleared at the
                    // end of this block.
                    if (!IsInjection)
                        return;
                    // Clears the selection of items that were exported before the result messages
                    // are built.
                    UnselectExportedItems();

                    string text;

                    foreach (var nodeStruct in InjectionNodes)
                    {
                        // Subnode counts are refreshed only for root nodes and nodes flagged for
                        // it. The created node is used once it has a parent in the tree; otherwise
                        // its destination node is used.
                        if (nodeStruct.RootNode || nodeStruct.RequestSubLayerCountAfterInjection)
                        {
                            if (nodeStruct.CreatedNode.Parent != null)
                            {
                                Notify(UGCommand.ResetSubnodesCountGotFlag, nodeStruct.CreatedNode.NodeInfo.Description.base_id, ControlOwned.Destination.ToString());
                                GetSubCnt(nodeStruct.CreatedNode.NodeInfo.Description.obj_id, nodeStruct.CreatedNode.NodeInfo.ObjectSource);
                            }
                            else
                            {
                                Notify(UGCommand.ResetSubnodesCountGotFlag, nodeStruct.DestinationNode.NodeInfo.Description.base_id, ControlOwned.Destination.ToString());
                                GetSubCnt(nodeStruct.DestinationNode.NodeInfo.Description.obj_id, nodeStruct.DestinationNode.NodeInfo.ObjectSource);
                            }
                        }
                    }

                    // When nothing was created, the causes are shown as message boxes as well as
                    // log messages. When some items were created, only log notifications are
                    // added.
                    if (CreatedItemsCount == 0)
                    {
                        if (ExportToMailboxRootException)
                        {
                            text = ProductManager.ReadResource("App/Strings/ESStrings/ImpossibleToSaveSelectedItemsToMailboxRoot");
                            ShowMessageBox(text);
                            Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, text, ""), "");
                        }
                        if (BadDestinationException)
                        {
                            // Skips a second message box when the mailbox-root box was already
                            // shown above; the HTML log message is still added.
                            if (!ExportToMailboxRootException)
                            {
                                text = ProductManager.ReadResource("App/Strings/ESStrings/ImpossibleToSaveSelectedItems");
                                ShowMessageBox(text);
                            }
                            text = ProductManager.ReadResource("App/Strings/ESStrings/ImpossibleToSaveSelectedItemsHtml");
                            Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, text, ""), "");
                        }
                    }
                    else
                    {
                        if (BadDestinationException)
                        {
                            text = ProductManager.ReadResource("App/Strings/ESStrings/ImpossibleToSaveSomeItems");
                            Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, text, ""), "");
                        }
                        if (ExportToMailboxRootException)
                        {
                            text = ProductManager.ReadResource("App/Strings/ESStrings/ImpossibleToSaveSomeItemsToMailboxRoot");
                            Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, text, ""), "");
                        }
                    }

                    // Folder creation errors add a log entry that links to the detailed error log.
                    if (CreateFolderErrors > 0)
                    {   
                        text = ProductManager.ReadResource("App/Strings/ESStrings/ExportFolderError");
                        Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.DetailedErrorsLog, NotificationMessage.MessageTypes.Error, text, "", true, true), "");
                    }

                    // The generic export error is reported for bad items, or for unknown errors
                    // when no more specific destination cause was recorded.
                    if (BadItemException || (!BadDestinationException && !ExportToMailboxRootException && UnknownErrorCount > 0))
                    {
                        text = ProductManager.ReadResource("App/Strings/ESStrings/ExportErrorHtml");
                        Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.DetailedErrorsLog, NotificationMessage.MessageTypes.Error, text, "", true, true), "");

                        
                        // The modal box appears only when not a single item was created and no
                        // destination-specific message box explains why.
                        if (!BadDestinationException && !ExportToMailboxRootException && CreatedItemsCount == 0)
                        {
                            text = ProductManager.ReadResource("App/Strings/ESStrings/ExportError");
                            ShowMessageBox(text);
                        }
                    }

                    //if is exceptions, then exception link in Status
                    if (FailedIdList.Count > 0)
                        Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.DetailedErrorsLog, NotificationMessage.MessageTypes.Error, Messages.InjectionFailedListMessage, "", true, true), "");

                    //final injection status
                    text = ProductManager.ReadResource("App/Strings/ESStrings/InjectionResultsMessageMask");
                    // The mask's placeholders 0 and 1 receive the folder count and then the item
                    // count, for example 2 folders and 15 items.
                    text = string.Format(text, CreatedFoldersCount, CreatedItemsCount);
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Success, text, ""), "");

                    //interface objects cleaning and init.
                    UnselectItemsList.Clear();
                    // Every counter and flag must be back at zero before IsInjection is cleared,
                    // so that the next run starts counting from nothing.
                    UnselectNodesList.Clear();
                    WaitInjectionNodes.Clear();
                    InjectionNodes.Clear();
                    DaDItems.Clear();
                    CreateItemErrors = 0;
                    CreateFolderErrors = 0;
                    CreatedItemsCount = 0;
                    CreatedFoldersCount = 0;
                    UnknownErrorCount = 0;
                    StandartInjectionFlag = false;
                    BadItemException = false;
                    BadDestinationException = false;
                    ExportToMailboxRootException = false;
					MailboxMismatchAnswer = false;
                    ExceptionMessagesList.Clear();
                    // Detaches OnItemsCntGot so that item-count events arriving after the run no
                    // longer reach it.
                    ItemsCntGot -= OnItemsCntGot;
                    // The status bar goes back to the ready text for the control that owned the
                    // injection; -1 is passed for both numeric progress arguments.
                    SetStatus(StatusMessagePriority.MP_RECOVER, UGStatusBar.ReadyText, -1, -1, true, InjectionControlOwned);
                    CurrentState = State.ST_NONE;
                    Notify(UGCommand.CheckStateInform, null, "");
                    // IsInjection is cleared only after the reset and the state notification, so
                    // later EndInjection threads return at the guard above.
                    IsInjection = false;
                    Notify(UGCommand.EnableExportMode, false, "");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a failure part way through leaves the
                // remaining state as it was.
                Logger.Log(LogType.Unprotected, "CancelInjection error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        //get ES icons only (mail, folder, contact, event, task, action, post)
        public static AsyncClient.DataTypes.Enums.IconID GetInjectionIcon(UGTreeNode node)
        {
            // The icon id is the image index minus the tree's image offset. For example, index 12
            // with offset 10 gives id 2, which is returned only if IconListEs contains it;
            // otherwise ITEM_UNKNOWN is returned.
            var iconId = (AsyncClient.DataTypes.Enums.IconID)(node.ImageIndex - UGTree.ImageOffset);
            if (UGTreeControl.IconListEs.Contains(iconId))
                return iconId;
            return AsyncClient.DataTypes.Enums.IconID.ITEM_UNKNOWN;
        }

        /// <summary>
        /// Called after every item, node or cancel event to decide whether the run is over. It
        /// never ends the run itself but starts EndInjection on a new thread.
        /// </summary>
        public void CheckInjectionEnd()
        {
            try
            {
                // Captured before the checks so that a cancel does not end the run while an item
                // or folder is being created.
                var exporting = CreateItemIsProcessing || CreateFolderIsProcessing;
                // && binds tighter than ||, so this means: no nodes being performed, none waiting
                // and no drag-and-drop batches left, or else a cancel was requested.
                if (PerformedNodesInjectionCount == 0 && WaitInjectionNodes.Count == 0 && DaDItems.Count == 0 || CancelInjectionFlag)
                {
                    var end = true;

                    // Every injection node must be marked InjectionEnd; an empty list counts as
                    // ended.
                    foreach (var node in InjectionNodes)
                    {
                        if (!node.InjectionEnd)
                        {
                            end = false;
                            break;
                        }
                    }
                    // Ends when all nodes are done, or on cancel with no creation in progress.
                    // With cancel alone and nodes unfinished, a later call must finish the run.
                    if (end || CancelInjectionFlag && !exporting)
                    {
                        // The separate thread waits for the InjectionNodes lock that callers such
                        // as OnGotItemXmlData may still hold, instead of re-entering that lock on
                        // the caller's thread. STA lets the thread show Windows Forms message
                        // boxes.
                        var thr = new Thread(EndInjection) { Name = "EndInjection" };
                        thr.SetApartmentState(ApartmentState.STA);
                        // False marks this as a normal end, so EndInjection's cancel guard does
                        // not skip it.
                        thr.Start(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.Unprotected, "CheckInjectionEnd error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        /// <summary>
        /// build info about completion of injection to write it to status bar
        /// and Gui log
        /// </summary>
        /// <param name="controlOwned">Control the inject</param>
        private void ConstructStatus(ControlOwned controlOwned)
        {
            // Rows are folders created, items created, all errors (folder plus item) and the total
            // message count, in that order.
            var reportList = new List<ReportRow>();
            var reportRow = new ReportRow { Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/Folders"), Number = (uint)CreatedFoldersCount };
            reportList.Add(reportRow);
            reportRow = new ReportRow { Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/Messages"), Number = (uint)CreatedItemsCount };
            reportList.Add(reportRow);
            reportRow = new ReportRow { Description = ProductManager.ReadResource("App/Strings/ESStrings/Errors"), Number = (uint)(CreateFolderErrors + CreateItemErrors) };
            reportList.Add(reportRow);
            reportRow = new ReportRow{Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/TotalMessages"),Number = (uint)TotalMsgCount};
            reportList.Add(reportRow);

            // StandartInjectionFlag chooses between the two status captions.
            var text = StandartInjectionFlag ? ProductManager.ReadResource("App/Strings/ESStrings/ExportingIntoOriginalExchange") : ProductManager.ReadResource("App/Strings/ESStrings/ExportingIntoLiveExchange");
            // Progress counts every item that was attempted, whether created or failed, against
            // DaDItemCount. For example, 8 created and 2 errors out of 20 shows 10 of 20.
            SetStatusEx(StatusMessagePriority.MP_RECOVER, text, CreatedItemsCount + CreateItemErrors, DaDItemCount, 0, reportList, true, (int)controlOwned);
            
        }

        /// <summary>
        /// Expects a fragment of sibling elements, each holding MailboxID and MailboxGUID children.
        /// Empty input is ignored and leaves _rootGuids unchanged.
        /// </summary>
        private void ParseMailboxesGuids(string xmlString)
        {
            if (string.IsNullOrEmpty(xmlString))
                return;
            // The raw fragment is kept before parsing; the parse itself can still throw on
            // malformed XML.
            _rootGuids = xmlString;
            var malboxXml = new XmlDocument();
            // Wrapping the fragment in a root element lets several top-level siblings load as one
            // document.
            malboxXml.LoadXml(string.Format("<root>{0}</root>", xmlString));

            XmlNode rootNode = malboxXml.ChildNodes[0];
            
            // These are declared outside the loop and not reset for each child, so a child lacking
            // either element reuses the value from the previous child.
            ulong mailboxId = 0;
			string xml = "";

			foreach (XmlNode node in rootNode.ChildNodes)
            {
                foreach (XmlNode nd in node.ChildNodes)
                {
                    switch (nd.Name)
                    {
                        case "MailboxID":
                            // MailboxID is parsed as hex, so "1A" becomes 26. Text that is not hex
                            // throws FormatException, which is caught by OnGotItemXmlData's catch.
                            mailboxId = Convert.ToUInt64(nd.InnerText, 16);
                            break;
                        case "MailboxGUID":
                            // Only the GUID is kept, rebuilt as a single Item element.
                            xml = string.Format("<Item><MailboxGUID>{0}</MailboxGUID></Item>", nd.InnerText);
                            break;
                    }
                } 
			    // Uses the id-only overload, so the mailbox is matched on Id alone; a mailbox that
			    // is not waiting leaves the call with no effect.
			    CheckWaitGuidMailboxes(mailboxId, xml);
            }
        }
        
        /// <summary>
        /// Callback for each requested item's data; it always answers QS_OK, even after an error.
        /// Each case returns as soon as it has consumed the item, so the order of checks below sets
        /// which handler wins.
        /// </summary>
        public QueryState OnGotItemXmlData(ObjId obj, DataInfo data)
        {
            try
            {
                // The item's data is gone and there is no body to export. It still counts as
                // finished for its source folder, so the node can complete without it.
                if (data.Description.DataState == DataState.DS_DATA_GONE && 
                    (data.Views.Count == 0 || data.Views[0].Files.Count == 0 || data.Views[0].Files[0].Body == null))
                {
                    // The flag is cleared first, so a cancel started while this item was pending
                    // is not blocked by it.
                    CreateItemIsProcessing = false;
                    for (int i = 0; i < InjectionNodes.Count; i++)
                    {
                        var ins = InjectionNodes[i];

                        // Matches on Description.Id against the parent's Id only, and every
                        // matching injection node is decremented, not just the first.
                        if (ins.SourceNode.NodeInfo.Description.Id == obj.Parent.Id)
                        {
                            // For example, a total of 5 drops to 4; once it reaches 0 or below,
                            // the node is marked ended and the end check runs.
                            ins.TotalInjectItemsCount--;
                            if (ins.TotalInjectItemsCount <= 0)
                            {
                                ins.InjectionEnd = true;
                                CheckInjectionEnd();
                            }
                        }
                    }
                    return QueryState.QS_OK;
                }
                 
                // The body is decoded as UTF-8, and trailing NUL padding is trimmed before the
                // text is parsed as XML.
                var encoding = Encoding.UTF8;
                string xmlStr;
                if(data.Views.Count > 0 && data.Views[0].Files.Count > 0)
                    xmlStr = encoding.GetString(data.Views[0].Files[0].Body).TrimEnd('\0');
                else
                    return QueryState.QS_OK;
                
                // Object id 1 carries the mailbox GUID list rather than an exportable item.
                if(obj.Id == 1)
                {
                    ParseMailboxesGuids(xmlStr);
                    return QueryState.QS_OK;
                }
                //DragAndDrop
                var isDDItem = false;
                // Drag-and-drop batches are checked first. An item belongs to a batch only if its
                // Id, RootId and SubId all match.
                if (DaDItems.Count > 0)
                {
                    lock (DaDItems)
                    {
                        // Checked under the lock so that no new item is created after a cancel has
                        // been requested.
                        if (CancelInjectionFlag)
                            return QueryState.QS_OK;

                        for (int i = 0; i < DaDItems.Count; i++)
                        {
                            var dad = DaDItems[i];
                            foreach (var t in dad.Items)
                            {
                                if (t.Id == obj.Id && t.RootId == obj.RootId && t.SubId == obj.SubId)
                                {
                                    isDDItem = true;
                                    // Counted before creation, whether or not creation succeeds,
                                    // so that failed items still let the batch complete.
                                    dad.InjectItemCount++;
                                    if (CancelInjectionFlag)
                                        return QueryState.QS_OK;
                                    // While this flag is set, CheckInjectionEnd and EndInjection
                                    // will not end the run on cancel.
                                    CreateItemIsProcessing = true;
                                    // A false result records the object in FailedIdList.
                                    if (!CreateItemInFolder(dad.DaDNode, xmlStr))
                                    {
                                        FailedIdList.Add(obj);
                                        CreateItemIsProcessing = false;
                                    }
                                    else
                                    {
                                        // Only selections that did not come from drag-and-drop are
                                        // queued to be unselected after a successful export.
                                        if (UnselectSuccessfullyExportedItems &&
                                            !dad.DragAndDrop)
                                            UnselectItemsList.Add(obj);
                                    }
                                    ConstructStatus(dad.ControlOwned);
                                    CreateItemIsProcessing = false;
                                    break;
                                }
                            }
                            if (isDDItem)
                            {
                                // Stores the updated batch back at its index before leaving the
                                // search.
                                DaDItems[i] = dad;
                                break;
                            }
                        }
                    }

                    if (isDDItem)
                    {
                        lock (DaDItems)
                        {
                            for (int i = 0; i < DaDItems.Count; i++)
                            {
                                var dad = DaDItems[i];
                                // Removes at most one batch per call: the first one whose counted
                                // items equal its item count. For example, a batch of 3 items is
                                // removed after its third item.
                                if (dad.InjectItemCount == dad.Items.Count)
                                {
                                    DaDItems.RemoveAt(i);
                                    break;
                                }
                            }
                        }
                        CheckInjectionEnd();
                    }
                }

                if (!isDDItem)
                {
                    // The item may instead answer a pending mailbox-info request, matched on the
                    // full id. It is then passed to the UI and the request is dropped.
                    lock (RequestMailboxes)
                    {
                        for (int i = 0; i < RequestMailboxes.Count; i++)
                        {
                            if (RequestMailboxes[i].NodeInfo.Description.Id == obj.Id && RequestMailboxes[i].NodeInfo.Description.RootId == obj.RootId && RequestMailboxes[i].NodeInfo.Description.SubId == obj.SubId)
                            {
                                var mailboxStruct = new MailboxXmlStruct { Mailbox = RequestMailboxes[i], XmlText = xmlStr };
                                RequestMailboxes.RemoveAt(i);
                                Notify(UGCommand.AddMailboxInfo, mailboxStruct, "");
                                return QueryState.QS_OK;
                            }
                        }
                    }

                    // Held for the rest of the routing, so EndInjection cannot reset the shared
                    // state part way through.
                    lock (InjectionNodes)
                    {
                        if (CancelInjectionFlag)
                            return QueryState.QS_OK;
                        CreateItemIsProcessing = true;
                        // Defaults to Main; CheckStandardInjection overwrites it with the owner of
                        // the node that contains the item.
                        var co = ControlOwned.Main;
                        // True means standard injection handled the item, whether it succeeded or
                        // failed, so the status is updated and routing stops.
                        if (CheckStandardInjection(obj, xmlStr, ref co))
                        {
                            ConstructStatus(co);
                            CreateItemIsProcessing = false; 
                            CheckInjectionEnd();
                            return QueryState.QS_OK;
                        }
                        CreateItemIsProcessing = false;

                        var itemInjected = false;
                        // A GUID reply for a mailbox that is waiting on it consumes the data, and
                        // no item is created.
                        if (CheckWaitGuidMailboxes(obj, xmlStr))
                            return QueryState.QS_OK;
                        for (int i = 0; i < InjectionNodes.Count; i++)
                        {
                            var ins = InjectionNodes[i];
                            // Matches the source folder on the parent's full id and skips nodes
                            // that have already received all their items.
                            if (ins.SourceNode.NodeInfo.Description.obj_id.Id == obj.Parent.Id && 
                                ins.SourceNode.NodeInfo.Description.obj_id.RootId == obj.Parent.RootId && 
                                ins.SourceNode.NodeInfo.Description.obj_id.SubId == obj.Parent.SubId &&
                                ins.InjectItemCount != ins.TotalInjectItemsCount)
                            {
                                // Counted before the cancel check and before creation, so a
                                // failure still moves the node toward completion.
                                ins.InjectItemCount++;
                                if (CancelInjectionFlag)
                                    return QueryState.QS_OK;
                                CreateItemIsProcessing = true;
                                //save ItemObjId for message unselect 
                                if (ins.ControlOwned == ControlOwned.Source && 
                                    UnselectSuccessfullyExportedItems && 
                                    !ins.DragAndDrop && 
                                    !ins.SourceNode.NodeInfo.InjectionItemsList.Contains(obj))
                                    ins.SourceNode.NodeInfo.InjectionItemsList.Add(obj);

                                if (!CreateItemInFolder(ins.CreatedNode, xmlStr))
                                {
                                    FailedIdList.Add(obj);
                                    CreateItemIsProcessing = false;
                                }
                                else
                                {
                                    if (UnselectSuccessfullyExportedItems && !ins.DragAndDrop)
                                        UnselectItemsList.Add(obj);
                                }
                                ConstructStatus(ins.ControlOwned);
                                CreateItemIsProcessing = false;

                                // When the last expected item arrives, the created folder's item
                                // count is requested and the node is marked ended. For example,
                                // with a total of 4, this happens on the fourth item.
                                if (ins.TotalInjectItemsCount == ins.InjectItemCount)
                                {
                                    GetItemsCnt(ins.CreatedNode.NodeInfo.Description.obj_id, ins.CreatedNode.NodeInfo.ObjectSource);
                                    ins.InjectionEnd = true;
                                }
                                InjectionNodes[i] = ins;
                                itemInjected = true;
                                CheckInjectionEnd();
                                break;
                            }
                        }
                        if (!itemInjected)
                        {
                            // Ids are logged in hex when no injection node claims the item.
                            Logger.Log(LogType.Unprotected, string.Format("OnGotItemXMLData ItemNotFind: ID={0:X}; ParentId={1:X}", obj.Id, obj.Parent.Id));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // On any exception, every node is marked ended, so the end check can finish the
                // run instead of waiting for items that will not be counted.
                CreateItemIsProcessing = false;
                for (int i = 0; i < InjectionNodes.Count; i++)
                {
                    InjectionNodes[i].InjectionEnd = true;            
                }
                CheckInjectionEnd();
                Logger.Log(LogType.Unprotected, "OnGotItemXMLData Error: " + ex.Message + " " + ex.StackTrace);
            }
            return QueryState.QS_OK;
        }
        
        /// <summary>
        /// Removes the first waiting mailbox whose Id, SubId and RootId all match, and attaches the
        /// raw XML to it. Returns true only when the data was consumed this way.
        /// </summary>
        private bool CheckWaitGuidMailboxes(ObjId id, string xmlText)
        {
            lock(WaitGuidMailboxesList)
                for (int i = 0; i < WaitGuidMailboxesList.Count; i++)
                {
                    var node = WaitGuidMailboxesList[i];
                    if (id.Id == node.NodeInfo.Description.obj_id.Id && 
                        id.SubId == node.NodeInfo.Description.obj_id.SubId &&
                        id.RootId == node.NodeInfo.Description.obj_id.RootId)
                    {
                        node.GuidXml = xmlText;
                        WaitGuidMailboxesList.RemoveAt(i);
                        return true;
                    }
                }
            return false;

        }

		/// <summary>
		/// Same as the ObjId overload, but matches on Id alone and stores the XML it is given,
		/// which ParseMailboxesGuids builds per mailbox.
		/// </summary>
		private bool CheckWaitGuidMailboxes(ulong id, string xmlText)
		{
			lock (WaitGuidMailboxesList)
				for (int i = 0; i < WaitGuidMailboxesList.Count; i++)
				{
					var node = WaitGuidMailboxesList[i];
					if (id == node.NodeInfo.Description.obj_id.Id)
					{
						node.GuidXml = xmlText;
						WaitGuidMailboxesList.RemoveAt(i);
						return true;
					}
				}
			return false;

		}
		
        /// <summary>
        /// Used only in selected-injection mode. It finds the first injection node whose source
        /// tree contains the object and creates a folder or item under that node's
        /// StandardInjectionId. Returns true once it has handled the object, including on failure.
        /// Returns false when the mode is off, no node contains the object, or the matching node
        /// has already ended.
        /// </summary>
        private bool CheckStandardInjection(ObjId obj, string xmlText, ref ControlOwned standardInjectionControlOwned)
        {
            if (!SelectedInjectionMode)
                return false;

            for (int i = 0; i < InjectionNodes.Count; i++)
            {
                var ins = InjectionNodes[i];
                var node = ItemInUGTreeNode(ins.SourceNode, obj);
                
                if (node != null)
                {
                    // The owning control is reported even when the method then returns false for
                    // an ended node.
                    standardInjectionControlOwned = ins.ControlOwned;
                    if (ins.InjectionEnd)
                        return false;

                    // Counted before creation. For example, with a total of 3, the third object
                    // marks the node ended, even if creating it fails.
                    ins.InjectItemCount++;
                    if (ins.InjectItemCount == ins.TotalInjectItemsCount)
                        ins.InjectionEnd = true;

                    // A non-null result means the object is a folder in the tree, so a folder is
                    // created instead of an item.
                    var serverNode = ItemIsNode(node, obj);
                    if (serverNode != null) // item is folder create folder on the server
                    {
                        try
                        {
                            EsInjector.CreateFolderOriginal(ins.StandardInjectionId, xmlText);
                        }
                        catch (EswCreateFolderException ex)
                        {
                            FailedIdList.Add(obj);
                            CreateFolderErrors++;
                            Logger.Log(LogType.Unprotected, "CheckStandardInjection_1 Error: " + ex.Message + " " + ex.StackTrace);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            FailedIdList.Add(obj);
                            CreateFolderErrors++;
                            UnknownErrorCount++;
                            CheckWebException(ex);
                            Logger.Log(LogType.Unprotected, "CheckStandardInjection_2 Error: " + ex.Message + " " + ex.StackTrace);
                            return true;
                        }

                        // Only empty folders, with no items and no subnodes, are queued to be
                        // unselected, and only when not using drag-and-drop.
                        if (!ins.DragAndDrop && 
                            UnselectSuccessfullyExportedItems && 
                            serverNode.TotalItemsCount <= 0 && serverNode.TotalNodesCount <= 0)
                        {
                            UnselectNodesList.Add(serverNode);
                        }
                        return true;
                    }
                    else
                    {    
                        // Like the regular path, this records the object on its source folder so
                        // it can be unselected later in the source control.
                        if (ins.ControlOwned == ControlOwned.Source &&
                            UnselectSuccessfullyExportedItems &&
                            !ins.SourceNode.NodeInfo.InjectionItemsList.Contains(obj))
                            ins.SourceNode.NodeInfo.InjectionItemsList.Add(obj);


                        // item is message (or something else) create message on the server
                        ItemInfo retItem;
                        try
                        {
                            retItem = EsInjector.CreateItemInFolder(ins.StandardInjectionId, xmlText, false, true);
                        }
                        catch (EswBadItemException ex)
                        {
                            FailedIdList.Add(obj);
                            CreateItemErrors++;
                            // This flag makes EndInjection report the generic export error.
                            BadItemException = true;
                            Logger.Log(LogType.Unprotected, "CheckStandardInjection_3 Error: " + ex.Message + " " + ex.StackTrace);
                            return true;
                        }
                        catch (EswException ex)
                        {
                            FailedIdList.Add(obj);
                            CreateItemErrors++;
                            UnknownErrorCount++;
                            // The server's own message is put into the response text and added to
                            // the detailed error log.
                            string text = ProductManager.ReadResource("App/Strings/ESStrings/ExchangeServerResponse");
                            text = string.Format(text, ex.Message);
                            Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.DetailedErrorsLog, NotificationMessage.MessageTypes.Error, text, "", false, false), "");
                            Logger.Log(LogType.Unprotected, "CreateItemInFolder Error: " + ex.Message + " " + ex.StackTrace);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            FailedIdList.Add(obj);
                            CreateItemErrors++;
                            UnknownErrorCount++;
                            CheckWebException(ex);
                            Logger.Log(LogType.Unprotected, "CheckStandardInjection_4 Error: " + ex.Message + " " + ex.StackTrace);
                            return true;
                        }

                        // A null result without an exception counts as an item error but does not
                        // add to UnknownErrorCount or set any flag.
                        if (retItem != null)
                        {
                            if (UnselectSuccessfullyExportedItems)
                                UnselectItemsList.Add(obj);
                            CreatedItemsCount++;
                        }
                        else
                        {
                            CreateItemErrors++;
                            FailedIdList.Add(obj);
                        }
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns true and posts a log message only for a WebException. A protocol error shows the
        /// server response text with the exception message; any other status shows the generic
        /// connection error.
        /// </summary>
        public bool CheckWebException(Exception ex)
        {
            if (ex is WebException)
            {
                string text = ProductManager.ReadResource("App/Strings/ESStrings/ConnectionError");
                if (((WebException)ex).Status == WebExceptionStatus.ProtocolError)
                {
                    text = ProductManager.ReadResource("App/Strings/ESStrings/ExchangeServerResponse");
                    text = String.Format(text, ex.Message);
                }
                Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.DetailedErrorsLog, NotificationMessage.MessageTypes.Error, text, "", false, false), "");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks only the top-level nodes of the given collection, and acts only on nodes whose
        /// StateImageIndex is 1 or 2.
        /// </summary>
        public void CollectNodesForStandardInjection(TreeNodeCollection nodes, ControlOwned controlOwned)
        {
            try
            {
                // Setting SelectedInjectionMode makes OnGotItemXmlData send arriving items through
                // CheckStandardInjection.
                ClearInjectionStatus(controlOwned);
                SelectedInjectionMode = true;

                foreach (UGTreeNode node in nodes)
                {
                    if (node.StateImageIndex == 1 || node.StateImageIndex == 2)
                    {
                        // Main-control nodes start only once AllNodesGot reports their subtree
                        // loaded; the others start at once.
                        if (AllNodesGot(node, true) || (controlOwned != ControlOwned.Main))
                        {
                            StartStandardInjectionThread(node, controlOwned);
                        }
                        else
                        {
                            lock (WaitInjectionNodes)
                            {
                                //add node struct with flags for wait check.
                                var ins = new InjectionNodeStruct { SourceNode = node };
                                // Waiting entries hold only the source node; the rest of the
                                // struct is left at its defaults.
                                WaitInjectionNodes.Add(ins);
                            }
                        }
                    }
                }
                // Lets a run finish at once when nothing started, provided no nodes are being
                // performed or waiting and no drag-and-drop batches remain.
                CheckInjectionEnd();
            }
            catch(Exception ex)
            {
                Logger.Log(LogType.Unprotected, "CollectNodesForStandartInjection Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        private void StartStandardInjectionThread(UGTreeNode node, ControlOwned controlOwned)
        {
            try
            {
                //construct injection node struct
                var ins = new InjectionNodeStruct
                {
                    ControlOwned = controlOwned,
                    SourceNode = node,
                    TotalInjectItemsCount = 0,
                    InjectItemCount = 0
                };
                
                // The node must belong to a mailbox in FoundMailboxes that has connect parameters;
                // otherwise the node is skipped with only a log line.
                var connectInfo = FindMailbox(node.NodeInfo.Description.obj_id);
                if (connectInfo == null || !connectInfo.Found || connectInfo.ConnectParameters == null)
                {
                    Logger.Log(LogType.Unprotected, "Mailbox not found error: " + node.NodeInfo.Name);
                    return;
                }

                try
                {
                    // Overwrites the domain on the stored connect parameters, so the change stays
                    // on that entry for later uses.
                    connectInfo.ConnectParameters.domain = StandartInjectionHost;
                    var nodes = EsInjector.Connect(connectInfo.ConnectParameters);
                    // The first root node returned by the connection becomes the destination for
                    // everything created from this node.
                    connectInfo.DestinationId = nodes.RootNodes[0].Description.obj_id;
                }
                catch
                {
                    // Any failure to connect is reported as the mailbox not found, together with
                    // how many of its items were checked.
                    var malboxCheckedCount = StandardInjectionForm.CalculateCheckedCount(connectInfo.Mailbox, true);
                    var startText = ProductManager.ReadResource("App/Strings/StandardInjectionForm/MailboxNotFound");
                    startText = String.Format(startText, connectInfo.Mailbox.NodeInfo.Name, malboxCheckedCount);
                    Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Error, startText, ""), "");
                    Logger.Log(LogType.Unprotected, "Cannot connect to mailbox " + connectInfo.ConnectParameters.sourceName + "  " + StandartInjectionHost);
                    return;
                }

                ins.StandardInjectionId = connectInfo.DestinationId;
                // Added before the worker starts, with counts at 0 and InjectionEnd false, so
                // CheckInjectionEnd treats the node as unfinished until it is marked ended.
                InjectionNodes.Add(ins);
                var standardInjectionStruct = new StandardInjection {Ins = ins, Node = node,CheckEnd = true};
                // Nodes that do not belong to the Main control start StartSearchStandardInjection;
                // Main nodes start StartStandardInjection. Either way, the work runs on a new STA
                // thread that receives the struct.
                if (controlOwned != ControlOwned.Main)
                {
                    var trh = new Thread(StartSearchStandardInjection) { Name = "StartSearchStandardInjection" };
                    trh.SetApartmentState(ApartmentState.STA);
                    trh.Start(standardInjectionStruct);
                }
                else
                {
                    var trh = new Thread(StartStandardInjection) { Name = "StartStandardInjection" };
                    trh.SetApartmentState(ApartmentState.STA);
                    trh.Start(standardInjectionStruct);
                }
            }
            catch (Exception ex )
            {
                Logger.Log(LogType.Unprotected, "StartStandartInjectionThread error: " + ex.Message + "  " + ex.StackTrace);
            }
        }

        //find mailbox ConnectionNode for node by ObjId
        //return ConnNode, if is mailbox not found return null
        private StandardInjectionStruct FindMailbox(ObjId id)
        {
            // A linear search comparing the mailbox node's Id, SubId and RootId with the given id;
            // the first match wins.
            foreach (var node in FoundMailboxes)
            {
                if (id.Id == node.Mailbox.NodeInfo.Description.Id && 
                    id.SubId == node.Mailbox.NodeInfo.Description.SubId && 
                    id.RootId == node.Mailbox.NodeInfo.Description.RootId)
                    return node;
            }
            return null;
        }
        

	}
}
