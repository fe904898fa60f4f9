// Stand-in for the console recovery engine's managed wrapper (ORDllWrapper). It recovers a
// StandInSource file (see stubs/AsyncClient/StandIn) into the output folder with the same reader
// and writer as the client stand-in's Recover: one .eml per message or one .sql per table, and
// recovery-report.txt; an output file path (.pst/.ost) gets one mbox file or one SQL script.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AsyncClient;
using AsyncClient.StandIn;

namespace ORDllWrapper
{
    /// <summary>Makes the wrapper of a product.</summary>
    public class WrapperFactory
    {
        /// <summary>The wrapper of a product; the stand-in engine serves every product.</summary>
        public ORWrapperBase GetWrapper(string productHandle) => new ORWrapper();
    }

    /// <summary>A command-line switch handed to the engine.</summary>
    public struct ParamInfo
    {
        public string key;
        public string value;
    }

    /// <summary>The wrapper of the console recovery engine.</summary>
    public class ORWrapperBase
    {
        private static readonly string[] StoreExtensions = { ".pst", ".ost" };
        private Action<string, int> _log = (text, id) => { };
        private Action<int, int> _progress = (percent, id) => { };
        private Action<int> _ends = result => { };
        private Action<string> _wrapperLog = text => { };
        private ORWrapper.RecoveryResults _results;

        /// <summary>Set from another thread to stop a running recovery (it then returns -1000).</summary>
        public bool BreakFlag { get; set; }

        /// <summary>The engine version; never 0, so the licence check always runs.</summary>
        public int GetDllVersion() => UGClient.EngineVersion;

        /// <summary>Keeps the callbacks for the next recoveries; makes none itself.</summary>
        public void InitWrapper(string handle, int productCode, int productNumber, Action<string, int> log, Action<string, int> label,
                                Action<int, int> progress, Action<int> ends, Action<string> wrapperLog, string logPath)
        {
            _log = log;
            _progress = progress;
            _ends = ends;
            _wrapperLog = wrapperLog;
        }

        public void DeInitWrapper()
        {
        }

        public void SetLogPath(string path)
        {
        }

        public void SetProductSid(string handle)
        {
        }

        /// <summary>Accepts every switch: 0.</summary>
        public int CheckCommandLineParams(ref uint flags, ParamInfo[] parameters, int count) => 0;

        /// <summary>No protection log is written: "".</summary>
        public string GetProtectionLogPath() => "";

        /// <summary>The counts of the last recovery.</summary>
        public void GetRecoveryReport(ref ORWrapper.RecoveryResults results)
        {
            results = _results ?? new ORWrapper.RecoveryResults();
        }

        /// <summary>
        /// Recovers <paramref name="input"/> into the folder <paramref name="output"/> (or into the
        /// file, for a .pst/.ost path). Returns 0, or a code that <see cref="ORRetCodeAnalyzer"/> explains.
        /// </summary>
        public int RunRecover(string input, string output, string tempDir, int fileIndex, bool ansi)
        {
            BreakFlag = false;
            _results = null;
            var result = Recover(RecoveryWriter.LocalPath(input), RecoveryWriter.LocalPath(output), fileIndex);
            _wrapperLog("RunRecover " + input + " -> " + output + ": " + result);
            _ends(result);
            return result;
        }

        private int Recover(string input, string output, int fileIndex)
        {
            StandInSource source;
            _log("Pass 1: reading " + Path.GetFileName(input), fileIndex);
            try
            {
                source = StandInSource.Load(input);
            }
            catch (InvalidDataException e)
            {
                _wrapperLog("Cannot read " + input + ": " + e.Message);
                return ORRetCodeAnalyzer.InputError;
            }
            _log("done", fileIndex);
            var nodes = source.Root.Subtree().ToList();
            var items = nodes.SelectMany(n => n.Items).ToList();
            if (items.Count == 0)
                return ORRetCodeAnalyzer.NdrCode;

            _log("Pass 2: writing the recovered data", fileIndex);
            var writer = new RecoveryWriter(source) { IsCancelled = () => BreakFlag, Progress = (percent, action) => _progress(percent, fileIndex) };
            try
            {
                if (!Directory.Exists(output) && StoreExtensions.Contains(Path.GetExtension(output).ToLowerInvariant()))
                    writer.WriteFile(output, nodes, items);
                else
                    writer.WriteFolder(output, nodes, items);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                _wrapperLog("Cannot write " + output + ": " + e.Message);
                return ORRetCodeAnalyzer.OutputError;
            }
            if (writer.Cancelled)
                return ORRetCodeAnalyzer.Broken;
            _log("done", fileIndex);

            var counts = new List<KeyValuePair<string, int>> { new KeyValuePair<string, int>("Bytes read", (int)Math.Min(int.MaxValue, new FileInfo(input).Length)) };
            counts.AddRange(writer.Counts);
            _results = new ORWrapper.RecoveryResults
            {
                ArrNames = counts.Select(c => c.Key).ToArray(),
                ArrDesc = counts.Select(c => c.Key).ToArray(),
                ArrValues = counts.Select(c => c.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray(),
                ArrRating = new[] { "3" }
            };
            return 0;
        }
    }

    /// <summary>The wrapper of the console recovery engine, with its report type.</summary>
    public class ORWrapper : ORWrapperBase
    {
        /// <summary>The report of a recovery: names, descriptions and values of its counts, and its rating ("3" good).</summary>
        public class RecoveryResults
        {
            public string[] ArrNames;
            public string[] ArrDesc;
            public string[] ArrValues;
            public string[] ArrRating;
        }
    }
}
