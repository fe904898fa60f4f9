/*
 * Runs a background copy of selected source tree nodes into a destination SQL server: objects are
 * created through the controller's SqlWrapper and table rows are exported in chunks.
 * StartSqlInjection resets state and starts a thread that orders the nodes, then either creates
 * each object or asks the controller directly for row data. The controller's GotCreationScript and
 * GotInjectionData callbacks carry the run on: they find the node's InjectionNodeStruct, create
 * objects or export rows, request further chunks and then call CheckInjectionEnd. EndInjection
 * then frees the buffers, unselects fully exported items and reports the counters. The
 * InjectionNodes list, the counters and the processing flags are shared by the thread and the
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using AsyncClient.DataTypes;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using AsyncClient;
using LordaRio.UI.Controls;
using LordaRio.UI.UserControls;
using LordaRio.UI.Common;
using injector.sqlwrapper;

namespace LordaRio.UI
{
    /// <summary>
    /// Holds one run's state between the worker thread and the controller callbacks; a new run
    /// starts with StartSqlInjection, and EndInjection is what resets the controller back to idle.
    /// </summary>
    public class SqlInjectionController
    {
        #region class InjectionNodeStruct

        /// <summary>
        /// Per-node bookkeeping for one run: where the data comes from, where it goes, the buffer
        /// it arrives in and how many rows came in versus were written.
        /// </summary>
        public class InjectionNodeStruct
        {
            public UGTreeNode SourceNode;
            public NodeInfo CreatedNode;
            public UGTreeNode DestinationNode;
            /// <summary>
            /// Set once no more work is pending for this node, whether rows finished, the object
            /// needed no data or creation failed; CheckInjectionEnd waits for every entry to have
            /// it.
            /// </summary>
            public bool InjectionEnd = false;

            /// <summary>
            /// When true, CreateObject builds the table but does not request its rows.
            /// </summary>
            public bool SchemeOnly = false;
            /// <summary>
            /// Original nodes skip object creation and export rows with ExportRowOriginal into
            /// DestinationNode under OriginalTableName.
            /// </summary>
            public bool IsOriginal = false;

            /// <summary>
            /// Rows received and rows actually written; NeedUnselect only unselects a node when the
            /// two are equal, so a single failed row keeps it selected.
            /// </summary>
            public uint ReceivedItemsCount;
            public uint ExportedItemsCount;
            public bool UnselectSuccessfullyExportedItems = false;

            /// <summary>
            /// Both id properties dereference SourceNode.NodeInfo.Description, so SourceNode must
            /// be set before the node is used in lookups.
            /// </summary>
            public UInt64 SourceNodeId
            {
                get { return SourceNode.NodeInfo.Description.Id; }
            }
            public ObjId SourceNodeObjId
            {
                get { return SourceNode.NodeInfo.Description.obj_id; }
            }
            /// <summary>
            /// Each node gets its own pinned buffer on construction; its address is handed out in
            /// every data request for this node.
            /// </summary>
            public InjectionDataBuffer InjectionBuffer = new InjectionDataBuffer();

            /// <summary>
            /// ObjectNewName is passed to CreateObject as the new object's name and is also
            /// compared in CheckTableIsCreated to detect an already created twin table.
            /// </summary>
            public string OriginalTableName = String.Empty;
            public string ObjectNewName = String.Empty;
        }

        #endregion

        #region class InjectionDataBuffer: IDisposable

        /// <summary>
        /// Byte array pinned with a GCHandle so its address stays fixed while the controller fills
        /// it through Pointer; Free or Dispose releases the pin.
        /// </summary>
        public class InjectionDataBuffer : IDisposable
        {
            public byte[] DataBuffer;
            /// <summary>
            /// Default capacity in bytes; it is sent together with Pointer in each request and is
            /// replaced by ReinitBufferSize when a reply reports NotEnoughMemory.
            /// </summary>
            public uint BufferSize = 1048576;
            /// <summary>
            /// Default (unallocated) until AllocHandle succeeds; if allocation throws, the error is
            /// only logged and the handle stays unallocated.
            /// </summary>
            private GCHandle _gch;

            /// <summary>
            /// Allocates and pins straight away, so Pointer is usable as soon as the object exists.
            /// </summary>
            public InjectionDataBuffer()
            {
                AllocHandle();
            }

            /// <summary>
            /// Finalizer route: Dispose(false) still calls Free, so the pin is released even if
            /// Dispose was never called.
            /// </summary>
            ~InjectionDataBuffer()
            {
                Dispose(false);
            }

            /// <summary>
            /// Creates a new array of BufferSize bytes and pins it; called by the constructor and
            /// again by ReinitBufferSize after the old pin is released.
            /// </summary>
            private void AllocHandle()
            {
                try
                {
                    DataBuffer = new byte[BufferSize];
                    // Pinned so the garbage collector cannot move the array while an unmanaged
                    // address to it is held.
                    _gch = GCHandle.Alloc(DataBuffer, GCHandleType.Pinned);
                }
                catch (Exception e)
                {
                    Logger.Log(LogType.Error, e.Message + " " + e.StackTrace, false);
                }
            }

            /// <summary>
            /// Valid only while the handle is allocated; it changes after ReinitBufferSize, so
            /// callers re-read it for each new request.
            /// </summary>
            public IntPtr Pointer
            {
                get { return _gch.AddrOfPinnedObject(); }
            }

            /// <summary>
            /// Releases the pin; the array itself stays referenced by DataBuffer until that field
            /// is cleared.
            /// </summary>
            public void Free()
            {
                _gch.Free();
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private bool _disposed;
            /// <summary>
            /// Runs its body at most once thanks to _disposed, so a call from Dispose and a later
            /// one from the finalizer do not free twice.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (_disposed)
                {
                    return;
                }

                Free();

                _disposed = true;
            }

            /// <summary>
            /// Unpins the current array, records the new size and pins a fresh, empty array; any
            /// data held in the old buffer is dropped, which is why the caller asks for the chunk
            /// again afterwards.
            /// </summary>
            public void ReinitBufferSize(UInt32 newSize)
            {
                this.Free();
                this.BufferSize = newSize;
                this.AllocHandle();
            }
        }

        #endregion

        #region InjectionCounter Structure

        /// <summary>
        /// Success and error tallies for objects, tables and rows for the current run;
        /// ClearStructures replaces it with a fresh zeroed instance.
        /// </summary>
        private class InjectionCounter
        {
            public uint ObjectsCount;
            public uint TablesCount;
            public uint RowsCount;

            public uint ObjectsErrorsCount;
            public uint TablesErrorsCount;
            public uint RowsErrorsCount;

            public InjectionCounter()
            {
                ObjectsCount = 0;
                TablesCount = 0;
                RowsCount = 0;

                ObjectsErrorsCount = 0;
                TablesErrorsCount = 0;
                RowsErrorsCount = 0;
            }

            /// <summary>
            /// Summed into the Errors row of the status report and, for successes, into the
            /// progress total passed to SetStatusEx.
            /// </summary>
            public uint TotalErrorsCount
            {
                get { return ObjectsErrorsCount + TablesErrorsCount + RowsErrorsCount; }
            }

            public uint TotalInjectCount
            {
                get { return ObjectsCount + TablesCount + RowsCount; }
            }
        }

        #endregion

        /// <summary>
        /// Source of the injection events, the SqlWrapper that writes to SQL Server and the
        /// notification channel to the UI.
        /// </summary>
        private readonly UGController _controller;

        /// <summary>
        /// Updated by IncreaseInjectionCounter and IncreaseRowsInjectionCounter and read by
        /// ConstructStatus and the final message.
        /// </summary>
        private InjectionCounter _injectionCounter = new InjectionCounter();
        /// <summary>
        /// The caller's list for the current run; StartObjectsInjection sorts it in place.
        /// </summary>
        private List<InjectionNodeStruct> _objectsInjectionList = new List<InjectionNodeStruct>();
        /// <summary>
        /// Nodes already started in this run, appended one by one by the worker thread; callbacks
        /// find their node here, and CheckInjectionEnd checks it for completion.
        /// </summary>
        public List<InjectionNodeStruct> InjectionNodes = new List<InjectionNodeStruct>();

        /// <summary>
        /// Search nodes that were not added to the run themselves; at the end each is unselected if
        /// the node sharing its source finished cleanly.
        /// </summary>
        private List<UGTreeNode> _notAddedSearchesList = new List<UGTreeNode>();
        /// <summary>
        /// Nodes unselected at the end of the run whatever the outcome; may be null.
        /// </summary>
        private List<UGTreeNode> _unselectEmptyNodesList = new List<UGTreeNode>();

        /// <summary>
        /// One entry per SQL Server error number, counting how often that number was seen this run.
        /// </summary>
        private readonly Dictionary<int, InjectionError> _sqlServerErrorsList = new Dictionary<int, InjectionError>();

        /// <summary>
        /// The first two flags mark a creation or a row export as in progress; a cancel that
        /// arrives while either is set is deferred by EndInjection.
        /// </summary>
        bool _createObjectsIsProcessing = false;
        bool _exportRowsIsProcessing = false;
        bool _injectionComplete = false;
        /// <summary>
        /// Set by EndInjection when cancelling mid-step; the worker loop stops at the next node,
        /// and CheckInjectionEnd then finishes the run.
        /// </summary>
        bool _abortInjection = false;

        #region Constructor

        /// <summary>
        /// Subscribes to the controller's creation-script and injection-data events, so those
        /// callbacks come from the controller rather than from this class.
        /// </summary>
        public SqlInjectionController(UGController controller)
        {
            _controller = controller;
            _controller.GotCreationScript += OnGotCreationScript;
            _controller.GotInjectionData += OnGotInjectionData;
        }

        /// <summary>
        /// Prefixes every entry with the class tag so log lines from this controller can be told
        /// apart.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, String.Format("[SqlInjectionController]{0}", text), true);
        }
        #endregion

        #region Start/End Sql Injection

        /// <summary>
        /// Entry point from the UI: stores the three lists, puts the controller into saving mode
        /// and returns at once while a worker thread does the injection.
        /// </summary>
        public void StartSqlInjection(List<InjectionNodeStruct> objectsList, List<UGTreeNode> notAddedSearchesList, List<UGTreeNode> unselectEmptyNodesList)
        {
            // Also cleared in SetStartInjectionStatus via ClearStructures; either way error counts
            // start from zero for each run.
            _sqlServerErrorsList.Clear();

            _objectsInjectionList = objectsList;
            _notAddedSearchesList = notAddedSearchesList;
            _unselectEmptyNodesList = unselectEmptyNodesList;

            // Must run before the thread starts, because it clears InjectionNodes and the counters
            // that the thread begins filling.
            SetStartInjectionStatus();

            // Background thread, so it does not keep the process alive on exit.
            Thread thread = new Thread(StartInjection)
                            {
                                Name = "SqlInjection",
                                IsBackground = true
                            };
            // Apartment state has to be set before Start; calling it afterwards throws.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>
        /// Worker thread body: starts every node, then checks for an immediate end, which covers
        /// runs where no node has anything left pending.
        /// </summary>
        private void StartInjection()
        {
            try
            {
                //start objects injection
                StartObjectsInjection();

                // After the loop every node has been started; if all were marked ended
                // synchronously, or the run was aborted, this ends the run now.
                CheckInjectionEnd();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "StartInjection Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Orders the nodes by type, then walks them: non-original nodes that need a new object go
        /// to CreateObject, while original nodes and tables that a twin already created request
        /// their rows straight away.
        /// </summary>
        private void StartObjectsInjection()
        {
            List<uint> nodesTypesPriority = new List<uint>();
                                
            // Type priority list: a node's position in it sets its sort order, and types missing
            // from the list get index -1.
            nodesTypesPriority.AddRange(new[] 
                                { 
                                262u,
                                263u,
                                260u,
                                257u,
                                259u,
                                261u,
                                258u
                                });
            // A larger priority index sorts earlier, so the last listed type comes first and
            // unlisted types (index -1) come last; for equal types, a node with a smaller Id is
            // placed before the other.
            _objectsInjectionList.Sort((p1, p2) => 
                                       {
                                           if (nodesTypesPriority.IndexOf(p1.SourceNode.NodeInfo.Type).CompareTo(nodesTypesPriority.IndexOf(p2.SourceNode.NodeInfo.Type)) < 0)
                                           {
                                               return 1;
                                           }
                                           else if (nodesTypesPriority.IndexOf(p1.SourceNode.NodeInfo.Type).CompareTo(nodesTypesPriority.IndexOf(p2.SourceNode.NodeInfo.Type)) > 0)
                                           {
                                               return -1;
                                           }
                                           else
                                           {
                                               DataId id1 = p1.SourceNode.NodeId;

                                               if (id1.Id.CompareTo(p2.SourceNode.NodeId.Id) < 0)
                                               {
                                                   return -1;
                                               }

                                               return 0;
                                           }
                                       });

            // Nodes are added to InjectionNodes only as they are reached, so callbacks for later
            // nodes cannot arrive before their entry exists.
            foreach (InjectionNodeStruct node in _objectsInjectionList)
            {
                // Checked before each node, so an abort stops new work but lets replies already
                // requested come back.
                if (_abortInjection)
                {
                    return;
                }

                // Locked because controller callbacks scan the same list from other threads.
                lock (InjectionNodes)
                {
                    InjectionNodes.Add(node);
                }
                // For a non-original table or search, CheckTableIsCreated reuses an object already
                // created by a twin node; otherwise the object is created from the node's own
                // script and data, if any, is requested from CreateObject.
                if (!node.IsOriginal)
                {
                    if(!IsTableOrSearch(node.SourceNode) || !CheckTableIsCreated(node))
                    {
                        CreateObject(node, node.SourceNode.SqlScript);
                        continue;
                    }
                }

                // New ObjId as the injection id starts a fresh transfer; follow-up requests in
                // OnGotInjectionData reuse the id that comes back with each reply.
                AsyncClient.DataTypes.Full.InjectionData injectionInfo = new AsyncClient.DataTypes.Full.InjectionData(node.SourceNodeObjId, new ObjId(), 
                                                                                                                       node.InjectionBuffer.BufferSize, node.InjectionBuffer.Pointer);
                _controller.GetInjectionData(injectionInfo);
            }

        }

        /// <summary>
        /// Finds another non-original node already started in this run with the same SQL script and
        /// new name whose object exists, and copies its CreatedNode so rows go into the same table.
        /// </summary>
        private bool CheckTableIsCreated(InjectionNodeStruct injectionNode)
        {
            foreach (InjectionNodeStruct node in InjectionNodes)
            {
                // The reference check skips the node itself, and CreatedNode must already be set,
                // so a twin whose creation failed or is still running does not count.
                if (injectionNode!=node && !node.IsOriginal && node.SourceNode.SqlScript == injectionNode.SourceNode.SqlScript
                    && node.ObjectNewName == injectionNode.ObjectNewName && node.CreatedNode!=null)
                {
                    injectionNode.CreatedNode = node.CreatedNode;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Handler for a creation script sent by the controller; it builds the object unless the
        /// run is cancelled, then checks whether the run is finished.
        /// </summary>
        private QueryState OnGotCreationScript(ObjId objId, string script)
        {
            try
            {
                InjectionNodeStruct injectionNode = GetInjectionStructById(objId);

                // Null when the id matches no started node; the end check still runs below.
                if (injectionNode != null && !_controller.CancelInjectionFlag)
                {
                    CreateObject(injectionNode, script);
                }

                // Runs even when nothing was created, so a cancel that arrives with this reply can
                // still finish the run.
                CheckInjectionEnd();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "OnGotParams Error: " + e.Message + " " + e.StackTrace);
            }
            // Process is returned even when an exception was caught; the error is only logged.
            return QueryState.Process;
        }

        /// <summary>
        /// Creates one object in the destination, adds it to the destination tree, updates counters
        /// and status, then either requests the table's rows or marks the node ended.
        /// </summary>
        private void CreateObject(InjectionNodeStruct injectionNode, string script)
        {
            bool error = false;
            NodeInfo createdNode = null;

            // Searches count as tables here: they are created as type 257 by GetType and get their
            // rows exported like a table.
            bool isTable = UGTree.NodeIsTable(injectionNode.SourceNode) || UGTree.NodeIsSearch(injectionNode.SourceNode);

            // Held for the duration of the SqlWrapper call and the tree and status updates, so
            // CheckInjectionEnd and EndInjection treat the run as busy.
            _createObjectsIsProcessing = true;

            try
            {
                // Creates the object under the destination node's ObjId using the given script and
                // new name.
                createdNode = _controller.SqlWrapper.CreateObject(injectionNode.DestinationNode.NodeInfo.Description.obj_id, GetType(injectionNode.SourceNode),
                                                                  script, injectionNode.ObjectNewName);
            }
            catch (SQLServerInjectionException e)
            {
                Log(LogType.Error, "CreateObject SQLServerInjectionException: " + e.Message + " " + e.StackTrace);
                AddSqlServerErrorMessage(e);
            }
            catch (Exception e)
            {
                Log(LogType.Error, "Injection script error: " + e.Message + " " + e.StackTrace);
                error = true;
            }

            // A SQL Server exception leaves createdNode null, so it is still counted as an error
            // here even though the catch above did not set the flag.
            if (createdNode == null)
            {
                error = true;
            }
            else
            {
                //add to destination tree
                injectionNode.CreatedNode = createdNode;
                AddNodeToDestinationTree(createdNode);
            }

            //refresh counter
            IncreaseInjectionCounter(error, isTable);
            // Status is refreshed after every object, whether created or not.
            ConstructStatus();

            // Cleared before the row request, so the busy flag covers only creation, not the later
            // transfer.
            _createObjectsIsProcessing = false;

            //make injection
            if (isTable && !injectionNode.SchemeOnly && !error && !_controller.CancelInjectionFlag)
            {
                // Starts the row transfer with a fresh injection id; the node is only marked ended
                // when the last chunk arrives in OnGotInjectionData.
                AsyncClient.DataTypes.Full.InjectionData injectionInfo = new AsyncClient.DataTypes.Full.InjectionData(injectionNode.SourceNodeObjId, new ObjId(),
                                                                                                                       injectionNode.InjectionBuffer.BufferSize, injectionNode.InjectionBuffer.Pointer);

                _controller.GetInjectionData(injectionInfo);
            }
            else
            {
                //skip injection
                injectionNode.InjectionEnd = true;
            }

            return;
        }

        /// <summary>
        /// Searches map to 257; every other node uses the type stored in its ObjId.
        /// </summary>
        public static uint GetType(UGTreeNode node)
        {
            return UGTree.NodeIsSearch(node) ? 257u : node.NodeInfo.Description.obj_id.Type;
        }

        /// <summary>
        /// Handler for each chunk of row data: resizes and retries if the buffer was too small,
        /// otherwise exports the rows, updates counts and tree, then requests the next chunk or
        /// marks the node ended.
        /// </summary>
        private QueryState OnGotInjectionData(AsyncClient.DataTypes.Full.InjectionData injectionInfo)
        {
            try
            {
                InjectionNodeStruct injectionNode = GetInjectionStructById(injectionInfo.Id);

                if (injectionNode != null && !_controller.CancelInjectionFlag)
                {
                    // Nothing is counted or exported for this reply; the same chunk is requested
                    // again under the same injection id into a buffer of injectionInfo.Size bytes.
                    if (injectionInfo.NotEnoughMemory) //not enough memory in local buffer for injection data
                    {
                        Logger.WriteError("injectionInfo NotEnoughMemory!", true);

                        //set new buffer size and pointer before repeat data request
                        injectionNode.InjectionBuffer.ReinitBufferSize(injectionInfo.Size);
                        // Built after the resize so it carries the new size and the new pinned
                        // address.
                        AsyncClient.DataTypes.Full.InjectionData newInjectionInfo = new AsyncClient.DataTypes.Full.InjectionData(injectionInfo.Id, injectionInfo.InjectionId,
                                                                                                                                  injectionNode.InjectionBuffer.BufferSize, injectionNode.InjectionBuffer.Pointer);

                        _controller.GetInjectionData(newInjectionInfo);
                    }
                    else
                    {
                        // Counted before export, so rows that fail to export still widen the gap
                        // that NeedUnselect and the error counter look at.
                        injectionNode.ReceivedItemsCount += injectionInfo.ItemsCount;

                        uint exportRowsCount = 0;

                        // Marks the export as in progress so a cancel arriving now is deferred by
                        // EndInjection.
                        _exportRowsIsProcessing = true;

                        // Stays null if export throws or is skipped, in which case
                        // IncreaseNodeItemsCount does nothing.
                        ObjId lastExportedTableId = null;
                        List<SQLServerInjectionException> injectRowsErrors = new List<SQLServerInjectionException>();

                        // An empty chunk skips the export and counters but still goes on to the
                        // next-chunk decision.
                        if (injectionInfo.ItemsCount > 0)
                        {
                            try
                            {
                                // Original rows go to the destination node using the node's script
                                // and OriginalTableName, and the wrapper reports back which table
                                // it wrote into; other nodes write into the object made by
                                // CreateObject.
                                if (injectionNode.IsOriginal)
                                {
                                    exportRowsCount = _controller.SqlWrapper.ExportRowOriginal(injectionNode.DestinationNode.NodeInfo.Description.obj_id, injectionNode.InjectionBuffer.DataBuffer,
                                                                                               injectionNode.SourceNode.SqlScript, ref lastExportedTableId, ref injectRowsErrors,
                                                                                               injectionNode.OriginalTableName);
                                }
                                else
                                {
                                    // Called on injectionNode.CreatedNode, which CreateObject or
                                    // CheckTableIsCreated set before any rows were requested.
                                    exportRowsCount = _controller.SqlWrapper.ExportRow(injectionNode.CreatedNode.Description.obj_id,
                                                                                       injectionNode.InjectionBuffer.DataBuffer, ref injectRowsErrors);
                                    lastExportedTableId = injectionNode.CreatedNode.Description.obj_id;
                                }
                            }
                            catch (SQLServerInjectionException e)
                            {
                                Log(LogType.Error, "OnGotInjectionData SQLServerInjectionException: " + e.Message + " " + e.StackTrace);
                                AddSqlServerErrorMessage(e);
                            }
                            catch (Exception e)
                            {
                                Log(LogType.Error, "Injecttion rows error: " + e.Message + " " + e.StackTrace);
                            }

                            // Per-row SQL Server errors collected by the wrapper are reported one
                            // by one without stopping the chunk.
                            foreach (SQLServerInjectionException sqlServerException in injectRowsErrors)
                            {
                                Log(LogType.Error, "OnGotInjectionData SQLServerInjectionErrors: " + sqlServerException.Message);
                                AddSqlServerErrorMessage(sqlServerException);
                            }

                            // Example: a chunk of 100 rows with 97 written gives
                            // ReceivedItemsCount 100, ExportedItemsCount 97, RowsCount +97 and
                            // RowsErrorsCount +3.
                            injectionNode.ExportedItemsCount += exportRowsCount;

                            // Updates the destination tree's item count for the table that was
                            // written to.
                            IncreaseNodeItemsCount(lastExportedTableId, exportRowsCount);
                            IncreaseRowsInjectionCounter(injectionInfo.ItemsCount, exportRowsCount);
                            ConstructStatus();
                        }

                        _exportRowsIsProcessing = false;
                        // A cancel here stops further requests, and the node is marked ended even
                        // though rows remain on the source side.
                        if (injectionInfo.HaveNext && !_controller.CancelInjectionFlag)
                        {
                            AsyncClient.DataTypes.Full.InjectionData newInjectionInfo = new AsyncClient.DataTypes.Full.InjectionData(injectionInfo.Id, injectionInfo.InjectionId,
                                                                                                                                      injectionNode.InjectionBuffer.BufferSize, injectionNode.InjectionBuffer.Pointer);
                            _controller.GetInjectionData(newInjectionInfo);
                        }
                        else
                        {
                            injectionNode.InjectionEnd = true;
                        }
                    }
                }

                // Runs after every reply, including resize retries, so the run ends as soon as the
                // last pending node finishes.
                CheckInjectionEnd();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "OnGotInjectionData Error: " + e.Message + " " + e.StackTrace);
            }
            return QueryState.Process;
        }

        /// <summary>
        /// Linear search under the lock; returns the first node whose source ObjId matches, or null
        /// when none does.
        /// </summary>
        private InjectionNodeStruct GetInjectionStructById(ObjId id)
        {
            InjectionNodeStruct node = null;
            lock (InjectionNodes)
            {
                foreach (InjectionNodeStruct n in InjectionNodes)
                {
                    if (n.SourceNodeObjId == id)
                    {
                        node = n;
                        break;
                    }
                }
            }
            return node;
        }

        /// <summary>
        /// Resets this controller and puts the shared controller into saving mode before any node
        /// starts.
        /// </summary>
        private void SetStartInjectionStatus()
        {
            ClearStructures();

            // The cancel flag is cleared here; the callbacks read it to stop issuing new requests.
            _controller.CancelInjectionFlag = false;
            _injectionComplete = false;
            _controller.IsInjection = true;
            _controller.Notify(UGCommand.EnableExportMode, true);
            _controller.Notify(UGCommand.ReInitProgress, null);
            _controller.CurrentState = State.ST_SAVING;
            _controller.Notify(UGCommand.CheckStateInform, null);
                 
            ConstructStatus();
        }

        /// <summary>
        /// Ends the run when an abort was requested, when every started node is marked ended, or
        /// when a cancel is pending and no creation or export is in progress.
        /// </summary>
        private void CheckInjectionEnd()
        {
            // True while a creation or export step is running.
            bool haveNotEndedInjections = (_createObjectsIsProcessing || _exportRowsIsProcessing);
            // True means no started node is still pending; it stays true when InjectionNodes is
            // empty, so a run with no started nodes ends at once.
            bool haveProcessing = true;

            if (InjectionNodes.Count > 0)
            {
                lock (InjectionNodes)
                {
                    foreach (InjectionNodeStruct node in InjectionNodes)
                    {
                        if (node.InjectionEnd == false)
                        {
                            haveProcessing = false;
                            break;
                        }
                    }
                }
            }

            // Called with false, so EndInjection takes its full teardown path unless the run is
            // already complete.
            if (_abortInjection || haveProcessing || (_controller.CancelInjectionFlag && !haveNotEndedInjections))
            {
                EndInjection(false);
                return;
            }
        }

        /// <summary>
        /// Typed as object and cast to bool, so any call must pass a boxed bool or the cast throws.
        /// </summary>
        public void EndInjection(object objCancel)
        {
            bool cancel = (bool)objCancel;

            // Evaluated as (cancel and busy) or already complete: a cancel during a step only
            // records the abort, and a second end request after completion does nothing more.
            if (cancel && (_createObjectsIsProcessing || _exportRowsIsProcessing) || _injectionComplete)
            {
                _abortInjection = cancel;

                // Reconnection stops on each server from the wrapper's list, so a pending retry
                // does not hold up the aborted run.
                foreach (SQLServerManager serverManager in _controller.SqlWrapper.GetServersList(0))
                {
                    serverManager.StopReconnection();
                }

                return;
            }

            // Full teardown: frees each started node's buffer, unselects exported items, reports
            // totals and returns the controller to idle.
            foreach (InjectionNodeStruct node in InjectionNodes)
            {
                // Buffers are unpinned and released once the run is ending, then a collection is
                // forced so the 1 MiB arrays are reclaimed.
                node.InjectionBuffer.DataBuffer = null;
                node.InjectionBuffer.Dispose();
            }
            GC.Collect();

            // Must run before ClearStructures, which empties InjectionNodes that the unselect pass
            // walks.
            UnselectExportedItems();

            _injectionComplete = true;
            _abortInjection = false;

            // The message template takes tables, rows and objects as arguments 0, 1 and 2.
            string msg = ProductManager.ReadResource("App/Strings/SqlStrings/InjectionResultsMessageMask");
            msg = string.Format(msg, _injectionCounter.TablesCount, _injectionCounter.RowsCount, _injectionCounter.ObjectsCount);
            _controller.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Info, msg));

            // Resets the node list, counters and SQL Server error list so the next run starts
            // clean.
            ClearStructures();
            
            _controller.SetStatus(StatusMessagePriority.MP_RECOVER, Resources.UGStatusBar.ReadyText, -1, -1, true,
                                  _controller.InjectionControlOwned);
            
            _controller.CurrentState = State.ST_NONE;
            _controller.Notify(UGCommand.CheckStateInform, null);

            _controller.IsInjection = false;
            _controller.Notify(UGCommand.EnableExportMode, false);
        }

        /// <summary>
        /// Shared by run start and run end.
        /// </summary>
        private void ClearStructures()
        {
            InjectionNodes.Clear();
            _injectionCounter = new InjectionCounter();
            _sqlServerErrorsList.Clear();
        }

        /// <summary>
        /// One object creation adds to exactly one of the four counters, picked by success or
        /// failure and table or not.
        /// </summary>
        private void IncreaseInjectionCounter(bool error, bool isTable)
        {
            if (error)
            {
                if (isTable)
                {
                    _injectionCounter.TablesErrorsCount++;
                }
                else
                {
                    _injectionCounter.ObjectsErrorsCount++;
                }
            }
            else
            {
                if (isTable)
                {
                    _injectionCounter.TablesCount++;
                }
                else
                {
                    _injectionCounter.ObjectsCount++;
                }
            }
        }

        /// <summary>
        /// Failed rows are the difference between received and written; this assumes the wrapper
        /// never reports more rows written than were received.
        /// </summary>
        private void IncreaseRowsInjectionCounter(uint totalRowsCount, uint injectRowsCount)
        {
            _injectionCounter.RowsErrorsCount += totalRowsCount - injectRowsCount;
            _injectionCounter.RowsCount += injectRowsCount;
        }

        /// <summary>
        /// Builds the four report rows (tables, rows, objects, errors) and pushes them with the
        /// success total as progress.
        /// </summary>
        private void ConstructStatus()
        {
            List<ReportRow> reportRows = new List<ReportRow>();

            ReportRow reportRow = new ReportRow();
            reportRow.Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/drsql/Tables");
            reportRow.Number = _injectionCounter.TablesCount;
            reportRows.Add(reportRow);

            reportRow = new ReportRow();
            reportRow.Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/drsql/Rows");
            reportRow.Number = _injectionCounter.RowsCount;
            reportRows.Add(reportRow);

            reportRow = new ReportRow();
            reportRow.Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/drsql/Objects");
            reportRow.Number = _injectionCounter.ObjectsCount;
            reportRows.Add(reportRow);

            reportRow = new ReportRow();
            reportRow.Description = ProductManager.ReadResource("App/Strings/ProgressDialogItems/drsql/Errors");
            reportRow.Number = _injectionCounter.TotalErrorsCount;
            reportRows.Add(reportRow);

            string msg = ProductManager.ReadResource("App/Strings/SqlStrings/ExportingIntoLiveSql");
            // The third argument is the running success total; the two zeros after it are passed
            // unchanged.
            _controller.SetStatusEx(StatusMessagePriority.MP_RECOVER, msg, (int)_injectionCounter.TotalInjectCount, 0,
                                    0, reportRows, true, (int)_controller.InjectionControlOwned);
        }

        /// <summary>
        /// Shows a newly created object under its parent in the destination tree, but only if that
        /// parent is found there.
        /// </summary>
        private void AddNodeToDestinationTree(NodeInfo node)
        {
            try
            {
                //find parent node in destination tree
                UGTreeNode parentNode = (UGTreeNode)_controller.Request(UGCommand.FindNode, node.Description.Parent, ControlOwned.Destination.ToString());

                // If the parent is not shown in the destination tree, nothing is added or
                // recounted.
                if (parentNode != null)
                {
                    //if subnodes asked
                    parentNode.SubnodesCountGot = false;
                    // The parent's subnode count goes up by one through the controller callback,
                    // if one is set.
                    if (_controller.SubCntGot != null)
                    {
                        _controller.SubCntGot(parentNode.NodeInfo.Description.obj_id, parentNode.TotalNodesCount + 1, ControlOwned.Destination.ToString());
                    }

                    // A tree node is built only when the parent's children have already been
                    // loaded; otherwise they are loaded later with the new object.
                    if (parentNode.NodesAsked)
                    {
                        //create node
                        UGTreeNode createNode = new UGTreeNode(node.Name, node)
                                                {
                                                    ImageIndex = node.IconId + UGTree.ImageOffset,
                                                    SelectedImageIndex = node.IconId + UGTree.ImageOffset
                                                };

                        //add created node to Destination UGTree
                        LordaRio.UI.InjectionNodeStruct injectionNode = new LordaRio.UI.InjectionNodeStruct
                                                            {
                                                                SourceNode = parentNode,
                                                                CreatedNode = createNode,
                                                            };


                        // Cleared before the add command so the new node is not created as a
                        // folder.
                        UGTreeControl.CreateFolderFromTree = false;
                        _controller.Notify(UGCommand.AddNodeInTreeRoot, injectionNode, ControlOwned.Destination.ToString());

                        // For count-only items a negative ObjectsCount is reported as 0.
                        if (node.CountType == SubView.ItemsNumberOnly && _controller.ItemsCntGot != null)
                        {
                            _controller.ItemsCntGot(node.Description.obj_id, node.ObjectsCount < 0 ? 0 : node.ObjectsCount,
                                                    ControlOwned.Destination.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "AddNodeToDestinationTree Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Adds newly written rows to the destination table's displayed item count; example: 500
        /// shown plus 97 written reports 597.
        /// </summary>
        private void IncreaseNodeItemsCount(ObjId destinationTableId, uint injectCount)
        {
            try
            {
                // Skips a null table id or zero rows; the count is unsigned, so "<= 0" only
                // matches zero.
                if (destinationTableId == null || injectCount <= 0)
                {
                    return;
                }

                //find destination node
                UGTreeNode destinationNode = (UGTreeNode)_controller.Request(UGCommand.FindNode, destinationTableId, ControlOwned.Destination.ToString());

                if (destinationNode != null)
                {
                    //if count of items asked
                    destinationNode.ItemsCountGot = false;
                    if (_controller.ItemsCntGot != null)
                    {
                        // The sum is cast to int before it is passed to the count callback.
                        _controller.ItemsCntGot(destinationNode.NodeInfo.Description.obj_id, (int)(destinationNode.TotalItemsCount + injectCount), ControlOwned.Destination.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "IncreaseNodeItemsCount Error: " + e.Message + " " + e.StackTrace);
            }
        }

        #endregion

        #region Unselect Exported Items

        /// <summary>
        /// Three passes: started nodes whose rows all exported, skipped searches whose source node
        /// qualifies, then the empty nodes, which are unselected regardless.
        /// </summary>
        private void UnselectExportedItems()
        {
            try
            {
                foreach (InjectionNodeStruct injectionNode in InjectionNodes)
                {
                    if (NeedUnselect(injectionNode))
                    {
                        UnselectItem(injectionNode.SourceNode);
                    }
                }
                
                // These searches have no node of their own, so each uses the started node that
                // shares its source.
                foreach (UGTreeNode searchNode in _notAddedSearchesList)
                {
                    InjectionNodeStruct injectionNode = GetInjectionNodeForNotAddedSearch(searchNode);

                    if (injectionNode!=null && NeedUnselect(injectionNode))
                    {
                        UnselectItem(searchNode);
                    }
                }

                // Null-checked because StartSqlInjection accepts this list unchecked.
                if (_unselectEmptyNodesList != null)
                {
                    foreach (UGTreeNode emptyNode in _unselectEmptyNodesList)
                    {
                        UnselectItem(emptyNode);
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "UnselectExportedItems Error: " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// True only if the node asked for unselecting, its object exists (or it is an original
        /// node), and every received row was written; a node that received 0 rows and wrote 0
        /// passes.
        /// </summary>
        private bool NeedUnselect(InjectionNodeStruct injectionNode)
        {
            if (injectionNode.UnselectSuccessfullyExportedItems &&
               ((!injectionNode.IsOriginal && injectionNode.CreatedNode != null) || injectionNode.IsOriginal) &&
               (injectionNode.ReceivedItemsCount == injectionNode.ExportedItemsCount))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches by the search's SqlSearchSourceNode, returning the first started node with that
        /// NodeInfo.
        /// </summary>
        private InjectionNodeStruct GetInjectionNodeForNotAddedSearch(UGTreeNode searchNode)
        {
            foreach (InjectionNodeStruct node in InjectionNodes)
            {
                if (node.SourceNode.NodeInfo == searchNode.NodeInfo.SqlSearchSourceNode)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Sent to whichever tree owns the injection, as given by InjectionControlOwned.
        /// </summary>
        public void UnselectItem(UGTreeNode node)
        {
            _controller.Notify(UGCommand.UnselectExportedNode, node, _controller.InjectionControlOwned.ToString());
        }
        #endregion

        #region Static methods
        /// <summary>
        /// Same test CreateObject uses to decide whether rows follow the object.
        /// </summary>
        public static bool IsTableOrSearch(UGTreeNode node)
        {
            return UGTree.NodeIsTable(node) || UGTree.NodeIsSearch(node);
        }

        #endregion

        #region Sql Server Errors
        /// <summary>
        /// Records one SQL Server error by number and posts it to the UI; a repeated number bumps
        /// the stored count and sends a message marked Refresh with that count.
        /// </summary>
        private void AddSqlServerErrorMessage(SQLServerInjectionException exception)
        {
            try
            {
                InjectionError injectionError = new InjectionError(exception.Number, exception.Message);

                // The first time a number appears, the new error object is stored and keeps its
                // starting count.
                if (!_sqlServerErrorsList.ContainsKey(exception.Number))
                {
                    _sqlServerErrorsList.Add(exception.Number, injectionError);
                }
                else
                {
                    // The stored entry is incremented and its value copied into the new error
                    // object, so the UI gets the running total for that number.
                    injectionError.Count = ++_sqlServerErrorsList[exception.Number].Count;
                    injectionError.Refresh = true;
                }

                NotificationMessage notificationMessage = new NotificationMessage(NotificationMessage.MessageTypes.Error, exception.Message)
                                                          {
                                                              InjectionError = injectionError
                                                          }; 

                _controller.Notify(UGCommand.AddMessage, notificationMessage);
            }
            catch (Exception e)
            {
                Log(LogType.Error, "AddSqlServerErrorMessage Error: " + e.Message + " " + e.StackTrace);
            }
        }

        #endregion
    }
}
