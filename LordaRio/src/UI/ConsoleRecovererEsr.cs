/*
 * Runs a command-line mode, entered through /auto, that opens the first input file through
 * UGController and carries out one mode switch. Lh, Lm and Fd print child folders, messages or
 * folder details for the requested items; E and Pm send Recover requests to an output directory;
 * Ea saves attachments; S runs a search. CheckCmdParams and CheckEsrParametrs turn the switches
 * into a mode, a list of requested items and search fields. StartRecover then subscribes the
 * controller's events and connects, and RecoverEsr polls _operationCompleted until a callback sets
 * it. Callbacks rebuild the folder tree under _nodeList as replies arrive, while three background
 * workers send child-layer, child-count and item-count requests one at a time. The value left in
 * _esrResult becomes the exit code.
 */
using AsyncClient;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using ZetaLongPaths;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace LordaRio.UI
{
	internal class ConsoleRecovererEsr : ConsoleRecoverer
	{
		/// <summary>
		/// One folder in the locally rebuilt tree: the controller's node plus the messages and
		/// subfolders received for it so far. Completion checks compare these list counts with the
		/// totals stored on Node.
		/// </summary>
		private class TreeNodeStruct
		{
			public UGTreeNode Node;

			public readonly List<ItemInfo> Items;

			public readonly List<TreeNodeStruct> SubNodes;

			/// <summary>
			/// Counts messages under this folder whose data reply was handled in Ea mode.
			/// CheckParams treats the folder as done when this equals Node.TotalItemsCount.
			/// </summary>
			public int ItemsAttachExtract;

			public TreeNodeStruct()
			{
				SubNodes = new List<TreeNodeStruct>();
				Items = new List<ItemInfo>();
			}
		}

		/// <summary>
		/// Only the member names are used: /pstencoding compares its value with them
		/// case-insensitively, and the numbers put into PstEncoding are assigned separately.
		/// </summary>
		private enum EsrEncoding
		{
			Unicode = 0x0,
			Ansi = 0x1
		}

		/// <summary>
		/// A requested item, parsed from /items or added for the root. Because this is a struct, a
		/// copy read from _esrItems must be written back by index for a change to stick, as
		/// CheckNodeIsItem, CheckExistsItems and OnGotDataInfo do.
		/// </summary>
		private struct ItemStruct
		{
			public ObjId Id;

			public ItemType Type;

			/// <summary>
			/// Tree node linked to this Id by CheckNodeIsItem. It stays null until that node
			/// arrives, and CheckExistsItems flags folders that are still null once the whole tree
			/// is in.
			/// </summary>
			public TreeNodeStruct Item;

			/// <summary>
			/// Set in Ea mode when the data reply for a requested email has been handled.
			/// </summary>
			public bool IsCompleted;

			public bool ItemNotFind;
		}

		private enum ItemType
		{
			Folder = 0x0,
			Email = 0x1
		}

		/// <summary>
		/// Values parsed from /query by ParseQueryParam. Empty text, or "*" for the word, address
		/// and subject fields, means the field is left out of the search.
		/// </summary>
		private struct QueryStruct
		{
			public string HasWords;

			public string NoWords;

			public string HasAttach;

			public string From;

			public string To;

			public string Subject;

			public DateTime DateFrom;

			public DateTime DateTo;
		}

		private const int RootId = 1;

		/// <summary>
		/// Switch names, matched against lowercased input by CheckEsrParametrs, mostly with
		/// StartsWith.
		/// </summary>
		public static readonly string AutoParam = "/auto";

		public static readonly string LhParam = "lh";

		public static readonly string LmParam = "lm";

		public static readonly string FdParam = "fd";

		public static readonly string EParam = "e";

		public static readonly string EaParam = "ea";

		public static readonly string PmParam = "pm";

		public static readonly string SEsrParam = "s";

		public static readonly string ItemsParam = "/items";

		public static readonly string RParam = "/r";

		public static readonly string ItemsCountParam = "/itemscount";

		public static readonly string IndexModeParam = "/indexmode";

		public static readonly string QueryParam = "/query";

		public static readonly string PstEncodingParam = "/pstencoding";

		public static readonly string OutDirParam = "/outdir";

		public static readonly string OutputFileParam = "/outputfile";

		/// <summary>
		/// Query keys; ParseQueryParam's switch matches the same literal strings.
		/// </summary>
		public static readonly string HasWords = "has_words";

		public static readonly string NoWords = "no_words";

		public static readonly string HasAttach = "has_attach";

		public static readonly string From = "from";

		public static readonly string To = "to";

		public static readonly string Subject = "subject";

		public static readonly string DateFrom = "datefrom";

		public static readonly string DateTo = "dateto";

		/// <summary>
		/// Lines written before /outputfile is processed; they are appended to the file once its
		/// path is known.
		/// </summary>
		private readonly List<string> _messagesList = new List<string>();

		/// <summary>
		/// Items requested through /items. Several callbacks and the parsing code use it, and most
		/// of them lock it first.
		/// </summary>
		private readonly List<ItemStruct> _esrItems = new List<ItemStruct>();

		/// <summary>
		/// Holds only the root node. Every other node hangs below it in SubNodes, so each lookup
		/// starts here and recurses.
		/// </summary>
		private readonly List<TreeNodeStruct> _nodeList = new List<TreeNodeStruct>();

		private readonly Stopwatch _stopWatch = new Stopwatch();

		/// <summary>
		/// Message IDs gathered for Pm saving, in arrival order. Each batch takes IDs from the
		/// start of this list.
		/// </summary>
		private readonly List<ObjId> _pmItems = new List<ObjId>();

		private UGController _controller;

		private string _esrOutDir;

		/// <summary>
		/// Makes the start-of-saving line print once across all Pm batches.
		/// </summary>
		private bool _isFirstSaving = true;

		/// <summary>
		/// Cleared when any result line is printed; if it is still set when display ends, the
		/// not-found message is shown.
		/// </summary>
		private bool _isNoResults = true;

		/// <summary>
		/// Guards the final display and the search counters, so that only one caller ends the run.
		/// </summary>
		private readonly object _lockObj = new object();

		private string _esrOutFile;

		private bool _parametrIsSet;

		private bool _isRecursive;

		/// <summary>
		/// Polled by RecoverEsr; setting it from any thread ends the run.
		/// </summary>
		private bool _operationCompleted;

		private bool _indexCompleted;

		/// <summary>
		/// From /itemscount. Pm mode saves this many IDs in total and refuses to save when it is 0
		/// or less.
		/// </summary>
		private int _itemsCount;

		/// <summary>
		/// IDs still owed to later Pm batches.
		/// </summary>
		private int _remainingItemsCount;

		/// <summary>
		/// Search hits requested, and below it hits received. The S run ends when both are equal
		/// after the search loop has finished.
		/// </summary>
		private int _searchFoundCount;

		private int _searchReceivedCount;

		private bool _isSearchCompleted;

		/// <summary>
		/// Exit code returned by RecoverEsr; a later failure overwrites an earlier value.
		/// </summary>
		private int _esrResult;

		/// <summary>
		/// Scope and filters for indexing and search: StartIndexing fills FindIn with the requested
		/// folders, and StartSearch fills FindFields.
		/// </summary>
		private readonly FindQuery _searchQuery = new FindQuery();

		/// <summary>
		/// Set when /items contains the bare value 1; the first node received is then added as a
		/// requested folder.
		/// </summary>
		private bool _needAddRootItem;

		private bool _incorrectItemMsgShown;

		private bool _cannotUseEmailMsgShown;

		private bool _invalidSearchQueryParamMsgShown;

		private bool _isDateFromSet;

		private bool _isDateToSet;

		private bool _itemsNotFountMsgShown;

		/// <summary>
		/// Mode chosen by the single mode switch. It holds Lh, the enum's zero value, until a mode
		/// switch is parsed.
		/// </summary>
		private EsrParametrs _esrParameter;

		private QueryStruct _searchFields;

		/// <summary>
		/// IDs of requested emails whose next data reply is an existence check rather than an Ea
		/// extraction.
		/// </summary>
		private readonly List<ObjId> _checkEmailItemsStruct = new List<ObjId>();

		/// <summary>
		/// Each of the three workers below has a queue, a handle set when work is queued, and a
		/// reply handle that the matching callback sets when the reply for the pending request
		/// arrives. Its break flag is read only at the top of its loop.
		/// </summary>
		private Thread _getSubLayersThread;

		private bool _getSubLayerBreakFlag;

		private ObjId _requestedSubLayerItem;

		private readonly EventWaitHandle _getSubLayersWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		private readonly List<ObjId> _getSubLayerList = new List<ObjId>();

		private readonly EventWaitHandle _subLayerRequestedWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		private Thread _getSubCntThread;

		private bool _getSubCntBreakFlag;

		private ObjId _requestedSubCntItem;

		private readonly EventWaitHandle _getSubCntWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		private readonly List<ObjId> _getSubCntList = new List<ObjId>();

		private readonly EventWaitHandle _subCntRequestedWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		private Thread _getItemsCntThread;

		private bool _getItemsCntBreakFlag;

		private ObjId _requestedItemsCntItem;

		private readonly EventWaitHandle _getItemsCntWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		private readonly List<ObjId> _getItemsCntList = new List<ObjId>();

		private readonly EventWaitHandle _itemsCntRequestedWaitHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

		/// <summary>
		/// Only Lh through S are ever stored in _esrParameter.
		/// </summary>
		private enum EsrParametrs
		{
			Lh = 0x0,
			Lm = 0x1,
			Fd = 0x2,
			E = 0x3,
			Ea = 0x4,
			Pm = 0x5,
			S = 0x6,
			Items = 0x7,
			R = 0x8,
			ItemsCount = 0x9,
			IndexMode = 0xA,
			Query = 0xB,
			PstEncoding = 0xC,
			OutDir = 0xD,
		}

		/// <summary>
		/// Used only to print a folder's IconId by name in Fd output. An icon ID with no member
		/// here prints as its number.
		/// </summary>
		private enum FolderType
		{
			Calendar = 0x2,
			Contact = 0x5,
			Database = 0x6,
			Folder = 0x7,
			Journal = 0x8,
			Mailbox = 0x9,
			StickyNote = 0xB,
			Task = 0xD
		}

		public ConsoleRecovererEsr(string[] args)
			: base(args)
		{
		}

		/// <summary>
		/// Subscribes every controller callback before connecting, so replies to the connect are
		/// handled, then starts the three request workers. They are background threads, so they do
		/// not keep the process alive after RecoverEsr returns.
		/// </summary>
		private void InitEsrController()
		{
			_controller.ConsoleRecoverer = true;
			_controller.TreeRootGot += OnGetNode;
			_controller.NodeGot += OnGetNode;
			_controller.SubCntGot += OnSubCntGot;
			_controller.ItemsCntGot += OnItemsCntGot;
			_controller.ItemGot += ItemGot;
			_controller.NotifyGot += OnGotNotify;
			_controller.RecoverFinished += OnRecoverFinished;
			_controller.DataPreviewGot += OnGotDataInfo;
			_controller.StartedSearch += OnStartedSearch;
			_controller.SearchItemGot += SearchItemGot;
			_controller.UseOpenCache = true;
			_controller.RealtimeIndexEnded += OnRealtimeIndexEnded;
			_controller.SubLayerGot += OnGotSubLayer;
			// Pm mode times the opening of the file; StartIndexing prints that time through
			// WriteTime when Connected arrives.
			if (_esrParameter == EsrParametrs.Pm)
			{
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/StartOpenEDB") + DateTime.Now);
				_stopWatch.Reset();
				_stopWatch.Start();
			}
			// Only the first input path is opened.
			_controller.ConnectConsoleRecoverer(FilePaths[0]);
			_controller.SetFilter(0uL, 0);
			_getSubLayersThread = new Thread(GetSubLayer)
			{
				IsBackground = true
			};
			_getSubLayersThread.SetApartmentState(ApartmentState.STA);
			_getSubLayersThread.Start();
			_getSubCntThread = new Thread(GetSubCnt)
			{
				IsBackground = true
			};
			_getSubCntThread.SetApartmentState(ApartmentState.STA);
			_getSubCntThread.Start();
			_getItemsCntThread = new Thread(GetItemsCnt)
			{
				IsBackground = true
			};
			_getItemsCntThread.SetApartmentState(ApartmentState.STA);
			_getItemsCntThread.Start();
		}

		/// <summary>
		/// Called when the indexing started by StartIndexing ends. A search can only start after
		/// indexing. Pm saving waits for this flag as well as for all folder messages, so whichever
		/// of the two comes last starts the saving.
		/// </summary>
		private QueryState OnRealtimeIndexEnded(IndexTask task)
		{
			_indexCompleted = true;
			WriteTime(CommandLine.IndexingTimeMsg);
			if (_esrParameter == EsrParametrs.S)
			{
				StartSearch();
			}
			if (_esrParameter == EsrParametrs.Pm && _pmItems.Count > 0)
			{
				CheckPmEndCollection();
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Blocks the calling thread until a callback or one of the checks below sets
		/// _operationCompleted, then stops the workers and closes the controller. The checks run
		/// after InitEsrController has already connected, so a failure here makes the loop exit at
		/// once with code 3.
		/// </summary>
		private int RecoverEsr()
		{
			// Running with no items is allowed only for S or when the root was requested. The
			// generic message is skipped when a parse message has already been printed.
			if (_esrItems.Count == 0 && _esrParameter != EsrParametrs.S && !_needAddRootItem)
			{
				if (!_incorrectItemMsgShown && !_cannotUseEmailMsgShown)
				{
					WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/ItemListNotSet"));
				}
				_operationCompleted = true;
				_esrResult = 3;
			}
			// E, Ea and Pm write files, so they need an existing output directory.
			if ((_esrParameter == EsrParametrs.E || _esrParameter == EsrParametrs.Ea || _esrParameter == EsrParametrs.Pm) && (string.IsNullOrEmpty(_esrOutDir) || !ZlpIOHelper.DirectoryExists(_esrOutDir)))
			{
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/SetOutputPath"));
				_operationCompleted = true;
				_esrResult = 3;
			}
			while (!_operationCompleted)
			{
				Thread.Sleep(100);
			}
			// Workers see these flags only on their next pass. A worker blocked in WaitOne stays
			// blocked, but as a background thread it does not hold the process open.
			_getSubLayerBreakFlag = true;
			_getSubCntBreakFlag = true;
			_getItemsCntBreakFlag = true;
			_controller.Close();
			return _esrResult;
		}

		/// <summary>
		/// Handles controller notices. On Connected it starts the existence check for requested
		/// emails, then the E or Ea work, then indexing. On ErrInitStorage it prints the help text
		/// and ends the run with code 2.
		/// </summary>
		private QueryState OnGotNotify(Notify data)
		{
			try
			{
				if (data.Code == NotifyCode.Connected)
				{
					CheckEmailItems();
					if (_esrParameter == EsrParametrs.E)
					{
						// E mode sends one Recover request for every requested ID, folders and
						// emails alike; OnRecoverFinished ends the run.
						Recover recover = new Recover
						{
							Fname = _esrOutDir,
							Items = GetItemsIdList()
						};
						UGController.SetEncoding(ref recover, _controller);
						_controller.Client.Recover(recover);
					}
					else if (_esrParameter == EsrParametrs.Ea)
					{
						// Ea mode requests each email's data a second time. CheckEmailItems has
						// already registered the first reply as the existence check, so this
						// second reply is the one that gets extracted.
						lock (_esrItems)
						{
							foreach (ItemStruct esrItem in _esrItems)
							{
								if (esrItem.Type == ItemType.Email)
								{
									_controller.GetDataItem(esrItem.Id, 0);
								}
							}
						}
					}
				}
				if (data.Code == NotifyCode.Connected)
				{
					StartIndexing();
				}
				if (data.Code == NotifyCode.ErrInitStorage)
				{
					// The resource text holds literal backslash-n sequences; pairs become a space
					// and single ones are dropped for console output.
					WriteText(Dialogs.NdrFormText.Replace("\\n\\n", " ").Replace("\\n", ""));
					WriteText(ProductManager.SiteUrl);
					_esrResult = 2;
					_operationCompleted = true;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnGotNotify error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Runs on Connected and fixes the root's child count at the number of children received so
		/// far. If no node has arrived, the run ends with code 1. Only S and Pm go on to index the
		/// requested folders.
		/// </summary>
		private void StartIndexing()
		{
			WriteTime(ProductManager.ReadResource("App/Strings/CommandLine/Testing/OpenEDBTime"));
			if (_nodeList.Count == 0)
			{
				WriteText("No nodes received.");
				_operationCompleted = true;
				_esrResult = 1;
				return;
			}
			TreeNodeStruct treeNodeStruct = _nodeList[0];
			// OnSubCntGot skips nodes whose Description.Id is 1, so the root's count is set here;
			// CheckAllNodesGot needs it.
			treeNodeStruct.Node.TotalNodesCount = treeNodeStruct.SubNodes.Count;
			treeNodeStruct.Node.SubnodesCountGot = true;
			if (_esrParameter != EsrParametrs.S && _esrParameter != EsrParametrs.Pm)
			{
				return;
			}
			if (_esrParameter == EsrParametrs.Pm || _esrParameter == EsrParametrs.S)
			{
				foreach (ItemStruct esrItem in _esrItems)
				{
					if (esrItem.Type == ItemType.Folder)
					{
						_searchQuery.FindIn.Add(esrItem.Id);
					}
				}
			}
			IndexTask task = new IndexTask
			{
				Id = new List<ObjId>(_searchQuery.FindIn),
				IndexLevel = 1,
				SearchId = 1
			};
			WriteText(CommandLine.StartingIndexingMsg + DateTime.Now);
			// Restarting here makes OnRealtimeIndexEnded report the indexing time alone.
			_stopWatch.Reset();
			_stopWatch.Start();
			_controller.StartRealtimeSearch(task);
		}

		/// <summary>
		/// Stops the shared stopwatch and prints the elapsed time as hh:mm:ss plus hundredths. For
		/// example, 65,437 ms prints 00:01:05.43. Callers reset and restart it for the next phase.
		/// </summary>
		private void WriteTime(string action)
		{
			_stopWatch.Stop();
			TimeSpan elapsed = _stopWatch.Elapsed;
			string elapsedText = $"{elapsed.Hours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}.{elapsed.Milliseconds / 10:00}";
			WriteText(action + elapsedText);
		}

		/// <summary>
		/// Takes a copy under the lock so that the Recover request is built from a fixed list.
		/// </summary>
		private List<ObjId> GetItemsIdList()
		{
			lock (_esrItems)
			{
				List<ObjId> list = new List<ObjId>();
				foreach (ItemStruct esrItem in _esrItems)
				{
					list.Add(esrItem.Id);
				}
				return list;
			}
		}

		/// <summary>
		/// Ends E runs. In Pm mode each finished batch either ends the run, when nothing remains,
		/// or starts the next batch.
		/// </summary>
		private QueryState OnRecoverFinished()
		{
			try
			{
				Logger.Log(LogType.File, "[ConsoleRecoverer]OnRecoverFinished");
				if (_esrParameter == EsrParametrs.E)
				{
					_operationCompleted = true;
				}
				else if (_esrParameter == EsrParametrs.Pm)
				{
					if (_remainingItemsCount == 0)
					{
						WriteTime(ProductManager.ReadResource("App/Strings/CommandLine/Testing/SaveTimeConsole"));
						_operationCompleted = true;
					}
					else
					{
						StartPmSaving();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnRecoverFinished error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Handles both the tree root and later nodes. The first node ever received becomes the
		/// root. Each later node is attached under its parent if the parent is already in the tree,
		/// and is dropped otherwise. Each new node is matched against the requested items and
		/// queued for its child and item counts.
		/// </summary>
		private QueryState OnGetNode(NodeInfo node, string toElement)
		{
			try
			{
				Logger.Log(LogType.File, $"[ConsoleRecoverer]OnGetNode {node.Name}");
				if (_nodeList.Count == 0)
				{
					if (_needAddRootItem)
					{
						ItemStruct item = new ItemStruct
						{
							Id = node.Description.obj_id,
							Type = ItemType.Folder
						};
						_esrItems.Add(item);
					}
					// The root is marked as holding zero items with its count already received, so
					// OnItemsCntGot never fetches root items.
					TreeNodeStruct treeNodeStruct = new TreeNodeStruct
					{
						Node = new UGTreeNode(node.Name, node)
						{
							ItemsCountGot = true,
							TotalItemsCount = 0L
						}
					};
					_nodeList.Add(treeNodeStruct);
					CheckNodeIsItem(treeNodeStruct);
					// The root's child count is requested from the controller directly rather than
					// through the worker queue.
					_controller.GetSubCnt(node.Description.obj_id, 0);
					return QueryState.Cancel;
				}
				TreeNodeStruct treeNodeStruct2 = FindNode(node.Description.Parent, _nodeList);
				if (treeNodeStruct2 == null)
				{
					return QueryState.Cancel;
				}
				lock (treeNodeStruct2.SubNodes)
				{
					// A node delivered twice is ignored, so child totals are not inflated.
					if (!ContainNode(treeNodeStruct2.SubNodes, node.Description.obj_id))
					{
						TreeNodeStruct treeNodeStruct3 = new TreeNodeStruct
						{
							Node = new UGTreeNode(node.Name, node)
						};
						treeNodeStruct2.SubNodes.Add(treeNodeStruct3);
						// A parent whose Description.Id is 1 gets no count from OnSubCntGot, so
						// its total grows by one for each new child.
						if (treeNodeStruct2.Node != null && treeNodeStruct2.Node.NodeInfo.Description.Id == 1)
						{
							treeNodeStruct2.Node.TotalNodesCount++;
						}
						CheckNodeIsItem(treeNodeStruct3);
						// Queued through the workers, so at most one request of each kind is
						// pending at a time.
						GetSubCnt(node.Description.obj_id);
						GetItemsCnt(node.Description.obj_id);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnGetNode error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Matches by Id, RootId and SubId only; Type and Parent are ignored.
		/// </summary>
		private bool ContainNode(List<TreeNodeStruct> nodes, ObjId id)
		{
			foreach (TreeNodeStruct node in nodes)
			{
				if (node.Node.NodeInfo.Description.obj_id.Id == id.Id && node.Node.NodeInfo.Description.obj_id.RootId == id.RootId && node.Node.NodeInfo.Description.obj_id.SubId == id.SubId)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Links every requested item with the same Id, SubId and RootId to this node, so duplicate
		/// entries all get it. Returns whether any entry matched.
		/// </summary>
		private bool CheckNodeIsItem(TreeNodeStruct node)
		{
			lock (_esrItems)
			{
				bool result = false;
				for (int i = 0; i < _esrItems.Count; i++)
				{
					ItemStruct value = _esrItems[i];
					if (value.Id.Id == node.Node.NodeInfo.Description.Id && value.Id.SubId == node.Node.NodeInfo.Description.SubId && value.Id.RootId == node.Node.NodeInfo.Description.RootId)
					{
						value.Item = node;
						_esrItems[i] = value;
						result = true;
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Data replies have two roles. The first reply for an ID listed in _checkEmailItemsStruct
		/// is the existence check for a requested email; any other reply in Ea mode is an
		/// extraction. Each path ends in CheckEndOperation, except a missing email, which returns
		/// early.
		/// </summary>
		private QueryState OnGotDataInfo(ObjId obj, DataInfo data, bool isNode, string toElement)
		{
			try
			{
				bool notCheckEmailReply = true;
				lock (_checkEmailItemsStruct)
				{
					if (_checkEmailItemsStruct.Contains(obj))
					{
						notCheckEmailReply = false;
						_checkEmailItemsStruct.Remove(obj);
						// No views means the ID does not exist. The item is removed from the list
						// so completion checks stop waiting for it, and the exit code becomes 1.
						if (data.Views.Count == 0)
						{
							lock (_esrItems)
							{
								for (int i = 0; i < _esrItems.Count; i++)
								{
									if (_esrItems[i].Id == obj)
									{
										if (!_itemsNotFountMsgShown)
										{
											WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/SomeItemNoteFound"));
										}
										_itemsNotFountMsgShown = true;
										_esrResult = 1;
										_esrItems.RemoveAt(i);
										return QueryState.Cancel;
									}
								}
							}
						}
						else if (_esrParameter == EsrParametrs.Pm)
						{
							// A found email joins the Pm save list directly.
							_pmItems.Add(obj);
						}
					}
				}
				if (notCheckEmailReply && _esrParameter == EsrParametrs.Ea)
				{
					foreach (Data view in data.Views)
					{
						if (view.Type != ViewMode.VdOleAttachment)
						{
							continue;
						}
						foreach (FileInfo file2 in view.Files)
						{
							string fileName = file2.Name;
							// Each attachment name is made into a valid file name and saved in the
							// output directory.
							fileName = CommonUtils.GetValidFileName(fileName);
							string file = Path.Combine(_esrOutDir, fileName);
							UGController.SaveAttachFile(file2, file, _controller);
						}
					}
					bool isRequestedEmail = false;
					lock (_esrItems)
					{
						for (int j = 0; j < _esrItems.Count; j++)
						{
							ItemStruct value = _esrItems[j];
							if (value.Type != ItemType.Email || value.Id.Id != obj.Id || value.Id.RootId != obj.RootId || value.Id.SubId != obj.SubId)
							{
								continue;
							}
							value.IsCompleted = true;
							_esrItems[j] = value;
							isRequestedEmail = true;
							break;
						}
					}
					// A message fetched from inside a requested folder counts towards that folder.
					// For example, a folder with 3 messages is done in CheckParams after the third
					// reply.
					if (!isRequestedEmail)
					{
						TreeNodeStruct treeNodeStruct = FindNode(obj.Parent, _nodeList);
						if (treeNodeStruct != null)
						{
							treeNodeStruct.ItemsAttachExtract++;
						}
					}
				}
				CheckEndOperation();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnGotDataInfo error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Child-count reply. It releases the GetSubCnt worker when this is its pending request,
		/// then records the count. A node with children gets its child layer queued, except in S
		/// mode, which never descends. A node without children may be the last piece of the tree,
		/// so the existence check runs once the whole tree is complete.
		/// </summary>
		private QueryState OnSubCntGot(ObjId obj, int count, string toElement)
		{
			try
			{
				// The worker is released before any other work, so a failure later in this method
				// does not stall the queue.
				if (obj == _requestedSubCntItem)
				{
					_subCntRequestedWaitHandle.Set();
				}
				TreeNodeStruct treeNodeStruct = FindNode(obj, _nodeList);
				// Nodes with Description.Id 1 are skipped; OnGetNode and StartIndexing keep their
				// count.
				if (treeNodeStruct != null && treeNodeStruct.Node.NodeInfo.Description.Id != 1)
				{
					treeNodeStruct.Node.SubnodesCountGot = true;
					treeNodeStruct.Node.TotalNodesCount = count;
					if (count > 0 && _esrParameter != EsrParametrs.S)
					{
						treeNodeStruct.Node.NodesAsked = true;
						GetSubLayer(obj);
					}
					else if (CheckAllNodesGot(_nodeList))
					{
						CheckExistsItems();
					}
					CheckEndOperation();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnSubCntGot error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Only releases the GetSubLayer worker when the reply matches its pending request.
		/// </summary>
		private QueryState OnGotSubLayer(ObjId obj)
		{
			if (obj == _requestedSubLayerItem)
			{
				_subLayerRequestedWaitHandle.Set();
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// True only when every node at every depth has its child count and exactly that many
		/// children received.
		/// </summary>
		private bool CheckAllNodesGot(List<TreeNodeStruct> nodeList)
		{
			lock (nodeList)
			{
				foreach (TreeNodeStruct node in nodeList)
				{
					if (!node.Node.SubnodesCountGot || node.SubNodes.Count != node.Node.TotalNodesCount)
					{
						return false;
					}
					if (!CheckAllNodesGot(node.SubNodes))
					{
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// Runs once the tree is complete, so any requested folder still without a node does not
		/// exist. Such a folder is flagged for the completion checks to skip, the message prints
		/// once and the exit code becomes 1. Emails are checked through data replies instead.
		/// </summary>
		private void CheckExistsItems()
		{
			lock (_esrItems)
			{
				for (int i = 0; i < _esrItems.Count; i++)
				{
					ItemStruct value = _esrItems[i];
					if (value.Type != ItemType.Email && value.Item == null)
					{
						value.ItemNotFind = true;
						_esrItems[i] = value;
						if (!_itemsNotFountMsgShown)
						{
							WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/SomeItemNoteFound"));
						}
						_itemsNotFountMsgShown = true;
						_esrResult = 1;
					}
				}
			}
		}

		/// <summary>
		/// Uses only the first item-count reply per node. Messages are fetched only for folders
		/// inside the requested set, and never in S mode.
		/// </summary>
		private QueryState OnItemsCntGot(ObjId obj, int count, string toElement)
		{
			try
			{
				if (obj == _requestedItemsCntItem)
				{
					_itemsCntRequestedWaitHandle.Set();
				}
				TreeNodeStruct treeNodeStruct = FindNode(obj, _nodeList);
				if (treeNodeStruct != null && !treeNodeStruct.Node.ItemsCountGot)
				{
					treeNodeStruct.Node.ItemsCountGot = true;
					treeNodeStruct.Node.TotalItemsCount = count;
					if (count > 0 && ItemInItemsList(obj) && _esrParameter != EsrParametrs.S)
					{
						_controller.GetItems(obj, 0);
					}
					CheckEndOperation();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnItemsCntGot error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Stores a received message under its parent folder; a message whose parent is not in the
		/// tree is ignored. Ea then requests the message's data for extraction, and Pm adds it to
		/// the save list and checks whether saving can start.
		/// </summary>
		private QueryState ItemGot(ItemInfo item, string toElement)
		{
			try
			{
				TreeNodeStruct treeNodeStruct = FindNode(item.Description.Parent, _nodeList);
				if (treeNodeStruct != null)
				{
					treeNodeStruct.Items.Add(item);
					if (_esrParameter == EsrParametrs.Ea)
					{
						_controller.GetDataItem(item.Description.obj_id, 0);
					}
					if (_esrParameter == EsrParametrs.Pm)
					{
						_pmItems.Add(item.Description.obj_id);
						CheckPmEndCollection();
					}
				}
				CheckEndOperation();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] ItemGot error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Pm saving starts once indexing has ended and every requested folder is linked to a node
		/// and holds at least as many messages as its item count; requested emails are not waited
		/// for. This runs after each message and after indexing, so the last of the two starts the
		/// saving.
		/// </summary>
		private void CheckPmEndCollection()
		{
			lock (_esrItems)
			{
				bool allFoldersCollected = true;
				foreach (ItemStruct esrItem in _esrItems)
				{
					if (esrItem.Item == null || esrItem.Item.Items.Count < esrItem.Item.Node.TotalItemsCount)
					{
						if (esrItem.Type == ItemType.Email)
						{
							continue;
						}
						allFoldersCollected = false;
						break;
					}
				}
				if (allFoldersCollected && _indexCompleted)
				{
					_stopWatch.Reset();
					_stopWatch.Start();
					StartPmSaving();
				}
			}
		}

		/// <summary>
		/// Sends one Pm batch and keeps _remainingItemsCount for the next. Each batch is taken from
		/// the start of _pmItems. Example with _itemsCount 10 and 4 IDs: the batches are 4, 4 and 2
		/// IDs, after which OnRecoverFinished sees 0 and ends the run. With 12 IDs a single batch
		/// of 10 is sent.
		/// </summary>
		private void StartPmSaving()
		{
			if (_pmItems.Count == 0 || _itemsCount <= 0)
			{
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/NoItemForSaving"));
				_esrResult = 1;
				_operationCompleted = true;
				return;
			}
			if (_isFirstSaving)
			{
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/StartSaving") + DateTime.Now);
				_isFirstSaving = false;
			}
			if (_pmItems.Count >= _itemsCount)
			{
				_remainingItemsCount = 0;
				StartPmSaving(_itemsCount);
			}
			else if (_remainingItemsCount >= _pmItems.Count)
			{
				StartPmSaving(_pmItems.Count);
				_remainingItemsCount -= _pmItems.Count;
			}
			else
			{
				StartPmSaving(_remainingItemsCount);
				_remainingItemsCount = 0;
			}
		}

		/// <summary>
		/// Copies the first itemsCount IDs. Callers pass at most _pmItems.Count, so the copy stays
		/// in range.
		/// </summary>
		private void StartPmSaving(int itemsCount)
		{
			ObjId[] batchIds = new ObjId[itemsCount];
			Array.Copy(_pmItems.ToArray(), batchIds, itemsCount);
			Recover recover = new Recover
			{
				Fname = _esrOutDir,
				Items = new List<ObjId>(batchIds)
			};
			UGController.SetEncoding(ref recover, _controller);
			_controller.Client.Recover(recover);
		}

		/// <summary>
		/// Depth-first search by Id, RootId and SubId that returns the first match, or null. Each
		/// list is locked while it is walked.
		/// </summary>
		private TreeNodeStruct FindNode(BaseId nodeId, List<TreeNodeStruct> nodes)
		{
			lock (nodes)
			{
				foreach (TreeNodeStruct node in nodes)
				{
					if (node.Node.NodeInfo.Description.base_id.Id == nodeId.Id && node.Node.NodeInfo.Description.base_id.RootId == nodeId.RootId && node.Node.NodeInfo.Description.base_id.SubId == nodeId.SubId)
					{
						return node;
					}
					TreeNodeStruct treeNodeStruct = FindNode(nodeId, node.SubNodes);
					if (treeNodeStruct != null)
					{
						return treeNodeStruct;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Builds the ID text that results print and ParseItem reads back: the item's Id, RootId,
		/// SubId and Type in hex with a message flag, then a colon and the parent's four parts.
		/// Example: Id 0x1A, RootId 2, SubId 0, Type 7 and flag 0 under parent 3-2-0-7 gives
		/// 1A-2-0-7-0:3-2-0-7.
		/// </summary>
		private string ConstructID(ObjId objId, bool message = false)
		{
			int emailFlag = 0;
			if (message)
			{
				emailFlag = 1;
			}
			return $"{objId.Id:X}-{objId.RootId:X}-{objId.SubId:X}-{objId.Type:X}-{emailFlag}:{objId.Parent.Id:X}-{objId.Parent.RootId:X}-{objId.Parent.SubId:X}-{objId.Parent.Type:X}";
		}

		/// <summary>
		/// Works on a copy of the arguments. When the argument after those consumed by
		/// PrepareParams starts with /auto, everything after it is joined with spaces into one
		/// string for the ESR parser; otherwise the base ProcessParams handles the rest.
		/// </summary>
		public override ConsoleResult CheckCmdParams(bool initConsole)
		{
			string[] args = new string[Arguments.Length];
			Array.Copy(Arguments, args, Arguments.Length);
			int i = 0;
			ConsoleResult result = PrepareParams(ref args, initConsole, ref i);
			if (result != ConsoleResult.Ok)
			{
				return result;
			}
			if (args.Length > i && args[i].StartsWith(AutoParam))
			{
				string parametrs = "";
				for (int j = i + 1; j < args.Length; j++)
				{
					parametrs = parametrs + args[j] + " ";
				}
				return CheckEsrParametrs(parametrs);
			}
			result = ProcessParams(ref args, ref i);
			return result;
		}

		/// <summary>
		/// Creates the controller, then checks each switch in turn. Exactly one mode switch is
		/// allowed: a second one, or none at all, returns InvalidParams. An unknown switch is
		/// stored in ErrorParameter and returns InvalidParameter. ParseEsrParametrs has already
		/// parsed /query, so it is only skipped here.
		/// </summary>
		private ConsoleResult CheckEsrParametrs(string parametrs)
		{
			try
			{
				_controller = new UGController
				{
					License = (int)License
				};
				// Makes StartRecover take the ESR path.
				EsrRecoverer = true;
				string[] switches = ParseEsrParametrs(parametrs);
				if (switches.Length == 0)
				{
					return ConsoleResult.InvalidParams;
				}
				for (int i = 0; i < switches.Length; i++)
				{
					if (switches[i].ToLower().StartsWith(LhParam))
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.Lh;
						continue;
					}
					if (switches[i].ToLower().StartsWith(LmParam))
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.Lm;
						continue;
					}
					if (switches[i].ToLower().StartsWith(FdParam))
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.Fd;
						continue;
					}
					// E needs an exact match because ea also starts with e.
					if (switches[i].ToLower() == EParam)
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.E;
						continue;
					}
					if (switches[i].ToLower().StartsWith(EaParam))
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.Ea;
						continue;
					}
					if (switches[i].ToLower().StartsWith(PmParam))
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.Pm;
						continue;
					}
					if (switches[i].ToLower().StartsWith(SEsrParam))
					{
						if (_parametrIsSet)
						{
							return ConsoleResult.InvalidParams;
						}
						_parametrIsSet = true;
						_esrParameter = EsrParametrs.S;
						// The query fields are already filled by this point, so the warning
						// appears only when /query gave nothing usable.
						if (SearchFieldsIsNull())
						{
							string warning = ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalitQueryParametr");
							warning = string.Format(warning, QueryParam);
							WriteText(warning);
						}
						continue;
					}
					// /itemscount also starts with /items, so it is excluded here.
					if (switches[i].ToLower().StartsWith(ItemsParam) && !switches[i].ToLower().StartsWith(ItemsCountParam))
					{
						// Skips /items and the one character after it, strips the braces, then
						// passes each comma-separated entry to ParseItem. Example:
						// /items={A-1-0-7-0:1-1-0-7, 1} gives two entries, the second requesting
						// the root.
						string itemsValue = switches[i].Substring(ItemsParam.Length + 1);
						itemsValue = itemsValue.TrimStart('{').TrimEnd('}');
						int commaIndex;
						while (true)
						{
							commaIndex = itemsValue.IndexOf(",");
							if (commaIndex == -1)
							{
								break;
							}
							ParseItem(itemsValue.Substring(0, commaIndex));
							itemsValue = itemsValue.Substring(commaIndex + 1).TrimStart(' ');
						}
						ParseItem(itemsValue);
						continue;
					}
					if (switches[i].ToLower().StartsWith(RParam))
					{
						_isRecursive = true;
						continue;
					}
					if (switches[i].ToLower().StartsWith(ItemsCountParam))
					{
						try
						{
							// A bad number is only logged, leaving _itemsCount unchanged.
							string s = switches[i].Substring(ItemsCountParam.Length + 1);
							_itemsCount = Convert.ToInt32(s);
							_remainingItemsCount = _itemsCount;
						}
						catch (Exception ex)
						{
							Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] _ItemsCount error. " + ex.StackTrace + "  " + ex.Message);
						}
						continue;
					}
					// /indexmode is accepted and ignored.
					if (switches[i].ToLower().StartsWith(IndexModeParam) || switches[i].ToLower().StartsWith(QueryParam))
					{
						continue;
					}
					if (switches[i].ToLower().StartsWith(PstEncodingParam))
					{
						try
						{
							string encodingValue = switches[i].Substring(PstEncodingParam.Length + 1);
							if (encodingValue.ToLower() == EsrEncoding.Ansi.ToString().ToLower())
							{
								// Unrecognised values are only logged and leave PstEncoding
								// unchanged.
								_controller.PstEncoding = 1;
							}
							else if (encodingValue.ToLower() == EsrEncoding.Unicode.ToString().ToLower())
							{
								_controller.PstEncoding = 2;
							}
							else
							{
								Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] _PstEncoding error.");
							}
						}
						catch (Exception ex2)
						{
							Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] _PstEncoding error. " + ex2.StackTrace + "  " + ex2.Message);
						}
						continue;
					}
					// Creates the directory if it is missing. If creation fails, RecoverEsr
					// returns at once with code 3.
					if (switches[i].ToLower().StartsWith(OutDirParam))
					{
						if (switches[i].Length > OutDirParam.Length + 1)
						{
							_esrOutDir = switches[i].Substring(OutDirParam.Length + 1);
						}
						if (!ZlpIOHelper.DirectoryExists(_esrOutDir))
						{
							try
							{
								ZlpIOHelper.CreateDirectory(_esrOutDir);
							}
							catch (Exception ex3)
							{
								WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalitOutDirParametr"));
								Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] CreateOutDir error. " + ex3.StackTrace + "  " + ex3.Message);
								_esrResult = 3;
								_operationCompleted = true;
							}
						}
						continue;
					}
					// Creates the file empty if it is missing, then appends everything written so
					// far from _messagesList. A creation failure is only logged, and output stays
					// on the console and in the buffer.
					if (switches[i].ToLower().StartsWith(OutputFileParam))
					{
						string outputFile = "";
						if (switches[i].Length > OutputFileParam.Length + 1)
						{
							outputFile = switches[i].Substring(OutputFileParam.Length + 1);
						}
						if (!string.IsNullOrEmpty(outputFile))
						{
							if (!ZlpIOHelper.FileExists(outputFile))
							{
								try
								{
									File.Create(outputFile).Dispose();
									_esrOutFile = outputFile;
								}
								catch (Exception ex4)
								{
									Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] _OutputFile error. " + ex4.StackTrace + "  " + ex4.Message);
								}
							}
							else
							{
								_esrOutFile = outputFile;
							}
							foreach (string messages in _messagesList)
							{
								WriteFile(messages);
							}
						}
						continue;
					}
					ErrorParameter = switches[i];
					return ConsoleResult.InvalidParameter;
				}
				if (!_parametrIsSet)
				{
					return ConsoleResult.InvalidParams;
				}
				return ConsoleResult.Ok;
			}
			catch (Exception ex5)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] CheckEsrParametrs error. " + ex5.StackTrace + "  " + ex5.Message);
				return ConsoleResult.InvalidParameter;
			}
		}

		/// <summary>
		/// The demo check runs first. In ESR mode, set by CheckEsrParametrs, the event-driven path
		/// runs; otherwise the base recoverer runs.
		/// </summary>
		public override int StartRecover()
		{
			if (CheckDemoLimitation())
			{
				return 1;
			}
			if (EsrRecoverer)
			{
				InitEsrController();
				return RecoverEsr();
			}
			return base.StartRecover();
		}

		/// <summary>
		/// Only demo builds are limited. A file whose extension is in the configured list is
		/// refused outright. Otherwise a short-lived connection with license 0 waits for the
		/// controller's version string, asks the controller for its verdict, closes, and waits for
		/// the disconnect.
		/// </summary>
		private bool CheckDemoLimitation()
		{
			if (!ProductManager.IsDemo)
			{
				return false;
			}
			List<string> list = new List<string>(ProductManager.ReadResourceDefault("Options/OlrExtensionsList", "pst;ost").ToLower().Split(';'));
			string item = ZlpPathHelper.GetExtension(FilePaths[0]).TrimStart('.').ToLower();
			if (list.Contains(item))
			{
				Console.WriteLine(string.Format(Dialogs.DemoLimitMessageText, ProductManager.OrderUrl));
				return true;
			}
			_controller = new UGController
			{
				License = 0
			};
			_controller.TreeRootGot += TreeRootGot;
			_controller.ConnectConsoleRecoverer(FilePaths[0]);
			// TreeRootGot requests the version string; this loop waits until it is filled.
			while (string.IsNullOrEmpty(_controller.ExchangeVersion))
			{
				Thread.Sleep(100);
			}
			bool result = _controller.CheckDemoLimitations();
			_controller.Close();
			while (_controller.IsConnected)
			{
				Thread.Sleep(100);
			}
			return result;
		}

		private QueryState TreeRootGot(NodeInfo node, string toElement)
		{
			_controller.GetExchangeVersion();
			return QueryState.Cancel;
		}

		/// <summary>
		/// True when /query set no text field and no valid date.
		/// </summary>
		private bool SearchFieldsIsNull()
		{
			if (string.IsNullOrEmpty(_searchFields.HasWords) && string.IsNullOrEmpty(_searchFields.NoWords) && string.IsNullOrEmpty(_searchFields.HasAttach) && string.IsNullOrEmpty(_searchFields.From) && string.IsNullOrEmpty(_searchFields.To) && string.IsNullOrEmpty(_searchFields.Subject) && !_isDateFromSet && !_isDateToSet)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Splits the /auto text into switches at each '/'. /query is cut out first once it is the
		/// first '/' in the remaining text: the body between '/query={' and '}' goes to
		/// ParseQueryParam and is removed, so a '/' inside it cannot split switches, and a bare
		/// /query is left. Example: 'lh /query={from=x} /r' gives 'lh', '/query' and '/r'.
		/// </summary>
		private string[] ParseEsrParametrs(string parametrs)
		{
			bool queryExtracted = false;
			List<string> list = new List<string>();
			parametrs = parametrs.TrimEnd(' ').TrimStart(' ');
			while (true)
			{
				int slashIndex = parametrs.IndexOf("/");
				if (slashIndex != -1 && parametrs.Substring(slashIndex).ToLower().StartsWith(QueryParam) && !queryExtracted)
				{
					// The added 2 skips the '={' after /query.
					string queryBody = parametrs.Substring(slashIndex + QueryParam.Length + 2);
					int closingBraceIndex = queryBody.IndexOf("}");
					if (closingBraceIndex != -1)
					{
						queryBody = queryBody.Substring(0, closingBraceIndex);
						ParseQueryParam(queryBody);
						queryExtracted = true;
						// The added 3 skips '={' and the closing '}' around the body.
						parametrs = parametrs.Substring(0, slashIndex + QueryParam.Length) + parametrs.Substring(slashIndex + QueryParam.Length + 3 + queryBody.Length);
					}
				}
				// A token that starts at index 0 is the current switch itself. The split point is
				// the next '/' after it, and slashIndex is shifted back by one to match the full string.
				if (slashIndex == 0)
				{
					slashIndex = parametrs.Substring(1).IndexOf("/");
					if (slashIndex != -1)
					{
						slashIndex++;
					}
				}
				if (slashIndex == -1)
				{
					list.Add(parametrs);
					break;
				}
				list.Add(parametrs.Substring(0, slashIndex).TrimStart(' ').TrimEnd(' '));
				parametrs = parametrs.Substring(slashIndex);
			}
			return list.ToArray();
		}

		/// <summary>
		/// Splits the query body on '|', trims spaces and semicolons, and requires exactly one '='
		/// in each pair, so a value that contains '=' is rejected. Keys are case-insensitive, and a
		/// repeated key keeps its last value. Any bad pair prints the message once and sets exit
		/// code 1, but parsing goes on.
		/// </summary>
		private void ParseQueryParam(string str)
		{
			foreach (string item in str.Split('|'))
			{
				string pair = item;
				pair = pair.Trim(' ').Trim(';');
				if (string.IsNullOrEmpty(pair))
				{
					continue;
				}
				string[] nameAndValue = pair.Split('=');
				if (nameAndValue.Length != 2)
				{
					if (!_invalidSearchQueryParamMsgShown)
					{
						WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidQueryParametr"));
					}
					_invalidSearchQueryParamMsgShown = true;
					_esrResult = 1;
					continue;
				}
				switch (nameAndValue[0].ToLower())
				{
				case "has_words":
					_searchFields.HasWords = nameAndValue[1];
					break;
				case "no_words":
					_searchFields.NoWords = nameAndValue[1];
					break;
				case "has_attach":
					// Values starting with true or false become "1" or "0", the text later passed
					// as the search field.
					if (nameAndValue[1].ToLower().StartsWith("true"))
					{
						_searchFields.HasAttach = "1";
					}
					else if (nameAndValue[1].ToLower().StartsWith("false"))
					{
						_searchFields.HasAttach = "0";
					}
					else
					{
						if (!_invalidSearchQueryParamMsgShown)
						{
							WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidQueryParametr"));
						}
						_invalidSearchQueryParamMsgShown = true;
						_esrResult = 1;
					}
					break;
				case "from":
					_searchFields.From = nameAndValue[1];
					break;
				case "to":
					_searchFields.To = nameAndValue[1];
					break;
				case "subject":
					_searchFields.Subject = nameAndValue[1];
					break;
				case "datefrom":
					try
					{
						// DateTime.Parse uses the current culture; a failure leaves the date
						// marked as unset.
						_searchFields.DateFrom = DateTime.Parse(nameAndValue[1]);
						_isDateFromSet = true;
					}
					catch
					{
						_searchFields.DateFrom = DateTime.MinValue;
						if (!_invalidSearchQueryParamMsgShown)
						{
							WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidQueryParametr"));
						}
						_invalidSearchQueryParamMsgShown = true;
						_esrResult = 1;
					}
					break;
				case "dateto":
					try
					{
						_searchFields.DateTo = DateTime.Parse(nameAndValue[1]);
						_isDateToSet = true;
					}
					catch
					{
						_searchFields.DateTo = DateTime.MinValue;
						if (!_invalidSearchQueryParamMsgShown)
						{
							WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidQueryParametr"));
						}
						_invalidSearchQueryParamMsgShown = true;
						_esrResult = 1;
					}
					break;
				default:
					if (!_invalidSearchQueryParamMsgShown)
					{
						WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidQueryParametr"));
					}
					_invalidSearchQueryParamMsgShown = true;
					_esrResult = 1;
					break;
				}
			}
		}

		/// <summary>
		/// Parses one /items entry. The full form is ConstructID's text: five dash-separated parts
		/// before the colon, four hex ID parts and a decimal flag, then at least four hex parent
		/// parts; a flag of 1 marks an email. A bare 1 requests the root. Any other shape lands in
		/// the catch, which prints the parse message and sets exit code 1.
		/// </summary>
		private void ParseItem(string item)
		{
			try
			{
				int colonIndex = item.IndexOf(":");
				if (colonIndex > 0)
				{
					ObjId obj = new ObjId();
					string[] idParts = item.Substring(0, colonIndex).Split('-');
					string[] parentIdParts = item.Substring(colonIndex + 1).Split('-');
					if (idParts.Length < 5 || parentIdParts.Length < 4)
					{
						throw new Exception();
					}
					obj.Id = ulong.Parse(idParts[0], NumberStyles.HexNumber);
					obj.RootId = ulong.Parse(idParts[1], NumberStyles.HexNumber);
					obj.SubId = ulong.Parse(idParts[2], NumberStyles.HexNumber);
					obj.Type = uint.Parse(idParts[3], NumberStyles.HexNumber);
					obj.Parent.Id = ulong.Parse(parentIdParts[0], NumberStyles.HexNumber);
					obj.Parent.RootId = ulong.Parse(parentIdParts[1], NumberStyles.HexNumber);
					obj.Parent.SubId = ulong.Parse(parentIdParts[2], NumberStyles.HexNumber);
					obj.Parent.Type = uint.Parse(parentIdParts[3], NumberStyles.HexNumber);
					ItemStruct esrItem = new ItemStruct
					{
						Id = obj
					};
					if (int.Parse(idParts[4]) == 1)
					{
						// Folder-listing modes reject email items: the entry is skipped and the
						// exit code becomes 1.
						if (_esrParameter == EsrParametrs.Lh || _esrParameter == EsrParametrs.Lm || _esrParameter == EsrParametrs.Fd)
						{
							if (!_cannotUseEmailMsgShown)
							{
								WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/BadItem"));
							}
							_cannotUseEmailMsgShown = true;
							_esrResult = 1;
							return;
						}
						esrItem.Type = ItemType.Email;
					}
					else
					{
						esrItem.Type = ItemType.Folder;
					}
					// An entry equal to one already listed is not added again.
					if (!_esrItems.Contains(esrItem))
					{
						_esrItems.Add(esrItem);
					}
				}
				else
				{
					// Without a colon, only the value 1 is accepted.
					if (int.Parse(item) != 1)
					{
						throw new Exception();
					}
					_needAddRootItem = true;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] Creating xml report error. " + item + "  " + ex.StackTrace + "  " + ex.Message);
				_incorrectItemMsgShown = true;
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/ParseItemError"));
				_esrResult = 1;
			}
		}

		/// <summary>
		/// Decides completion for Lh, Lm, Fd and Ea and is called after each relevant reply. Other
		/// modes fall through and return false; they end elsewhere.
		/// </summary>
		private bool CheckEndOperation()
		{
			try
			{
				if (_esrParameter == EsrParametrs.Lh || _esrParameter == EsrParametrs.Lm || _esrParameter == EsrParametrs.Fd)
				{
					lock (_esrItems)
					{
						foreach (ItemStruct esrItem in _esrItems)
						{
							// Every item must be done, known to be missing, or pass CheckParams
							// before anything prints.
							if (!esrItem.IsCompleted && !esrItem.ItemNotFind && !CheckParams(esrItem.Item))
							{
								return false;
							}
						}
						// Two callbacks can reach this point together. DisplayResults returns
						// early once _operationCompleted is set, so with this lock the results
						// print once.
						lock (_lockObj)
						{
							foreach (ItemStruct esrItem2 in _esrItems)
							{
								if (!esrItem2.ItemNotFind)
								{
									DisplayResults(esrItem2.Item);
								}
							}
							if (_isNoResults && !_operationCompleted)
							{
								WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/ItemsNotFound"));
							}
							_operationCompleted = true;
						}
						return true;
					}
				}
				if (_esrParameter == EsrParametrs.Ea)
				{
					lock (_esrItems)
					{
						foreach (ItemStruct esrItem3 in _esrItems)
						{
							// Emails wait for IsCompleted; folders wait for CheckParams.
							if (!esrItem3.IsCompleted && (esrItem3.Type != ItemType.Folder || !CheckParams(esrItem3.Item)))
							{
								return false;
							}
						}
						_operationCompleted = true;
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] CheckEndOperation error. " + ex.StackTrace + "  " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Whether the node's data for the current mode has fully arrived: the child count for Lh,
		/// the message count for Lm, a known item count for Fd (never recursive), and the
		/// extraction count for Ea. Other modes get false. With /r the same must hold for every
		/// descendant, Lm also needs all children present, and a mailbox node with no children
		/// received returns false.
		/// </summary>
		private bool CheckParams(TreeNodeStruct item)
		{
			try
			{
				if (item == null)
				{
					return false;
				}
				bool countsComplete = false;
				if (_esrParameter == EsrParametrs.Lh)
				{
					countsComplete = item.SubNodes.Count >= item.Node.TotalNodesCount && item.Node.SubnodesCountGot;
				}
				else if (_esrParameter == EsrParametrs.Lm)
				{
					countsComplete = item.Items.Count == item.Node.TotalItemsCount && item.Node.ItemsCountGot;
				}
				else
				{
					if (_esrParameter == EsrParametrs.Fd && item.Node.ItemsCountGot)
					{
						return true;
					}
					if (_esrParameter == EsrParametrs.Ea)
					{
						countsComplete = (item.ItemsAttachExtract == item.Node.TotalItemsCount && item.Node.ItemsCountGot);
					}
				}
				if (!countsComplete)
				{
					return false;
				}
				if (!_isRecursive)
				{
					return true;
				}
				if (_esrParameter == EsrParametrs.Lm && (item.SubNodes.Count < item.Node.TotalNodesCount || !item.Node.SubnodesCountGot))
				{
					return false;
				}
				lock (item.SubNodes)
				{
					if (UGTree.NodeIsMailbox(item.Node) && item.SubNodes.Count == 0)
					{
						return false;
					}
					foreach (TreeNodeStruct subNode in item.SubNodes)
					{
						if (!CheckParams(subNode))
						{
							return false;
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] CheckParams error. " + ex.StackTrace + "  " + ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Prints results for one requested node and returns at once if the run is already
		/// complete. Lh prints a tab-separated line per child (child ID, name, parent ID),
		/// descending with /r. Lm prints the node's messages, then those of its children with /r.
		/// Fd prints ID, name, item count and folder type.
		/// </summary>
		private void DisplayResults(TreeNodeStruct item)
		{
			try
			{
				if (_operationCompleted)
				{
					return;
				}
				if (_esrParameter == EsrParametrs.Lh)
				{
					lock (item.SubNodes)
					{
						foreach (TreeNodeStruct subNode in item.SubNodes)
						{
							_isNoResults = false;
							WriteText(string.Format("{0}\t{1}\t{2}", ConstructID(subNode.Node.NodeInfo.Description.obj_id), subNode.Node.NodeInfo.Name, ConstructID(item.Node.NodeInfo.Description.obj_id)));
							if (_isRecursive)
							{
								DisplayResults(subNode);
							}
						}
						return;
					}
				}
				if (_esrParameter == EsrParametrs.Lm)
				{
					foreach (ItemInfo message in item.Items)
					{
						WriteMessage(message);
					}
					if (_isRecursive)
					{
						lock (item.SubNodes)
						{
							foreach (TreeNodeStruct subNode2 in item.SubNodes)
							{
								DisplayResults(subNode2);
							}
							return;
						}
					}
				}
				else if (_esrParameter == EsrParametrs.Fd)
				{
					_isNoResults = false;
					string folderDetails = string.Format("{0}\t{1}\t{2}\t{3}", ConstructID(item.Node.NodeInfo.Description.obj_id), item.Node.NodeInfo.Name, item.Node.TotalItemsCount, (FolderType)item.Node.NodeInfo.IconId);
					WriteText(folderDetails);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] DisplayResults error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Prints the message ID with the message flag set, so it can be passed back in /items,
		/// then the text of the third data column when there is one.
		/// </summary>
		private void WriteMessage(ItemInfo itemInfo)
		{
			_isNoResults = false;
			string subject = "";
			if (itemInfo.Data.Count > 2)
			{
				subject = itemInfo.Data[2].Text;
			}
			string line = $"{ConstructID(itemInfo.Description.obj_id, true)}\t{subject}";
			WriteText(line);
		}

		/// <summary>
		/// True when objId is a requested folder or, with /r, lies below one. OnItemsCntGot uses it
		/// to limit message fetching to those folders.
		/// </summary>
		private bool ItemInItemsList(ObjId objId)
		{
			try
			{
				lock (_esrItems)
				{
					foreach (ItemStruct esrItem in _esrItems)
					{
						if (esrItem.Type == ItemType.Folder && ItemInList(esrItem.Item, objId))
						{
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] ItemInItemsList error. " + ex.StackTrace + "  " + ex.Message);
			}
			return false;
		}

		private bool ItemInList(TreeNodeStruct item, ObjId objId)
		{
			if (item == null)
			{
				return false;
			}
			if (item.Node.NodeInfo.Description.Id == objId.Id && item.Node.NodeInfo.Description.RootId == objId.RootId && item.Node.NodeInfo.Description.SubId == objId.SubId)
			{
				return true;
			}
			if (_isRecursive)
			{
				lock (item.SubNodes)
				{
					foreach (TreeNodeStruct subNode in item.SubNodes)
					{
						if (ItemInList(subNode, objId))
						{
							return true;
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Registers every requested email for the existence check and requests its data;
		/// OnGotDataInfo removes the ID when the reply arrives.
		/// </summary>
		private void CheckEmailItems()
		{
			lock (_esrItems)
			{
				foreach (ItemStruct esrItem in _esrItems)
				{
					if (esrItem.Type == ItemType.Email)
					{
						lock (_checkEmailItemsStruct)
						{
							_checkEmailItemsStruct.Add(esrItem.Id);
						}
						_controller.GetDataItem(esrItem.Id, 0);
					}
				}
			}
		}

		/// <summary>
		/// Builds the query fields from _searchFields and starts the controller's search, whose
		/// callback OnStartedSearch runs it. Text fields with no value are left out.
		/// </summary>
		private void StartSearch()
		{
			_searchQuery.FindFields.Clear();
			AddSearchField(ref _searchQuery.FindFields, SearchField.HasWords);
			AddSearchField(ref _searchQuery.FindFields, SearchField.DoesntHaveWords);
			AddSearchField(ref _searchQuery.FindFields, SearchField.From);
			AddSearchField(ref _searchQuery.FindFields, SearchField.To);
			AddSearchField(ref _searchQuery.FindFields, SearchField.Subject);
			AddSearchField(ref _searchQuery.FindFields, SearchField.HasAttach);
			bool addDates = true;
			// Counts the date fields with empty text. If exactly one is empty, both dates are left
			// out and the exit code becomes 1.
			int emptyDateCount = 0;
			if (string.IsNullOrEmpty(GetSearchFieldText(SearchField.DateTo)))
			{
				emptyDateCount++;
			}
			if (string.IsNullOrEmpty(GetSearchFieldText(SearchField.DateFrom)))
			{
				emptyDateCount++;
			}
			if (emptyDateCount == 1)
			{
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidDateFormatConsole"));
				_esrResult = 1;
				addDates = false;
			}
			else if (emptyDateCount == 2 && _searchFields.DateTo < _searchFields.DateFrom)
			{
				WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/InvalidDateRangeConsole"));
				_esrResult = 1;
				addDates = false;
			}
			if (addDates)
			{
				AddSearchDateField(ref _searchQuery.FindFields, SearchField.DateFrom);
				AddSearchDateField(ref _searchQuery.FindFields, SearchField.DateTo);
			}
			_controller.StartSearch();
		}

		/// <summary>
		/// Adds the field when the search control knows its name and the text is not empty; the
		/// return value says which case applied.
		/// </summary>
		private AsfResult AddSearchField(ref List<FindField> fieldList, SearchField field)
		{
			string searchFieldName = UGEsrSearchControl.GetSearchFieldName(field);
			string searchFieldText = GetSearchFieldText(field);
			if (!string.IsNullOrEmpty(searchFieldName))
			{
				if (!string.IsNullOrEmpty(searchFieldText))
				{
					FindField item = new FindField
					{
						FieldName = searchFieldName,
						FindString = searchFieldText
					};
					fieldList.Add(item);
					return AsfResult.Added;
				}
				return AsfResult.NotAdded;
			}
			return AsfResult.Error;
		}

		/// <summary>
		/// Returns the text to search for, or empty when the field is unset. "*" also counts as
		/// unset for the word, address and subject fields, and dates are returned as dd.MM.yyyy.
		/// </summary>
		private string GetSearchFieldText(SearchField field)
		{
			switch (field)
			{
			case SearchField.HasWords:
				if (_searchFields.HasWords == null || _searchFields.HasWords == "*")
				{
					return string.Empty;
				}
				return _searchFields.HasWords;
			case SearchField.DoesntHaveWords:
				if (_searchFields.NoWords == null || _searchFields.NoWords == "*")
				{
					return string.Empty;
				}
				return _searchFields.NoWords;
			case SearchField.From:
				if (_searchFields.From == null || _searchFields.From == "*")
				{
					return string.Empty;
				}
				return _searchFields.From;
			case SearchField.To:
				if (_searchFields.To == null || _searchFields.To == "*")
				{
					return string.Empty;
				}
				return _searchFields.To;
			case SearchField.Subject:
				if (_searchFields.Subject == null || _searchFields.Subject == "*")
				{
					return string.Empty;
				}
				return _searchFields.Subject;
			case SearchField.DateFrom:
				if (!_isDateFromSet)
				{
					return string.Empty;
				}
				if (!(_searchFields.DateTo == DateTime.MinValue))
				{
					return _searchFields.DateFrom.ToString("dd.MM.yyyy");
				}
				return string.Empty;
			case SearchField.DateTo:
				if (!_isDateToSet)
				{
					return string.Empty;
				}
				if (!(_searchFields.DateFrom == DateTime.MinValue))
				{
					return _searchFields.DateTo.ToString("dd.MM.yyyy");
				}
				return string.Empty;
			case SearchField.HasAttach:
				if (_searchFields.HasAttach == null)
				{
					return string.Empty;
				}
				return _searchFields.HasAttach;
			default:
				return "";
			}
		}

		/// <summary>
		/// Parses the dd.MM.yyyy text again and stores it as eight digits: year, then month, then
		/// day, zero-padded.
		/// </summary>
		private AsfResult AddSearchDateField(ref List<FindField> fieldList, SearchField field)
		{
			string searchFieldName = UGEsrSearchControl.GetSearchFieldName(field);
			string searchFieldText = GetSearchFieldText(field);
			if (string.IsNullOrEmpty(searchFieldName))
			{
				return AsfResult.Error;
			}
			if (string.IsNullOrEmpty(searchFieldText))
			{
				return AsfResult.NotAdded;
			}
			if (DateTime.TryParseExact(searchFieldText, "dd.MM.yyyy", new DateTimeFormatInfo(), DateTimeStyles.None, out DateTime result))
			{
				FindField item = new FindField
				{
					FieldName = searchFieldName,
					FindString = result.Year.ToString("0000") + result.Month.ToString("00") + result.Day.ToString("00")
				};
				fieldList.Add(item);
				return AsfResult.Added;
			}
			return AsfResult.NotAdded;
		}

		/// <summary>
		/// Runs the search and requests each hit. The operation ends once the loop has finished and
		/// every requested item has arrived, or here when nothing was found.
		/// </summary>
		private QueryState OnStartedSearch(Searcher searcher)
		{
			try
			{
				_searchQuery.DateOrder = false;
				searcher.DoSearch(_searchQuery);
				SearchResultInfo item = null;
				while (searcher.GetNextSearchValue(ref item))
				{
					_searchFoundCount++;
					_controller.GetSearchItem(item);
				}
				// Checked under _lockObj, like the matching check in SearchItemGot, so whichever
				// side sees the final count ends the run.
				lock (_lockObj)
				{
					_isSearchCompleted = true;
					if (_searchFoundCount > 0 && _searchFoundCount == _searchReceivedCount)
					{
						_operationCompleted = true;
					}
				}
				if (_searchFoundCount == 0)
				{
					WriteText(ProductManager.ReadResource("App/Strings/CommandLine/Testing/ItemsNotFound"));
					_esrResult = 1;
					_operationCompleted = true;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnStartedSearch error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// In S mode, prints each hit as it arrives and ends the run when the loop has finished and
		/// every hit has come in. Other modes treat the hit as an ordinary item.
		/// </summary>
		private QueryState SearchItemGot(ItemInfo item, string toElement)
		{
			try
			{
				_searchReceivedCount++;
				if (_esrParameter != EsrParametrs.S)
				{
					return ItemGot(item, toElement);
				}
				WriteMessage(item);
				lock (_lockObj)
				{
					if (_isSearchCompleted && _searchFoundCount == _searchReceivedCount)
					{
						_operationCompleted = true;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] OnStartedSearch error. " + ex.StackTrace + "  " + ex.Message);
			}
			return QueryState.Cancel;
		}

		/// <summary>
		/// Every output line goes to the console and to the output file or buffer.
		/// </summary>
		private void WriteText(string text)
		{
			Console.WriteLine(text);
			WriteFile(text);
		}

		/// <summary>
		/// Until the output file is known, lines are buffered for later replay; write failures are
		/// only logged.
		/// </summary>
		private void WriteFile(string text)
		{
			try
			{
				if (!string.IsNullOrEmpty(_esrOutFile))
				{
					File.AppendAllText(_esrOutFile, text + "\n");
				}
				else
				{
					_messagesList.Add(text);
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] WriteFile error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Queues a request for a node's child layer and wakes the worker.
		/// </summary>
		private void GetSubLayer(ObjId obj)
		{
			try
			{
				lock (_getSubLayerList)
				{
					_getSubLayerList.Add(obj);
				}
				_getSubLayersWaitHandle.Set();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] GetSubLayer error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Worker loop. It reads the head of the queue without removing it, sends one request,
		/// waits until OnGotSubLayer signals the matching reply, and only then removes the entry.
		/// So at most one request of this kind is pending. The auto-reset handle wakes the loop
		/// after new work is queued.
		/// </summary>
		private void GetSubLayer()
		{
			try
			{
				while (!_getSubLayerBreakFlag)
				{
					ObjId objId = null;
					lock (_getSubLayerList)
					{
						if (_getSubLayerList.Count > 0)
						{
							objId = _getSubLayerList[0];
						}
					}
					if (objId == null)
					{
						_getSubLayersWaitHandle.WaitOne();
						continue;
					}
					_requestedSubLayerItem = objId;
					_controller.GetSubLayer(_requestedSubLayerItem, 0);
					_subLayerRequestedWaitHandle.WaitOne();
					lock (_getSubLayerList)
					{
						_getSubLayerList.Remove(objId);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] GetSubLayerThread error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Queues a child-count request and wakes the GetSubCnt worker.
		/// </summary>
		private void GetSubCnt(ObjId obj)
		{
			try
			{
				lock (_getSubCntList)
				{
					_getSubCntList.Add(obj);
				}
				_getSubCntWaitHandle.Set();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] GetSubCnt error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Same one-at-a-time loop as GetSubLayer; OnSubCntGot signals the reply.
		/// </summary>
		private void GetSubCnt()
		{
			try
			{
				while (!_getSubCntBreakFlag)
				{
					ObjId objId = null;
					lock (_getSubCntList)
					{
						if (_getSubCntList.Count > 0)
						{
							objId = _getSubCntList[0];
						}
					}
					if (objId == null)
					{
						_getSubCntWaitHandle.WaitOne();
						continue;
					}
					_requestedSubCntItem = objId;
					_controller.GetSubCnt(_requestedSubCntItem, 0);
					_subCntRequestedWaitHandle.WaitOne();
					lock (_getSubCntList)
					{
						_getSubCntList.Remove(objId);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] GetSubCntThread error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Queues an item-count request and wakes the GetItemsCnt worker.
		/// </summary>
		private void GetItemsCnt(ObjId obj)
		{
			try
			{
				lock (_getItemsCntList)
				{
					_getItemsCntList.Add(obj);
				}
				_getItemsCntWaitHandle.Set();
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] GetItemsCntThread error. " + ex.StackTrace + "  " + ex.Message);
			}
		}

		/// <summary>
		/// Same one-at-a-time loop as GetSubLayer; OnItemsCntGot signals the reply.
		/// </summary>
		private void GetItemsCnt()
		{
			try
			{
				while (!_getItemsCntBreakFlag)
				{
					ObjId objId = null;
					lock (_getItemsCntList)
					{
						if (_getItemsCntList.Count > 0)
						{
							objId = _getItemsCntList[0];
						}
					}
					if (objId == null)
					{
						_getItemsCntWaitHandle.WaitOne();
						continue;
					}
					_requestedItemsCntItem = objId;
					_controller.GetItemsCnt(_requestedItemsCntItem, 0);
					_itemsCntRequestedWaitHandle.WaitOne();
					lock (_getItemsCntList)
					{
						_getItemsCntList.Remove(objId);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogType.FileAndConsole, "[ConsoleRecovererEsr] GetItemsCntThread error. " + ex.StackTrace + "  " + ex.Message);
			}
		}
	}
}
