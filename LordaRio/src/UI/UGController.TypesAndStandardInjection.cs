/*
 * Declares the controller's nested delegate and enum types and implements injection of checked
 * tree nodes, together with mailbox refresh, mailbox GUID checks and a few Request/Notify
 * wrappers. The injection walkers recurse through UGTreeNode children and count items into
 * InjectionNodeStruct.TotalInjectItemsCount and the shared TotalMsgCount. They pass each chosen id
 * to GetItemXmlData, and CheckInjectionEnd runs only when the top-level StandardInjection has
 * CheckEnd set. CollectNodesForSearchInjection first creates destination folders and registers
 * each InjectionNodeStruct in InjectionNodes before requesting its items. Mailbox refreshes run on
 * a separate STA thread and are serialized through the _refreshMailboxThreadRunning and
 * _refreshMailboxThreadIsAborted flags, while tree edits are marshalled to MainForm.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;


namespace LordaRio.UI
{
	public partial class UGController
	{
			#region public fields

			/// <summary>
			/// Static, so every UGController shares one value; it starts as Esr.
			/// </summary>
			public static ProductsNames InitedDll = ProductsNames.Esr;

			#endregion

			#region public enums

			public delegate void CancelFinishDelegate(bool stopParse, bool stopRecover);

			public enum DemoModes
			{
				None,
				Green,
				Yellow,
				Red
			}

			public delegate QueryState EmptyDel();

			public delegate int FormRet();

			/// <summary>
			/// Stored as a byte; UNMODIFIED is a third value, separate from both Disable and
			/// Enable.
			/// </summary>
			public enum IndexLevels : byte
			{
				Disable,
				Enable,
				UNMODIFIED
			}

			protected delegate void Initialize(Init init);

			public enum LogsType
			{
				Esr,
				Sql
			}

			/// <summary>
			/// Each On... callback below returns a QueryState; where a toElement string is taken,
			/// calls in this file such as NodesGot pass a ControlOwned value converted with
			/// ToString().
			/// </summary>
			public delegate QueryState OnAfterGetHierarchy(ObjId objId, string fullPath, List<NodeInfo> nodes);

			public delegate QueryState OnChangedIndexDelegate(int indexLeft, ulong total, ulong indexed, string text, bool isFull);

			public delegate QueryState OnCorruptionChange(Corruption data);

			public delegate QueryState OnFilteredWordsGot(FindQuery query, HighlightedWords data, string toElement);

			public delegate QueryState OnGotCreationScriptDelegate(ObjId id, string script);

			public delegate QueryState OnGotInjectionDataDelegate(InjectionData injectionInfo);

			public delegate QueryState OnGotParamsDelegate(ParamList paramList);

			public delegate QueryState OnHighlightedWordsGot(FindQuery query, HighlightedWords data, string toElement);

			public delegate QueryState OnItemGot(ItemInfo item, string toElement);

			public delegate QueryState OnItemPageRead(ItemPage page, string toElement);

			public delegate QueryState OnNodeGot(NodeInfo node, string toElement);

			public delegate QueryState OnNodesGot(List<NodeInfo> node, string toElement);

			public delegate QueryState OnNotifyGot(Notify data);

			public delegate QueryState OnObjectCountGot(ObjId obj, int count, string toElement);

			public delegate QueryState OnObjectGot(ObjId obj);

			public delegate QueryState OnPreviewGot(ObjId obj, DataInfo data, bool isNode, string toElement);

			public delegate QueryState OnProgressChange(Progress data);

			public delegate QueryState OnRealtimeIndexEndedDelegate(IndexTask task);

			public delegate QueryState OnSearchStartDelegate(Searcher searcher);

			public delegate QueryState OnShowForm(UserForm form);

			public enum ProductsNames
			{
				Esr,
				Olr,
				DrSql,
				Es,
				EsrLive
			}

			/// <summary>
			/// None is explicitly 0, so an unassigned PstEncodings field reads as None.
			/// </summary>
			public enum PstEncodings
			{
				None = 0,
				Ansi,
				Unicode
			}

			public enum RemoveLogsAndTempDatabaseOptions
			{
				None,
				RemoveLogsAndTempDatabaseAfterCloseDB,
				RemoveLogsAfterCloseDB,
				RemoveTempDatabaseAfterCloseDB
			}

			public enum ShowDeletedItemsMode
			{
				None,
				NonDeletedOnly,
				DeletedOnly,
				Both
			}

			/// <summary>
			/// LocalToUtc shares the value 0 with Local, so the two compare equal and cannot both
			/// label cases of one switch.
			/// </summary>
			public enum TimeZones
			{
				Local,
				Gmt,
				LocalToUtc = Local
			}

			#endregion

			#region  private enums

			private enum DispatcherCommands
			{
				EsrOpenUsingCache = 104,
			}

			/// <summary>
			/// Bundles an object id with its source so both can travel as a single argument.
			/// </summary>
			public struct ConnectionThreadParams
			{
				#region  public fields

				public ObjId ObjId;

				public ObjectSourcesTypes Source;

				#endregion

				#region  ctors

				public ConnectionThreadParams(ObjId objId, ObjectSourcesTypes source)
				{
					ObjId = objId;
					Source = source;
				}

				#endregion
			}

			#endregion

			#region  private fields

			/// <summary>
			/// Static, so it is shared by all instances; it starts empty.
			/// </summary>
			private static string _openedFileExt = string.Empty;

			#endregion

			#region public methods

			/// <summary>
			/// Takes object so it can serve as a thread start; a StandardInjection is expected, and
			/// any cast or processing failure is caught and logged. Nodes in state 1 or 2 add their
			/// items, and then every child is visited with the same Ins.
			/// </summary>
			public void StartStandardInjection(object obj)
			{
				try
				{
					var injArgs = (StandardInjection) obj;
					// Any other state skips this node, its whole subtree and CheckInjectionEnd.
					if (injArgs.Node.StateImageIndex != 1 && injArgs.Node.StateImageIndex != 2)
						return;

					if (injArgs.Node.TotalItemsCount > 0)
					{
						// The node counts as a whole when it is in state 1, or in state 2 with
						// StateBeforeUnknown 1 and every item checked. Example: 12 items in state
						// 1 raise both counters by 12 and make one GetItemXmlData call with the
						// node's own id.
						if (injArgs.Node.StateImageIndex == 1 ||
						    (injArgs.Node.StateBeforeUnknown == 1 && injArgs.Node.StateImageIndex == 2 &&
						     injArgs.Node.CheckedItemsCount == injArgs.Node.TotalItemsCount))
						{
							injArgs.Ins.TotalInjectItemsCount += (int) injArgs.Node.TotalItemsCount;
							TotalMsgCount += (int) injArgs.Node.TotalItemsCount;
							GetItemXmlData(injArgs.Node.NodeInfo.Description.obj_id);
						}
						else if (injArgs.Node.StateImageIndex == 2)
						{
							// Otherwise only the checked ids are taken; each raises both counters
							// by one and gets its own request.
							var checkList = UGTreeControl.GetCheckedItemsList(injArgs.Node, injArgs.Ins.ControlOwned, this);

							foreach (var id in checkList)
							{
								injArgs.Ins.TotalInjectItemsCount++;
								TotalMsgCount++;
								GetItemXmlData(id);
							}
						}
					}
					else
					{
						// A node without items is requested by its own id only when it sits at
						// least two levels below the top, and here TotalMsgCount is left
						// unchanged.
						if (injArgs.Node.StateImageIndex == 1 ||
						    (injArgs.Node.StateBeforeUnknown == 1 && injArgs.Node.StateImageIndex == 2))
						{
							if (injArgs.Node.Parent != null && injArgs.Node.Parent.Parent != null)
							{
								injArgs.Ins.TotalInjectItemsCount++;
								GetItemXmlData(injArgs.Node.NodeInfo.Description.obj_id);
							}
						}
					}

					foreach (UGTreeNode subNode in injArgs.Node.Nodes)
					{
						// CheckEnd keeps its default false here, so CheckInjectionEnd runs once,
						// after the top-level call has queued its whole subtree.
						var args = new StandardInjection
						           {
							           Ins = injArgs.Ins,
							           Node = subNode
						           };
						StartStandardInjection(args);
					}

					if (injArgs.CheckEnd)
						CheckInjectionEnd();
				}
				catch (Exception ex)
				{
					Logger.Log(LogType.FileAndEvent, "StartStandardInjection Error: " + ex.Message + " " + ex.StackTrace);
				}
			}

			/// <summary>
			/// A search-result variant: state 1 takes ids from the recursive search list and does
			/// not descend, while state 2 takes checked ids and then recurses into the children.
			/// </summary>
			public void StartSearchStandardInjection(object obj)
			{
				try
				{
					var injArgs = (StandardInjection) obj;

					if (injArgs.Node.StateImageIndex != 1 && injArgs.Node.StateImageIndex != 2)
						return;

					if (injArgs.Node.StateImageIndex == 1)
					{
						// The owning control is passed as its ToString() name.
						var list = (List<ObjId>) Request(UGCommand.GetRecursiveSearchItemsIdsList, injArgs.Node,
						                                 injArgs.Ins.ControlOwned.ToString());
						if (list != null && list.Count > 0)
						{
							foreach (var id in list)
							{
								injArgs.Ins.TotalInjectItemsCount++;
								TotalMsgCount++;
								GetItemXmlData(id);
							}
						}
						else
						{
							// With no ids returned, the node's own id is requested once, and
							// TotalMsgCount is not raised.
							injArgs.Ins.TotalInjectItemsCount++;
							GetItemXmlData(injArgs.Node.NodeInfo.Description.obj_id);
						}
					}
					else if (injArgs.Node.StateImageIndex == 2)
					{
						var checkList = UGTreeControl.GetCheckedItemsList(injArgs.Node, injArgs.Ins.ControlOwned, this);
						foreach (var id in checkList)
						{
							// As in the partly checked branch in StartStandardInjection, this
							// raises both the node counter and TotalMsgCount.
							injArgs.Ins.TotalInjectItemsCount++;
							TotalMsgCount++;
							GetItemXmlData(id);
						}

						foreach (UGTreeNode subNode in injArgs.Node.Nodes)
						{
							var args = new StandardInjection
							           {
								           Ins = injArgs.Ins,
								           Node = subNode
							           };
							StartSearchStandardInjection(args);
						}
					}

					if (injArgs.CheckEnd)
						CheckInjectionEnd();
				}
				catch (Exception ex)
				{
					Logger.Log(LogType.FileAndEvent, "StartStandardInjection Error: " + ex.Message + " " + ex.StackTrace);
				}
			}

			/// <summary>
			/// Handler for folder creation: a non-null node is logged and pushed to the destination
			/// control through NodesGot. CreatedFoldersCount rises even when the node is null.
			/// </summary>
			public void OnFolderCreateEs(object sender, injector.FolderCreateEventArgs args)
			{
				var info = args.Node;

				if (info != null)
				{
					Log(LogType.File, "OnFolderCreateEs " + info.Name);
					NodesGot(new List<NodeInfo> {info}, ControlOwned.Destination.ToString());
				}
				CreatedFoldersCount++;
			}

			/// <summary>
			/// Mirrors a source subtree into the destination. Each visited node gets a folder from
			/// CreateFolderEs, an InjectionNodeStruct in InjectionNodes and item requests.
			/// Recursive calls always pass root and dontCreateFolder as false, so only the top call
			/// can be the root or skip folder creation.
			/// </summary>
			public void CollectNodesForSearchInjection(UGTreeNode node, UGTreeNode destinationNode, bool useChecks,
			                                           bool root = false, bool dontCreateFolder = false, bool dragAndDrop = false,
			                                           ControlOwned controlOwned = ControlOwned.Unknown)
			{
				try
				{
					// A set cancel flag stops this branch before any folder is created.
					if (CancelInjectionFlag)
						return;

					var nodeParent = destinationNode;

					#region Create folder

					if (!dontCreateFolder)
					{
						// A null result abandons this node and its children.
						InjectionNodeStruct ins = CreateFolderEs(node, destinationNode, controlOwned, false);
						if (ins == null)
							return;

						// Only empty nodes (no items, no subnodes) are queued for later
						// unselection, and never during drag-and-drop.
						if (!dragAndDrop &&
						    (UnselectSuccessfullyExportedItems && node.TotalItemsCount <= 0 && node.TotalNodesCount <= 0))
						{
							UnselectNodesList.Add(node);
						}

						// Children are created under the new folder; with dontCreateFolder they go
						// straight under destinationNode.
						nodeParent = ins.CreatedNode;

						ins.ControlOwned = controlOwned;

						if (root)
						{
							ins.DestinationNode = destinationNode;
							ins.RootNode = true;
						}

						var list =
							(List<ObjId>)
							Request(UGCommand.GetSearchItemsIdsList, node, controlOwned.ToString());
						if (list != null && list.Count > 0)
						{
							// Registration precedes the requests, so the entry is already in
							// InjectionNodes when its ids reach GetItemXmlData.
							if (!useChecks || node.StateImageIndex == 1)
							{
								ins.TotalInjectItemsCount = list.Count;
								TotalMsgCount += ins.TotalInjectItemsCount;

								if (!CancelInjectionFlag)
									InjectionNodes.Add(ins);
								foreach (var id in list)
								{
									GetItemXmlData(id);
								}
							}
							else if (node.StateImageIndex == 2)
							{
								// With useChecks, a state other than 1 or 2 leaves this ins
								// unregistered and requests nothing.
								var checkedIds = UGTreeControl.GetCheckedItemsList(node, controlOwned, this);
								if (checkedIds.Count > 0)
								{
									ins.TotalInjectItemsCount = checkedIds.Count;
									TotalMsgCount += ins.TotalInjectItemsCount;
									if (!CancelInjectionFlag)
										InjectionNodes.Add(ins);

									foreach (var id in checkedIds)
									{
										GetItemXmlData(id);
									}
								}
								else
								{
									// Zero checked ids or an empty list still register the folder,
									// marked as finished.
									ins.InjectionEnd = true;
									if (!CancelInjectionFlag)
										InjectionNodes.Add(ins);
								}
							}
						}
						else
						{
							ins.InjectionEnd = true;
							if (!CancelInjectionFlag)
								InjectionNodes.Add(ins);
						}
					}

					#endregion

					foreach (UGTreeNode subNode in node.Nodes)
					{
						// With useChecks, unchecked children (state 0) are skipped along with
						// their subtrees.
						if (!useChecks || subNode.StateImageIndex > 0) 
							CollectNodesForSearchInjection(subNode, nodeParent, useChecks, false, false, dragAndDrop, controlOwned);
					}
				}
				catch (Exception ex)
				{
					// An exception is counted in CreateFolderErrors; the catch sits inside each
					// recursive call, so a failing child does not stop its siblings.
					CheckWebException(ex);
					CreateFolderErrors++;
					Logger.Log(LogType.FileAndEvent, "CollectNodesForSearchInjection error: " + ex.Message + "  " + ex.StackTrace);
				}
			}

			/// <summary>
			/// The Thread constructor binds to the private object overload below, which receives
			/// node through Start. The thread runs in STA, and each call replaces
			/// _refreshMailboxThread.
			/// </summary>
			public void RefreshMailbox(UGTreeNode node)
			{
				try
				{
					_refreshMailboxThread = new Thread(RefreshMailbox)
					                        {
						                        Name = "RefreshMailboxThread"
					                        };
					_refreshMailboxThread.SetApartmentState(ApartmentState.STA);
					_refreshMailboxThread.Start(node);
				}
				catch (Exception ex)
				{
					Logger.Log(LogType.FileAndEvent, "RefreshMailbox error: " + ex.Message + "  " + ex.StackTrace);
				}
			}

			/// <summary>
			/// Clears the node's children on the UI thread, then reloads its sub-layer from the
			/// injector and hands it to NodesGot for the destination control.
			/// </summary>
			private void RefreshMailbox(object obj)
			{
				UGTreeNode node;
				try
				{
					node = (UGTreeNode) obj;
					// When another run is active, this run polls every 150 ms until that run sets
					// _refreshMailboxThreadIsAborted back to true at its end.
					if (_refreshMailboxThreadRunning)
					{
						_refreshMailboxThreadIsAborted = false;
						while (!_refreshMailboxThreadIsAborted)
						{
							Thread.Sleep(150);
						}
					}
					_refreshMailboxThreadRunning = true;

					MethodInvoker method =
						() =>
						{
							// Index 0 is always the next child, because each Remove shifts the
							// rest; the cache is notified before the node leaves the tree.
							while (node.Nodes.Count > 0)
							{
								Notify(UGCommand.RemoveNodeFromNodeCache, node.Nodes[0],
								       ControlOwned.Destination.ToString());
								node.Nodes[0].Remove();
							}

								// Top-level folders of the destination tree are scanned for
								// children whose id equals the node's base_id, and those children
								// are emptied too.
								var items = (TreeNodeCollection) Request(UGCommand.GetNodes, true, ControlOwned.Destination.ToString());
								if (items != null)
								{
									for (var i = 0; i < items.Count; i++)
									{
										var folder = (UGTreeNode) items[i];
										for (var j = 0; j < folder.Nodes.Count; j++)
										{
											var subNode = (UGTreeNode)folder.Nodes[j];
											if (subNode.EqualsId(node.NodeInfo.Description.base_id))
											{
												while (subNode.Nodes.Count > 0)
												{
													subNode.Nodes[0].Remove();
												}
											}
										}
									}
								}
						};
					// The tree is edited only on the UI thread; the injector call below runs on
					// this worker thread.
					if (MainForm.InvokeRequired)
						MainForm.Invoke(method);
					else
						method();
					

					var list = GetInjector(node.NodeInfo.ObjectSource).GetSubLayer(node.NodeInfo.Description.obj_id);
					foreach (var info in list)
					{
						// Names are passed through Utils.ParseString before they are shown.
						info.Name = Utils.ParseString(info.Name);
					}


					if (list != null && list.Count > 0 && NodesGot != null)
						NodesGot(list, ControlOwned.Destination.ToString());
					// Both the success path and the catch clear the flags, so a waiting run is
					// released either way.
					_refreshMailboxThreadIsAborted = true;
					_refreshMailboxThreadRunning = false;
				}
				catch (Exception ex)
				{
					CheckWebException(ex);
					_refreshMailboxThreadIsAborted = true;
					_refreshMailboxThreadRunning = false;
					Logger.Log(LogType.FileAndEvent, "RefreshMailbox error: " + ex.Message + "  " + ex.StackTrace);
				}
			}

			/// <summary>
			/// The lock on WaitGuidMailboxesList serializes this method with RequestMailboxGuid.
			/// When the description Id equals 1, the node's data is requested directly and nothing
			/// is queued.
			/// </summary>
			public void RequestGuidsByRoot(UGTreeNode node)
			{
				lock (WaitGuidMailboxesList)
				{
					CancelInjectionFlag = false;
					if (node.NodeInfo.Description.Id == 1)
					{
						GetItemXmlData(node.NodeInfo.Description.obj_id);
						return;
					}
					WaitGuidMailboxesList.Add(node);
					ParseMailboxesGuids(_rootGuids);
				}
			}

			/// <summary>
			/// Queues the mailbox and requests its data; CheckOriginalMailbox calls this when
			/// GuidXml is empty.
			/// </summary>
			public void RequestMailboxGuid(UGTreeNode node)
			{
				lock (WaitGuidMailboxesList)
				{
					CancelInjectionFlag = false;
					WaitGuidMailboxesList.Add(node);
					GetItemXmlData(node.NodeInfo.Description.obj_id);
				}
			}

			/// <summary>
			/// Returns true without checking when the warning is off, the EDB library is not
			/// initialized, or a mismatch was already accepted while saving an injection. A top
			/// node with several children goes straight to the mismatch form; with one child, that
			/// child is checked. Any exception yields false.
			/// </summary>
			public bool CheckOriginalMailboxFromNode(UGTreeNode node, ObjId destination)
			{
				try
				{
					if (!ShowMailboxMismatchWarning || !IsEdbDllInited)
						return true;

					if (CurrentState == State.ST_SAVING && IsInjection && MailboxMismatchAnswer)
						return true;


					UGTreeNode mailbox = null;
					if (node.Parent == null)
					{
						if (node.Nodes.Count > 1)
							return ShowMailboxMismatchForm();
						if (node.Nodes.Count == 1)
						{
							mailbox = (UGTreeNode) node.Nodes[0];
							return CheckOriginalMailbox(mailbox, destination);
						}
					}

					mailbox = GetMailboxFromNode(node);
					return CheckOriginalMailbox(mailbox, destination);
				}
				catch (Exception ex)
				{
					Log(LogType.FileAndEvent, "CheckOriginalMailboxFromNode Error: "
											   + ex.Message + " " + ex.StackTrace);
					return false;
				}
			}

			/// <summary>
			/// An empty GuidXml starts a GUID request and returns false for now. Otherwise a
			/// matching destination returns true, and a mismatch returns the form's answer.
			/// </summary>
			public bool CheckOriginalMailbox(UGTreeNode mailbox, ObjId destination)
			{
				if (!IsEdbDllInited || !ShowMailboxMismatchWarning)
					return true;

				if (string.IsNullOrEmpty(mailbox.GuidXml))
				{
					// A null mailbox throws here; called from CheckOriginalMailboxFromNode, that
					// exception is caught and becomes false.
					Log(LogType.FileAndEvent, "CheckOriginalMailbox Error: null GuidXml - " + mailbox.NodeInfo.Name);
					RequestMailboxGuid(mailbox);
					return false;
				}

				if (EsInjector.IsOriginal(destination, mailbox.GuidXml))
					return true;
				return ShowMailboxMismatchForm();
			}


			/// <summary>
			/// Walks up the parents to the first mailbox or root node; returns null for a null node
			/// or when none is found.
			/// </summary>
			public UGTreeNode GetMailboxFromNode(UGTreeNode node)
			{
				if (node != null)
				{
					if (UGTree.NodeIsMailbox(node) || UGTree.NodeIsRoot(node))
						return node;
					if (node.Parent != null)
						return GetMailboxFromNode((UGTreeNode) node.Parent);
				}
				return null;
			}

			/// <summary>
			/// Groups created ids by their mailbox id in CreatedObjectsIdsList, starting a new list
			/// for the first id of a mailbox. A null mailbox id records nothing.
			/// </summary>
			public void AddCreatedObject(ObjId id, UGTreeNode parentNode)
			{
				try
				{
					var mailboxId = GetMailboxIdFromNodeId(parentNode);
					if (mailboxId != null)
					{
						if (!CreatedObjectsIdsList.ContainsKey(mailboxId))
						{
							CreatedObjectsIdsList.Add(mailboxId, new List<ObjId> { id });
						}
						else
						{
							CreatedObjectsIdsList[mailboxId].Add(id);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Log(LogType.FileAndEvent, "AddCreatedObject error: " + ex.Message + "  " + ex.StackTrace);
				}
			}

			/// <summary>
			/// Asks the destination control to resolve the id and logs when it cannot; the result
			/// may be null.
			/// </summary>
			public ObjId GetMailboxIdFromNodeId(UGTreeNode node)
			{
				var id = (ObjId) Request(UGCommand.GetMailboxIdFromNodeId, node.NodeInfo.Description.obj_id, ControlOwned.Destination.ToString());
				if (id == null)
					Log(LogType.FileAndEvent, "Cannot find mailbox id: " + node.NodeInfo.Name);
				return id;
			}

			/// <summary>
			/// A local walk up the tree: it stops at a mailbox or at the top node and returns that
			/// node's id, so a non-null node never yields null.
			/// </summary>
			public ObjId GetMailboxIdFromNode(UGTreeNode node)
			{
				if (node.Parent == null || UGTree.NodeIsMailbox(node))
					return node.NodeInfo.Description.obj_id;
				return GetMailboxIdFromNode((UGTreeNode) node.Parent);
			}

			#endregion

			#region  private methods

			/// <summary>
			/// Starts an STA thread for Utils.ShowWarning from the UI thread, so the Invoke returns
			/// without waiting for the warning to close.
			/// </summary>
			private void ShowMessageBox(string text)
			{
				try
				{
					MethodInvoker method =
						() =>
						{
							var thread = new Thread(Utils.ShowWarning)
							             {
								             Name = "ShowWarning"
							             };
							thread.SetApartmentState(ApartmentState.STA);
							thread.Start(new MessageBoxStruct(MainForm, text));
						};

					if (MainForm.InvokeRequired)
						MainForm.Invoke(method);
					else
						method();
				}
				catch (Exception ex)
				{
					Logger.Log(LogType.FileAndEvent, "ShowWarning error: " + ex.Message + "  " + ex.StackTrace);
				}
			}

			/// <summary>
			/// Runs only with the option on and no cancellation. Whole nodes are unselected first,
			/// then single items, both on the control in InjectionControlOwned.
			/// </summary>
			private void UnselectExportedItems()
			{
				try
				{
					if (UnselectSuccessfullyExportedItems)
					{
						if (CancelInjectionFlag)
							return;

						foreach (var node in UnselectNodesList)
						{
							Notify(UGCommand.UnselectExportedNode, node, InjectionControlOwned.ToString());
						}

						foreach (var objId in UnselectItemsList)
						{
							Notify(UGCommand.UnselectExportedItem, objId, InjectionControlOwned.ToString());
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Log(LogType.FileAndEvent, "UnselectExportedItems error: " + ex.Message + "  " + ex.StackTrace);
				}
			}

			#endregion

			#region Exception Messages

			/// <summary>
			/// Linear search for the first entry whose message matches exactly; returns null if
			/// none does.
			/// </summary>
			private CreateItemException GetExceptionByText(string msg)
			{
				foreach (var ex in ExceptionMessagesList)
				{
					if (ex.Message == msg)
						return ex;
				}
				return null;
			}

			#endregion

			#region Sql notifies

			/// <summary>
			/// A null reply counts as false; a non-bool reply throws, and the exception is not
			/// caught here.
			/// </summary>
			public bool IsRelatedSqlTabSelected()
			{
				var result = Request(UGCommand.IsRelatedSqlTabSelected, null, "");
				if (result == null) return false;
				return (bool)result;
			}

			public bool IsSqlQueryTabSelected()
			{
				var result = Request(UGCommand.IsSqlQueryTabSelected, null, "");
				if (result == null) return false;
				return (bool)result;
			}

			public void SelectSearchControl()
			{
				Notify(UGCommand.SelectSearchControl, null, "");
			}

			/// <summary>
			/// The mode is stored before the controls are notified.
			/// </summary>
			public void SetLiveServerMode(LiveServerMode mode)
			{
				LiveServerMode = mode;
				Notify(UGCommand.SetLiveServerMode, mode, "");
			}

			/// <summary>
			/// Null or empty lists send no notification.
			/// </summary>
			public void DisconnectServers(List<ConnectInfo> serverList)
			{
				if (serverList == null || serverList.Count == 0)
					return;
				Notify(UGCommand.DisconnectServers, serverList, "");
			}

			public void DisconnectServer(ConnectInfo serverInfo)
			{
				var list = new List<ConnectInfo> { serverInfo };
				DisconnectServers(list);
			}

			/// <summary>
			/// Keeps only connected servers of the given injection type; with no match nothing is
			/// sent.
			/// </summary>
			public void DisconnectServers(InjectionTypes type)
			{
				var serversList = new List<ConnectInfo>();

				foreach (var server in _connectedServers)
				{
					if (server.InjectionType == type)
						serversList.Add(server);
				}
				DisconnectServers(serversList);
			}

			#endregion

			/// <summary>
			/// Wraps the HTML in a single-view DataInfo. The list and page navigation are hidden,
			/// then the preview tab is shown and the data is sent, all on control co.
			/// </summary>
			public void SetPreview(string previewData, string tabCaption, ControlOwned co)
			{
				var data = new DataInfo
				           {
					           Views = new List<Data>
					                   {
						                   new Data
						                   {
							                   Type = ViewMode.Html,
							                   StringValue = previewData,
							                   Caption = tabCaption
						                   }
					                   }
				           };
				Notify(UGCommand.HideCtrl, "UGListControl", co.ToString());
				Notify(UGCommand.HidePageNavigation, null, co.ToString());
				Notify(UGCommand.ShowCtrl, "UGPreviewTab", co.ToString());
				Notify(UGCommand.ShowPreview, data, co.ToString());
			}

			/// <summary>
			/// Static readonly fixes only the field's reference; the List itself still allows Add
			/// and Remove.
			/// </summary>
			public static readonly List<int> UnavailableItemIconIndexes = new List<int>
			                                                              {
				                                                              4,
				                                                              38
			                                                              };

			/// <summary>
			/// Created on the first read and cached in _textBoxMenu afterwards.
			/// </summary>
			public static UGTextBoxContextMenu TextBoxMenu => _textBoxMenu ?? (_textBoxMenu = new UGTextBoxContextMenu());
	}

	/// <summary>
	/// Carries dragged item ids together with their mailbox node; the constructor's mailboxGuid
	/// parameter fills Mailbox.
	/// </summary>
	public struct DragDropItemsStruct
	{
		public List<ObjId> ItemsList;
		public UGTreeNode Mailbox;

		public DragDropItemsStruct(List<ObjId> itemsList, UGTreeNode mailboxGuid)
		{
			ItemsList = itemsList;
			Mailbox = mailboxGuid;
		}
	}

	/// <summary>
	/// Only the constructor sets ColorSet, so a default instance has ColorSet false, which marks
	/// TextColor as unset.
	/// </summary>
	public struct StringColor
	{
		public string Text;
		public bool ColorSet;
		public Color TextColor;

		public StringColor(string text, Color color)
		{
			Text = text;
			TextColor = color;
			ColorSet = true;
		}
	}

	/// <summary>
	/// Argument for the two injection walkers; recursion creates new instances with CheckEnd left
	/// false.
	/// </summary>
	public class StandardInjection
	{
		public UGTreeNode Node;
		public InjectionNodeStruct Ins;
		public bool CheckEnd;

		public StandardInjection()
		{

		}
	}

	/// <summary>
	/// Per-folder record of an injection: the source node, the folder created for it and the item
	/// counters.
	/// </summary>
	public class InjectionNodeStruct
	{
		public UGTreeNode SourceNode;
		public UGTreeNode CreatedNode;
		public UGTreeNode DestinationNode;
		public int TotalInjectItemsCount;
		public int InjectItemCount;
		bool _injejctionEnd;
		public bool InjectionEnd
		{
			get
			{
				// Reads true whenever the source node has neither items nor subnodes, whatever was
				// stored. Example: with 0 items and 0 nodes, setting false still reads true. A
				// null SourceNode throws on read.
				return (SourceNode.TotalItemsCount == 0 && SourceNode.TotalNodesCount == 0) || _injejctionEnd;
			}
			set
			{
				_injejctionEnd = value;
			}
		}
		public bool RootNode;
		public bool UseChecks;
		public bool DontCreateFolder;
		public bool RequestSubLayerCountAfterInjection;
		public ObjId StandardInjectionId;
		public ControlOwned ControlOwned;
		public bool DragAndDrop;

		// What the destination tree reads when it adds the created node (UGCommand.AddNodeInTreeRoot).
		public DataId HItem => CreatedNode.NodeId;
		/// <summary>
		/// Both properties are fixed: the state is always Unchecked and Direction is always
		/// Destination, whatever the ControlOwned field holds.
		/// </summary>
		public CheckState NodeCheckedState => CheckState.Unchecked;
		public ObjId ObjectId => CreatedNode.NodeInfo.Description.obj_id;
		public string RootName => CreatedNode.Text;
		public ControlOwned Direction => ControlOwned.Destination;

		public InjectionNodeStruct()
		{

		}

		/// <summary>
		/// Node references are shared, not cloned. InjectionEnd is copied through its getter, so
		/// copying a record with an empty source stores true.
		/// </summary>
		public InjectionNodeStruct(InjectionNodeStruct ins)
		{
			SourceNode = ins.SourceNode;
			CreatedNode = ins.CreatedNode;
			DestinationNode = ins.DestinationNode;
			TotalInjectItemsCount = ins.TotalInjectItemsCount;
			InjectItemCount = ins.InjectItemCount;
			InjectionEnd = ins.InjectionEnd;
			RootNode = ins.RootNode;
			UseChecks = ins.UseChecks;
			DontCreateFolder = ins.DontCreateFolder;
			RequestSubLayerCountAfterInjection = ins.RequestSubLayerCountAfterInjection;
			StandardInjectionId = ins.StandardInjectionId;
			ControlOwned = ins.ControlOwned;
			DragAndDrop = ins.DragAndDrop;
		}
	}

	public class DaDInjectionStruct
	{
		public UGTreeNode DaDNode;
		public List<ObjId> Items;
		public int InjectItemCount;
		public ControlOwned ControlOwned;
		/// <summary>
		/// Drag-and-drop is assumed unless cleared.
		/// </summary>
		public bool DragAndDrop = true;
	}
	
	/// <summary>
	/// A plain record, not an Exception; GetExceptionByText finds entries by exact Message.
	/// </summary>
	public class CreateItemException
	{
		public string Message;
		public DateTime Time;
		public CreateItemException(string msg, DateTime time)
		{
			Message = msg;
			Time = time;
		}
	}
}
