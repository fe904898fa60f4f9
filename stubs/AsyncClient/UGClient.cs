// Stand-in for the recovery engine's client library (AsyncClient): the asynchronous client of the
// native recovery engine, with a plain stand-in engine inside. It opens one StandInSource XML file
// (see StandIn/StandInSource.cs) and computes every answer from it. Requests are queued and return
// at once; one worker thread per client answers them in order through the owner's callbacks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;

namespace AsyncClient
{
    /// <summary>What a callback answers; the engine ignores it.</summary>
    public enum QueryState
    {
        Default,
        Done,
        Cancel,
        Completed,
        DELEGATION_COMPLETED,
        DontWait,
        NoPlaceToShow,
        NoResult,
        NothingDone,
        Process,
        QS_FINISH,
        QS_OK,
        QsStop,
        RealtimeIndexEnded,
        no_action,
        qsContinue
    }

    /// <summary>The callbacks the client makes, on its worker thread, to the object that owns it.</summary>
    public interface IUGClientOwner
    {
        void OnInitFinished();
        QueryState OnGotTreeRoot(NodeInfo root, string fname);
        QueryState OnGotNodes(List<NodeInfo> nodes);
        QueryState OnGotNode(NodeInfo node);
        QueryState OnGotSubLayer(ObjId obj);
        QueryState OnGotSubCnt(ObjId obj, int count);
        QueryState OnGotItemsCnt(ObjId obj, int count);
        QueryState OnGotItem(ItemInfo item);
        QueryState OnGotItems(ObjId obj);
        QueryState OnReadedItems(ObjId obj);
        QueryState OnReadedItemsPage(ItemPage page);
        QueryState OnGotDataNode(ObjId obj, DataInfo data);
        QueryState OnGotDataItem(ObjId obj, DataInfo data);
        QueryState OnGotItemXmlData(ObjId obj, DataInfo data);
        QueryState OnGotHierarchy(ObjId obj, string fullPath, List<NodeInfo> nodes);
        QueryState OnGotSearchItem(ItemInfo item);
        QueryState OnStartedSearch(Searcher searcher);
        QueryState OnEndedSearch();
        QueryState OnRealtimeIndexEnded(IndexTask task);
        QueryState OnGotHighlightedWords(FindQuery query, HighlightedWords data);
        QueryState OnGotParams(ParamList paramList);
        QueryState OnGotCreationScript(ObjId id, string script);
        QueryState OnGotInjectionData(InjectionData injectionInfo);
        QueryState OnProgressChanged(Progress data);
        QueryState OnProgressExChanged(ProgressEx data);
        QueryState OnGotNotify(Notify data);
        QueryState OnShowFormGot(UserForm form, bool needShow = false, System.Drawing.Icon icon = null);
        QueryState OnRecoverFinished();
        void OnCancelFinished(bool stopParse, bool stopRecover);
    }

    /// <summary>The client of one recovery engine; the stand-in engine reads StandInSource files.</summary>
    public partial class UGClient
    {
        /// <summary>Version of the stand-in engine (never 0, so the licence check always runs).</summary>
        public const int EngineVersion = 1;

        /// <summary>File name of the debug log.</summary>
        public const string DebugLogName = "engine-debug.log";

        private const int IconCount = 16;
        private readonly IUGClientOwner _owner;
        private readonly string _flavour;
        private readonly LinkedList<Action> _jobs = new LinkedList<Action>();
        private readonly HashSet<int> _stoppedIndexes = new HashSet<int>();
        private volatile Thread _worker;
        private volatile bool _connected;
        private volatile bool _cancelParse;
        private volatile bool _cancelRecover;
        private volatile int _debugLevel;
        private string _debugLog;

        /// <summary>Makes a client; no thread and no file is touched until a request comes.</summary>
        /// <param name="owner">Receives the callbacks.</param>
        /// <param name="dllName">The engine library; "olr" in its name means mail stores, "drsql" SQL databases, else mail databases.</param>
        public UGClient(IUGClientOwner owner, string dllName)
        {
            _owner = owner;
            var name = Path.GetFileNameWithoutExtension(dllName ?? "").ToLowerInvariant();
            _flavour = name.Contains("drsql") ? "drsql" : name.Contains("olr") ? "olr" : "esr";
        }

        /// <summary>True from Init until Close.</summary>
        public bool IsConnected => _connected;

        /// <summary>The input read when Init names ":stream:".</summary>
        public Stream InputStream { get; set; }

        #region Synchronous members

        /// <summary>A new list of open-dialog filter pairs for this engine.</summary>
        public List<string> GetFileExtensions()
        {
            switch (_flavour)
            {
                case "olr":
                    return new List<string> { "Outlook data files (*.pst;*.ost)|*.pst;*.ost" };
                case "drsql":
                    return new List<string> { "SQL Server databases (*.mdf)|*.mdf" };
                default:
                    return new List<string> { "Exchange databases (*.edb)|*.edb" };
            }
        }

        public ProductFeatures GetProductFeature() => new ProductFeatures { OpenFile = true, SaveFile = true, SavePartition = false };

        /// <summary>The ids of the engine's icons; node and item icon ids index this list.</summary>
        public List<int> GetIconList() => Enumerable.Range(0, IconCount).ToList();

        /// <summary>Partition saving is off: the table stays as it is.</summary>
        public void GetPartitions(ref TableEx table)
        {
        }

        /// <summary>Kept only: the stand-in lists every item of a node.</summary>
        public void SetFilter(ulong id)
        {
        }

        /// <summary>Level 1 or more makes the engine log each request into its debug log.</summary>
        public void SetDebugLevel(int level)
        {
            _debugLevel = level;
        }

        public void LanguageChanged(ObjId obj)
        {
        }

        /// <summary>The stand-in sends no dialog that waits for an answer.</summary>
        public void SendFormCommand(int cmd, UserForm form)
        {
        }

        /// <summary>Stops the running parse and/or save; OnCancelFinished follows.</summary>
        public void Cancel(bool stopParse, bool stopRecover)
        {
            _cancelParse |= stopParse;
            _cancelRecover |= stopRecover;
            Enqueue(() =>
            {
                _cancelParse = _cancelRecover = false;
                Call(o => o.OnCancelFinished(stopParse, stopRecover));
            }, true);
        }

        /// <summary>Drops the queue, stops the worker and closes the file. Called from non-UI threads.</summary>
        public void Close()
        {
            Thread worker;
            lock (_jobs)
            {
                _jobs.Clear();
                worker = _worker;
                _worker = null;
                _cancelParse = _cancelRecover = true;
                Monitor.PulseAll(_jobs);
            }
            if (worker != null && worker != Thread.CurrentThread)
                worker.Join(5000);
            lock (_jobs)
            {
                _cancelParse = _cancelRecover = false;
                _connected = false;
                ResetFile(null);
            }
        }

        #endregion

        #region Requests

        /// <summary>Opens <c>init.Fname</c> (or <see cref="InputStream"/>) and sends the tree.</summary>
        public void Init(Init init)
        {
            _connected = true;
            _debugLog = string.IsNullOrEmpty(init.WorkDir) ? null : Path.Combine(StandIn.RecoveryWriter.LocalPath(init.WorkDir), DebugLogName);
            var stream = init.Fname == ":stream:" ? InputStream : null;
            Enqueue(() => Open(init, stream), false, "Init " + init.Fname + string.Concat(init.InitParams.Select(p => " -" + p.Key + "=" + p.Value)));
        }

        public void GetSubLayer(ObjId obj) => Request(obj, SubLayer);

        public void GetSubCnt(ObjId obj) => Request(obj, id => Call(o => o.OnGotSubCnt(id, FindNode(id)?.Nodes.Count ?? 0)));

        public void GetItemsCnt(ObjId obj) => Request(obj, id => Call(o => o.OnGotItemsCnt(id, ItemsOf(id).Count)));

        public void GetItems(ObjId obj) => Request(obj, AllItems);

        public void GetItemsFirstPage(ObjId obj) => Request(obj, id => Page(id, (current, count) => 1));

        public void GetItemsNextPage(ObjId obj) => Request(obj, id => Page(id, (current, count) => current + 1));

        public void GetItemsPrevPage(ObjId obj) => Request(obj, id => Page(id, (current, count) => current - 1));

        public void GetItemsLastPage(ObjId obj) => Request(obj, id => Page(id, (current, count) => count));

        public void GetDataNode(ObjId obj) => Request(obj, id => Call(o => o.OnGotDataNode(id, NodeData(id))));

        public void GetDataItem(ObjId obj) => Request(obj, id => Call(o => o.OnGotDataItem(id, ItemData(id))));

        public void GetItemXMLData(ObjId obj) => Request(obj, ItemXml);

        public void GetHierarchy(ObjId obj) => Request(obj, Hierarchy);

        public void GetSearchItem(ObjId obj) => Request(obj, SearchItem);

        public void GetCreationScript(ObjId obj) => Request(obj, id => Call(o => o.OnGotCreationScript(id, Script(id))));

        public void GetHighlightedWords(FindQuery query)
        {
            var copy = (FindQuery)query.Clone();
            Enqueue(() => Highlight(copy));
        }

        /// <summary>
        /// Indexes the scope of a search (the stand-in needs no index) and reports its end; level 0
        /// stops the search's index that still waits in the queue and reports the stop first.
        /// </summary>
        public void StartRealtimeIndex(IndexTask task)
        {
            var ended = new IndexTask { Id = task.Id.Select(i => i.CreateCopy()).ToList(), IndexLevel = task.IndexLevel == 0 ? 0 : 1, SearchId = task.SearchId };
            lock (_jobs)
            {
                if (task.IndexLevel == 0)
                    _stoppedIndexes.Add(task.SearchId);
                else
                    _stoppedIndexes.Remove(task.SearchId);
            }
            if (task.IndexLevel == 0)
            {
                Enqueue(() => Call(o => o.OnRealtimeIndexEnded(ended)), true);
                return;
            }
            Enqueue(() =>
            {
                lock (_jobs)
                {
                    if (_stoppedIndexes.Remove(task.SearchId))
                        return;
                }
                Call(o => o.OnRealtimeIndexEnded(ended));
            });
        }

        public void StartSearch() => Enqueue(() => Call(o => o.OnStartedSearch(new Searcher(this))));

        public void EndSearch() => Enqueue(() => Call(o => o.OnEndedSearch()));

        /// <summary>Answers "Version", "keys&lt;table id&gt;" and "switchlist".</summary>
        public void GetParams(ParamList paramList)
        {
            var copy = new ParamList { Params = paramList.Params.Select(p => new InitParam { Key = p.Key, Value = p.Value }).ToList() };
            Enqueue(() => Params(copy));
        }

        public void StartSqlSearch(SqlSearchRequest search) => Enqueue(() => SqlSearch(search));

        public void GetInjectionData(InjectionData data) => Enqueue(() => Injection(data));

        /// <summary>
        /// Saves the selected nodes and items into <c>recover.Fname</c>, with progress, then
        /// OnRecoverFinished. The last <c>Additional</c> value is the encoding: 1 ANSI, else Unicode.
        /// </summary>
        public void Recover(Recover recover)
        {
            var items = recover.Items.Select(i => i.CreateCopy()).ToList();
            var excluded = (recover.ExcludeItems ?? new List<ObjId>()).Select(i => i.CreateCopy()).ToList();
            var folder = recover.Fname;
            var ansi = recover.Additional?.LastOrDefault() == 1;
            Enqueue(() => Save(folder, items, excluded, ansi));
        }

        #endregion

        #region Worker

        private void Request(ObjId obj, Action<ObjId> answer, [CallerMemberName] string request = null)
        {
            var id = obj.CreateCopy();
            Enqueue(() => answer(id), false, request + " " + id.Id);
        }

        /// <summary>Appends a line to the debug log (in the working folder of the open) while the debug level is on.</summary>
        private void Debug(string text)
        {
            var log = _debugLog;
            if (_debugLevel <= 0 || log == null)
                return;
            try
            {
                lock (_jobs)
                    File.AppendAllText(log, DateTime.Now.ToString("s") + " " + text + "\n");
            }
            catch (IOException)
            {
            }
        }

        private void Enqueue(Action job, bool first = false, [CallerMemberName] string request = null)
        {
            Debug(request);
            lock (_jobs)
            {
                if (first)
                    _jobs.AddFirst(job);
                else
                    _jobs.AddLast(job);
                if (_worker == null)
                {
                    _worker = new Thread(Work) { IsBackground = true, Name = "UGClient" };
                    _worker.Start();
                }
                Monitor.PulseAll(_jobs);
            }
        }

        private void Work()
        {
            while (true)
            {
                Action job;
                lock (_jobs)
                {
                    while (_worker == Thread.CurrentThread && _jobs.Count == 0)
                        Monitor.Wait(_jobs);
                    if (_worker != Thread.CurrentThread)
                        return;
                    job = _jobs.First.Value;
                    _jobs.RemoveFirst();
                }
                try
                {
                    job();
                }
                catch (Exception e)
                {
                    Trace.WriteLine("[UGClient] " + e);
                }
            }
        }

        /// <summary>Makes one callback; a client closed meanwhile makes none, and a failing handler does not stop the job.</summary>
        private void Call(Action<IUGClientOwner> callback)
        {
            if (_worker != Thread.CurrentThread)
                return;
            try
            {
                callback(_owner);
            }
            catch (Exception e)
            {
                Trace.WriteLine("[UGClient] callback: " + e);
            }
        }

        private void Notify(NotifyCode code, string description = "")
        {
            Debug("Notify " + code + " " + description);
            Call(o => o.OnGotNotify(new Notify { Code = code, Description = description }));
        }

        #endregion
    }
}
