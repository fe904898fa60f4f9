/*
 * Runs the command-line recovery mode. It checks the licence, turns the arguments into flags,
 * paths and a list of input files, then recovers each file through the wrapper and writes console
 * output, hashes and plain, XML or HTML reports. DetectRunParams picks the main mode. For a
 * console run it calls CheckCmdParams, which runs PrepareParams for the source and destination and
 * then ProcessParams for the switches. StartRecover then calls TryToRecover once, or once per
 * inline list command, and TryToRecover loops TryToRecoverFile over FilePaths. During recovery the
 * wrapper calls WriteConsoleLog back, and that fills _reportTxt and the HTML report documents,
 * which the report writers and CreateSingleReport later save as files; the exit code comes from
 * outcome flags set as each file finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using LordaRio.Protection;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using Microsoft.API;
using orui_classic.src.WELVATOR;
using ORDllWrapper;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using Logger = LordaRio.ServiceClasses.Logger;
using NativeFileAccess = ZetaLongPaths.Native.FileAccess;
using NativeFileShare = ZetaLongPaths.Native.FileShare;

namespace LordaRio.UI
{
    /// <summary>
    /// One instance holds a whole console session. The parsed switches, the file list, the report
    /// buffers and the statistics all live in its fields, and the parsing, recovery and reporting
    /// methods below share them.
    /// </summary>
    internal class ConsoleRecoverer : ORRecoverer
    {


        /// <summary>
        /// The constructor fills this with a copy of the process arguments. Arguments[0] is the
        /// source token, and StartRecover overwrites it with each inline list command before
        /// parsing again.
        /// </summary>
        protected string[] Arguments = null;
        /// <summary>
        /// Main window handle of the parent process, set by InitConsole. While it stays zero,
        /// TryToRecover and ShowHelp use a "press any key" prompt instead of posting a key to the
        /// parent window.
        /// </summary>
        public static IntPtr ConsoleHandle = IntPtr.Zero;
        /// <summary>
        /// Set to true only at the end of InitConsole, after the control handler has been
        /// registered.
        /// </summary>
        public static bool ConsoleInited = false;

        /// <summary>
        /// Public switch names. Most tests in ProcessParams lower-case the argument and use
        /// StartsWith, so a value can follow after one separator character, for example
        /// "/report=xml".
        /// </summary>
        public static readonly string ListParam = "/list";
        public static readonly string SParam = "/s";
        public static readonly string SflatParam = "/sflat";
        public static readonly string LogParam = "/log";
        public static readonly string PreParam = "/pre";
        public static readonly string PostParam = "/post";
        public static readonly string ReportParam = "/report";
        public static readonly string HashParam = "/hash";
        public static readonly string DataFormatParam = "/df";
        public static readonly string CaseInfo = "/caseinfo";
        public static readonly string ForceTimeout = "/forcetimeout";
        public static readonly string SingleReport = "/singlereport";
        public static readonly string ReadOnly = "/readonly";
        public static readonly string OutEncoding = "/encoding";

        /// <summary>
        /// Private switch names. /demo is the only switch compared exactly, without lower-casing,
        /// and /c is compared after lower-casing but without StartsWith.
        /// </summary>
        private const string CommonDirParam = "/c";
        private const string FiParam = "/fi";
        private const string TdParam = "/temp";
        private const string DemoParam = "/demo";
        private const string PwdParam = "/pwd";
        private const string FnParam = "/fn";
        private const string DnParam = "/dn";
        private const string ReplaceParam = "/replace";
        /// <summary>
        /// Set by CheckConsoleLicense when the serial check does not return Ok.
        /// </summary>
        public bool KeyError = false;
        public bool EsrRecoverer = false;
        /// <summary>
        /// Set when ProcessSfParam had to change or add the output extension. WriteStartMessages
        /// prints a warning for it before recovery starts.
        /// </summary>
        private bool _notSupportedExtensionSet = false;
        /// <summary>
        /// The unrecognised argument that made ProcessParams return BadParametr. ShowError quotes
        /// it in its message.
        /// </summary>
        protected string ErrorParameter = "";

        /// <summary>
        /// Name part of the source argument, after the last backslash. It is "" for a whole folder
        /// or a single file, and GetFilesFromMask reads it.
        /// </summary>
        private string _fileMask = null;
        /// <summary>
        /// The destination folder, or the output file when SingleFile is set. For a list source
        /// with no destination, TryToRecoverFile replaces it with each file's folder.
        /// </summary>
        protected string OutputPath = null;
        /// <summary>
        /// Folder part of the source argument, up to and including the last backslash, or "" when
        /// the argument has none. GetOutputPath uses its length to mirror subfolders under /s.
        /// </summary>
        public string FileRoot = "";
        /// <summary>
        /// Localised pass-end word. WriteConsoleLog appends a message equal to it to the previous
        /// line instead of starting a new one.
        /// </summary>
        private string _reportTableRecoveryPassEnd = "done";
        /// <summary>
        /// Reset to false for each file. WriteConsoleLog uses it to print one blank line before the
        /// first resource message of that file.
        /// </summary>
        private bool _needInsertLine = false;
        /// <summary>
        /// Bit flags for the switches accepted so far. The Is... properties below read it.
        /// </summary>
        protected CmdArgs CmdFlags = 0x0;
        /// <summary>
        /// The password text after "/pwd" and its separator. It reaches the wrapper only through
        /// ParamInfosList.
        /// </summary>
        private string _pass = "";
        /// <summary>
        /// Full log file path built by ProcessLogParam. It is meaningful only when the LogPath flag
        /// is set.
        /// </summary>
        private string _logPath = "";
        /// <summary>
        /// Output extension without its dot, stored by ProcessSfParam when the given extension is
        /// allowed. CheckUnsupportedParams warns when a product's resource does not list it.
        /// </summary>
        private string _outputFormat = "";
        /// <summary>
        /// Folder given with /temp. While it is empty, each file gets a fresh temp path from
        /// CreateTempPath, and the hash helpers copy locked files there.
        /// </summary>
        private string _tempPath = "";
        /// <summary>
        /// Licence set by CheckConsoleLicense, or forced to Service in custom licence mode by
        /// DetectRunParams.
        /// </summary>
        private LicenseVersion _license;
        /// <summary>
        /// Copy of License taken in TryToRecover. CheckReloadWrapper compares it with _license and
        /// passes it to ReloadWrapper.
        /// </summary>
        private LicenseVersion _recoverLicense;
        /// <summary>
        /// Kinds of the source and destination arguments as set by GetCommandType, or List when the
        /// source is a /list argument.
        /// </summary>
        protected CommandType SourceType;
        protected CommandType DestinationType;
        /// <summary>
        /// 0 for an inline "/list={...}" command list, 1 for a list file that names one path per
        /// line.
        /// </summary>
        protected byte ListType = 0x0;
        /// <summary>
        /// Set for a list source without a destination, so that each file is recovered into its own
        /// folder.
        /// </summary>
        protected bool NeedRefreshOutputPath = false;
        /// <summary>
        /// Default text, replaced from resources by InitializeStrings before any recovery runs.
        /// </summary>
        private string _outputPathTooLongText = "Length of the output path for file is more than 260 symbols total. Recovery is impossible until the file is renamed/moved so that the output path length is less than 260 symbols.";
        /// <summary>
        /// Outcome flags collected across all files of the run, including every inline list
        /// command. TryToRecover turns them into the exit code at the end.
        /// </summary>
        private bool _noErrorResultIs = false;
        private bool _errorResultIs = false;
        private bool _ndrResultIs = false;
        public static HandlerRoutine handlerRoutine = null;
        /// <summary>
        /// Format text with one slot for the product name. It is printed when /c is given and the
        /// product has no file-output resource.
        /// </summary>
        private string _commonDirNotSupportedWarning = "WARNING: {0} doesn't support recovery into common directory. Each file will be recovered into separate directory.";
        /// <summary>
        /// Starts empty. GetFilesFromFile loads the header text on the first missing file and then
        /// appends each missing path on its own tab-indented line.
        /// </summary>
        private string _fileNotFoundWarningMessage = "";
        private string _doneString = "done";
        /// <summary>
        /// Printed by ProcessParams in front of the product name on every parsing pass.
        /// </summary>
        private string _welcomeText = "Welcome to ";
        private string _recoveringText = "Recovering ";
        private string _recoveredToText = "Recovered To ";
        private int _recoveredThreadResult = 0;
        /// <summary>
        /// Prompt shown by TryToRecover when KeepConsoleAfterFinish is set and no parent window
        /// handle was found.
        /// </summary>
        public string PressAnyKeyText = "Press any key to quit...";
        private string _sourceDirText = "Source directory: ";
        private string _destinationText = "Destination: ";
        /// <summary>
        /// Input files to recover, filled during parsing by GetCommandType, GetFilesFromFile or
        /// GetFilesFromMask. StartRecover clears it before each inline list command.
        /// </summary>
        protected List<string> FilePaths = new List<string>();

        /// <summary>
        /// Inline commands taken from UGStartup.ListParamList, each a full source argument.
        /// StartRecover replays them in order.
        /// </summary>
        private readonly List<string> _commandList = new List<string>();
        /// <summary>
        /// Every file handed to recovery by this instance, added in TryToRecoverFile once its
        /// product is known.
        /// </summary>
        private readonly List<FileToRecover> _filesToRecover = new List<FileToRecover>();
        /// <summary>
        /// Handle of the cmd window hidden by HideProcessWindow, kept so that the same window can
        /// be restored later.
        /// </summary>
        private IntPtr _parentWindowHandle = (IntPtr)0;
        /// <summary>
        /// True only when both the source and the destination are files. ProcessSfParam then checks
        /// the output name, and /s, /sflat and /c are treated differently.
        /// </summary>
        protected bool SingleFile = false;

        /// <summary>
        /// Accepted switches in the order they were read, each as a key and value pair.
        /// TryToRecoverFile passes them to Wrapper.CheckCommandLineParams and builds one flag bit
        /// per entry.
        /// </summary>
        protected List<ParamInfo> ParamInfosList = new List<ParamInfo>();


        /// <summary>
        /// Value of /fi. DetectFileRecoveryProduct receives it to steer which product handles each
        /// file.
        /// </summary>
        private string _inputFormat = "";
        /// <summary>
        /// Executable and argument tokens for /pre and /post as chosen by ParsePrePostParams.
        /// StartPrePost runs a command only when its path is not "".
        /// </summary>
        private string _prePath = "";
        private string _postPath = "";
        private List<string> _preTypes = new List<string>();
        private List<string> _postTypes = new List<string>();

        /// <summary>
        /// Words that ask for help when they are the only argument. Array.IndexOf compares them
        /// exactly, so matching is case-sensitive.
        /// </summary>
        protected string[] HelpParams = new [] { "?", "help", "/?", "/help", "-?", "-help", "h", "-h", "/h" };

        /// <summary>
        /// Section titles, used as defaults until InitStrings reloads them. The plain and XML
        /// builders find sections by comparing ReportId with these exact strings.
        /// </summary>
        private string _reportTableFileSectionName = "File";
        private string _reportTableLocationOfLogFiles = "Location of Log Files";
        private string _reportTableResultLocationSectionName = "Location of Recovery Results";
        private string _reportTableAnalysisSectionName = "Data Analysis Results";
        private string _reportTableAssociatedFileSectionName = "Associated Files";
        private string _reportTableFileRecoveryTime = "File recovery time";
        private string _reportTableRecoveryFinished = "Recovery finished";
        private string _launchExecText = "Launch Database Creation Utility";
        private string _reportTableRecoverabilitySectionName = "Recoverability Assessment";
        /// <summary>
        /// Rating texts. WriteEndFileInfo picks one from the first rating value the wrapper
        /// returns.
        /// </summary>
        private string _ratingNotSupported = "Rating not supported or could not be detected";
        private string _ratingGood = "Good (3 out of 3). The data parameters show it is a good candidate for successful recovery.";
        private string _ratingAverage = "Average (2 out of 3). The data parameters show there are chances of successful recovery, data integrity is partly lost.";
        private string _ratingLow = "Low (1 out of 3). The data parameters show there is low possibility successful recovery, data is severely corrupted.";
        /// <summary>
        /// Link target of the purchase row that WriteEndFileInfo adds when the DLL reports no
        /// licence.
        /// </summary>
        private string _orderUrl = "";
        private string _purchaseProduct = "Purchase full Version of";
        private string _reportTableRecoverySectionName = "Recovery in Progress";
        /// <summary>
        /// Inline styles for the HTML separator and page blocks, loaded from resources by
        /// InitStrings.
        /// </summary>
        private string _reportFooterSeparatorStyle = "width=100% color=#E0E0E0";
        private string _reportPageClassStyle = "margin: 18px;";
        /// <summary>
        /// Footer disclaimer. InitStrings fills its {0} slot with the upper-cased company name. Its
        /// text also acts as a marker: CreatePlainReport inserts hashes in front of it and cuts the
        /// combined text at it.
        /// </summary>
        private string _recoveryFooterRemark = "LIABILITY DISCLAIMER: STATEMENTS IN THIS REPORT REFLECT THE ASSESSMENT OF PRESENTED DATA BY AUTOMATED TOOLS USING STATISTICAL METHODS. " +
                                        "ACTUAL RECOVERABILITY, AMOUNT OF RECOVERED DATA AND ITS USABILITY FOR A PARTICULAR PURPOSE ARE NOT GUARANTEED. " +
                                        "{0} DOES NOT WARRANT OR ASSUME ANY LEGAL LIABILITY OR RESPONSIBILITY FOR THE ACCURACY, COMPLETENESS, OR USEFULNESS OF THIS REPORT AND/OR PRODUCTS REFERRED HEREIN.";
        private string _reportFooterEndReport = "End of Report";
        /// <summary>
        /// Heading for hash output, used on the console, in the plain report and as the HTML
        /// section title.
        /// </summary>
        private string _recoveryHashes = "Recovery Hashes:";

        /// <summary>
        /// Labels for the run statistics that the WriteRecover...Statistic methods add to the
        /// combined report.
        /// </summary>
        private string _statisticInformationStr = "Statistic information:";
        private string _numberOfRecoverableFiles = "Number of files to recover: ";
        private string _averageNumberOfRecoveredFiles = "Average number of recovered files: ";
        private string _totalNumberOfRecoveredFiles = "Total number of recovered files: ";
        private string _numberOfSuccessfulRecoveryResults = "Number of successful recovery results: ";
        private string _numberOfErrorsDuringRecovery = "Number of errors during recovery: ";
        private string _numberOfNdrResults = "Number of NDR results: ";
        private string _averageRecoveryTime = "Average recovery time: ";
        private string _totalRecoveryTimeStr = "Total recovery time: ";
        private string _averageInputDataSize = "Average input data size: ";
        private string _totalInputDataSize = "Total input data size: ";
        private string _averageOutputDataSize = "Average output data size: ";
        private string _totalOutputDataSize = "Total output data size: ";

        /// <summary>
        /// Placeholder names accepted inside /pre and /post arguments. StartPrePost compares them
        /// after stripping the surrounding percent signs.
        /// </summary>
        public static readonly string PrePostSourceFile = "sourcefile";
        public static readonly string PrePostOutputPath = "outputpath";
        public static readonly string PrePostLogPath = "logpath";
        public static readonly string PrePostTempPath = "temppath";

        /// <summary>
        /// Hash strings for one file. Only the fields of the selected algorithms are set; the
        /// others stay null.
        /// </summary>
        public struct Hash
        {
            public string File;
            public string HashMd5;
            public string HashSha1;
            public string HashCrc32;
        }

        /// <summary>
        /// One report section. ReportId is its title, "" for the header, and ReportText holds its
        /// lines. The list is shared by reference, so an entry already in _reportTxt sees later
        /// changes to the same list.
        /// </summary>
        public struct ReportStruct
        {
            public string ReportId;
            public List<string> ReportText;
        }

        /// <summary>
        /// Figures for one file, recorded by AddStatistic and summed by CalculateStatistic.
        /// </summary>
        private struct Statistic
        {
            public TimeSpan RecoveryTime;
            public long InFileSize;
            public long OutFileSize;
            public int OutFileCount;
        }

        /// <summary>
        /// One entry per recovered file since the last ClearReportStatistics. Its count is the
        /// divisor for every average.
        /// </summary>
        private List<Statistic> _statisticInformation = new List<Statistic>();

        /// <summary>
        /// Formats named by /report. An empty list means plain only.
        /// </summary>
        private readonly List<string> _reportTypes = new List<string>();
        /// <summary>
        /// Algorithms named by /hash. An empty list means MD5 only.
        /// </summary>
        private readonly List<string> _hashTypes = new List<string>();

        /// <summary>
        /// Format names matched by substring in ProcessReportParam. ReportHtml is also the tag name
        /// that WriteReportToDisk looks up.
        /// </summary>
        private const string ReportPlain = "plain";
        private const string ReportXml = "xml";
        private const string ReportHtml = "html";

        /// <summary>
        /// Hashes of the result files and the log files for the current file. CalculateHashes
        /// clears both at its start.
        /// </summary>
        private readonly List<Hash> _resultHash = new List<Hash>();
        private readonly List<Hash> _logHash = new List<Hash>();
        /// <summary>
        /// Algorithm names matched by substring in ProcessHashParam.
        /// </summary>
        private const string HashMd5 = "md5";
        private const string HashSha1 = "sha1";
        private const string HashCrc32 = "crc32";
        /// <summary>
        /// Hashes of the current source file, written by CalculateHashes for each file.
        /// </summary>
        private Hash _sourceHash = new Hash();

        /// <summary>
        /// Seconds RunRecover waits before it asks the wrapper to stop. 0 means no limit.
        /// </summary>
        private int _forceTimeout = 0;

        /// <summary>
        /// Path of the /caseinfo file. Its text is added to every report of every file.
        /// </summary>
        private string _caseInfo = "";
        /// <summary>
        /// Folder for combined reports. Once set it always ends in a backslash.
        /// </summary>
        private string _singleReportPath = "";
        /// <summary>
        /// Set by /singlereport. It turns on the combined report across all files of the run.
        /// </summary>
        private bool _isSingleReport = false;
        /// <summary>
        /// Combined plain and XML text, built up file by file and written out by
        /// CreateSingleReport.
        /// </summary>
        private string _singleReportPlainText = "";
        private string _singleReportXmlText = "";
        /// <summary>
        /// Base name of combined reports. {0} receives the start time formatted as hh.mm.ss.
        /// </summary>
        private const string SingleReportFileName = "recovery-report-{0}";

        /// <summary>
        /// Sections of the current file's plain report. WriteReportHeader rebuilds it from scratch
        /// for each file, and WriteConsoleLog always appends to its last entry.
        /// </summary>
        private readonly List<ReportStruct> _reportTxt = new List<ReportStruct>();

        /// <summary>
        /// Set by "/encoding=ansi" and passed on every Wrapper.RunRecover call.
        /// </summary>
        private bool _isAnsiOutEncoding = false;

        //statistic
        private int _successfullyResults = 0;
        /// <summary>
        /// Result counters filled by UpdateReportStatisticsResults and AddStatistic, and reset by
        /// ClearReportStatistics. The time and size totals are summed by CalculateStatistic.
        /// </summary>
        private int _ndrResults = 0;
        private int _errorResults = 0;
        private int _totalRecoveredFiles = 0;
        private TimeSpan _totalRecoveryTime = new TimeSpan();
        private long _totalInFileSize = 0;
        private long _totalOutFileSize = 0;
        //statistic
        private TimeSpan _timeElapsed;
        private DateTime _recoveryFinished;


        /// <summary>
        /// Time zone text such as "(UTC+03:00)", set by CalculateUtcOffset at the start of each
        /// TryToRecover.
        /// </summary>
        private string _utcOffset = "";
        /// <summary>
        /// Browser documents holding the HTML of the per-file report and of the combined report.
        /// They are created only when CheckServerCoreOs is false, and the HTML steps check it and
        /// return early.
        /// </summary>
        private WebBrowser _wbReport = null;
        private WebBrowser _wbSingleReport = null;
        /// <summary>
        /// Second cell of the most recent table row in each report, where AddRightColText appends
        /// recovery messages. It is reset to null when a new file block or footer begins.
        /// </summary>
        private HtmlElement _secondColElement = null;
        private HtmlElement _secondColElementSingleRep = null;

        /// <summary>
        /// Console control event codes as the Windows console passes them to a handler.
        /// </summary>
        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT,
            CTRL_CLOSE_EVENT,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT
        }

        /// <summary>
        /// Signature of a console control handler. Returning true marks the event as handled.
        /// </summary>
        public delegate bool HandlerRoutine(CtrlTypes ctrlType);

        /// <summary>
        /// Win32 call that adds a console control handler when add is true and removes it when add
        /// is false.
        /// </summary>
        [DllImport("Kernel32")]
        public static extern bool SetConsoleCtrlHandler(HandlerRoutine handler, bool add);

        /// <summary>
        /// Flag checks on CmdFlags. Each is true when its switch was accepted during parsing.
        /// </summary>
        private bool IsDemoMode { get { return (CmdFlags & CmdArgs.RunDemo) == CmdArgs.RunDemo; } }
        private bool IsSaveToCommonDir { get { return (CmdFlags & CmdArgs.RecoverToCommonDir) == CmdArgs.RecoverToCommonDir; } }
        private bool IsS { get { return (CmdFlags & CmdArgs.S) == CmdArgs.S; } }
        private bool HasPassword { get { return (CmdFlags & CmdArgs.Pwd) == CmdArgs.Pwd; } }
        private bool IsLogPathSet { get { return (CmdFlags & CmdArgs.LogPath) == CmdArgs.LogPath; } }
        private bool IsTempDirSet { get { return (CmdFlags & CmdArgs.TempDir) == CmdArgs.TempDir; } }
        private bool IsReport { get { return (CmdFlags & CmdArgs.Report) == CmdArgs.Report; } }
        private bool IsHash { get { return (CmdFlags & CmdArgs.Hash) == CmdArgs.Hash; } }
        private bool IsReplace { get { return (CmdFlags & CmdArgs.Replace) == CmdArgs.Replace; } }

        /// <summary>
        /// Read-only view of the licence found at start-up.
        /// </summary>
        public LicenseVersion License
        {
            get
            {
                return _license;
            }
        }

        /// <summary>
        /// Copies the arguments element by element, so later writes to Arguments, such as
        /// StartRecover's, do not change the caller's array.
        /// </summary>
        public ConsoleRecoverer(string[] args)
        {
            Arguments = new string[args.Length];
            for (int i = 0; i < args.Length; ++i)
            {
                Arguments[i] = args[i];
            }
        }

        #region Init
        /// <summary>
        /// Raised by PrepareParams right after InitConsole, on the first parsing pass only.
        /// </summary>
        public event EventHandler ConsoleInit;

        /// <summary>
        /// Loads the console strings and logs the product, the executable date and the product DLL
        /// date. CheckConsoleLicense calls it first.
        /// </summary>
        public ConsoleResult Initialize()
        {
            Logger.Log(LogType.Info, "Initializing...");

            InitializeStrings();

            Logger.LogCurrentProduct();
            ProductManager.LogFileDate(Application.ExecutablePath);
            // The DLL date is logged only when a DLL name is known.
            string DllName = ProductManager.GetDllName();

            if (!string.IsNullOrEmpty(DllName))
            {
                ProductManager.LogFileDate(DllName);
            }

            Logger.Log(LogType.Info, "Initialized");
            return ConsoleResult.Ok;
        }

        /// <summary>
        /// Adds the class name in front of each message. A failure while logging is swallowed, so
        /// logging never stops a run.
        /// </summary>
        private static void Log(LogType type, string text)
        {
            try
            {
                Logger.Log(type, string.Format("[ConsoleRecoverer]{0}", text));
            }
            catch { }
        }
        #endregion Init

        #region Arguments
        /// <summary>
        /// Each inline command has any trailing commas removed. Trimming with an empty char array
        /// removes whitespace.
        /// </summary>
        protected void GetCommandList(ref int curParamInd)
        {
            // Each item of ListParamList becomes one inline command, stored in order for
            // StartRecover.
            foreach (string val in UGStartup.ListParamList)
            {
                string param = val.TrimStart(new char[] { });
                param = param.TrimEnd(new char[] { });
                param = param.TrimEnd(new char[] { ',' });
                _commandList.Add(param);
            }

            // Moves past the /list argument only. The destination and switches follow it.
            curParamInd++;
        }

        /// <summary>
        /// Quote characters are removed from each line. Missing files are gathered into one
        /// warning, which WriteStartMessages prints, and they are not queued.
        /// </summary>
        protected void GetFilesFromFile(string fileListPath, ref int curParamInd)
        {
            // Each line of the list file is one path.
            StreamReader fs = ZlpIOHelper.GetStreamReader(fileListPath);

            while (!fs.EndOfStream)
            {
                string path = fs.ReadLine();
                path = path.Replace("\"", "");
                if (!ZlpIOHelper.FileExists(path))
                {
                    if (_fileNotFoundWarningMessage == "")
                    {
                        _fileNotFoundWarningMessage = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileNotFoundWarning");
                    }

                    _fileNotFoundWarningMessage += "\n\t" + path;
                }
                else
                {
                    FilePaths.Add(path);
                }
            }

            fs.Close();
            // Moves past the /list argument.
            curParamInd++;
        }

        /// <summary>
        /// Classifies the source argument and records it as the FileMaskPath switch. Only the
        /// failure codes 1 and 2 become results.
        /// </summary>
        protected ConsoleResult GetFileMask(string fileMask, ref int curParamInd)
        {
            // needSetRootAndMask is true, so FileRoot and _fileMask are stored and a single
            // existing file is queued at once.
            int res = GetCommandType(ref SourceType, fileMask, true);

            if (res == 1)
                return ConsoleResult.FileDirNotExist;
            if (res == 2)
                return ConsoleResult.FileNotExist;

            CmdFlags |= CmdArgs.FileMaskPath;
            ParamInfosList.Add(new ParamInfo { key = fileMask, value = fileMask });

            curParamInd++;
            return ConsoleResult.Ok;
        }

        /// <summary>
        /// Returns 0 on success, 1 when the folder part does not exist, and 2 when a plain file
        /// name is given but the file is missing. A null mask returns 0 and leaves type unchanged.
        /// </summary>
        protected int GetCommandType(ref CommandType type, string fileMask, bool needSetRootAndMask)
        {
            Log(LogType.Info, "GetCommandType filemask = " + fileMask);
            if (fileMask == null)
                return 0;

            // With no backslash, LastIndexOf gives -1, so fileRoot becomes "" and the whole
            // argument is treated as the name part.
            int i = fileMask.LastIndexOf("\\");
            // For example, "C:\in\*.pst" gives fileRoot "C:\in\" and name "*.pst", which is a
            // mask.
            string fileRoot = fileMask.Substring(0, i + 1);

            Log(LogType.Info, "GetCommandType fileRoot = " + fileRoot);

            // A missing folder returns 1 before any type is set.
            if (!ZlpIOHelper.DirectoryExists(fileRoot))
                return 1;

            // An empty name part (trailing backslash) means a whole folder. A name containing '*'
            // means a mask. Anything else means a single file.
            string _mask = fileMask.Substring(i + 1);
            if (_mask == "")
            {
                type = CommandType.Dir;
            }
            else if (_mask.LastIndexOf("*") != -1)
            {
                type = CommandType.Mask;
            }
            else if (needSetRootAndMask && ZlpIOHelper.FileExists(fileMask))
            {
                // For a single file the mask is cleared and the path is queued directly.
                // GetFilesFromMask is not used for File sources.
                _mask = "";
                type = CommandType.File;
                FilePaths.Add(fileMask);
            }
            else if (!needSetRootAndMask)
            {
                // Destination parsing skips the existence test, so an output name that does not
                // exist yet is typed File.
                type = CommandType.File;
            }
            else
                return 2;

            // Only source parsing stores the root and mask. Destination parsing leaves both alone.
            if (needSetRootAndMask)
            {
                FileRoot = fileRoot;
                _fileMask = _mask;
            }

            return 0;
        }

        /// <summary>
        /// Expands FileRoot and _fileMask into FilePaths. rcsParamSet is true when /s or /sflat was
        /// given.
        /// </summary>
        private ConsoleResult GetFilesFromMask(bool rcsParamSet)
        {
            ZlpFileInfo[] reportFiles;
            if (!rcsParamSet)
            {
                // Without /s or /sflat only the top folder is listed. With either of them all
                // subfolders are searched, and an empty mask becomes "*.*".
                reportFiles = _fileMask != "" ? ZlpIOHelper.GetFiles(FileRoot, _fileMask) : ZlpIOHelper.GetFiles(FileRoot);
            }
            else
            {
                reportFiles = ZlpIOHelper.GetFiles(FileRoot, _fileMask != "" ? _fileMask : "*.*",
                    SearchOption.AllDirectories);
            }

            // An empty folder, or a mask that matches nothing, stops the run before any recovery
            // starts.
            if (reportFiles.Length == 0)
                return ConsoleResult.FileDirIsEmpty;

            // Full paths are queued in the order GetFiles returns them.
            foreach (ZlpFileInfo fi in reportFiles)
            {
                FilePaths.Add(fi.FullName);
            }
            return ConsoleResult.Ok;
        }

        /// <summary>
        /// Checks the output name of a file-to-file run against the extensions allowed for the
        /// product that will recover the input, and may rewrite OutputPath.
        /// </summary>
        private ConsoleResult ProcessSfParam()
        {
            // A single output file name cannot take more than one input.
            if (FilePaths.Count > 1)
                return ConsoleResult.SfManyFilesError;

            // GetExtension keeps the dot, which is dropped here, so "out.pst" gives "pst".
            string outputExt = ZlpPathHelper.GetExtension(OutputPath);
            if (!string.IsNullOrEmpty(outputExt))
                outputExt = outputExt.Substring(1);

            // Starts with the internal product and switches to the product detected for the one
            // input file.
            string productHandle = ProductManager.InternalProductHandle;

            if (FilePaths != null && FilePaths.Count > 0)
            {
                FileToRecover file = new FileToRecover(FilePaths[0]);
                // The /fi value can steer which product is detected.
                DetectFileRecoveryProduct(ref file, _inputFormat);

                string curProductHandle = file.RecoveryProduct == null || string.IsNullOrEmpty(file.RecoveryProduct.Handle)
                    ? ProductManager.InternalProductHandle
                    : file.RecoveryProduct.Handle;
                productHandle = curProductHandle;
            }

            string formatOutput;

            // A missing resource counts the same as "-": the product has no file-name output.
            if (!ProductManager.ReadResource("App/Strings/CommandLine/FileOutput/" + productHandle, out formatOutput) || formatOutput == "-")
            {
                return ConsoleResult.SfNotSupported;
            }

            // The resource holds the allowed output extensions separated by ';'. "-" means the
            // product has no file-name output at all.
            string[] ext = formatOutput.Split(new[] { ';' });
            if (!string.IsNullOrEmpty(outputExt))
            {
                bool extSet = false;

                // The comparison ignores case, so "PST" matches "pst".
                foreach (string e in ext.Where(e => String.Compare(outputExt, e, StringComparison.OrdinalIgnoreCase) == 0))
                {
                    extSet = true;
                }

                // An unlisted extension is replaced by the first allowed one. For example,
                // "out.xyz" with "pst;ost" becomes "out.pst", and a warning is printed later by
                // WriteStartMessages.
                if (!extSet)
                {
                    _notSupportedExtensionSet = true;
                    OutputPath = OutputPath.Remove(OutputPath.LastIndexOf("."));
                    OutputPath = OutputPath + "." + ext[0];
                }
                else
                    _outputFormat = outputExt;
            }
            else
            {
                // A path ending in a backslash names a folder, so there is no file name to put the
                // extension on.
                if (OutputPath.EndsWith("\\"))
                    return ConsoleResult.SfNoFileName;

                _notSupportedExtensionSet = true;
                // A name with no extension gets the first allowed one appended. For example, "out"
                // with "pst;ost" becomes "out.pst".
                OutputPath = OutputPath + "." + ext[0];
            }

            return ConsoleResult.Ok;
        }

        /// <summary>
        /// A file counts as locked when it cannot be opened for reading, whatever the reason for
        /// the failure.
        /// </summary>
        private bool IsFileLocked(string filePath)
        {
            try
            {
                // The stream is closed at once; only the attempt to open it matters.
                using (ZlpIOHelper.OpenRead(filePath))
                {
                    return false;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Raises ConsoleInit with null event arguments when anyone has subscribed.
        /// </summary>
        protected void FireConsoleInitEvent()
        {
            if (ConsoleInit != null)
            {
                ConsoleInit(this, null);
            }
        }

        /// <summary>
        /// curParamInd is advanced past the source argument, and past the destination when one is
        /// given. ProcessParams then scans only the switches that follow.
        /// </summary>
        protected ConsoleResult PrepareParams(ref string[] prms, bool initConsole, ref int curParamInd)
        {
            // No arguments makes DetectRunParams fall back to the wizard.
            if (prms.Length == 0)
                return ConsoleResult.NoParams;

            if (initConsole)
            {
                // The console is set up before any argument is parsed, so the errors found below
                // print to it.
                InitConsole();
                FireConsoleInitEvent();

                // The expiry check runs only on the first pass (initConsole). List commands
                // re-enter through CheckCmdParams(false) and skip it.
                if (!ProductManager.UseCustomLicenseMode && _license != LicenseVersion.None)
                {
                    KeyWorker.CheckProductExpire(ProductManager.InternalProductHandle, KeyWorker.ProductDays, false);
                }
            }

            // A help word is recognised only when it is the only argument.
            if (prms.Length == 1 && Array.IndexOf(HelpParams, prms[0]) != -1)
                return ConsoleResult.Help;

            // /list is accepted either with an inline command list or with a file name.
            if ((Arguments[0].IndexOf(ListParam) != -1))
            {
                // Arguments[0] is tested rather than prms[0]. Both hold the same text at this
                // point, and the "/list" text may appear anywhere in it.
                SourceType = CommandType.List;
                // The character after "/list" plus one separator decides the form. For example,
                // "/list={..." is an inline command list, and anything else is read as a file
                // name.
                if (Arguments[0][ListParam.Length + 1] == '{')
                {
                    // The inline commands are parsed later, one by one, in StartRecover.
                    GetCommandList(ref curParamInd);
                    ListType = 0;
                }
                else
                {
                    // Strips "/list" and its one-character separator, leaving only the list-file
                    // path.
                    prms[0] = prms[0].Remove(0, ListParam.Length + 1);
                    string fileListPath = prms[0];

                    if (!ZlpIOHelper.FileExists(fileListPath))
                        return ConsoleResult.FileListNotFound;
                    
                    if (!CheckFilelistType(fileListPath))
                        return ConsoleResult.WrongFilelistType;

                    GetFilesFromFile(prms[0], ref curParamInd);

                    // A list file whose entries all point to missing files is reported as a wrong
                    // list type, not as an empty run.
                    if (FilePaths.Count == 0)
                        return ConsoleResult.WrongFilelistType;

                    ListType = 1;
                }
            }
            else
            {
                // Any first argument that is not a list is a file, a folder or a mask.
                var fileMask = prms[0];

                ConsoleResult res = GetFileMask(fileMask, ref curParamInd);

                if (res == ConsoleResult.FileDirNotExist || res == ConsoleResult.FileNotExist)
                    return res;
            }

            // The destination is optional. When it is absent, or the next token is already a
            // switch, the output goes next to the source: FileRoot for a file, folder or mask, and
            // the first listed file's folder for a list file.
            if (prms.Length == 1 || (prms[curParamInd]).StartsWith("/"))
            {
                if (SourceType != CommandType.List)
                {
                    OutputPath = FileRoot;
                }
                else
                {
                    // For lists, each file is recovered beside itself. TryToRecoverFile resets
                    // OutputPath per file while this flag is set.
                    NeedRefreshOutputPath = true;

                    if (ListType == 1)
                    {
                        // For a list file, the first file's folder is shown as the destination at
                        // start; TryToRecoverFile then switches it per file.
                        OutputPath = ZlpPathHelper.GetDirectoryName(FilePaths[0]);
                    }
                }
            }
            else
            {
                // The next token is taken as the destination and skipped.
                OutputPath = prms[curParamInd];
                curParamInd++;
            }

            // needSetRootAndMask is false here, so a destination that does not exist yet is still
            // typed File rather than rejected. FileRoot and _fileMask are not overwritten.
            GetCommandType(ref DestinationType, OutputPath, false);

            // Only file-to-file makes a single-file run. /s, /sflat and /c treat it differently,
            // and ProcessSfParam validates its extension.
            if (SourceType == CommandType.File && DestinationType == CommandType.File)
            {
                SingleFile = true;
            }

            if (!SingleFile)
            {
                // Every run other than file-to-file passes the output folder to the wrapper as a
                // switch.
                CmdFlags |= CmdArgs.OutputDir;
                ParamInfosList.Add(new ParamInfo { key = OutputPath, value = OutputPath });
            }

            if (SourceType == CommandType.Empty ||
                ((SourceType == CommandType.Dir || SourceType == CommandType.Mask) &&
                 DestinationType == CommandType.File || DestinationType == CommandType.Mask))
                return ConsoleResult.CombinationOfSourceAndDestinationParamsNotSupport;

            return ConsoleResult.Ok;
        }

        /// <summary>
        /// Reads the switches after the source and destination, then expands masks and checks a
        /// single output file. An unrecognised switch stops parsing with BadParametr.
        /// </summary>
        protected ConsoleResult ProcessParams(ref string[] prms, ref int curParamInd)
        {
            bool invalideLogParametrMsg = false;
            bool reportParamSet = false;
            bool hashParamSet = false;
            bool fiParamSet = false;
            bool preParamSet = false;
            bool postParamSet = false;

            // The welcome line is printed on every pass, including each inline list command.
            Console.WriteLine(_welcomeText + ProductManager.ProductName + Environment.NewLine);

            // Parameters are scanned from last to first. For /fi, /report, /hash, /pre and /post,
            // the "already set" flag makes the last usable occurrence win, and earlier ones are
            // then skipped.
            for (int k = prms.Length - 1; (k >= curParamInd); k--)
            {
                // /s and /sflat need a folder or mask source, so a file source stops parsing.
                if (prms[k].ToLower() == SParam)
                {
                    if (SingleFile || SourceType == CommandType.File)
                        return ConsoleResult.BadParamCombination;

                    CmdFlags |= CmdArgs.S;
                    ParamInfosList.Add(new ParamInfo { key = SParam, value = SParam });
                }
                else if (prms[k].ToLower() == SflatParam)
                {
                    if (SingleFile || SourceType == CommandType.File)
                        return ConsoleResult.BadSflatCombination;

                    CmdFlags |= CmdArgs.Sflat;
                    ParamInfosList.Add(new ParamInfo { key = SflatParam, value = SflatParam });
                }
                else if (prms[k].ToLower() == CommonDirParam)
                {
                    // With a single file, /c is ignored without a message.
                    if (!SingleFile)
                    {
                        // "-", which is also the default when the resource is missing, means the
                        // product has no file output, so /c only warns.
                        string resPath = ProductManager.ReadResourceDefault("App/Strings/CommandLine/FileOutput/" + ProductManager.InternalProductHandle, "-");
                        if (resPath == "-")
                        {
                            string productName = ProductManager.ProductName;
                            Console.WriteLine(string.Format(_commonDirNotSupportedWarning, productName) + Environment.NewLine);
                        }
                        else
                        {
                            CmdFlags |= CmdArgs.RecoverToCommonDir;
                            ParamInfosList.Add(new ParamInfo { key = CommonDirParam, value = CommonDirParam });
                        }
                    }
                }
                else if (prms[k] == DemoParam)
                {
                    CmdFlags |= CmdArgs.RunDemo;
                    ParamInfosList.Add(new ParamInfo { key = DemoParam, value = DemoParam });
                }
                else if (prms[k].ToLower().StartsWith(PwdParam))
                {
                    // For example, "/pwd=" (5 characters) is rejected, while "/pwd=ab" gives the
                    // password "ab".
                    if (prms[k].Length <= PwdParam.Length + 1)
                        Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/InvalidePasswordParameter"));
                    else
                    {
                        CmdFlags |= CmdArgs.Pwd;
                        _pass = prms[k].Substring(PwdParam.Length + 1);
                        ParamInfosList.Add(new ParamInfo { key = PwdParam, value = _pass });
                    }
                }
                else if (prms[k].ToLower().StartsWith(LogParam))
                {
                    ProcessLogParam(ref invalideLogParametrMsg);
                }
                else if (prms[k].ToLower().StartsWith(FiParam))
                {
                    if (!fiParamSet)
                    {
                        bool multipleParam = false;
                        // An earlier /fi may still be valid, so the bad-format message is printed
                        // only when this is the sole /fi.
                        if (k > curParamInd)
                        {
                            for (int i = k - 1; (i >= curParamInd); i--)
                            {
                                if (prms[i].ToLower().StartsWith(FiParam))
                                {
                                    multipleParam = true;
                                    break;
                                }
                            }
                        }
                        ProcessFiParam(prms[k], ref fiParamSet, multipleParam);
                    }
                }
                else if (prms[k].ToLower().StartsWith(ReplaceParam))
                {
                    // /replace is accepted only when the product has a file-output resource;
                    // otherwise it is reported as unsupported.
                    if (ProductManager.ReadResourceDefault("App/Strings/CommandLine/FileOutput/" + ProductManager.InternalProductHandle, "-") == "-")
                        Console.WriteLine(CommandLine.ParametrNotSupport, ProductManager.ProductName, ReplaceParam);
                    else
                    {
                        CmdFlags |= CmdArgs.Replace;
                        ParamInfosList.Add(new ParamInfo { key = ReplaceParam, value = ReplaceParam });
                    }
                }
                else if (prms[k].ToLower().StartsWith(TdParam))
                {
                    if(!ProcessTdParam(prms[k]))
                        return ConsoleResult.TempDirPathDoesntExist;
                }
                else if (prms[k].ToLower().StartsWith(FnParam))
                {
                    // /fn is only reported as unsupported here.
                    Console.WriteLine(CommandLine.ParametrNotSupport, ProductManager.ProductName, FnParam);
                }
                else if (prms[k].ToLower().StartsWith(DnParam))
                {
                    ProcessDnParam(prms[k]);
                }
                else if (prms[k].ToLower().StartsWith(PreParam))
                {
                    if (!preParamSet)
                    {
                        ParsePrePostParams(PreParam, UGStartup.PreParamList, ref _preTypes, ref _prePath, ref preParamSet);
                    }
                }
                else if (prms[k].ToLower().StartsWith(PostParam))
                {
                    if (!postParamSet)
                    {
                        ParsePrePostParams(PostParam, UGStartup.PostParamList, ref _postTypes, ref _postPath, ref postParamSet);
                    }
                }
                else if (prms[k].ToLower().StartsWith(ReportParam))
                {
                    if (!reportParamSet)
                    {
                        bool multipleParam = false;
                        // The same rule as for /fi: if another /report appears earlier, stay
                        // silent about a bad value and let that one decide.
                        if (k > curParamInd)
                        {
                            for (int i = k - 1; (i >= curParamInd); i--)
                            {
                                if (prms[i].ToLower().StartsWith(ReportParam))
                                {
                                    multipleParam = true;
                                    break;
                                }
                            }
                        }
                        ProcessReportParam(prms[k], ref reportParamSet, multipleParam);
                    }
                }
                else if (prms[k].ToLower().StartsWith(HashParam))
                {
                    if (!hashParamSet)
                    {
                        bool multipleParam = false;
                        // The same rule as for /fi and /report, applied to /hash.
                        if (k > curParamInd)
                        {
                            for (int i = k - 1; (i >= curParamInd); i--)
                            {
                                if (prms[i].ToLower().StartsWith(HashParam))
                                {
                                    multipleParam = true;
                                    break;
                                }
                            }
                        }
                        ProcessHashParam(prms[k], ref hashParamSet, multipleParam);
                    }
                }
                else if (prms[k].ToLower().StartsWith(DataFormatParam))
                {
                    // /df with a value is only reported as unsupported. Without one, an
                    // invalid-format message is printed instead.
                    if (prms[k].Length <= DataFormatParam.Length + 1)
                    {
                        Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/InvalideDateFormatParametr"));
                    }
                    else
                    {
                        Console.WriteLine(CommandLine.ParametrNotSupport, ProductManager.ProductName, DataFormatParam);
                    }
                }
                else if (prms[k].ToLower().StartsWith(CaseInfo))
                {
                    try
                    {
                        // A missing file is ignored without a message. Only exceptions are logged,
                        // such as a bare "/caseinfo", which is too short for Substring.
                        string caseInfoPath = prms[k].Substring(CaseInfo.Length + 1);
                        if (ZlpIOHelper.FileExists(caseInfoPath))
                        {
                            _caseInfo = caseInfoPath;
                        }
                    }
                    catch (Exception e)
                    {
                        Log(LogType.Error, "CheckCmdParams CaseInfo Error " + e.Message + " " + e.StackTrace);
                    }
                }
                else if (prms[k].ToLower().StartsWith(ForceTimeout))
                {
                    ProcessForceTimeoutParam(prms[k]);
                }
                else if (prms[k].ToLower().StartsWith(OutEncoding))
                {
                    ProcessOutEncodingaParam(prms[k]);
                }
                else if (prms[k].ToLower().StartsWith(SingleReport))
                {
                    // The fallback is OutputPath, which PrepareParams has already set by this
                    // point.
                    ProcessSingleReportParam(prms[k]);
                }
                else if (prms[k].ToLower().StartsWith(ReadOnly))
                {
                    //no processing
                }
                else
                {
                    ErrorParameter = prms[k];
                    return ConsoleResult.BadParametr;
                }
            }

            // Mask and folder sources are expanded into FilePaths only after all switches are
            // read, because /s and /sflat change whether subfolders are searched.
            if (Arguments[0].IndexOf(ListParam) == -1 && SourceType != CommandType.File)
            {
                // The flags are read from CmdFlags because the loop above may have set them from
                // any position.
                bool sParamSet = (CmdFlags & CmdArgs.S) == CmdArgs.S;
                bool sflatParamSet = (CmdFlags & CmdArgs.Sflat) == CmdArgs.Sflat;

                ConsoleResult res = GetFilesFromMask(sParamSet || sflatParamSet);

                if (res != ConsoleResult.Ok)
                    return res;
            }

            if (SingleFile)
            {
                var consRes = ProcessSfParam();

                if (consRes != ConsoleResult.Ok)
                    return consRes;
            }
            return ConsoleResult.Ok;
        }

        /// <summary>
        /// Only the first accepted /log counts. The path itself comes from Logger.LogParameterPath,
        /// not from this argument.
        /// </summary>
        private void ProcessLogParam(ref bool invalideLogParametrMsg)
        {
            if ((CmdFlags & CmdArgs.LogPath) == CmdArgs.LogPath)
                return;

            // An empty LogParameterPath means the /log value could not be used. The message is
            // printed once per pass.
            if (string.IsNullOrEmpty(Logger.LogParameterPath))
            {
                if (!invalideLogParametrMsg)
                {
                    string invalideLogParametrMsgTxt = ProductManager.ReadResource("App/Strings/CommandLine/Errors/InvalideLogParametr");
                    string defLogFileIsPath = ZlpPathHelper.GetDirectoryName(Logger.LogFile);
                    defLogFileIsPath.TrimEnd(new char[] { '\\' });
                    defLogFileIsPath += "\\";
                    // The message receives the switch name and the default log folder.
                    invalideLogParametrMsgTxt = string.Format(invalideLogParametrMsgTxt, LogParam, defLogFileIsPath);
                    Console.WriteLine(invalideLogParametrMsgTxt);
                    invalideLogParametrMsg = true;
                }

                return;
            }

            string pathtolog = Logger.LogParameterPath;
            if (!pathtolog.EndsWith("\\"))
            {
                pathtolog += "\\";
            }

            // The log file name is the product handle with "_log.log" added, placed in the given
            // folder.
            _logPath = pathtolog + ProductManager.InternalProductHandle + "_log.log";
            CmdFlags |= CmdArgs.LogPath;
            ParamInfosList.Add(new ParamInfo { key = LogParam, value = _logPath });
        }

        private void ProcessFiParam(string param, ref bool fiParamSet, bool multipleParam)
        {
            // The value follows "/fi" and one separator character. It must be FiAuto, or appear in
            // the FileInput resource text; the match is a substring match.
            var fi = param.Substring(FiParam.Length + 1);

            // For example, "/fi=pst" passes when "pst" appears anywhere in the FileInput resource
            // text.
            if (fi != FiAuto && ProductManager.ReadResourceDefault("App/Strings/CommandLine/FileInput", "-").IndexOf(fi) == -1)
            {
                if (!multipleParam)
                {
                    Console.WriteLine(string.Format(CommandLine.FiBadFormat, ProductManager.ProductName));
                }
                return;
            }

            // Only an accepted value stops later /fi occurrences from being tried.
            fiParamSet = true;

            _inputFormat = fi;
            CmdFlags |= CmdArgs.InputFormat;
            ParamInfosList.Add(new ParamInfo { key = FiParam, value = fi });
            return;
        }

        /// <summary>
        /// A bare /temp only prints the default temp path and still returns true. Only a folder
        /// that cannot be created fails the run.
        /// </summary>
        private bool ProcessTdParam(string param)
        {
            // For example, "/temp" or "/temp=" (at most 6 characters) counts as bare.
            if (param.Length <= TdParam.Length + 1)
            {
                string tempPathTxt = ProductManager.ReadResource("App/Strings/CommandLine/Errors/InvalideTempParametr");
                string defTempPath = CreateTempPath(ProductManager.GetTempPath(), ProductManager.ProductHandle);
                if (!defTempPath.EndsWith("\\"))
                    defTempPath += "\\";

                Console.WriteLine(String.Format(tempPathTxt, TdParam, defTempPath));
                return true;
            }

            string tdPath = param.Substring(TdParam.Length + 1);

            if (!ZlpIOHelper.DirectoryExists(tdPath))
            {
                try
                {
                    // A missing folder is created. Any error while creating it fails the switch.
                    ZlpIOHelper.CreateDirectory(tdPath);
                }
                catch
                {
                    return false;
                }
            }

            _tempPath = tdPath;
            CmdFlags |= CmdArgs.TempDir;
            ParamInfosList.Add(new ParamInfo { key = TdParam, value = _tempPath });
            return true;
        }

        /// <summary>
        /// On a parse failure, the previous DnMask and DnTypes are restored so that a bad /dn does
        /// not wipe an earlier value.
        /// </summary>
        private void ProcessDnParam(string param)
        {
            // "/dn" alone takes the else branch. "/dn=" leaves an empty value, which ParsFnParam
            // rejects.
            if (param.Length > DnParam.Length)
            {
                // Removes the switch name and its separator.
                string parm = param.Remove(0, DnParam.Length + 1);
                string tmpDnMask = DnMask;
                List<string> tmpDnTypes = DnTypes;

                DnMask = "";
                DnTypes = new List<string>();

                if (!ParsFnParam(parm, ref DnMask, ref DnTypes))
                {
                    Console.WriteLine(string.Format(CommandLine.InvalideParametrValue, DnParam));

                    DnMask = tmpDnMask;
                    DnTypes = tmpDnTypes;
                }
                else
                {
                    // The mask is turned into a valid file name only after it parses.
                    DnMask = CommonUtils.GetValidFileName(DnMask);
                    DnMaskSet = true;
                }
            }
            else
            {
                Console.WriteLine(string.Format(CommandLine.InvalideParametrValue, DnParam));
            }
        }

        /// <summary>
        /// The format names are found by substring, so "/report=plain,html" selects both. A
        /// "/report=" value with none of them falls back to plain and prints a warning. A bare
        /// "/report" selects plain silently.
        /// </summary>
        private void ProcessReportParam(string param, ref bool reportParamSet, bool multipleParam)
        {
            // Only a value given with '=' can be invalid. A bare "/report" starts out valid.
            bool invalideParametrValue = param.StartsWith(ReportParam + "=");

            if (param.Contains(ReportPlain))
            {
                _reportTypes.Add(ReportPlain);
                invalideParametrValue = false;
            }
            if (param.Contains(ReportXml))
            {
                _reportTypes.Add(ReportXml);
                invalideParametrValue = false;
            }
            if (param.Contains(ReportHtml))
            {
                _reportTypes.Add(ReportHtml);
                invalideParametrValue = false;
            }

            if (!invalideParametrValue)
                reportParamSet = true;

            // For example, a lone "/report=pdf" prints the default-value message, and the empty
            // _reportTypes list later means plain.
            if (invalideParametrValue && !multipleParam)
            {
                Console.WriteLine(string.Format(CommandLine.InvalideParametrDefaultValue, ReportParam, ReportPlain));
            }
            // The flag and ParamInfo are added even for an invalid value when this is the only
            // /report, so that the default report still runs.
            if (reportParamSet || !multipleParam)
            {
                CmdFlags |= CmdArgs.Report;
                ParamInfosList.Add(new ParamInfo { key = ReportParam, value = param });
            }
        }

        /// <summary>
        /// The same rules as /report, with MD5 as the default hash when no known algorithm is
        /// named.
        /// </summary>
        private void ProcessHashParam(string param, ref bool hashParamSet, bool multipleParam)
        {
            bool invalideParametrValue = param.StartsWith(HashParam + "=");

            if (param.Contains(HashMd5))
            {
                _hashTypes.Add(HashMd5);
                invalideParametrValue = false;
            }
            if (param.Contains(HashSha1))
            {
                _hashTypes.Add(HashSha1);
                invalideParametrValue = false;
            }
            if (param.Contains(HashCrc32))
            {
                _hashTypes.Add(HashCrc32);
                invalideParametrValue = false;
            }

            if (!invalideParametrValue)
                hashParamSet = true;

            if (invalideParametrValue && !multipleParam)
            {
                Console.WriteLine(string.Format(CommandLine.InvalideParametrDefaultValue, HashParam, HashMd5));
            }
            // The same flag rule as /report applies. An empty _hashTypes later means MD5.
            if (hashParamSet || !multipleParam)
            {
                CmdFlags |= CmdArgs.Hash;
                ParamInfosList.Add(new ParamInfo { key = HashParam, value = param });
            }
        }

        /// <summary>
        /// Only "ansi" after the separator, in any case, changes anything. Other values keep the
        /// default output encoding.
        /// </summary>
        private void ProcessOutEncodingaParam(string param)
        {
            // "/encoding" (9 characters) is below the limit of 10 and is skipped. "/encoding="
            // passes and gives an empty value.
            if (param.Length >= OutEncoding.Length + 1)
            {
                string txt = param.Substring(OutEncoding.Length + 1);
                if (txt.ToLower().Equals("ansi"))
                {
                    _isAnsiOutEncoding = true;
                }
            }
        }

        /// <summary>
        /// Only a positive whole number of seconds is accepted. Zero, negative or non-numeric
        /// values leave the timeout off and print a warning.
        /// </summary>
        private void ProcessForceTimeoutParam(string param)
        {
            try
            {
                // For example, "/forcetimeout=30" gives 30. "/forcetimeout" alone makes Substring
                // throw, and "1.5" makes Convert throw; both are reported as a bad format.
                int t = Convert.ToInt32(param.Substring(ForceTimeout.Length + 1));
                if (t > 0)
                {
                    _forceTimeout = t;
                }
                else
                {
                    Console.WriteLine(CommandLine.ForceTimeBadFormat);
                }
            }
            catch
            {
                Console.WriteLine(CommandLine.ForceTimeBadFormat);
            }
        }

        /// <summary>
        /// A bare /singlereport, an empty or relative path, or a folder that cannot be created all
        /// fall back to OutputPath. The path always ends with a backslash.
        /// </summary>
        private void ProcessSingleReportParam(string param)
        {
            // Exactly "/singlereport" places the combined report beside the output.
            if (param.Length == SingleReport.Length)
            {
                _singleReportPath = OutputPath;
            }
            else
            {
                string path = param.Substring(SingleReport.Length + 1);
                bool createDir = true;
                // Comparing with GetFullPath rejects relative paths. For example, "rep" expands to
                // a different string, so it is refused.
                if (string.IsNullOrEmpty(path) || path != ZlpPathHelper.GetFullPath(path))
                {
                    createDir = false;
                }
                else if(!ZlpIOHelper.DirectoryExists(path))
                {
                    try
                    {
                        ZlpIOHelper.CreateDirectory(path);
                    }
                    catch (Exception e)
                    {
                        // A creation error is only logged. The existence check below then picks
                        // the fallback.
                        Log(LogType.Error, "ProcessSingleReportParam error. " + e.Message + " " + e.StackTrace);
                    }
                }

                if (createDir && ZlpIOHelper.DirectoryExists(path))
                {
                    _singleReportPath = path;
                }
                else
                {
                    _singleReportPath = OutputPath;
                    Console.WriteLine(string.Format(ProductManager.ReadResource("App/Strings/CommandLine/Errors/SingleReportWarning"), SingleReport, _singleReportPath));
                }
            }

            if (_singleReportPath != null && !_singleReportPath.EndsWith("\\"))
            {
                _singleReportPath += "\\";
            }

            // Set even when the path fell back, so a combined report is always produced once the
            // switch is seen.
            _isSingleReport = true;
        }

        /// <summary>
        /// Works on a copy of Arguments, so the "/list" prefix stripping in PrepareParams does not
        /// change Arguments[0]. StartRecover relies on Arguments[0] for later list commands.
        /// </summary>
        public virtual ConsoleResult CheckCmdParams(bool initConsole)
        {
            string[] prms = new string[Arguments.Length];
            Array.Copy(Arguments, prms, Arguments.Length);

            // Parsing starts at the first argument. PrepareParams moves the index past the source
            // and destination.
            int curParamInd = 0;

            var consRes = PrepareParams(ref prms, initConsole, ref curParamInd);

            if (consRes != ConsoleResult.Ok)
                return consRes;

            consRes = ProcessParams(ref prms, ref curParamInd);

            return consRes;
        }
        #endregion Arguments

        #region Helpers
        /// <summary>
        /// Turns %name% placeholders into numbered format slots. For example, "a%x%bc" gives mask
        /// "a{0}bc" and types ["x"]. An empty name ("%%") or an unclosed '%' returns false.
        /// </summary>
        private bool ParsFnParam(string parametr, ref string mask, ref List<string> types)
        {
            if (string.IsNullOrEmpty(parametr))
                return false;

            int FnCounter = 0;

            while (true)
            {
                // Each step handles either a placeholder at the front or the literal text before
                // the next '%'.
                int j = parametr.IndexOf("%");

                if (j == 0)
                {
                    parametr = parametr.Substring(1);

                    j = parametr.IndexOf("%");

                    if (j == 0 || j == -1)
                        return false;
                    else
                    {
                        types.Add(parametr.Substring(0, j));
                        mask += "{" + FnCounter + "}";
                        FnCounter++;

                        // In the "a%x%bc" example, after "x" the rest is "x%bc" with j = 1; its
                        // length 4 minus 1 is greater than 2, so "bc" is kept for the mask.
                        if ((parametr.Length - 1) > (j + 1))
                            parametr = parametr.Substring(j + 1);
                        else
                            return true;
                    }
                }
                else if (j == -1)
                {
                    break;
                }
                else
                {
                    // Literal text before the next '%' is copied into the mask as it is.
                    mask = mask + parametr.Substring(0, j);
                    parametr = parametr.Substring(j);
                }
            }

            if (parametr.Length > 0)
                mask += parametr;

            return true;
        }

        /// <summary>
        /// Separators, dots and colons are removed from each line, and every line must still
        /// contain a word character. A read error counts as a wrong type.
        /// </summary>
        protected bool CheckFilelistType(string fileList)
        {
            try
            {
                // \w matches letters, digits and underscore, so a line of only separators, spaces
                // or punctuation fails.
                Regex reg = new Regex(@"\w+");
                StreamReader fs = ZlpIOHelper.GetStreamReader(fileList);
                while (!fs.EndOfStream)
                {
                    string path = fs.ReadLine();
                    path = path.Replace("\\", "");
                    path = path.Replace("/", "");
                    path = path.Replace(".", "");
                    path = path.Replace(":", "");

                    // An empty line also fails, because nothing is left to match.
                    if (!reg.IsMatch(path))
                        return false;
                }

                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Each candidate list starts with the executable path, followed by its arguments. Lists
        /// are tried from last to first, and the first one with well-formed placeholders wins.
        /// Placeholders keep their '%' signs, for example "%sourcefile%", and literal text is kept
        /// as is.
        /// </summary>
        private void ParsePrePostParams(string param, List<List<string> > type, ref List<string> types, ref string path, ref bool paramProcessed)
        {
            for (int l = (type.Count - 1); l >= 0; l--)
            {
                bool mathes = true;
                types = new List<string>();
                // Index 0 of each list is the executable path, and the remaining items are its
                // arguments.
                path = type[l][0];
                for (int i = 1; i < type[l].Count; i++)
                {
                    string temp = type[l][i];

                    while (true)
                    {
                        var j = temp.IndexOf("%");

                        if (j == 0)
                        {
                            temp = temp.Substring(1);

                            j = temp.IndexOf("%");

                            if (j == 0 || j == -1)
                            {
                                mathes = false;
                                path = "";
                                types = new List<string>();
                                temp = "";
                                break;
                            }
                            else
                            {
                                types.Add("%" + temp.Substring(0, j + 1));

                                if ((temp.Length - 1) > j + 1)
                                    temp = temp.Substring(j + 1);
                                else
                                {
                                    temp = "";
                                    break;
                                }
                            }
                        }
                        else if (j == -1)
                        {
                            break;
                        }
                        else
                        {
                            // Text before a '%' is stored as its own token.
                            types.Add(temp.Substring(0, j));
                            temp = temp.Substring(j);
                        }
                    }
                    // Whatever remains after the last placeholder becomes one more token.
                    if (temp.Length > 0)
                        types.Add(temp);

                    // A malformed placeholder drops the whole list and moves on to the previous
                    // one.
                    if (!mathes)
                        break;
                }
                if (mathes)
                {
                    paramProcessed = true;
                    break;
                }
            }
            // A /pre or /post that matches no list is marked as processed anyway, so the "will be
            // ignored" message is printed once.
            if (!paramProcessed)
            {
                paramProcessed = true;
                Console.WriteLine(String.Format(ProductManager.ReadResource("App/Strings/CommandLine/Errors/ParametrWillBeIgnoring"), param));
            }
        }

        /// <summary>
        /// The order of these steps matters. A demo build skips the key check entirely. A DLL
        /// version of 0 means no licence. Otherwise the serial must be valid, and some licence
        /// types are refused for command-line use when CheckSupportCmdByLicenseVersion is set.
        /// </summary>
        public ConsoleResult CheckConsoleLicense()
        {
            if (Initialize() == ConsoleResult.InvalidSignature)
                return ConsoleResult.InvalidSignature;

            try
            {
                if (ProductManager.IsDemo)
                {
                    _license = LicenseVersion.None;
                    return ConsoleResult.Ok;
                }

                Log(LogType.Info, "Checking console license...");

                // The date for the key check comes from GetDateTime.
                DateTime dateTime = GetDateTime();

                // Service is the starting value. The DLL and key checks below replace it.
                _license = LicenseVersion.Service;
                // The current directory is switched to the product folder before the DLL version
                // and key are read.
                Environment.CurrentDirectory = ProductManager.ProductPath();

                int dllVersion;
                if (GetProductVersion(out dllVersion, ProductManager.InternalProductHandle))
                {
                    if (dllVersion == 0)
                    {
                        _license = LicenseVersion.None;
                    }
                    else
                    {
                        string milestone = null;
                        if (KeyWorker.ProductSerialProcessing(dateTime, ref milestone, false) == KeyErrors.Ok)
                        {
                            // The licence type reported by the key worker becomes the console
                            // licence.
                            _license = (LicenseVersion)KeyWorker.LicenseType;
                        }
                        else
                        {
                            KeyError = true;
                            return ConsoleResult.KeyError;
                        }
                    }
                }
                else
                {
                    Log(LogType.Error, "GetDllVersion failed");
                    return ConsoleResult.KeyError;
                }

                if (ProductManager.CheckSupportCmdByLicenseVersion && _license != LicenseVersion.Service &&
                    _license != LicenseVersion.None && _license != LicenseVersion.Standard)
                {
                    // The refusal is recorded in Program.CliNotSupported as well as being returned
                    // as KeyError.
                    Program.CliNotSupported = true;
                    return ConsoleResult.KeyError;
                }

                return ConsoleResult.Ok;
            }
            finally
            {
                // The end is logged on every exit path, including early returns and exceptions.
                Log(LogType.Info, "Checking console license...end");
            }
        }

        private bool GetProductVersion(out int dllVersion, string product)
        {
            return ProductManager.GetProductVersion(out dllVersion, product, Wrapper);
        }

        /// <summary>
        /// Returns false, so DetectRunParams keeps the plain Activate, Deactivate and Launch modes.
        /// </summary>
        private bool GetRunParam()
        {
            return false;
        }

        /// <summary>
        /// Only the last character of a "mode:" argument counts: "a" means activate, "d" means
        /// deactivate, and anything else means launch. When several "mode:" arguments are given,
        /// the last one decides.
        /// </summary>
        public static bool GetRunLmParams(ref LaunchLmParams par)
        {
            bool flag = false;
            // Reads the raw process command line, whose first element is the program path, not the
            // Arguments copy.
            foreach (string par1 in Environment.GetCommandLineArgs())
            {
                string upperInvariant = par1;
                string lower = upperInvariant.ToLower();
                string lm = lower.TrimStart(new char[] { });
                lm = lm.TrimEnd(new char[] { });

                // The match must be at position 0, so "mode:a" counts and "xmode:a" does not.
                if (lm.IndexOf("mode:", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // For example, "mode:a" activates, while "mode:activate" ends in 'e' and so
                    // launches.
                    string str = lm.Substring(lm.Length - 1, 1);
                    flag = true;
                    if (String.Compare(str, "a", StringComparison.OrdinalIgnoreCase) == 0)
                        par = LaunchLmParams.Activate;
                    else if (String.Compare(str, "d", StringComparison.OrdinalIgnoreCase) == 0)
                        par = LaunchLmParams.Deactivate;
                    else
                        par = LaunchLmParams.Launch;
                }
            }

            if (flag)
                return true;

            return false;
        }
        #endregion Helpers

        #region Events
        /// <summary>
        /// Replaces the default console texts with localised resources. Initialize calls it before
        /// any output.
        /// </summary>
        private void InitializeStrings()
        {
            _reportTableRecoveryPassEnd = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableRecoveryPassEnd");
            _outputPathTooLongText = ProductManager.ReadResource("App/Strings/Errors/PathTooLong");
            _commonDirNotSupportedWarning = ProductManager.ReadResource("App/Strings/CommandLine/Errors/CommonDirNotSupportedWarning");
            _doneString = ProductManager.ReadResource("App/Strings/CommandLine/Messages/Done");
            _welcomeText = ProductManager.ReadResource("App/Strings/CommandLine/Messages/Welcome");
            _recoveringText = ProductManager.ReadResource("App/Strings/CommandLine/Messages/Recovering");
            _recoveredToText = ProductManager.ReadResource("App/Strings/CommandLine/Messages/RecoveredTo");
            PressAnyKeyText = CommandLine.PressAnyKey;
            _sourceDirText = ProductManager.ReadResource("App/Strings/CommandLine/Messages/SourceDir");
            _destinationText = ProductManager.ReadResource("App/Strings/CommandLine/Messages/Destination");
        }

        /// <summary>
        /// If ReadResource returns the key unchanged, the text is not a resource key and is printed
        /// raw, with a trailing space. Otherwise the resource text is printed.
        /// </summary>
        public void WriteConsoleLog(string str, int id)
        {           
            // tmp keeps the trimmed raw text for the pass-end comparison below.
            string tmp = str;
            tmp = tmp.Trim();

            // The text is turned into a resource key path before the lookup.
            str = DllStringsPathHelper.GetXmlPath(str.TrimEnd(new char[] { '\n' }), ProductManager.DllStringsPathMode);
            string message = ProductManager.ReadResource(str);
            if (String.Compare(message, str, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // TrimEnd with no characters removes trailing whitespace, and exactly one space is
                // then added back.
                str = str.TrimEnd(new char[] { });

                if (!str.EndsWith(" "))
                    str += " ";

                if (str.StartsWith("Pass "))
                {
                    CorrectPassCasing(ref str);
                }

                // The pass-end word is appended to the previous line, in the console and in the
                // text report, instead of starting a new line. This needs at least one entry in
                // _reportTxt, which WriteReportHeader supplies before recovery starts.
                if (String.Compare(tmp, _reportTableRecoveryPassEnd, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    Console.Write(str);

                    AddRightColText(str, false, true);
                    if (_isSingleReport && _reportTypes.Contains(ReportHtml))
                    {
                        AddRightColText(str, false, false);
                    }

                    _reportTxt[_reportTxt.Count - 1].ReportText[_reportTxt[_reportTxt.Count - 1].ReportText.Count - 1] += str;
                }
                else
                {
                    Console.Write(Environment.NewLine + str);

                    AddRightColText(str, true, true);
                    if (_isSingleReport && _reportTypes.Contains(ReportHtml))
                    {
                        AddRightColText(str, true, false);
                    }

                    _reportTxt[_reportTxt.Count - 1].ReportText.Add(str);
                }

                return;
            }

            // One blank line goes before the first resource message of a file. TryToRecoverFile
            // resets the flag for each file.
            if (!_needInsertLine)
            {
                Console.WriteLine("");
                _needInsertLine = true;
            }
            // Resource messages are written without a line break of their own.
            Console.Write(message);

            AddRightColText(message, false, true);
            if (_isSingleReport && _reportTypes.Contains(ReportHtml))
            {
                AddRightColText(message, false, false);
            }          

            // Leading CR/LF characters are dropped before the text is stored, so the pass-end
            // comparison and the plain report do not see them.
            while(message.StartsWith("\r") || message.StartsWith("\n")) 
            {
                message = message.Substring(1, message.Length - 1);
            }

            if (String.Compare(message, _reportTableRecoveryPassEnd, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _reportTxt[_reportTxt.Count - 1].ReportText[_reportTxt[_reportTxt.Count - 1].ReportText.Count - 1] += message;
            }
            else
            {
                _reportTxt[_reportTxt.Count - 1].ReportText.Add(message);
            }
        }

        /// <summary>
        /// Appends text to the current right-hand cell of the per-file report when isRepNotSingle
        /// is true, or of the combined report otherwise.
        /// </summary>
        private void AddRightColText(string text, bool newString, bool isRepNotSingle)
        {
            // On Server Core the HTML reports are not built, so nothing is written.
            if (CommonUtils.CheckServerCoreOs())
            {
                return;
            }

            // Text goes into the second cell of the most recent table row of the chosen report.
            // When a new line is requested, "<br>" is put in front unless the cell is not yet set.
            HtmlElement secondCol = isRepNotSingle ? _secondColElement : _secondColElementSingleRep;
            // Newlines become HTML line breaks, so "a\nb" shows on two lines.
            text = text.Replace("\n", "<br>");
            // A cell that a new file block or footer has cleared, or one that is detached from the
            // page, is skipped.
            if (secondCol != null && secondCol.Parent != null)
            {
                if (secondCol.InnerHtml != null)
                {
                    if (newString)
                    {
                        text = text.Insert(0, "<br>");
                    }
                }
                secondCol.InnerHtml += text;
            }
        }

        /// <summary>
        /// Wrapper callback for status labels. The console ignores it.
        /// </summary>
        public void SetConsoleLabel(string text, int id)
        {
            return;
        }

        /// <summary>
        /// Wrapper callback for progress. The console shows no progress bar.
        /// </summary>
        public void SetConsoleProgressBar(int percent, int id)
        {
            return;
        }

        /// <summary>
        /// Ends the current console line when the wrapper finishes a file.
        /// </summary>
        public void OnConsoleRecoverEnds(int nRes)
        {
            Console.WriteLine("");
        }

        /// <summary>
        /// Forwards wrapper log text to the application log with a "Wrapper:" prefix.
        /// </summary>
        public void OnConsoleWrapperLog(string strToLog)
        {
            Log(LogType.Info, "Wrapper: " + strToLog);
        }
        #endregion Events

        /// <summary>
        /// The order matters. The licence is checked first, and a "mode:" argument wins over
        /// everything else. Command-line parsing follows. A key error or no arguments falls back to
        /// the wizard, except that a key error with arguments ends the run.
        /// </summary>
        public ConsoleResult DetectRunParams(ref MainMode mode)
        {
            Log(LogType.Info, "Checking command line parameters...");

            LaunchLmParams runLmParams = LaunchLmParams.Launch;
            bool runLm;
            ConsoleResult consRes;

            // In custom licence mode both the licence check and the "mode:" scan are skipped.
            if (!ProductManager.UseCustomLicenseMode)
            {
                consRes = CheckConsoleLicense();
                runLm = GetRunLmParams(ref runLmParams);
            }
            else
            {
                _license = LicenseVersion.Service;
                consRes = ConsoleResult.Ok;
                runLm = false;
            }

            if (runLm)
            {
                // A "mode:" argument without a licence opens the wizard instead.
                if (License != LicenseVersion.None)
                {
                    Log(LogType.Info, "runLM = true");

                    if (runLmParams == LaunchLmParams.Activate)
                    {
                        mode = MainMode.Activate;
                        if (GetRunParam())
                            mode = MainMode.RestrictedActivate;
                    }
                    else if (runLmParams == LaunchLmParams.Deactivate)
                    {
                        mode = MainMode.Deactivate;
                        if (GetRunParam())
                            mode = MainMode.RestrictedDeactivate;
                    }
                    else
                    {
                        mode = MainMode.Launch;
                        if (GetRunParam())
                            mode = MainMode.RestrictedLaunch;
                    }

                    Log(LogType.Info, "mode = " + mode);
                    return ConsoleResult.Ok;
                }

                mode = MainMode.Wizard;
                return ConsoleResult.Ok;
            }

            // Arguments are parsed only after a good licence check, and this first parse also sets
            // up the console.
            if (consRes == ConsoleResult.Ok)
            {
                consRes = CheckCmdParams(true);

                if (consRes == ConsoleResult.Ok)
                {
                    mode = MainMode.Console;
                    return consRes;
                }
            }

            if (consRes == ConsoleResult.KeyError || consRes == ConsoleResult.NoParams)
            {
                // With arguments present, a key error ends the run. Demo licences get the key
                // error, and the others get "command line not supported".
                if (consRes == ConsoleResult.KeyError && Arguments.Length != 0)
                {
                    if (License == LicenseVersion.Demo)
                        return ConsoleResult.KeyError;

                    return ConsoleResult.CommandLineNotSupported;
                }

                mode = MainMode.Wizard;
                return ConsoleResult.Ok;
            }

            // Any other parse failure returns its code with the mode set to Console.
            mode = MainMode.Console;
            return consRes;
        }

        public static void InitConsole()
        {
            GuiRedirect.Redirect();

            // The parent process's main window is kept for TryToRecover and ShowHelp.
            Process process = ParentProcessUtilities.GetParentProcess();

            if (process != null)
            {
                ConsoleHandle = process.MainWindowHandle;
            }

            // The delegate is stored in a static field so that the garbage collector does not
            // collect it while native code still holds it. Any console control event (Ctrl+C,
            // close, logoff) kills the process at once.
            handlerRoutine = new HandlerRoutine(ConsoleCtrlCheck);
            try { SetConsoleCtrlHandler(handlerRoutine, true); } catch (DllNotFoundException) { } // no kernel32 off Windows
            // An empty line separates the program output from the shell prompt.
            Console.WriteLine();

            ConsoleInited = true;
        }

        private static bool ConsoleCtrlCheck(CtrlTypes ctrlType)
        {
            Process.GetCurrentProcess().Kill();
            return true;
        }


        /// <summary>
        /// type 0 means pre and 1 means post. Every argument is wrapped in quotes. The outputpath
        /// placeholder is passed only to the post command, and unknown placeholders are dropped.
        /// </summary>
        public void StartPrePost(byte type, string file, string logPath, string outputPath, string tempPath)
        {
            string cmdLine = "";
            string exePath = "";
            List<string> prePostTypes = new List<string>();

            if (type == 0)
            {
                exePath = _prePath;
                prePostTypes = _preTypes;
            }
            else if (type == 1)
            {
                exePath = _postPath;
                prePostTypes = _postTypes;
            }

            // Tokens are joined in order. For example, tokens -v and %sourcefile% with source
            // C:\a.pst give the command line "-v" "C:\a.pst" followed by a space.
            for (int i = 0; i < prePostTypes.Count; i++)
            {
                if (prePostTypes[i].StartsWith("%"))
                {
                    // Strips the surrounding '%' signs stored by ParsePrePostParams. For example,
                    // "%sourcefile%" becomes "sourcefile".
                    string str = prePostTypes[i].Substring(1, prePostTypes[i].Length - 2);
                    if (str == PrePostSourceFile)
                    {
                        cmdLine += "\"" + file + "\" ";
                    }
                    else if (str == PrePostOutputPath)
                    {
                        if (type == 1)
                        {
                            cmdLine += "\"" + outputPath + "\" ";
                        }
                    }
                    else if (str == PrePostLogPath)
                    {
                        cmdLine += "\"" + logPath + "\" ";
                    }
                    else if (str == PrePostTempPath)
                    {
                        cmdLine += "\"" + tempPath + "\" ";
                    }
                    else if (str == FnName)
                    {
                        // For example, source C:\a\b.pst gives name "b", file "b.pst" and
                        // extension "pst" for the three file-name placeholders.
                        string name = ZlpPathHelper.GetFileNameWithoutExtension(file);
                        cmdLine += "\"" + name + "\" ";
                    }
                    else if (str == FnFile)
                    {
                        string name = ZlpPathHelper.GetFileName(file);
                        cmdLine += "\"" + name + "\" ";
                    }
                    else if (str == FnExt)
                    {
                        string name = ZlpPathHelper.GetExtension(file);
                        name = name.TrimStart(new char[] { '.' });
                        cmdLine += "\"" + name + "\" ";
                    }
                    else if (str == FnDateTime)
                    {
                        DateTime dt = DateTime.Now;
                        // The date uses DateFormat and the local time at the moment of launch.
                        string dtStr = dt.ToString(DateFormat);
                        cmdLine += "\"" + dtStr + "\" ";
                    }
                }
                else
                {
                    cmdLine += "\"" + prePostTypes[i] + "\" ";
                }
            }

            try
            {
                // A launch failure is only logged. The command is not waited on, so recovery
                // starts while the pre command may still be running.
                Process.Start(exePath, cmdLine);
            }
            catch (Exception e)
            {
                Log(LogType.Error, "StartPrePost Error " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Recovers one file through the wrapper, either directly or on a worker thread when
        /// /forcetimeout is set.
        /// </summary>
        private int RunRecover(string filename, string outpath, string tempDir, int fileIndex)
        {
            if (_forceTimeout > 0)
            {
                Thread t = new Thread(() => 
                {
                    try
                    {
                        // The worker thread writes its result into a field, because the lambda
                        // cannot return a value to RunRecover. The field is read only after Join
                        // has returned.
                        _recoveredThreadResult = Wrapper.RunRecover(filename, outpath, tempDir, fileIndex, _isAnsiOutEncoding);
                    }
                    catch (Exception e)
                    {
                        Log(LogType.Error, "RecoveredThread error " + e.Message + " " + e.StackTrace);
                    }
                });
                t.Name = "RecoveredThread";
                t.Start();
                // The timeout is in seconds and Join takes milliseconds, so /forcetimeout=30 waits
                // 30000 ms. If the thread is still running after that, BreakFlag asks the wrapper
                // to stop. The second Join then waits with no limit until the thread actually
                // returns.
                if (t.Join(_forceTimeout * 1000))
                {
                    return _recoveredThreadResult;
                }
                else
                {
                    Wrapper.BreakFlag = true;
                    t.Join();
                    // -1000 is the result of a run broken by BreakFlag. It is remapped to -3000 so
                    // that TryToRecoverFile and WriteEndFileInfo print the timeout message,
                    // formatted with _forceTimeout.
                    if (_recoveredThreadResult == -1000)
                        return -3000;
                    else
                        return _recoveredThreadResult;
                }
            }
            else
            {
                return Wrapper.RunRecover(filename, outpath, tempDir, fileIndex, _isAnsiOutEncoding);
            }
        }

        /// <summary>
        /// Returns the highest code seen across list commands. Each inline command is parsed again
        /// through CheckCmdParams(false), with statistics and file paths reset.
        /// </summary>
        public virtual int StartRecover()
        {
            int res = 0;
            
            // File, folder and mask sources were already expanded into FilePaths during parsing.
            if (SourceType != CommandType.List)
            {
                return TryToRecover();
            }

            // A list file was already read into FilePaths by PrepareParams.
            if (ListType == 1)
            {
                return TryToRecover();
            }

                for (int i = 0; i < _commandList.Count; i++)
                {
                    ClearReportStatistics();

                    FilePaths.Clear();

                    // Each inline command replaces only the source argument. The destination and
                    // switches after it come from the original arguments every time.
                    Arguments[0] = _commandList[i];

                    ConsoleResult consParam = CheckCmdParams(false);

                    if (consParam == ConsoleResult.Ok)
                    {
                        int temp = res;
                        res = TryToRecover();

                        // For example, commands returning 0, 2 and then 1 leave res at 2.
                        if (res < temp)
                            res = temp;
                    }
                    else
                    {
                        string strError = "";

                        // Only missing-path errors are printed. Other parse failures skip the
                        // command without a message.
                        if (consParam == ConsoleResult.FileDirNotExist)
                            strError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileDirNotExist");
                        else if (consParam == ConsoleResult.FileNotExist)
                            strError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileNotExist");

                        if (!string.IsNullOrEmpty(strError))
                            Console.WriteLine(strError + Environment.NewLine);
                    }
                }

                return res;
            
        }

        /// <summary>
        /// The offset is written as a signed hour:minute pair. For example, +3 h gives
        /// "(UTC+03:00)", and zero gives "(UTC)".
        /// </summary>
        private void CalculateUtcOffset()
        {
            try
            {
                TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);

                if (offset.Hours == 0 && offset.Minutes == 0)
                {
                    _utcOffset = "(UTC)";
                }
                else
                {
                    // The minus sign comes from formatting Hours itself, so -5 h gives
                    // "(UTC-05:00)".
                    _utcOffset = string.Format(offset.Hours > 0 ? "(UTC+{0:00}:{1:00})" : "(UTC{0:00}:{1:00})", offset.Hours, offset.Minutes);
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "CalculateUtcOffset error " + e.Message + " " + e.StackTrace);
            }
        }

        /// <summary>
        /// Exit code priority: any error wins. Then come success without NDR, then success with
        /// NDR. When none apply, OkWithErrors is returned.
        /// </summary>
        public int TryToRecover()
        {
            try
            {
                DateTime startRecoveryDateTime = DateTime.Now;

                CalculateUtcOffset();
                WriteStartMessages();

                // Default wrapper log path. It goes to InitWrapper and to the pre and post
                // commands.
                string logpath = ProductManager.GetLogFolder() +
                                 "\\log_" + ProductManager.InternalProductHandle + ".log";

                // Copies the /replace flag into Replace before the wrapper starts.
                Replace = IsReplace;

                // For a single-file run, an existing output is deleted first. If it is locked the
                // run stops, rather than recovering over it.
                if (SingleFile && ZlpIOHelper.FileExists(OutputPath))
                {
                    if (IsFileLocked(OutputPath))
                    {
                        string message = string.Format(CommandLine.CannotReplace, OutputPath);
                        Console.WriteLine();
                        Console.WriteLine(message);
                        return (int)BinReturnValue.Error;
                    }

                    ZlpIOHelper.DeleteFile(OutputPath);
                }

                int prodNum = Convert.ToInt32(ProductManager.ProductNumber);

                // A product number of 0 means the licence value is passed in its place.
                if (prodNum == 0)
                    prodNum = (int)_license;

                // The wrapper is set up here with the console callbacks. CheckReloadWrapper may
                // replace it for each file.
                Wrapper.InitWrapper(ProductManager.InternalProductHandle,
                    KeyWorker.ProductStringToCode(),
                    prodNum,
                    WriteConsoleLog,
                    SetConsoleLabel,
                    SetConsoleProgressBar,
                    OnConsoleRecoverEnds,
                    OnConsoleWrapperLog,
                    logpath);

                _recoverLicense = License;

                // Multi-file runs need the destination folder to exist first.
                if (!SingleFile && !ZlpIOHelper.DirectoryExists(OutputPath))
                {
                    ZlpIOHelper.CreateDirectory(OutputPath);
                }

                List<string> totalFiles = new List<string>();
                int numberFile = -1;

                foreach (string file in FilePaths)
                {
                    TryToRecoverFile(file, totalFiles, ref numberFile, ref logpath);
                }

                // The combined report is written once, after every file is done.
                CreateSingleReport(IsReport, startRecoveryDateTime);
            }
            catch (Exception ex)
            {
                // An unexpected exception ends the session and counts as an error for the exit
                // code.
                _errorResultIs = true;
                Console.WriteLine(String.Format("\n[{0}] ", CommandLine.Error) + ex.Message);
                Log(LogType.Error, "Caught exception. Recovery session terminated. " + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
            }
            // Termination info is written whether or not an exception occurred.
            ProductManager.WriteTerminationInfo(true);

            if (UGStartup.KeepConsoleAfterFinish)
            {
                if (ConsoleHandle == IntPtr.Zero)
                {
                    Console.Write(PressAnyKeyText);
                    Console.ReadKey();
                }
                else
                {
                    // Sends WM_KEYDOWN with VK_RETURN to the parent console window, so that its
                    // prompt returns without waiting for the user.
                    Win32.PostMessage(new HandleRef(null, ConsoleHandle), 0x100U, (IntPtr)0xD, (IntPtr)0);
                }
            }

            if (_errorResultIs)
                return (int)BinReturnValue.Error;

            if (_noErrorResultIs && !_ndrResultIs)
                return (int)BinReturnValue.NoError;

            if (_noErrorResultIs && _ndrResultIs)
            {
                return (int)BinReturnValue.NoErrorNDR;
            }

            return (int)BinReturnValue.OkWithErrors;
        }
        
        /// <summary>
        /// Recovers one input file end to end: it checks the file, picks the product, reloads the
        /// wrapper, runs recovery, collects the result files, then writes hashes, reports and
        /// statistics. Errors are caught per file, so the loop in TryToRecover goes on to the next
        /// one.
        /// </summary>
        private void TryToRecoverFile(string file, List<string> allFiles, ref int fileCounter, ref string logPath)
        {
            // allFiles stops the same path from being recovered twice in one run, for example when
            // a list repeats a file.
            if (!allFiles.Contains(file))
            {
                // A locked source counts as an error and is not added to allFiles. A path that no
                // longer exists is not treated as locked and goes on to product detection.
                if (ZlpIOHelper.FileExists(file) && IsFileLocked(file))
                {
                    string message = string.Format(ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileIsUsed"), file);
                    Console.WriteLine();
                    Console.WriteLine(message);
                    _errorResultIs = true;
                }
                else
                {
                    FileToRecover ftr = new FileToRecover(file);
                    DetectFileRecoveryProduct(ref ftr, _inputFormat);

                    // Files that no product recognises are skipped silently, without counting.
                    if (ftr.RecoveryProduct.Handle == EmptyProduct.Handle)
                        return;

                    string fileMask = string.Empty;
                    string fnMask = string.Empty;

                    _filesToRecover.Add(ftr);
                    allFiles.Add(ftr.Path);

                    try
                    {
                        // fileCounter starts at -1, so the first file is 0. CheckReloadWrapper and
                        // WriteReportHeader treat file 0 specially.
                        fileCounter++;
                        DateTime startRecoveryDateTime = DateTime.Now;
                        _needInsertLine = false;
                        // The working folder is reset to the product folder for each file.
                        Environment.CurrentDirectory = ProductManager.ProductPath();

                        if (NeedRefreshOutputPath)
                        {
                            OutputPath = ZlpPathHelper.GetDirectoryName(file);
                        }

                        Console.Write(_recoveringText + ftr.Path + Environment.NewLine);

                        CheckUnsupportedParams(ftr.RecoveryProduct);
                        CheckReloadWrapper(ftr.RecoveryProduct.Handle, fileCounter);

                        // OutputReportPath starts as the run destination. GetOutputPath may narrow
                        // it to a /s subfolder.
                        OutputReportPath = OutputPath;
                        bool needNewCommonPath = false; 
                        string outPath = GetOutputPath(file, ftr, ref needNewCommonPath);

                        if (IsLogPathSet)
                        {
                            Wrapper.SetLogPath(_logPath);
                        }

                        // CreateTempPath is called again for every file when /temp is absent.
                        string tempDir = IsTempDirSet ? _tempPath : CreateTempPath(ProductManager.GetTempPath(), ProductManager.ProductHandle);

                        // One bit per ParamInfosList entry, all set before the wrapper call. For
                        // example, 3 entries give (1 << 3) - 1 = 7 (binary 111). The wrapper
                        // reports through c_flags which bits it accepted, and WriteCmdCheckResMsg
                        // reads the result as CmdArgs.
                        uint c_flags = (uint)(1 << (ParamInfosList.Count)) - 1;

                        ParamInfo[] pobj_in = ParamInfosList.ToArray();
                        if (Wrapper.CheckCommandLineParams(ref c_flags, pobj_in, pobj_in.Length) == -1)
                        {
                            WriteCmdCheckResMsg((CmdArgs)(int)c_flags);
                        }

                        // The header must come first, because it clears _reportTxt and opens the
                        // HTML document that the later sections are added to.
                        WriteReportHeader(fileCounter, startRecoveryDateTime);
                        // The per-file report always uses index 0, so its file block is grey. The
                        // combined copy uses the real file number, so its colours alternate.
                        WriteStartFileInfo(0, file, true);
                        WriteRecoveryInProgress(true);

                        if (_isSingleReport && _reportTypes.Contains(ReportHtml))
                        {
                            WriteStartFileInfo(fileCounter, file, false);
                            WriteRecoveryInProgress(false);
                        }

                        if (_prePath != "")
                        {
                            StartPrePost(0, file, logPath, outPath, tempDir);
                        }

                        // noCommonPath is true when GetOutputPath left the destination unchanged.
                        bool noCommonPath = OutputPath == outPath;
                        ZlpFileInfo[] tmpFiles = null;

                        // The folder contents are listed before recovery so that
                        // CreateCommonDirRecoveryFilesList can keep only the names that appear
                        // afterwards.
                        if ((IsSaveToCommonDir && (ftr.RecoveryProduct.IsCommonDirSupported || noCommonPath)) || needNewCommonPath)
                        {
                            tmpFiles = new ZlpDirectoryInfo(OutputReportPath).GetFiles();
                        }

                        int recResult;

                        bool needReplace = false;
                        bool createTmpFile = false;
                        string replaceFilePath = "";

                        // For the Olr product with /replace and an existing output, recovery goes
                        // to a free numbered name first. ReplaceFile then swaps it into place.
                        if ((ftr.RecoveryProduct.Handle.ToLower() == UGController.ProductsNames.Olr.ToString().ToLower()) && ZlpIOHelper.FileExists(outPath) && IsReplace)
                        {
                            replaceFilePath = outPath;
                            CheckReplaceParam(ftr, ref replaceFilePath);
                            recResult = RunRecover(ftr.Path, replaceFilePath, tempDir, fileCounter);
                            createTmpFile = true;
                        }
                        else
                        {
                            if (IsReplace && ZlpIOHelper.FileExists(outPath))
                                needReplace = true;

                            // Olr receives the output file path. Every other product receives its
                            // folder.
                            recResult = RunRecover(ftr.Path, ftr.RecoveryProduct.Handle.ToLower() != UGController.ProductsNames.Olr.ToString().ToLower() ? ZlpPathHelper.GetDirectoryName(outPath) : outPath, tempDir, fileCounter);
                        }

                        List<ZlpFileInfo> recoveryFilesList = new List<ZlpFileInfo>();

                        // The numbered file is swapped into place only if recovery actually
                        // created it.
                        if (createTmpFile && ZlpIOHelper.FileExists(replaceFilePath))
                        {
                            ReplaceFile(ref outPath, replaceFilePath, recoveryFilesList);
                        }

                        if ((IsSaveToCommonDir && (ftr.RecoveryProduct.IsCommonDirSupported || noCommonPath)) || needNewCommonPath)
                        {
                            CreateCommonDirRecoveryFilesList(recoveryFilesList, tmpFiles);
                        }

                        _recoveryFinished = DateTime.Now;
                        _timeElapsed = _recoveryFinished - startRecoveryDateTime;

                        ORWrapper.RecoveryResults results = new ORWrapper.RecoveryResults();
                        // The wrapper's analysis results are read before DeInitWrapper below.
                        Wrapper.GetRecoveryReport(ref results);

                        string sRecRes = "";
                        bool bIsResultSuccess = false;
                        // GetCodeInfo turns the code into a message and a success flag.
                        ORRetCodeAnalyzer.GetCodeInfo(recResult, ref sRecRes, ref bIsResultSuccess);
                        if (recResult == -3000)
                        {
                            sRecRes = String.Format(sRecRes, _forceTimeout);
                        }
                        // With /replace, a successful in-place recovery adds the output itself to
                        // the result list.
                        if (needReplace && bIsResultSuccess)
                        {
                            recoveryFilesList.Add(new ZlpFileInfo(outPath));
                        }

                        UpdateReportStatisticsResults(bIsResultSuccess, recResult);
                        sRecRes = RemoveHtmlTags(sRecRes);
                        Console.WriteLine(sRecRes);

                        // On failure, the location passed to the report stays the computed output
                        // path.
                        string outputCommonPath = outPath;
                        string recoveryLogDir = Wrapper.GetProtectionLogPath();
                        // The protection log path must be read before DeInitWrapper.
                        Wrapper.DeInitWrapper();

                        ZlpFileInfo[] recoverFileList;

                        if ((IsSaveToCommonDir && (ftr.RecoveryProduct.IsCommonDirSupported || noCommonPath)) || needNewCommonPath)
                            recoverFileList = recoveryFilesList.ToArray();
                        else
                            recoverFileList = CreateRecoveryFilesList(outPath);

                        if (!string.IsNullOrEmpty(fileMask))
                        {
                            DnMask = fileMask;
                        }
                        if (!string.IsNullOrEmpty(fnMask))
                        {
                            FnMask = fnMask;
                        }

                        CalculateHashes(file, recoverFileList, recoveryLogDir);

                        if (_caseInfo != "" && ZlpIOHelper.FileExists(_caseInfo))
                        {
                            string text = ZlpIOHelper.ReadAllText(_caseInfo);
                            text = text.Replace("\n", "<br/>");
                            // The case text is added as an extra HTML section, with newlines as
                            // breaks.
                            AppendTableSection("Encase Entry Info", text, "", "EncaseEntryInfo");
                        }

                        if (_postPath != "")
                        {
                            // The post command receives OutputReportPath, which can differ from
                            // outPath.
                            StartPrePost(1, file, logPath, OutputReportPath, tempDir);
                        }

                        if (bIsResultSuccess)
                        {
                            // When the result is a single file, its folder is used as the
                            // location.
                            outputCommonPath = ZlpIOHelper.FileExists(OutputReportPath) ? ZlpPathHelper.GetDirectoryName(OutputReportPath) : OutputReportPath;
                            outputCommonPath = outputCommonPath.TrimEnd(new char[] { '\\' });
                            outputCommonPath += "\\";

                            string filesMask = outputCommonPath;

                            // The printed location gets a file mask only for Olr, and for Esr when
                            // subfolder output is off.
                            if ((!LordaRio.UI.Common.ProductManager.RecoveryToSubfolderCmd && ftr.RecoveryProduct.Handle.ToLower() == UGController.ProductsNames.Esr.ToString().ToLower()) ||
                                ftr.RecoveryProduct.Handle.ToLower() == UGController.ProductsNames.Olr.ToString().ToLower())
                            {
                                filesMask += GetResultFilesMask(recoverFileList);
                            }
                            Console.WriteLine(_recoveredToText + filesMask);
                        }

                        // The per-file section is always written. The combined copy is written
                        // only for an HTML single report.
                        WriteEndFileInfo(recResult, outputCommonPath, results, true);
                        if (_isSingleReport && _reportTypes.Contains(ReportHtml))
                        {
                            WriteEndFileInfo(recResult, outputCommonPath, results, false);
                        }

                        WriteEndRecoverInfo(true);
                        // Reports are built after WriteEndRecoverInfo has added the footer entries
                        // that CreatePlainReport looks for.
                        CreateReports(IsReport, IsHash, file, sRecRes);

                        AddStatistic(file, recoverFileList);
                        try
                        {
                            // An output folder that this run created and left empty is removed
                            // again.
                            if (IsDirectoryCreate && ZlpIOHelper.DirectoryExists(OutputReportPath) && ZlpIOHelper.GetDirectories(OutputReportPath).Length + ZlpIOHelper.GetFiles(OutputReportPath).Length == 0)
                            {
                                ZlpIOHelper.DeleteDirectory(OutputReportPath, true);
                            }
                        }
                        catch (Exception e)
                        {
                            Log(LogType.Error, "DeleteDirectory_error " + e.Message + " " + e.StackTrace);
                        }
                        // The console time includes hashing and reports, so it can be longer than
                        // the recovery time in the report.
                        TimeSpan time = (DateTime.Now - startRecoveryDateTime);
                        string Str;
                        Str = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableFileRecoveryTime");
                        // Days are shown only when non-zero. For example, 1 day, 2 h, 3 min and 4
                        // s prints "01:02:03:04".
                        if (time.Days > 0)
                        {
                            Str += time.Days.ToString("0#") + ":";
                        }

                        Str += time.Hours.ToString("0#") + ":" + time.Minutes.ToString("0#") + ":" + time.Seconds.ToString("0#");
                        Console.WriteLine(Str);

                        Console.WriteLine("");

                        // A one-second pause follows every file.
                        Thread.Sleep(1000);
                    }
                    catch (PathTooLongException)
                    {
                        // A path over the length limit gets the localised path-too-long message.
                        _errorResultIs = true;
                        Console.WriteLine(string.Format("\n[{0}] ", CommandLine.Error) + _outputPathTooLongText + Environment.NewLine);
                    }
                    catch (Exception ex)
                    {
                        _errorResultIs = true;
                        Console.WriteLine(string.Format("\n[{0}] ", CommandLine.Error) + ex.Message + Environment.NewLine);
                    }
                }
            }
        }

        /// <summary>
        /// Only prints warnings. Switches the product does not support are ignored rather than
        /// failing the file.
        /// </summary>
        private void CheckUnsupportedParams(ORProduct recoveryProduct)
        {
            string tmpOutputFormat = _outputFormat;
            
            // The password warning is printed for any product whenever /pwd was given.
            if (HasPassword)
                Console.Write(ProductManager.ReadResource("App/Strings/CommandLine/Messages/PasswordNotSupport") + Environment.NewLine, recoveryProduct.Name);

            string resFormat = ProductManager.ReadResourceDefault("App/Strings/CommandLine/FileOutput/" + recoveryProduct.Handle, "-");

            if (resFormat == "-")
            {
                if (DateFormatSet)
                    Console.WriteLine(CommandLine.ParametrNotSupport, recoveryProduct.Name, DataFormatParam);

                if (FnMaskSet)
                    Console.WriteLine(CommandLine.ParametrNotSupport, recoveryProduct.Name, FnParam);

                if (IsReplace)
                    Console.WriteLine(CommandLine.ParametrNotSupport, recoveryProduct.Name, ReplaceParam);
            }

            // The output extension must appear in the product's resource text. With "-" as the
            // resource, any set output format triggers the warning.
            if (!string.IsNullOrEmpty(tmpOutputFormat) && resFormat.IndexOf(tmpOutputFormat) == -1)
            {
                Console.WriteLine(CommandLine.OfBadFormat);
            }
        }

        /// <summary>
        /// The wrapper is reloaded for a product other than the internal one, for a licence change,
        /// and for every file after the first. Demo mode then forces a reload with no licence.
        /// </summary>
        private void CheckReloadWrapper(string productHandle, int fileCounter)
        {
            if (productHandle != ProductManager.InternalProductHandle)
            {
                ReloadWrapper(productHandle, _recoverLicense);
                Wrapper.SetProductSid(productHandle);
            }

            if (_recoverLicense != _license)
            {
                ReloadWrapper(productHandle, _recoverLicense);
                Wrapper.SetProductSid(productHandle);
            }
            else
            {
                if (fileCounter != 0)
                {
                    ReloadWrapper(productHandle, _recoverLicense);
                    Wrapper.SetProductSid(productHandle);
                }
            }

            if (IsDemoMode)
            {
                // The demo reload does not call SetProductSid.
                ReloadWrapper(productHandle, LicenseVersion.None);
            }
        }

        /// <summary>
        /// With /s, the subfolder path below FileRoot is mirrored under OutputPath. For example,
        /// FileRoot "C:\in\" and file "C:\in\a\b\x.pst" give OutputPath + "a\b".
        /// </summary>
        private string GetOutputPath(string file, FileToRecover ftr, ref bool needNewCommonPath)
        {
            string outPath = "";
            if (IsS)
            {
                if (string.IsNullOrEmpty(FileRoot))
                {
                    outPath = OutputPath;
                    OutputReportPath = OutputPath;
                }
                else
                {
                    int i = file.LastIndexOf("\\");
                    string path = file.Substring(0, i + 1);
                    // Starts one character early so that the leading backslash is included. The
                    // next step then drops it.
                    path = path.Substring(FileRoot.Length - 1, path.Length - FileRoot.Length);

                    // For a file directly in FileRoot, the slice is empty and outPath becomes
                    // OutputPath itself.
                    if (path != "")
                    {
                        path = path.Substring(1, path.Length - 1);
                    }

                    outPath = OutputPath + path;
                    OutputReportPath = outPath;
                    
                    if (!ZlpIOHelper.DirectoryExists(outPath))
                        ZlpIOHelper.CreateDirectory(outPath);
                }
            }

            // Common-directory output applies only to products that support it.
            if (IsSaveToCommonDir && ftr.RecoveryProduct.IsCommonDirSupported)
            {
                if (!SingleFile)
                {
                    // The per-file subfolder argument is false here, because /c is set.
                    outPath = CreateRecoverResultPath(ZlpPathHelper.GetFileName(ftr.Path), IsS ? outPath : OutputPath, !IsSaveToCommonDir, FnMask, FnTypes);
                }
                else
                {
                    if (!IsS)
                    {
                        outPath = OutputPath;
                    }
                }
            }
            else
            {
                if (SingleFile)
                {
                    outPath = OutputPath;
                }
                else
                {
                    if (outPath == "")
                    {
                        outPath = OutputPath;
                    }

                    if (!Common.ProductManager.RecoveryToSubfolderCmd)
                    {
                        outPath = CreateRecoverResultPath(ZlpPathHelper.GetFileName(ftr.Path), outPath, IsSaveToCommonDir, FnMask, FnTypes);
                        // Without subfolder output, the result path is a new common path, so the
                        // new-files comparison is used to find the results.
                        needNewCommonPath = true;
                    }
                    else
                    {
                        outPath = CreateRecoverResultPath(ZlpPathHelper.GetFileName(ftr.Path), IsS ? outPath : OutputPath, !IsSaveToCommonDir, FnMask, FnTypes);
                    }
                }
            }

            return outPath;
        }

        /// <summary>
        /// Finds a free name by counting upward. For example, "out.pst" becomes "out (2).pst", then
        /// "out (3).pst". When the extension differs from the source's, the counter goes after the
        /// full name: "out.x (2)".
        /// </summary>
        private void CheckReplaceParam(FileToRecover ftr, ref string newOutPath)
        {
            int count = 2;
            bool firstTime = false;
            while (ZlpIOHelper.FileExists(newOutPath))
            {
                if (!firstTime)
                {
                    // The numbered name goes before the extension only when the output keeps the
                    // source's extension.
                    if (ZlpPathHelper.GetExtension(ftr.Name) == ZlpPathHelper.GetExtension(newOutPath))
                    {
                        newOutPath = ZlpPathHelper.GetDirectoryName(newOutPath) + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(newOutPath) + " (" + count++ + ")" + ZlpPathHelper.GetExtension(newOutPath);
                    }
                    else
                    {
                        newOutPath = ZlpPathHelper.GetDirectoryName(newOutPath) + "\\" + ZlpPathHelper.GetFileName(newOutPath) + " (" + count++ + ")";
                    }

                    firstTime = true;
                }
                else
                {
                    // tmpCount is the number now in the name, and its digits are cut. For example,
                    // "out (9)" loses "9)" to give "out (", and then becomes "out (10)".
                    var tmpCount = count - 1;

                    if (ZlpPathHelper.GetExtension(ftr.Name) == ZlpPathHelper.GetExtension(newOutPath))
                    {
                        string tmp = ZlpPathHelper.GetFileNameWithoutExtension(newOutPath);
                        // Cuts the old number and ")" from the end before adding the next. For
                        // example, "out (2)" becomes "out (" and then "out (3)".
                        newOutPath = ZlpPathHelper.GetDirectoryName(newOutPath) + "\\" + tmp.Substring(0, tmp.Length - tmpCount.ToString(CultureInfo.InvariantCulture).Length - 1) + count++ + ")" +
                            ZlpPathHelper.GetExtension(newOutPath);
                    }
                    else
                    {
                        string tmp = ZlpPathHelper.GetFileName(newOutPath);
                        newOutPath = ZlpPathHelper.GetDirectoryName(newOutPath) + "\\" + tmp.Substring(0, tmp.Length - tmpCount.ToString(CultureInfo.InvariantCulture).Length - 1) + count++ + ")";
                    }
                }
            }
        }

        /// <summary>
        /// If the old output cannot be deleted, the result stays under its numbered name and
        /// outPath is pointed there.
        /// </summary>
        private void ReplaceFile(ref string outPath, string newOutPath, List<ZlpFileInfo> recoveryFilesList)
        {
            bool canNotCopy = false;
            try
            {
                ZlpIOHelper.DeleteFile(outPath);
            }
            catch
            {
                canNotCopy = true;
                Console.WriteLine(CommandLine.CannotReplace, "\"" + outPath + "\"");
            }
            finally
            {
                if (canNotCopy)
                {
                    outPath = newOutPath;
                }
                else
                {
                    // On success the new file is moved onto the old name and counted as a result.
                    ZlpFileInfo zfi = new ZlpFileInfo(newOutPath);
                    zfi.MoveTo(outPath);
                    recoveryFilesList.Add(zfi);
                }
            }
        }

        /// <summary>
        /// Adds only files whose names were not present before recovery and are not already in the
        /// list.
        /// </summary>
        private void CreateCommonDirRecoveryFilesList(List<ZlpFileInfo> recoveryFilesList, ZlpFileInfo[] recoveryFiles)
        {
            // Names are compared exactly, so a file rewritten under a name that existed before is
            // not picked up.
            foreach (ZlpFileInfo curFile in new ZlpDirectoryInfo(OutputReportPath).GetFiles())
            {
                bool addFile = true;
                foreach (ZlpFileInfo resultFile in recoveryFiles)
                {
                    if (curFile.Name == resultFile.Name)
                    {
                        addFile = false;
                        break;
                    }
                }

                if (addFile && !recoveryFilesList.Contains(curFile))
                    recoveryFilesList.Add(curFile);
            }
        }

        /// <summary>
        /// Sorts one file's result into success, NDR or error, updating both the counters and the
        /// exit-code flags.
        /// </summary>
        private void UpdateReportStatisticsResults(bool bIsResultSuccess, int iRecResult)
        {
            if (bIsResultSuccess)
            {
                _successfullyResults++;
                _noErrorResultIs = true;
            }
            else
            {
                // NDR results are counted apart from errors. They lead to the NoErrorNDR exit
                // code, not Error.
                if (iRecResult == (int)BinReturnValue.NdrError)
                {
                    _ndrResults++;
                    _ndrResultIs = true;
                }
                else
                {
                    _errorResults++;
                    _errorResultIs = true;
                }
            }
        }

        /// <summary>
        /// If OutputReportPath is a file, it alone is the result. Otherwise all files below it are
        /// listed, falling back to outPath when nothing is found.
        /// </summary>
        private ZlpFileInfo[] CreateRecoveryFilesList(string outPath)
        {
            ZlpDirectoryInfo dir = new ZlpDirectoryInfo(OutputReportPath);
            ZlpFileInfo[] recoverFileList;

            if (!ZlpIOHelper.FileExists(OutputReportPath))
            {
                // Subfolders are included in the listing.
                recoverFileList = dir.GetFiles("*.*", SearchOption.AllDirectories);
                if (recoverFileList.Length == 0)
                {
                    if (ZlpIOHelper.DirectoryExists(outPath))
                    {
                        dir = new ZlpDirectoryInfo(outPath);
                        recoverFileList = dir.GetFiles("*.*", SearchOption.AllDirectories);
                    }
                }
            }
            else
            {
                recoverFileList = new ZlpFileInfo[1];
                recoverFileList[0] = new ZlpFileInfo(OutputReportPath);
            }
            return recoverFileList;
        }

        private void CalculateHashes(string file, IEnumerable<ZlpFileInfo>recoverFileList, string protectLogpath)
        {
            // When no algorithm was named, MD5 is the default everywhere hashes are used. Lists
            // are printed to the console only when no report is being written.
            if (IsHash)
            {
                // Both lists are cleared so that they hold only this file's results and logs.
                _resultHash.Clear();
                _logHash.Clear();
                _sourceHash.File = file;
                if(!IsReport)            
                {
                    Console.WriteLine(_recoveryHashes);
                }

                if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                {
                    _sourceHash.HashMd5 = CalculateMd5(file);
                    if (!IsReport)
                    {
                        Console.WriteLine("\"" + ZlpPathHelper.GetFileName(_sourceHash.File) + "\" MD5: " + _sourceHash.HashMd5);
                    }
                }
                if (_hashTypes.Contains(HashSha1))
                {
                    _sourceHash.HashSha1 = CalculateSha1(file);
                    if (!IsReport)
                    {
                        Console.WriteLine("\"" + ZlpPathHelper.GetFileName(_sourceHash.File) + "\" SHA1: " + _sourceHash.HashSha1);
                    }
                }
                if (_hashTypes.Contains(HashCrc32))
                {
                    _sourceHash.HashCrc32 = CalculateCrc32(file);
                    if (!IsReport)
                    {
                        Console.WriteLine("\"" + ZlpPathHelper.GetFileName(_sourceHash.File) + "\" CRC32: " + _sourceHash.HashCrc32);
                    }
                }

                // Each result file gets a Hash entry with the selected algorithms.
                foreach (ZlpFileInfo file1 in recoverFileList)
                {
                    Hash curHash = new Hash();
                    curHash.File = file1.FullName;
                    if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                    {
                        curHash.HashMd5 = CalculateMd5(file1.FullName);
                        if (!IsReport)
                        {
                            Console.WriteLine("\"" + ZlpPathHelper.GetFileName(curHash.File) + "\" MD5: " + curHash.HashMd5);
                        }
                    }
                    if (_hashTypes.Contains(HashSha1))
                    {
                        curHash.HashSha1 = CalculateSha1(file1.FullName);
                        if (!IsReport)
                        {
                            Console.WriteLine("\"" + ZlpPathHelper.GetFileName(curHash.File) + "\" SHA1: " + curHash.HashSha1);
                        }
                    }
                    if (_hashTypes.Contains(HashCrc32))
                    {
                        curHash.HashCrc32 = CalculateCrc32(file1.FullName);
                        if (!IsReport)
                        {
                            Console.WriteLine("\"" + ZlpPathHelper.GetFileName(curHash.File) + "\" CRC32: " + curHash.HashCrc32);
                        }
                    }
                    _resultHash.Add(curHash);
                }

                // The application log is hashed as well, from the /log path when one was given.
                string logPath = ProductManager.GetLogFolder() + "\\" + "log_" + ProductManager.InternalProductHandle + ".log";
                if (IsLogPathSet)
                {
                    logPath = _logPath;
                }
                AddLogHash(logPath, !IsReport);

                // The protection log is hashed only when the wrapper reported a path to an
                // existing file.
                if (!string.IsNullOrEmpty(protectLogpath) && ZlpIOHelper.FileExists(protectLogpath))
                {
                    AddLogHash(protectLogpath, !IsReport);
                }

                // The HTML hash table is built for every hashed file, whether or not /report is
                // set.
                WriteHashInfo(file);
            }
        }

        /// <summary>
        /// Same counting as CheckReplaceParam. For example, "r.txt" becomes "r (2).txt", then "r
        /// (3).txt".
        /// </summary>
        private string ChangedFileName(string name)
        {
            int count = 2;
            bool firstRun = false;
            string dir = ZlpPathHelper.GetDirectoryName(name);
            // The directory always ends in a backslash, so the new names join on correctly.
            if (!dir.EndsWith("\\"))
            {
                dir += "\\";
            }

            while (ZlpIOHelper.FileExists(name))
            {
                if (!firstRun)
                {
                    name = dir + ZlpPathHelper.GetFileNameWithoutExtension(name) + " (" + count++ + ")" + ZlpPathHelper.GetExtension(name);
                    firstRun = true;
                }
                else
                {
                    int lastCount = count - 1;
                    string tmp = ZlpPathHelper.GetFileNameWithoutExtension(name);
                    name = dir + tmp.Substring(0, tmp.Length - lastCount.ToString(CultureInfo.InvariantCulture).Length - 1) + count++ + ")" +
                        ZlpPathHelper.GetExtension(name);
                }
            }

            return name;
        }

        /// <summary>
        /// Builds a mask from the common prefix and common suffix of the names. For example,
        /// "rec_1.pst" and "rec_2.pst" give "rec_*.pst". One file returns its own name, and no
        /// files returns "".
        /// </summary>
        private string GetResultFilesMask(ZlpFileInfo[] recoverFileList)
        {
            try
            {
                string Result = "";
                if (recoverFileList.Length == 0)
                {
                    return string.Empty;
                }

                if (recoverFileList.Length == 1)
                {
                    return recoverFileList[0].Name;
                }

                // The forward pass grows the prefix while every name has the same character at
                // position i.
                for (int i = 0; i < recoverFileList[0].Name.Length; i++)
                {
                    bool isEqual = true;
                    for (int j = 1; j < recoverFileList.Length; j++)
                    {
                        if (recoverFileList[j].Name.Length <= i || recoverFileList[j].Name[i] != recoverFileList[0].Name[i])
                        {
                            isEqual = false;
                            break;
                        }
                    }

                    if (!isEqual)
                        break;
                    Result += recoverFileList[0].Name[i];
                }

                Result += "*";

                string tmpRes = "";
                // The backward pass works on reversed names to find the common suffix, which is
                // reversed back before it is appended.
                for (int i = 0; i < recoverFileList[0].Name.Length; i++)
                {
                    bool isEqual = true;
                    for (int j = 1; j < recoverFileList.Length; j++)
                    {
                        if (recoverFileList[j].Name.Length <= i || ReverseString(recoverFileList[j].Name)[i] != ReverseString(recoverFileList[0].Name)[i])
                        {
                            isEqual = false;
                            break;
                        }
                    }

                    if (!isEqual)
                        break;
                    tmpRes += ReverseString(recoverFileList[0].Name)[i];
                }

                Result += ReverseString(tmpRes);

                return Result;
            }
            catch
            {
                return string.Empty;
            }
        }

        private string ReverseString(string str)
        {
            char[] arr = str.ToCharArray();
            Array.Reverse(arr);
            return (new string(arr));
        }

        /// <summary>
        /// "&lt;br&gt;" becomes a newline before the other tags are stripped, so line breaks
        /// survive in the console.
        /// </summary>
        private string RemoveHtmlTags(string sRecRes)
        {
            sRecRes = sRecRes.Replace("<br>", "\n");
            // For example, "<b>OK</b><br>done" becomes "OK" and "done" on two lines.
            Regex regex = new Regex("<[^>]*>");
            sRecRes = regex.Replace(sRecRes, string.Empty);
            return sRecRes;
        }

        /// <summary>
        /// Printed at the start of each TryToRecover, after parsing, so the warnings collected
        /// during parsing appear here.
        /// </summary>
        private void WriteStartMessages()
        {
            // The source line is skipped when no FileRoot was set, as for a list file.
            if (!string.IsNullOrEmpty(FileRoot))
                Console.WriteLine(_sourceDirText + FileRoot);

            Console.WriteLine(_destinationText + OutputPath);
            Console.WriteLine("");

            if (!string.IsNullOrEmpty(_fileNotFoundWarningMessage))
            {
                Console.WriteLine(_fileNotFoundWarningMessage + Environment.NewLine);
            }

            if (_notSupportedExtensionSet)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/NotSupportedExtensionSet"));
            }
        }

        /// <summary>
        /// Takes the later of now and the stored tick value, both shifted by the same number of
        /// hours. This keeps the date passed to the key check from falling behind the stored value.
        /// </summary>
        private DateTime GetDateTime()
        {
            DateTime dateTime = DateTime.Now;

            dateTime = dateTime.AddHours(6);

            // The stored value is read as a tick count.
            string timeDate = ProductManager.ReadResourceDefault("User/Activation/SystemConfigurationMode", "");

            if (!string.IsNullOrEmpty(timeDate))
            {
                long checkTimeBin = Convert.ToInt64(timeDate);
                DateTime checkTime = new DateTime(checkTimeBin);

                checkTime = checkTime.AddHours(6);

                if (checkTime > dateTime)
                {
                    dateTime = checkTime;
                }
            }
            return dateTime;
        }

        /// <summary>
        /// The wrapper must be deinitialised before SetWrapper swaps it. The log path always uses
        /// the internal product handle, even for another product.
        /// </summary>
        private void ReloadWrapper(string product, LicenseVersion licenseVersion)
        {
            Wrapper.DeInitWrapper();
            SetWrapper(product);

            // The same product-number rule as TryToRecover applies: 0 is replaced by the licence
            // value.
            int prodNum = Convert.ToInt32(ProductManager.ProductNumber);
            if (prodNum == 0)
                prodNum = (int)licenseVersion;

            Wrapper.InitWrapper(
                product,
                KeyWorker.ProductStringToCode(product),
                prodNum,
                WriteConsoleLog,
                SetConsoleLabel,
                SetConsoleProgressBar,
                OnConsoleRecoverEnds,
                OnConsoleWrapperLog,
                ProductManager.GetLogFolder() + "\\log_" + ProductManager.InternalProductHandle + ".log");
        }

        /// <summary>
        /// Hides a parent cmd window when hide is true and remembers its handle, or restores and
        /// focuses the remembered window otherwise. Processes with any other name are left alone.
        /// </summary>
        public void HideProcessWindow(Process process, bool hide)
        {
            if (process != null)
            {
                try
                {
                    if (process.ProcessName == "cmd")
                    {
                        IntPtr handle = process.MainWindowHandle;

                        if (hide)
                        {
                            _parentWindowHandle = handle;
                            Win32.ShowWindow(handle, Win32.SW_HIDE);
                        }
                        else
                        {
                            Win32.ShowWindow(_parentWindowHandle, Win32.SW_RESTORE); //Restore
                            Win32.SetForegroundWindow(_parentWindowHandle); //Make the window visible if it has been hidden
                        }
                    }
                }
                catch (Win32Exception ex)
                {
                    // Window errors are only logged.
                    Log(LogType.Error, "HideProcessWindow Error " + ex.Message + " " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Prints one localised line for each of six switch groups whose bit is clear in
        /// curCmdFlags.
        /// </summary>
        private void WriteCmdCheckResMsg(CmdArgs curCmdFlags)
        {
            Console.WriteLine();

            if ((curCmdFlags & CmdArgs.FileMaskPath) == 0)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/CheckCmdParams/FileMaskPath"));
            }

            if ((curCmdFlags & CmdArgs.LogPath) == 0)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/CheckCmdParams/LogPath"));
            }

            if ((curCmdFlags & CmdArgs.OutputDir) == 0)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/CheckCmdParams/OutputDir"));
            }

            if ((curCmdFlags & CmdArgs.Pwd) == 0)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/CheckCmdParams/Pwd"));
            }

            if ((curCmdFlags & CmdArgs.RunDemo) == 0)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/CheckCmdParams/RunDemo"));
            }
            if ((curCmdFlags & CmdArgs.TempDir) == 0)
            {
                Console.WriteLine(ProductManager.ReadResource("App/Strings/CommandLine/Errors/CheckCmdParams/TempDir"));
            }
        }

        /// <summary>
        /// A temporary wrapper is initialised before the help text is printed. It is not used
        /// afterwards in this method.
        /// </summary>
        public void ShowHelp()
        {
            // The help text is one resource string.
            string helpMessage = ProductManager.ReadResource("App/Strings/CommandLine/Help");

            ORWrapper wrp = new ORWrapper();

            IKey key = CommonUtils.GetKeyWorker();     
            wrp.InitWrapper(
                ProductManager.InternalProductHandle,
                key.ProductStringToCode(),
                key.LicenseType,
                WriteConsoleLog,
                SetConsoleLabel,
                SetConsoleProgressBar,
                OnConsoleRecoverEnds,
                OnConsoleWrapperLog,
                ProductManager.GetLogFolder() + "\\log_" +
                ProductManager.InternalProductHandle + ".log");

            if (UGStartup.KeepConsoleAfterFinish)
            {
                // Without a parent window the user is told to press any key. With one, the text
                // asks for Enter.
                if (ConsoleHandle == IntPtr.Zero)
                {
                    helpMessage += CommandLine.PressAnyKey;
                }
                else
                {
                    helpMessage += CommandLine.PressEnter;
                }
            }

            Console.WriteLine(helpMessage);
        }

        /// <summary>
        /// Maps a result code to a message. Console mode prints it, and for most codes the help as
        /// well; other modes show a message box.
        /// </summary>
        public void ShowError(ConsoleResult res, MainMode mode)
        {
            string consoleError = "";

            switch (res)
            {
                case ConsoleResult.BadParams:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/BadParameters");
                    break;
                case ConsoleResult.FileDirNotExist:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileDirDoesntExist");
                    break;
                case ConsoleResult.FileNotExist:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileDoesntExist");
                    break;
                case ConsoleResult.FileDirIsEmpty:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileDirIsEmpty");
                    // The empty-folder message names FileRoot.
                    consoleError = string.Format(consoleError, FileRoot);
                    break;
                case ConsoleResult.KeyError:

                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/CommandLineNotSupported");
                    string lic;

                    // The licence type is mapped to a name for the message: 1, 2 and 3, with any
                    // other value shown as "No License".
                    switch ((int)CommonUtils.GetKeyWorker().LicenseType)
                    {
                        case 1:
                            lic = "Standart";
                            break;
                        case 2:
                            lic = "Enterprise";
                            break;
                        case 3:
                            lic = "Service";
                            break;
                        default:
                            lic = "No License";
                            break;
                    }

                    consoleError = string.Format(consoleError, lic);
                    break;
                case ConsoleResult.InvalidSignature:
                    consoleError = CommandLine.InvalidSign;
                    break;
                case ConsoleResult.TempDirPathDoesntExist:
                        consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/TempDirPathDoesntExist");
                    break;
                case ConsoleResult.FileListNotFound:
                        consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/FileListNotFound");
                    break;
                case ConsoleResult.SfNotSupported:
                        consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/SFNotSupported");
                    break;
                case ConsoleResult.InvalidOutFormat:
                    consoleError = CommandLine.OfBadFormat;
                    break;
                case ConsoleResult.InvalidInFormat:
                    consoleError = CommandLine.FiBadFormat;
                    break;
                case ConsoleResult.SfManyFilesError:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/SfManyFiles");
                    break;
                case ConsoleResult.SfNoFileName:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/SfNoFileName");
                    break;
                case ConsoleResult.UnknownArgument:
                    consoleError = CommandLine.UnknownArgument;
                    // Several of these messages quote the whole process command line.
                    consoleError = string.Format(consoleError, "\"" + Environment.CommandLine + "\"");
                    break;
                case ConsoleResult.WrongFilelistType:
                    consoleError = CommandLine.FileListWrongTypeMessage;
                    // The product name for the message comes from a new ORProduct for the internal
                    // handle.
                    ORProduct product = new ORProduct(ProductManager.InternalProductHandle);
                    consoleError = string.Format(consoleError, product.Name);
                    break;
                case ConsoleResult.CombinationOfSourceAndDestinationParamsNotSupport:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/BadCombinationSourceDest");
                    consoleError = String.Format(consoleError, "\"" + Environment.CommandLine + "\"");
                    break;
                case ConsoleResult.BadParamCombination:
                    consoleError = CommandLine.BadCombination;
                    consoleError = String.Format(consoleError, "\"" + Environment.CommandLine + "\"", SParam);
                    break;
                case ConsoleResult.BadSflatCombination:
                    consoleError = CommandLine.BadCombination;
                    consoleError = String.Format(consoleError, "\"" + Environment.CommandLine + "\"", SflatParam);
                    break;
                case ConsoleResult.BadParametr:
                    consoleError = ProductManager.ReadResource("App/Strings/CommandLine/Errors/BadParametr");
                    consoleError = String.Format(consoleError, "\"" + Environment.CommandLine + "\"", "\"" + ErrorParameter + "\"");
                    break;
            }

            // Codes with no case above, such as Ok and Help, show nothing.
            if (!string.IsNullOrEmpty(consoleError))
            {
                if (mode == MainMode.Console)
                {
                    Console.WriteLine();
                    Console.WriteLine(consoleError);

                    // Key and signature errors are shown without help text, because the parameters
                    // were not at fault.
                    if (res != ConsoleResult.KeyError && res != ConsoleResult.InvalidSignature)
                    {
                        ShowHelp();
                    }
                }
                else
                {
                    MessageBox.Show(consoleError, LordaRio.Resources.Common.CompanyName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Reloads the report texts from resources. WriteStartFileInfo calls it for each file, so
        /// the titles match those the builders later search for.
        /// </summary>
        private void InitStrings()
        {
            _reportTableFileSectionName = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableFileSectionName");
            _reportTableLocationOfLogFiles = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableLocationOfLogFiles");
            _reportTableResultLocationSectionName = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableResultLocationSectionName");
            _reportTableAnalysisSectionName = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableAnalysisSectionName");
            _reportTableAssociatedFileSectionName = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableAssociatedFileSectionName");
            _reportTableFileRecoveryTime = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableFileRecoveryTime");
            _reportTableRecoveryFinished = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableRecoveryFinished");
            _launchExecText = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableLaunchExec");
            _reportTableRecoverabilitySectionName = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableRecoverabilitySectionName");
            _ratingGood = ProductManager.ReadResource("App/Strings/CommandLine/Report/RatingGood");
            _ratingAverage = ProductManager.ReadResource("App/Strings/CommandLine/Report/RatingAverage");
            _ratingLow = ProductManager.ReadResource("App/Strings/CommandLine/Report/RatingLow");
            _orderUrl = ProductManager.OrderUrl;
            _purchaseProduct = ProductManager.ReadResource("App/Strings/CommandLine/Report/PurchaseProduct");
            _reportTableRecoverySectionName = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableRecoverySectionName");
            _reportFooterSeparatorStyle = ProductManager.ReadResource("App/Strings/CommandLine/Report/FooterSeparatorStyle");
            _reportPageClassStyle = ProductManager.ReadResource("App/Strings/CommandLine/Report/PageClassStyle");
            _recoveryFooterRemark = ProductManager.ReadResource("App/Strings/CommandLine/Report/RecoveryFooterRemark");
            if (_recoveryFooterRemark.Contains("{0}"))
                _recoveryFooterRemark = string.Format(_recoveryFooterRemark, LordaRio.Resources.Common.CompanyName.ToUpper());
            _reportFooterEndReport = ProductManager.ReadResource("App/Strings/CommandLine/Report/FooterEndReport");
            _ratingNotSupported = ProductManager.ReadResource("App/Strings/CommandLine/Report/RatingNotSupported");
            _recoveryHashes = ProductManager.ReadResource("App/Strings/CommandLine/Report/RecoveryHashes");

            _statisticInformationStr = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/StatisticInformation");
            _numberOfRecoverableFiles = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/NumberOfRecoverableFiles");
            _averageNumberOfRecoveredFiles = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/AverageNumberOfRecoveredFiles");
            _totalNumberOfRecoveredFiles = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/TotalNumberOfRecoveredFiles");
            _numberOfSuccessfulRecoveryResults = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/NumberOfSuccessfulRecoveryResults");
            _numberOfErrorsDuringRecovery = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/NumberOfErrorsDuringRecovery");
            _numberOfNdrResults = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/NumberOfNdrResults");
            _averageRecoveryTime = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/AverageRecoveryTime");
            _totalRecoveryTimeStr = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/TotalRecoveryTime");
            _averageInputDataSize = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/AverageInputDataSize");
            _totalInputDataSize = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/TotalInputDataSize");
            _averageOutputDataSize = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/AverageOutputDataSize");
            _totalOutputDataSize = ProductManager.ReadResource("App/Strings/CommandLine/ReportStatistic/TotalOutputDataSize");
        }

        /// <summary>
        /// An existing output file is replaced by its folder, so reports are written beside the
        /// results. With no type given, the plain report is still made.
        /// </summary>
        private void CreateReports(bool isReport, bool isHash, string file, string sRecRes)
        {
            if (isReport || _isSingleReport)
            {
                if (ZlpIOHelper.FileExists(OutputReportPath))
                {
                    OutputReportPath = ZlpPathHelper.GetDirectoryName(OutputReportPath);
                }

                // With no type given, the plain report is still built.
                if (_reportTypes.Contains(ReportPlain) || _reportTypes.Count == 0)
                {
                    CreatePlainReport(file, isReport, isHash);
                }

                // The HTML and XML files are written only with /report. A single report on its own
                // feeds only the combined plain text.
                if (_reportTypes.Contains(ReportHtml) && isReport)
                {
                    try
                    {
                        WriteReportToDisk(ZlpPathHelper.GetFileName(file));
                    }
                    catch (Exception e)
                    {
                        Log(LogType.Error, "Creating html report error. " + e.StackTrace + "  " + e.Message);
                    }
                }

                if (_reportTypes.Contains(ReportXml) && isReport)
                {
                    CreateXmlReport(file, isHash, sRecRes);
                }
            }
        }

        /// <summary>
        /// Flattens _reportTxt into text: each section's title, then its lines, then a blank line.
        /// A "\n" line stands for an empty line.
        /// </summary>
        private void CreatePlainReport(string file, bool isReport, bool isHash)
        {
            try
            {
                if (string.IsNullOrEmpty(file))
                {
                    return;
                }

                string path;

                // The separator is added only when the folder does not already end in one.
                if (OutputReportPath.EndsWith("\\"))
                {
                    path = OutputReportPath + ZlpPathHelper.GetFileName(file) + "_report.txt";
                }
                else
                {
                    path = OutputReportPath + "\\" + ZlpPathHelper.GetFileName(file) + "_report.txt";
                }

                string reportText = "";
                for (int i = 0; i < _reportTxt.Count; i++)
                {
                    // Hash lists and case info are inserted just before the footer disclaimer
                    // section.
                    if (_reportTxt[i].ReportId == _recoveryFooterRemark)
                    {
                        if (isHash)
                        {
                            reportText += _recoveryHashes + Environment.NewLine;

                            if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                            {
                                reportText += "\"" + ZlpPathHelper.GetFileName(_sourceHash.File) + "\" MD5: " + _sourceHash.HashMd5 + Environment.NewLine;
                            }
                            if (_hashTypes.Contains(HashSha1))
                            {
                                reportText += "\"" + ZlpPathHelper.GetFileName(_sourceHash.File) + "\" SHA1: " + _sourceHash.HashSha1 + Environment.NewLine;
                            }
                            if (_hashTypes.Contains(HashCrc32))
                            {
                                reportText += "\"" + ZlpPathHelper.GetFileName(_sourceHash.File) + "\" CRC32: " + _sourceHash.HashCrc32 + Environment.NewLine;
                            }

                            foreach (Hash item in _resultHash)
                            {
                                if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                                {
                                    reportText += "\"" + ZlpPathHelper.GetFileName(item.File) + "\" MD5: " + item.HashMd5 + Environment.NewLine;
                                }
                                if (_hashTypes.Contains(HashSha1))
                                {
                                    reportText += "\"" + ZlpPathHelper.GetFileName(item.File) + "\" SHA1: " + item.HashSha1 + Environment.NewLine;
                                }
                                if (_hashTypes.Contains(HashCrc32))
                                {
                                    reportText += "\"" + ZlpPathHelper.GetFileName(item.File) + "\" CRC32: " + item.HashCrc32 + Environment.NewLine;
                                }
                            }

                            foreach (Hash item in _logHash)
                            {
                                if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                                {
                                    reportText += "\"" + ZlpPathHelper.GetFileName(item.File) + "\" MD5: " + item.HashMd5 + Environment.NewLine;
                                }
                                if (_hashTypes.Contains(HashSha1))
                                {
                                    reportText += "\"" + ZlpPathHelper.GetFileName(item.File) + "\" SHA1: " + item.HashSha1 + Environment.NewLine;
                                }
                                if (_hashTypes.Contains(HashCrc32))
                                {
                                    reportText += "\"" + ZlpPathHelper.GetFileName(item.File) + "\" CRC32: " + item.HashCrc32 + Environment.NewLine;
                                }
                            }
                            reportText += Environment.NewLine;
                        }

                        if (_caseInfo != "" && ZlpIOHelper.FileExists(_caseInfo))
                        {
                            string text = ZlpIOHelper.ReadAllText(_caseInfo);
                            text = text.Replace("\n", Environment.NewLine) + Environment.NewLine + Environment.NewLine;
                            reportText += text;
                        }
                    }

                    // The header section has an empty title, so only its lines are printed.
                    if (_reportTxt[i].ReportId != "")
                    {
                        reportText += _reportTxt[i].ReportId + Environment.NewLine;
                    }

                    for (int j = 0; j < _reportTxt[i].ReportText.Count; j++)
                    {
                        if (_reportTxt[i].ReportText[j] != "\n")
                        {
                            reportText += _reportTxt[i].ReportText[j];
                            reportText += Environment.NewLine;
                        }
                        else
                        {
                            reportText += Environment.NewLine;
                        }
                    }

                    reportText += Environment.NewLine;
                }

                // The combined plain text takes the header only from the first file. Later files
                // add from the File section on. Each part is cut just before the footer, which
                // CreateSingleReport adds once at the end.
                if (_isSingleReport)
                {
                    if (_singleReportPlainText != "")
                    {
                        string signleRepTxt = reportText.IndexOf(_reportTableFileSectionName) != -1 ? reportText.Substring(reportText.IndexOf(_reportTableFileSectionName)) : reportText;
                        if (signleRepTxt.IndexOf(_recoveryFooterRemark) != -1)
                            signleRepTxt = signleRepTxt.Substring(0, signleRepTxt.IndexOf(_recoveryFooterRemark) - 1);
                        _singleReportPlainText = _singleReportPlainText + signleRepTxt + Environment.NewLine + Environment.NewLine;
                    }
                    else if (reportText.IndexOf(_recoveryFooterRemark) != -1)
                    {
                        _singleReportPlainText = _singleReportPlainText + reportText.Substring(0, reportText.IndexOf(_recoveryFooterRemark) - 1) + Environment.NewLine + Environment.NewLine;
                    }
                    else
                    {
                        _singleReportPlainText = _singleReportPlainText + reportText + Environment.NewLine + Environment.NewLine;
                    }
                }

                if (isReport)
                {
                    try
                    {
                        // The per-file text file is written only with /report. Failures are logged
                        // and do not stop the run.
                        StreamWriter sw = ZlpIOHelper.GetStreamWriter(path);

                        sw.Write(reportText);

                        sw.Close();
                    }
                    catch (Exception e)
                    {
                        Log(LogType.Error, "Creating plain report error. " + e.StackTrace + "  " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogType.Error, "CreatePlainReport error. " + e.StackTrace + "  " + e.Message);
            }
        }

        /// <summary>
        /// Writes the &lt;report&gt; XML for the current file, with hashes and case info when
        /// present. For a single report it also appends the result to the combined XML text.
        /// </summary>
        private void CreateXmlReport(string file, bool isHash, string sRecRes)
        {
            string path = "";
            try
            {
                if (OutputReportPath.EndsWith("\\"))
                {
                    path = OutputReportPath + ZlpPathHelper.GetFileName(file) + "_report.xml";
                }
                else
                {
                    path = OutputReportPath + "\\" + ZlpPathHelper.GetFileName(file) + "_report.xml";
                }

                // The file is opened through a native handle so that long paths work. It is
                // truncated with CreateAlways and shared for reading.
                FileStream fs = new FileStream(ZlpIOHelper.CreateFileHandle(
                    path,
                    CreationDisposition.CreateAlways,
                    NativeFileAccess.GenericWrite,
                    NativeFileShare.Read), System.IO.FileAccess.ReadWrite);

                // The XML is written as UTF-8 with indentation.
                XmlTextWriter textWritter = new XmlTextWriter(fs, Encoding.UTF8);

                textWritter.Formatting = Formatting.Indented;

                textWritter.WriteStartDocument();
                textWritter.WriteStartElement("report");

                ConstructXmlReport(textWritter, sRecRes);
                if (isHash)
                {
                    ConstructHashXmlReport(textWritter);
                }

                if (_caseInfo != "" && ZlpIOHelper.FileExists(_caseInfo))
                {
                    string text = ZlpIOHelper.ReadAllText(_caseInfo);
                    text = text.Replace("\n", Environment.NewLine);
                    textWritter.WriteStartElement("encaseinfo");
                    textWritter.WriteRaw(text);
                    textWritter.WriteEndElement();
                }

                textWritter.WriteEndElement();
                textWritter.WriteEndDocument();
                textWritter.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                Log(LogType.Error, "Creating xml report error. " + e.StackTrace + "  " + e.Message);
            }

            // The combined XML keeps the first file's XML declaration and opens "<recoveries>"
            // once. Later files skip their first line. CreateSingleReport closes the element.
            if (_isSingleReport)
            {
                try
                {
                    // The combined text is read back from the file just written, so a failed write
                    // leaves nothing to add.
                    using (StreamReader sr = ZlpIOHelper.GetStreamReader(path))
                    {
                        if (_singleReportXmlText == "")
                        {
                            // The first line is the XML declaration.
                            _singleReportXmlText = _singleReportXmlText + sr.ReadLine() + Environment.NewLine;
                            _singleReportXmlText = _singleReportXmlText + "<recoveries>" + Environment.NewLine;
                            while (sr.Peek() >= 0)
                            {
                                _singleReportXmlText = _singleReportXmlText + "  " + sr.ReadLine() + Environment.NewLine;
                            }

                        }
                        else
                        {
                            sr.ReadLine();
                            while (sr.Peek() >= 0)
                            {
                                _singleReportXmlText = _singleReportXmlText + "  " + sr.ReadLine() + Environment.NewLine;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log(LogType.Error, "Creating single xml report error. " + e.StackTrace + "  " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sections are matched by their localised titles, so these must be the same strings
        /// InitStrings loaded when the text was recorded. The File section must hold path, date and
        /// size at indexes 0 to 2.
        /// </summary>
        private void ConstructXmlReport(XmlTextWriter textWritter, string sRecRes)
        {
            for (int i = 0; i < _reportTxt.Count; i++)
            {
                if (_reportTxt[i].ReportId == _reportTableFileSectionName)
                {
                    textWritter.WriteStartElement("file");
                    textWritter.WriteStartElement("source");
                    textWritter.WriteString(_reportTxt[i].ReportText[0]);
                    textWritter.WriteEndElement();
                    textWritter.WriteStartElement("sourcemodified");
                    textWritter.WriteRaw(_reportTxt[i].ReportText[1]);
                    textWritter.WriteEndElement();
                    textWritter.WriteStartElement("sourcesize");
                    textWritter.WriteRaw(_reportTxt[i].ReportText[2]);
                    textWritter.WriteEndElement();
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableRecoverySectionName)
                {
                    string pass = ProductManager.ReadResource("App/Strings/CommandLine/Report/Pass");
                    textWritter.WriteStartElement("progress");
                    int passNum = 1;
                    for (int j = 0; j < _reportTxt[i].ReportText.Count; j++)
                    {
                        // Pass lines are found by the localised "Pass" prefix. Each one becomes an
                        // element named with that prefix and its count, for example Pass1, Pass2
                        // and so on.
                        if (_reportTxt[i].ReportText[j].StartsWith(pass))
                        {
                            textWritter.WriteStartElement(pass + passNum.ToString(CultureInfo.InvariantCulture));
                            passNum++;
                            // Takes the text after ": " in a pass line. For example, "Pass 1:
                            // done" gives "done".
                            textWritter.WriteRaw(_reportTxt[i].ReportText[j].Substring(_reportTxt[i].ReportText[j].IndexOf(":") + 2));
                            textWritter.WriteEndElement();
                        }
                    }
                    textWritter.WriteStartElement("res");
                    textWritter.WriteRaw(sRecRes);
                    textWritter.WriteEndElement();
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableFileRecoveryTime)
                {
                    textWritter.WriteStartElement("recoverytime");
                    textWritter.WriteRaw(_reportTxt[i].ReportText[0]);
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableRecoveryFinished)
                {
                    textWritter.WriteStartElement("recoveryfinished");
                    textWritter.WriteRaw(_reportTxt[i].ReportText[0]);
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableAnalysisSectionName)
                {
                    textWritter.WriteStartElement("results");
                    for (int j = 0; j < _reportTxt[i].ReportText.Count; j++)
                    {
                        string paramName = "";
                        string paramValue = "";
                        // For example, "Files found: 12" gives name "Files found" and value "12".
                        if (_reportTxt[i].ReportText[j].IndexOf(":") != -1)
                        {
                            paramName = _reportTxt[i].ReportText[j].Substring(0, _reportTxt[i].ReportText[j].IndexOf(":"));
                            // A line that ends with the colon gets an empty value.
                            if (_reportTxt[i].ReportText[j].Length > _reportTxt[i].ReportText[j].IndexOf(":") + 1)
                            {
                                paramValue = _reportTxt[i].ReportText[j].Substring(_reportTxt[i].ReportText[j].IndexOf(":") + 1);
                            }
                            paramValue = paramValue.TrimStart(new char[] { ' ' });
                        }
                        else
                        {
                            // For lines with no colon, digits go to the value and the other
                            // non-space characters go to the name. For example, "Files 12" gives
                            // name "Files" and value "12".
                            for (int k = 0; k < _reportTxt[i].ReportText[j].Length; k++)
                            {
                                if (_reportTxt[i].ReportText[j][k] >= '0' && _reportTxt[i].ReportText[j][k] <= '9')
                                {
                                    paramValue += _reportTxt[i].ReportText[j][k];
                                }
                                else if (_reportTxt[i].ReportText[j][k] != ' ' && _reportTxt[i].ReportText[j][k] != ':')
                                {
                                    paramName += _reportTxt[i].ReportText[j][k];
                                }
                            }
                        }
                        textWritter.WriteStartElement("param");
                        textWritter.WriteAttributeString("name", paramName);
                        textWritter.WriteRaw(paramValue);
                        textWritter.WriteEndElement();
                    }
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableResultLocationSectionName)
                {
                    textWritter.WriteStartElement("location");
                    textWritter.WriteString(_reportTxt[i].ReportText[0]);
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableRecoverabilitySectionName)
                {
                    textWritter.WriteStartElement("assessment");
                    textWritter.WriteRaw(_reportTxt[i].ReportText[0]);
                    textWritter.WriteEndElement();
                }
                if (_reportTxt[i].ReportId == _reportTableLocationOfLogFiles)
                {
                    textWritter.WriteStartElement("loglocation");
                    textWritter.WriteRaw(_reportTxt[i].ReportText[0]);
                    textWritter.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// Writes &lt;hashes&gt; with one element for the source, each result file and each log
        /// file, each holding one &lt;alg&gt; per selected algorithm.
        /// </summary>
        private void ConstructHashXmlReport(XmlTextWriter textWritter)
        {
            try
            {
                textWritter.WriteStartElement("hashes");
                textWritter.WriteStartElement("sourcefile");
                textWritter.WriteAttributeString("name", ZlpPathHelper.GetFileName(_sourceHash.File));
                if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                {
                    textWritter.WriteStartElement("alg");
                    textWritter.WriteAttributeString("name", "MD5");
                    textWritter.WriteRaw(_sourceHash.HashMd5);
                    textWritter.WriteEndElement();
                }
                if (_hashTypes.Contains(HashSha1))
                {
                    textWritter.WriteStartElement("alg");
                    textWritter.WriteAttributeString("name", "SHA1");
                    textWritter.WriteRaw(_sourceHash.HashSha1);
                    textWritter.WriteEndElement();
                }
                if (_hashTypes.Contains(HashCrc32))
                {
                    textWritter.WriteStartElement("alg");
                    textWritter.WriteAttributeString("name", "CRC32");
                    textWritter.WriteRaw(_sourceHash.HashCrc32);
                    textWritter.WriteEndElement();
                }
                textWritter.WriteEndElement();

                foreach (Hash item in _resultHash)
                {
                    textWritter.WriteStartElement("resultfile");
                    textWritter.WriteAttributeString("name", ZlpPathHelper.GetFileName(item.File));
                    if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                    {
                        textWritter.WriteStartElement("alg");
                        textWritter.WriteAttributeString("name", "MD5");
                        textWritter.WriteRaw(item.HashMd5);
                        textWritter.WriteEndElement();
                    }
                    if (_hashTypes.Contains(HashSha1))
                    {
                        textWritter.WriteStartElement("alg");
                        textWritter.WriteAttributeString("name", "SHA1");
                        textWritter.WriteRaw(item.HashSha1);
                        textWritter.WriteEndElement();
                    }
                    if (_hashTypes.Contains(HashCrc32))
                    {
                        textWritter.WriteStartElement("alg");
                        textWritter.WriteAttributeString("name", "CRC32");
                        textWritter.WriteRaw(item.HashCrc32);
                        textWritter.WriteEndElement();
                    }
                    textWritter.WriteEndElement();
                }

                foreach (Hash item in _logHash)
                {
                    textWritter.WriteStartElement("logfile");
                    textWritter.WriteAttributeString("name", ZlpPathHelper.GetFileName(item.File));
                    if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                    {
                        textWritter.WriteStartElement("alg");
                        textWritter.WriteAttributeString("name", "MD5");
                        textWritter.WriteRaw(item.HashMd5);
                        textWritter.WriteEndElement();
                    }
                    if (_hashTypes.Contains(HashSha1))
                    {
                        textWritter.WriteStartElement("alg");
                        textWritter.WriteAttributeString("name", "SHA1");
                        textWritter.WriteRaw(item.HashSha1);
                        textWritter.WriteEndElement();
                    }
                    if (_hashTypes.Contains(HashCrc32))
                    {
                        textWritter.WriteStartElement("alg");
                        textWritter.WriteAttributeString("name", "CRC32");
                        textWritter.WriteRaw(item.HashCrc32);
                        textWritter.WriteEndElement();
                    }
                    textWritter.WriteEndElement();
                }
                textWritter.WriteEndElement();
            }
            catch (Exception e)
            {
                // A failure is logged, and the report keeps whatever was written before it.
                Log(LogType.Error, "ConstructHashXmlReport error. " + e.StackTrace + "  " + e.Message);
            }
        }

        /// <summary>
        /// The statistics are summed once, here, after all files. A run without /report writes only
        /// the combined plain text. With /report, each requested format is written.
        /// </summary>
        private void CreateSingleReport(bool isReport, DateTime startRecoveryDateTime)
        {
            if (_isSingleReport)
            {
                // Adds every recorded file into the totals before they are written.
                CalculateStatistic();
                if (_singleReportPlainText != "")
                {
                    // The statistics go between the last file's text and the footer.
                    WriteRecoverTxtStatistic();
                    _singleReportPlainText = _singleReportPlainText + _recoveryFooterRemark + Environment.NewLine + Environment.NewLine + _reportFooterEndReport;
                }

                if (!isReport)
                {
                    // "hh" is a 12-hour clock. Runs started 12 hours apart can produce the same
                    // name, and ChangedFileName then adds a number.
                    string path = _singleReportPath + String.Format(SingleReportFileName, startRecoveryDateTime.ToString("hh.mm.ss")) + ".txt";
                    if (ZlpIOHelper.FileExists(path))
                    {
                        path = ChangedFileName(path);
                    }

                    StreamWriter sw = ZlpIOHelper.GetStreamWriter(path);
                    sw.Write(_singleReportPlainText);
                    sw.Close();
                    return;
                }

                // The combined plain text is written when plain is requested or no type was named.
                if (_reportTypes.Contains(ReportPlain) || _reportTypes.Count == 0)
                {
                    string path = _singleReportPath + String.Format(SingleReportFileName, startRecoveryDateTime.ToString("hh.mm.ss")) + ".txt";
                    if (ZlpIOHelper.FileExists(path))
                    {
                        path = ChangedFileName(path);
                    }
                    StreamWriter sw = ZlpIOHelper.GetStreamWriter(path);
                    sw.Write(_singleReportPlainText);
                    sw.Close();
                }
                if (_reportTypes.Contains(ReportHtml))
                {
                    // The combined HTML gets the statistics and then the footer before it is
                    // saved.
                    WriteRecoverHtmlStatistic();
                    WriteEndRecoverInfo(false);
                    WriteReportToDisk(String.Format(SingleReportFileName, startRecoveryDateTime.ToString("hh.mm.ss")), _wbSingleReport);
                }
                if (_reportTypes.Contains(ReportXml))
                {
                    WriteRecoverXmlStatistic();
                    _singleReportXmlText += "</recoveries>";
                    string path = _singleReportPath + String.Format(SingleReportFileName, startRecoveryDateTime.ToString("hh.mm.ss")) + ".xml";
                    if (ZlpIOHelper.FileExists(path))
                    {
                        path = ChangedFileName(path);
                    }
                    StreamWriter sw = ZlpIOHelper.GetStreamWriter(path);
                    sw.Write(_singleReportXmlText);
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// filename, when given, replaces the path shown for the hash. The hash itself is always
        /// computed from file.
        /// </summary>
        private void AddLogHash(string file, bool needWriteConsole, string filename = "")
        {
            Hash logHash = new Hash();
            logHash.File = filename == "" ? file : filename;
            if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
            {
                logHash.HashMd5 = CalculateMd5(file);
                if (needWriteConsole)
                {
                    Console.WriteLine("\"" + ZlpPathHelper.GetFileName(logHash.File) + "\" MD5: " + logHash.HashMd5);
                }
            }
            if (_hashTypes.Contains(HashSha1))
            {
                logHash.HashSha1 = CalculateSha1(file);
                if (needWriteConsole)
                {
                    Console.WriteLine("\"" + ZlpPathHelper.GetFileName(logHash.File) + "\" SHA1: " + logHash.HashSha1);
                }
            }
            if (_hashTypes.Contains(HashCrc32))
            {
                logHash.HashCrc32 = CalculateCrc32(file);
                if (needWriteConsole)
                {
                    Console.WriteLine("\"" + ZlpPathHelper.GetFileName(logHash.File) + "\" CRC32: " + logHash.HashCrc32);
                }
            }
            _logHash.Add(logHash);
        }

        /// <summary>
        /// The size is the sum over every result file. _totalRecoveredFiles is added up at once,
        /// while the time and size totals wait for CalculateStatistic.
        /// </summary>
        private void AddStatistic(string file, ZlpFileInfo[] recoverFileList)
        {
            Statistic stat = new Statistic();
            stat.RecoveryTime = _timeElapsed;
            ZlpFileInfo fi = new ZlpFileInfo(file);
            // The input size is the length of the source file.
            stat.InFileSize = fi.Length;
            long fileSize = 0;
            foreach (ZlpFileInfo f in recoverFileList)
            {
                fileSize += f.Length;
            }
            stat.OutFileSize = fileSize;
            stat.OutFileCount = recoverFileList.Length;
            _totalRecoveredFiles += recoverFileList.Length;
            _statisticInformation.Add(stat);
        }

        /// <summary>
        /// Adds each recorded file into the running time and size totals. CreateSingleReport calls
        /// it once before writing.
        /// </summary>
        private void CalculateStatistic()
        {
            foreach (Statistic stat in _statisticInformation)
            {
                _totalRecoveryTime += stat.RecoveryTime;
                _totalInFileSize += stat.InFileSize;
                _totalOutFileSize += stat.OutFileSize;
            }
        }

        /// <summary>
        /// Resets the per-run counters and file records. StartRecover calls it before each inline
        /// list command.
        /// </summary>
        private void ClearReportStatistics()
        {
            _statisticInformation = new List<Statistic>();

            _successfullyResults = 0;
            _ndrResults = 0;
            _errorResults = 0;
            _totalRecoveredFiles = 0;
        }

        /// <summary>
        /// Opens the recovery-in-progress section. WriteConsoleLog then adds its lines to this
        /// entry in _reportTxt and to its HTML cell.
        /// </summary>
        private void WriteRecoveryInProgress(bool isRepNotSingle)
        {
            string head = _reportTableRecoverySectionName;

            ReportStruct curReport = new ReportStruct { ReportText = new List<string>(), ReportId = head };
            if (isRepNotSingle)
            {
                _reportTxt.Add(curReport);
            }
            if (!CommonUtils.CheckServerCoreOs())
            {
                AppendTableSection(head, "", "", "progress", isRepNotSingle);
            }
        }

        /// <summary>
        /// This is called once per file and starts that file's report from scratch. The combined
        /// HTML copy is opened only for file 0.
        /// </summary>
        private void WriteReportHeader(int fileNumber, DateTime dt)
        {
            ReportStruct curReportTxt = new ReportStruct { ReportId = "", ReportText = new List<string>() };
            _reportTxt.Clear();
            // The HTML starts from an embedded template.
            string template = CommonUtils.ReadEmbedded("UiCommon.src.Template.htm");

            if (!CommonUtils.CheckServerCoreOs())
            {
                // A new browser for each file gives every per-file HTML report a clean document.
                _wbReport = new WebBrowser();
            }

            // A UTF-16 meta tag is put into the head, and the header block is opened.
            string recoveryReport = template.Replace("<head>", "<head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-16\"/>") + "<body><div id=\"header\" class=\"page\" style=\"" + _reportPageClassStyle + "\">";
            
            // The date is formatted in the UI language, and the thread culture is restored
            // straight after.
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = Utils.GetCulture(XmlManager.CurrentLanguage);
            string format = ProductManager.ReadResource("App/Strings/CommandLine/Report/HederTimeFormat");
            string name = "Recovery Report";
            name = ProductManager.ReadResource("App/Strings/CommandLine/Report/HederName");
            string temp = "<p>" + name;
            curReportTxt.ReportText.Add(name);
            temp += "<br>";
            string tempstr = string.Format("{0} {1}, {2}",
                                 dt.ToString(format),
                                 _utcOffset,
                                 TimeZone.CurrentTimeZone.StandardName);
            temp += tempstr;
            curReportTxt.ReportText.Add(tempstr);
            Thread.CurrentThread.CurrentCulture = oldCulture;
            temp += "<p>";
            // "\n" marks an empty line in the plain report.
            curReportTxt.ReportText.Add("\n");

            string createdBy = "Created by";
            createdBy = ProductManager.ReadResource("App/Strings/CommandLine/Report/HeaderCreatedBy");

            temp += createdBy + " " + ProductManager.ProductName;
            curReportTxt.ReportText.Add(createdBy + " " + ProductManager.ProductName);

            DateTime cur = DateTime.Now;
            DateTime exe = DateTime.Now;
            format = ProductManager.ReadResource("App/Strings/CommandLine/Report/HeaderBuildFormat");

            string outstr = "";
            string exp = "";

            // The UI build stamp is added when the executable's linker timestamp can be read.
            if (CommonUtils.RetrieveLinkerTimestamp(Application.ExecutablePath, ref cur, ref exp))
            {
                outstr += " / UI " + cur.ToString(format);
            }

            // With no DLL licence the dd or demo DLL stamp is used, otherwise the df or dll one.
            // In each pair the first file that exists is used.
            if (ProductManager.GetDllLicenseVersion() == LicenseVersion.None)
            {
                string demoFilePath = ProductManager.ProductPath(ProductManager.InternalProductHandle) + "\\" + ProductManager.InternalProductHandle + "demo.dll";
                string ddFilePath = ProductManager.ProductPath(ProductManager.InternalProductHandle) + "\\" + ProductManager.InternalProductHandle + "dd.dll";
                if (ZlpIOHelper.FileExists(ddFilePath))
                {
                    if (CommonUtils.RetrieveLinkerTimestamp(ddFilePath, ref exe, ref exp))
                    {
                        outstr += " / " + ProductManager.InternalProductHandle.ToUpper() + " " + exe.ToString(format);
                    }
                }
                else if(ZlpIOHelper.FileExists(demoFilePath))
                {
                    if (CommonUtils.RetrieveLinkerTimestamp(demoFilePath, ref exe, ref exp))
                    {
                        outstr += " / " + ProductManager.InternalProductHandle.ToUpper() + " " + exe.ToString(format);
                    }
                }
            }
            else
            {
                string expFilePath = ProductManager.ProductPath(ProductManager.InternalProductHandle) + "\\" + ProductManager.InternalProductHandle + "dll.dll";
                string dfFilePath = ProductManager.ProductPath(ProductManager.InternalProductHandle) + "\\" + ProductManager.InternalProductHandle + "df.dll";
                if (ZlpIOHelper.FileExists(dfFilePath))
                {
                    if (CommonUtils.RetrieveLinkerTimestamp(dfFilePath, ref exe, ref exp))
                    {
                        outstr += " / " + ProductManager.InternalProductHandle.ToUpper() + " " + exe.ToString(format);
                    }
                }
                else if (ZlpIOHelper.FileExists(expFilePath))
                {
                    if (CommonUtils.RetrieveLinkerTimestamp(expFilePath, ref exe, ref exp))
                    {
                        outstr += " / " + ProductManager.InternalProductHandle.ToUpper() + " " + exe.ToString(format);
                    }
                }
            }

            temp += outstr;
            // The build stamps are appended to the "Created by" line, not added as a new line.
            curReportTxt.ReportText[curReportTxt.ReportText.Count - 1] = curReportTxt.ReportText[curReportTxt.ReportText.Count - 1] + outstr;
            string license = Enum.GetName(typeof(LicenseVersion), ProductManager.GetDllLicenseVersion());
            temp += "<br>";
            // The licence name is shown only outside custom licence mode and only for a defined
            // enum value. Otherwise the line stays empty.
            if (!ProductManager.UseCustomLicenseMode && Enum.IsDefined(typeof(LicenseVersion), this.License))
            {
                temp += this.License.ToString();
                curReportTxt.ReportText.Add(License.ToString());
            }
            else
                curReportTxt.ReportText.Add("");

            _reportTxt.Add(curReportTxt);

            recoveryReport = recoveryReport + temp + "</div></body></html>";
            if (_wbReport != null)
            {
                _wbReport.Navigate("about:blank");
                _wbReport.Document.OpenNew(false);
                _wbReport.Document.Write(recoveryReport);
            }

            // The combined HTML document is opened once, for file 0, and later files are added to
            // it.
            if (_isSingleReport && fileNumber == 0 && !CommonUtils.CheckServerCoreOs())
            {
                if (_wbSingleReport == null)
                {
                    _wbSingleReport = new WebBrowser();
                }

                _wbSingleReport.Navigate("about:blank");
                _wbSingleReport.Document.OpenNew(false);
                _wbSingleReport.Document.Write(recoveryReport);
            }
        }

        /// <summary>
        /// Adds the File section (path, modified time and size) and the Type section to _reportTxt
        /// and to the chosen HTML report.
        /// </summary>
        private void WriteStartFileInfo(int i, string path, bool isRepNotSingle)
        {
            try
            {
                // Report titles are reloaded here, before any section is added for this file.
                InitStrings();
 
                ReportStruct reportTxt = new ReportStruct { ReportText = new List<string>() };
                // Rows alternate grey and white by file index, so file 0 is grey.
                AppendFileSection(i % 2 == 0 ? "#E0E0E0" : "white", isRepNotSingle);
                string head = _reportTableFileSectionName;

                reportTxt.ReportId = head;
                string body = "<b>";
                body += path + "</b><br>";
                reportTxt.ReportText.Add(path);
                ZlpFileInfo fileinfo = new ZlpFileInfo(path);

                DateTime dateAndTime = fileinfo.LastWriteTime;
                CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = Utils.GetCulture(XmlManager.CurrentLanguage);
                string format = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableFileTimeFormat");

                body += dateAndTime.ToString(format);
                reportTxt.ReportText.Add(dateAndTime.ToString(format));

                Thread.CurrentThread.CurrentCulture = oldCulture;
                
                body += "<br>";
                var size = fileinfo.Length;
                // "#,#" prints nothing for zero, hence the explicit "0". For example, 1234567
                // gives "1,234,567 bytes".
                string sizeStr = size.ToString("#,#", System.Globalization.CultureInfo.InvariantCulture);

                if (sizeStr.Length == 0 && size == 0)
                { sizeStr = "0"; }

                sizeStr += " bytes";

                body += sizeStr;
                reportTxt.ReportText.Add(sizeStr);
                if (isRepNotSingle)
                {
                    _reportTxt.Add(reportTxt);
                }
                AppendTableSection(head, body, "", "file", isRepNotSingle);

                string type = "Type";
                type = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableTypeSectionName");
                head = type;

                reportTxt = new ReportStruct { ReportText = new List<string>(), ReportId = type };
                // The file type text comes from FileToRecover.GetFileType.
                body = FileToRecover.GetFileType(path);
                reportTxt.ReportText.Add(FileToRecover.GetFileType(path));
                if (isRepNotSingle)
                {
                    _reportTxt.Add(reportTxt);
                }
                AppendTableSection(head, body, "", "type", isRepNotSingle);
            }
            catch (Exception e)
            {
                Log(LogType.Error, "WriteStartFileInfo Error " + e.Message + " " + e.StackTrace);
            }

        }

        /// <summary>
        /// Appends a coloured div for one file, which becomes the last body child that
        /// AppendTableSection fills. The right-hand cell is reset so that no text goes into the
        /// previous file's table.
        /// </summary>
        private void AppendFileSection(string color, bool isRepNotSingle)
        {
            if (CommonUtils.CheckServerCoreOs())
            {
                return;
            }

            WebBrowser wb;

            if (isRepNotSingle)
            {
                _secondColElement = null;
                wb = _wbReport;
            }
            else
            {
                _secondColElementSingleRep = null;
                wb = _wbSingleReport;
            }


            if (wb.Document.Body != null)
            {

                HtmlElement fileHeader = wb.Document.CreateElement("div");

                string fileHeaderStyle = "padding:18px;background:";
                fileHeaderStyle = ProductManager.ReadResource("App/Strings/CommandLine/Report/FileSectionStyle");
                // The colour is appended straight after the resource style text.
                fileHeader.Style = fileHeaderStyle + color;
                wb.Document.Body.AppendChild(fileHeader);
            }
        }

        /// <summary>
        /// A new table is appended into the last child of the body, which is the div made by
        /// AppendFileSection or the footer. Its second cell becomes the target for AddRightColText.
        /// </summary>
        private void AppendTableSection(string left, string right, string leftId = "", string rightId = "", bool isRepNotSingle = true)
        {
            if (CommonUtils.CheckServerCoreOs())
            {
                return;
            }

            WebBrowser wb = isRepNotSingle ? _wbReport : _wbSingleReport;

            if (wb.Document == null || wb.Document.Body == null)
            {
                return;
            }
            HtmlElementCollection col = wb.Document.Body.Children;
            if (col.Count > 0)
            {
                HtmlElement curBlock = col[col.Count - 1];
                if (curBlock != null)
                {
                    HtmlElement table = wb.Document.CreateElement("table");
                    if (table != null)
                    {
                        string tableStyle = "width:90%;margin-top:0.5em;margin-bottom:0.5em;";
                        tableStyle = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableStyle");
                        table.Style = tableStyle;
                        curBlock.AppendChild(table);
                        HtmlElement tableBody = wb.Document.CreateElement("tbody");
                        if (tableBody != null)
                        {
                            table.AppendChild(tableBody);
                            HtmlElement tableRow = wb.Document.CreateElement("tr");
                            if (tableRow != null)
                            {
                                tableBody.AppendChild(tableRow);
                                HtmlElement td = wb.Document.CreateElement("td");
                                if (td != null)
                                {
                                    string firstColStyle = "min-width:17em;width:17em;vertical-align:top;";
                                    firstColStyle = ProductManager.ReadResource("App/Strings/CommandLine/Report/TableFirstColStyle");
                                    td.Style = firstColStyle;
                                    if (leftId == "")
                                    {
                                        td.InnerHtml = "<div style=\"width:17em\">" + left + "</div>";
                                    }
                                    else
                                    {
                                        td.InnerHtml = "<div id=\"" + leftId + "\" style=\"width:17em\">" + left + "</div>";
                                    }
                                    tableRow.AppendChild(td);
                                }
                                HtmlElement secondCol = wb.Document.CreateElement("td");
                                if (secondCol != null)
                                {
                                    tableRow.AppendChild(secondCol);
                                    secondCol.InnerHtml = right;
                                    // These sections hold long paths or values, so their cells
                                    // wrap anywhere.
                                    if (left == _reportTableFileSectionName ||
                                        left == _reportTableLocationOfLogFiles ||
                                        left == _reportTableResultLocationSectionName ||
                                        left == _reportTableAnalysisSectionName)
                                    {
                                        if (rightId == "")
                                        {
                                            secondCol.InnerHtml = "<div style=\"word-break:break-all\">" + right + "</div>";
                                        }
                                        else
                                        {
                                            secondCol.InnerHtml = "<div id=\"" + rightId + "\" style=\"word-break:break-all\">" + right + "</div>";
                                        }
                                    }
                                    else if (rightId != "")
                                        secondCol.Id = rightId;

                                    if (!isRepNotSingle)
                                    {
                                        _secondColElementSingleRep = secondCol;
                                    }
                                    else
                                    {
                                        _secondColElement = secondCol;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The sections are appended in a fixed order: time, finish, analysis, location, rating,
        /// logs. The XML and plain report builders find them by title, not by position.
        /// </summary>
        private void WriteEndFileInfo(int result, string resultpath, ORWrapper.RecoveryResults results, bool isRepNotSingle)
        {
            bool needshow = false;
            bool success = false;
            string message = "";

            // Without a DLL licence, a purchase link is added at the end.
            if (ProductManager.GetDllLicenseVersion() == LicenseVersion.None)
            {
                needshow = true;
            }

            ORRetCodeAnalyzer.GetCodeInfo(result, ref message, ref success);

            if(result == -3000)
            {
                message = String.Format(message, _forceTimeout);
            }

            ReportStruct reportTxt;
            string head;
            CultureInfo oldCulture;
            string logPath;
            if (isRepNotSingle)
            {
                string messageWithoutTags = RemoveHtmlTags(message);
                // The result message closes the recovery-in-progress section of the plain text,
                // after an empty line.
                _reportTxt[_reportTxt.Count - 1].ReportText.Add("\n");
                _reportTxt[_reportTxt.Count - 1].ReportText.Add(messageWithoutTags);
            }
            message = "<br>" + message;

            AddRightColText(message, true, isRepNotSingle);

            reportTxt = new ReportStruct { ReportId = "", ReportText = new List<string>() };

            head = _reportTableFileRecoveryTime;

            // reportTxt is reused, but each section gets a new list, so earlier entries keep their
            // own text.
            reportTxt.ReportText = new List<string>();
            reportTxt.ReportId = head;

            message = "";
            if (_timeElapsed.Days > 0)
            {
                message = _timeElapsed.Days.ToString("0#") + ":";
            }
            message += _timeElapsed.Hours.ToString("0#") + ":" + _timeElapsed.Minutes.ToString("0#") + ":" + _timeElapsed.Seconds.ToString("0#");
            reportTxt.ReportText.Add(message);

            if (isRepNotSingle)
            {
                _reportTxt.Add(reportTxt);
            }

            AppendTableSection(head, message, "", "rectime", isRepNotSingle);

            head = _reportTableRecoveryFinished;

            reportTxt.ReportText = new List<string>();
            reportTxt.ReportId = head;

            message = "";
            oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = Utils.GetCulture(XmlManager.CurrentLanguage);
            // The finish time uses a fixed 12-hour pattern with AM/PM in the UI culture.
            message += string.Format("{0} {1}, {2}",
                                 _recoveryFinished.ToString("dd MMMM yyyy, hh:mm:ss tt"),
                                 _utcOffset,
                                 TimeZone.CurrentTimeZone.StandardName);
            reportTxt.ReportText.Add(message);

            if (isRepNotSingle)
            {
                _reportTxt.Add(reportTxt);
            }

            AppendTableSection(head, message, "", "finishedtime", isRepNotSingle);
            Thread.CurrentThread.CurrentCulture = oldCulture;

            // Analysis and rating are shown only for a successful result that is neither NDR nor a
            // break (-1000).
            if(!ORRetCodeAnalyzer.IsCodeNdr(result) && result != -1000)
                {
                    if (success)
                    {
                        head = _reportTableAnalysisSectionName;
                        reportTxt.ReportId = head;
                        reportTxt.ReportText = new List<string>();
                        message = "";
                        // Only names with a non-empty description are listed.
                        if (results.ArrNames != null && results.ArrNames.Length != 0 && results.ArrDesc != null && results.ArrDesc.Length != 0)
                        {
                            for (int i = 0; i < results.ArrNames.Length; i++)
                            {
                                if (results.ArrDesc[i].Length > 0)
                                {
                                    message += results.ArrNames[i] + ": " + results.ArrValues[i] + "<br>";
                                    reportTxt.ReportText.Add(results.ArrNames[i] + ": " + results.ArrValues[i]);
                                }
                            }

                            if (isRepNotSingle)
                            {
                                _reportTxt.Add(reportTxt);
                            }

                            AppendTableSection(head, message, "", "AnalysisResults", isRepNotSingle);
                        }
                    }
                }

                message = "";
                head = _reportTableResultLocationSectionName;
                reportTxt.ReportId = head;
                reportTxt.ReportText = new List<string>();
                if (resultpath != null)
                {
                    if (success)
                    {
                        resultpath = resultpath.TrimEnd(new char[] { '\\' });
                        resultpath += "\\";

                        Byte[] b = Encoding.UTF8.GetBytes(resultpath);
                        string decodedString = Encoding.UTF8.GetString(b);

                        string path = string.Format("<a href=\"file:{0}\"> {1} </a>", decodedString, resultpath);

                        // "%20" is turned back into spaces in the link markup.
                        path = path.Replace("%20", " ");
                        message += path;
                        reportTxt.ReportText.Add(resultpath);
                        AppendTableSection(head, message, "", "LocationResults", isRepNotSingle);

                        if (isRepNotSingle)
                        {
                            _reportTxt.Add(reportTxt);
                        }
                    }
                }

                if (!ORRetCodeAnalyzer.IsCodeNdr(result) && result != -1000)
                {
                    if (success)
                    {
                        if (results.ArrRating != null)
                        {
                            head = _reportTableRecoverabilitySectionName;
                            reportTxt.ReportId = head;
                            reportTxt.ReportText = new List<string>();
                            // Starts as "not supported". An empty rating array keeps that text but
                            // adds no section.
                            message = _ratingNotSupported;
                            reportTxt.ReportText.Add(message);

                            if (results.ArrRating.Length != 0)
                            {
                                // Rating "3" is good and "2" is average. Any other first value
                                // counts as low.
                                if (String.Compare(results.ArrRating[0], "3", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    message = _ratingGood;
                                    reportTxt.ReportText[reportTxt.ReportText.Count - 1] = message;
                                }
                                else if (String.Compare(results.ArrRating[0], "2", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    message = _ratingAverage;
                                    reportTxt.ReportText[reportTxt.ReportText.Count - 1] = message;
                                }
                                else
                                {
                                    message = _ratingLow;
                                    reportTxt.ReportText[reportTxt.ReportText.Count - 1] = message;
                                }
                                AppendTableSection(head, message, "", "RecoverAbilityAssessment", isRepNotSingle);
                                if (isRepNotSingle)
                                {
                                    _reportTxt.Add(reportTxt);
                                }
                            }
                        }
                    }
                }


                head = _reportTableLocationOfLogFiles;

                reportTxt.ReportId = head;
                reportTxt.ReportText = new List<string>();

                // The log folder always ends in a backslash in the link.
                logPath = ProductManager.GetLogFolder();
                if (!logPath.EndsWith("\\"))
                {
                    logPath += "\\";
                }
                message = string.Format("<a href=\"file:{0}\">{1}</a>", logPath, logPath);
                reportTxt.ReportText.Add(logPath);
                if (isRepNotSingle)
                {
                    _reportTxt.Add(reportTxt);
                }

                AppendTableSection(head, message, "", "logfiles", isRepNotSingle);

                if (needshow)
                {
                    head = "";

                    message = string.Format("<a href=\"{0}\">{1} {2}</a>", _orderUrl, _purchaseProduct, ProductManager.ProductName);

                    AppendTableSection(head, message, "", "", isRepNotSingle);
                }
        }

        /// <summary>
        /// Closes a report with a separator and the disclaimer and end-of-report block. It then
        /// records the footer titles in _reportTxt for the text builders.
        /// </summary>
        private void WriteEndRecoverInfo(bool isRepNotSingle)
        {
            if (!CommonUtils.CheckServerCoreOs())
            {
                WebBrowser wb;
                if (isRepNotSingle)
                {
                    _secondColElement = null;
                    wb = _wbReport;
                }
                else
                {
                    _secondColElementSingleRep = null;
                    wb = _wbSingleReport;
                }

                if (wb.Document.Body != null)
                {
                    HtmlElement fileHeader = wb.Document.CreateElement("hr");
                    fileHeader.Style = _reportFooterSeparatorStyle;
                    wb.Document.Body.AppendChild(fileHeader);

                    fileHeader = wb.Document.CreateElement("<div class=\"page\">");

                    fileHeader.Style = _reportPageClassStyle;
                    fileHeader.InnerHtml = "<p>" + _recoveryFooterRemark;
                    fileHeader.InnerHtml = fileHeader.InnerHtml + "<p>" + _reportFooterEndReport + "<p>";
                    wb.Document.Body.AppendChild(fileHeader);
                }
            }

            // One ReportStruct is added twice under two titles. Both entries share the same empty
            // text list.
            ReportStruct reportTxt = new ReportStruct { ReportId = "", ReportText = new List<string>() };
            reportTxt.ReportId = _recoveryFooterRemark;
            if (isRepNotSingle)
            {
                _reportTxt.Add(reportTxt);
            }
            reportTxt.ReportId = _reportFooterEndReport;
            if (isRepNotSingle)
            {
                _reportTxt.Add(reportTxt);
            }
        }

        /// <summary>
        /// Appends the run statistics to the combined plain text. Averages divide by the number of
        /// recorded files; for example, 10 result files over 4 inputs gives Math.Round(2.5) = 2,
        /// because Math.Round rounds halves to even.
        /// </summary>
        private void WriteRecoverTxtStatistic()
        {
            TimeSpan averageRecoveryTime = new TimeSpan(_totalRecoveryTime.Ticks / _statisticInformation.Count);
            _singleReportPlainText = _singleReportPlainText + _statisticInformationStr + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _numberOfRecoverableFiles + _statisticInformation.Count + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _averageNumberOfRecoveredFiles + Math.Round((double)_totalRecoveredFiles / _statisticInformation.Count) + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _totalNumberOfRecoveredFiles + _totalRecoveredFiles + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _numberOfSuccessfulRecoveryResults + _successfullyResults + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _numberOfErrorsDuringRecovery + _errorResults + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _numberOfNdrResults + _ndrResults + Environment.NewLine;
            // Times show hours, minutes and seconds only.
            _singleReportPlainText = _singleReportPlainText + _averageRecoveryTime + averageRecoveryTime.Hours.ToString("0#") + ":" + averageRecoveryTime.Minutes.ToString("0#") + ":" + averageRecoveryTime.Seconds.ToString("0#") + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _totalRecoveryTimeStr + _totalRecoveryTime.Hours.ToString("0#") + ":" + _totalRecoveryTime.Minutes.ToString("0#") + ":" + _totalRecoveryTime.Seconds.ToString("0#") + Environment.NewLine;
            // Sizes are formatted by FileSize.
            _singleReportPlainText = _singleReportPlainText + _averageInputDataSize + FileSize(_totalInFileSize / _statisticInformation.Count) + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _totalInputDataSize + FileSize(_totalInFileSize) + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _averageOutputDataSize + FileSize(_totalOutFileSize / _statisticInformation.Count) + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + _totalOutputDataSize + FileSize(_totalOutFileSize) + Environment.NewLine;
            _singleReportPlainText = _singleReportPlainText + Environment.NewLine + Environment.NewLine;
        }

        /// <summary>
        /// Adds a statistics block and one table row per figure to the combined HTML report.
        /// </summary>
        private void WriteRecoverHtmlStatistic()
        {
            if (!CommonUtils.CheckServerCoreOs())
            {
                _secondColElementSingleRep = null;

                if (_wbSingleReport.Document.Body != null)
                {
                    HtmlElement fileHeader = _wbSingleReport.Document.CreateElement("hr");
                    fileHeader.Style = _reportFooterSeparatorStyle;
                    _wbSingleReport.Document.Body.AppendChild(fileHeader);

                    fileHeader = _wbSingleReport.Document.CreateElement("<div class=\"page\">");

                    fileHeader.Style = _reportPageClassStyle;
                    fileHeader.InnerHtml = "<p>" + _statisticInformationStr;
                    TimeSpan averageRecoveryTime = new TimeSpan(_totalRecoveryTime.Ticks / _statisticInformation.Count);
                    _wbSingleReport.Document.Body.AppendChild(fileHeader);

                    AppendTableSection(_numberOfRecoverableFiles, _statisticInformation.Count.ToString(CultureInfo.InvariantCulture), "", "numberrecoverablefiles", false);
                    AppendTableSection(_averageNumberOfRecoveredFiles, Math.Round((double)_totalRecoveredFiles / _statisticInformation.Count).ToString(CultureInfo.InvariantCulture), "", "avgrecoveredfiles", false);
                    AppendTableSection(_totalNumberOfRecoveredFiles, _totalRecoveredFiles.ToString(CultureInfo.InvariantCulture), "", "totalrecoveredfiles", false);
                    AppendTableSection(_numberOfSuccessfulRecoveryResults, _successfullyResults.ToString(CultureInfo.InvariantCulture), "", "successfullyresults", false);
                    AppendTableSection(_numberOfErrorsDuringRecovery, _errorResults.ToString(CultureInfo.InvariantCulture), "", "errorresults", false);
                    AppendTableSection(_numberOfNdrResults, _ndrResults.ToString(CultureInfo.InvariantCulture), "", "ndrresults", false);
                    AppendTableSection(_averageRecoveryTime, averageRecoveryTime.Hours.ToString("0#") + ":" + averageRecoveryTime.Minutes.ToString("0#") + ":" + averageRecoveryTime.Seconds.ToString("0#"), "", "avgrectime", false);
                    AppendTableSection(_totalRecoveryTimeStr, _totalRecoveryTime.Hours.ToString("0#") + ":" + _totalRecoveryTime.Minutes.ToString("0#") + ":" + _totalRecoveryTime.Seconds.ToString("0#"), "", "totalrectime", false);
                    AppendTableSection(_averageInputDataSize, FileSize(_totalInFileSize / _statisticInformation.Count), "", "avginputsize", false);
                    AppendTableSection(_totalInputDataSize, FileSize(_totalInFileSize), "", "totalinputsize", false);
                    AppendTableSection(_averageOutputDataSize, FileSize(_totalOutFileSize / _statisticInformation.Count), "", "avgoutputsize", false);
                    AppendTableSection(_totalOutputDataSize, FileSize(_totalOutFileSize), "", "totaloutputsize", false);
                }
            }
        }

        /// <summary>
        /// Appends a &lt;statistic&gt; element with the same figures to the combined XML text.
        /// CreateSingleReport then closes &lt;recoveries&gt; after it.
        /// </summary>
        private void WriteRecoverXmlStatistic()
        {
            TimeSpan averageRecoveryTime = new TimeSpan(_totalRecoveryTime.Ticks / _statisticInformation.Count);
            _singleReportXmlText = _singleReportXmlText + "  <statistic>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <NumberOfFilesToRecover>"
                                        + _statisticInformation.Count.ToString() + "</NumberOfFilesToRecover>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <AverageNumberOfRecoveredFiles>"
                                        + Math.Round((double)_totalRecoveredFiles / _statisticInformation.Count).ToString() + "</AverageNumberOfRecoveredFiles>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <TotalNumberOfRecoveredFiles>"
                                        + _totalRecoveredFiles.ToString() + "</TotalNumberOfRecoveredFiles>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <NumberOfSuccessfulRecoveryResults>"
                                        + _successfullyResults.ToString() + "</NumberOfSuccessfulRecoveryResults>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <NumberOfErrorsDuringRecovery>"
                                        + _errorResults.ToString() + "</NumberOfErrorsDuringRecovery>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <NumberOfNdrResults>"
                                        + _ndrResults .ToString() + "</NumberOfNdrResults>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <AverageRecoveryTime>"
                                        + averageRecoveryTime.Hours.ToString("0#") + ":" + averageRecoveryTime.Minutes.ToString("0#") + ":" + averageRecoveryTime.Seconds.ToString("0#") + "</AverageRecoveryTime>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <TotalRecoveryTime>"
                                        + _totalRecoveryTime.Hours.ToString("0#") + ":" + _totalRecoveryTime.Minutes.ToString("0#") + ":" + _totalRecoveryTime.Seconds.ToString("0#") + "</TotalRecoveryTime>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <AverageInputDataSize>"
                                        + FileSize(_totalInFileSize / _statisticInformation.Count) + "</AverageInputDataSize>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <TotalInputDataSize>"
                                        + FileSize(_totalInFileSize) + "</TotalInputDataSize>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <AverageOutputDataSize>"
                                        + FileSize(_totalOutFileSize / _statisticInformation.Count) + "</AverageOutputDataSize>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "    <TotalOutputDataSize>"
                                        + FileSize(_totalOutFileSize) + "</TotalOutputDataSize>" + Environment.NewLine;
            _singleReportXmlText = _singleReportXmlText + "  </statistic>" + Environment.NewLine;
        }

        /// <summary>
        /// Formats a byte count as short readable text through Win32.StrFormatByteSize, with a
        /// 100-character buffer.
        /// </summary>
        private string FileSize(long size)
        {
            StringBuilder sb = new StringBuilder();
            Win32.StrFormatByteSize(size, sb, 100);
            return sb.ToString();
        }

        /// <summary>
        /// Builds an HTML table with one row per file and algorithm, ordered source, then results,
        /// then logs, and adds it under the hash heading.
        /// </summary>
        private void WriteHashInfo(string filePath)
        {
            string head = _recoveryHashes;

            string body = "<table border=\"1\" cellpadding=\"5\"> <tr> <td><b>File</b></td> <td><b>Algorithm</b></td> <td><b>Hash</b></td> </tr>";
            if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
            {
                body += "<tr> <td>" + ZlpPathHelper.GetFileName(filePath) + "</td> <td>MD5</td> <td>" + _sourceHash.HashMd5 + "</td> </tr>";
            }
            if (_hashTypes.Contains(HashSha1))
            {
                body += "<tr> <td>" + ZlpPathHelper.GetFileName(filePath) + "</td> <td>SHA1</td> <td>" + _sourceHash.HashSha1 + "</td> </tr>";
            }
            if (_hashTypes.Contains(HashCrc32))
            {
                body += "<tr> <td>" + ZlpPathHelper.GetFileName(filePath) + "</td> <td>CRC32</td> <td>" + _sourceHash.HashCrc32 + "</td> </tr>";
            }

            foreach (Hash curHash in _resultHash)
            {
                if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                {
                    body += "<tr> <td>" + ZlpPathHelper.GetFileName(curHash.File) + "</td> <td>MD5</td> <td>" + curHash.HashMd5 + "</td> </tr>";
                }
                if (_hashTypes.Contains(HashSha1))
                {
                    body += "<tr> <td>" + ZlpPathHelper.GetFileName(curHash.File) + "</td> <td>SHA1</td> <td>" + curHash.HashSha1 + "</td> </tr>";
                }
                if (_hashTypes.Contains(HashCrc32))
                {
                    body += "<tr> <td>" + ZlpPathHelper.GetFileName(curHash.File) + "</td> <td>CRC32</td> <td>" + curHash.HashCrc32 + "</td> </tr>";
                }
            }

            foreach (Hash curHash in _logHash)
            {
                if (_hashTypes.Contains(HashMd5) || _hashTypes.Count == 0)
                {
                    body += "<tr> <td>" + ZlpPathHelper.GetFileName(curHash.File) + "</td> <td>MD5</td> <td>" + curHash.HashMd5 + "</td> </tr>";
                }
                if (_hashTypes.Contains(HashSha1))
                {
                    body += "<tr> <td>" + ZlpPathHelper.GetFileName(curHash.File) + "</td> <td>SHA1</td> <td>" + curHash.HashSha1 + "</td> </tr>";
                }
                if (_hashTypes.Contains(HashCrc32))
                {
                    body += "<tr> <td>" + ZlpPathHelper.GetFileName(curHash.File) + "</td> <td>CRC32</td> <td>" + curHash.HashCrc32 + "</td> </tr>";
                }
            }
            body += "</table>";
            AppendTableSection(head, body, "", "progress");

            if (_isSingleReport && _reportTypes.Contains(ReportHtml))
            {
                AppendTableSection(head, body, "", "progress", false);
            }
           
        }

        /// <summary>
        /// Without an explicit browser, the per-file report goes to OutputReportPath. With one, the
        /// combined report goes to _singleReportPath.
        /// </summary>
        private void WriteReportToDisk(string fileName, WebBrowser webBrowserReport = null)
        {
            if (CommonUtils.CheckServerCoreOs())
            {
                return;
            }

            string path;
            string reportName;
            if (webBrowserReport == null)
            {
                webBrowserReport = _wbReport;
                path = OutputReportPath;
                reportName = fileName + "_report.html";
            }
            else
            {
                path = _singleReportPath;
                reportName = fileName + ".html";
                if (ZlpIOHelper.FileExists(reportName))
                {
                    reportName = ChangedFileName(reportName);
                }
            }

            if (webBrowserReport.Document == null)
            {
                return;
            }
            // The root element is found by the tag name "html" held in ReportHtml.
            HtmlElementCollection html = webBrowserReport.Document.GetElementsByTagName(ReportHtml);

            if (html != null && html.Count > 0)
            {
                HtmlElement parent = html[0];
                HtmlElementCollection heads = webBrowserReport.Document.GetElementsByTagName("head");
                if (heads != null && heads.Count > 0)
                {
                    // Old "files" meta tags are removed first, so only one remains.
                    foreach (HtmlElement metaTag in webBrowserReport.Document.GetElementsByTagName("meta"))
                    {
                        if (!string.IsNullOrEmpty(metaTag.GetAttribute("files")))
                        {
                            metaTag.OuterHtml = "";
                        }
                    }
                    HtmlElement meta = webBrowserReport.Document.CreateElement("meta");
                    meta.SetAttribute("files", null);
                    heads[heads.Count - 1].AppendChild(meta);

                    int prevIndex = 1, curIndex = 0;

                    // Each write of the attribute changes the length of the markup, and with it
                    // the position of "</HTML>". The loop repeats until the stored value equals
                    // the position it describes.
                    while (curIndex != prevIndex)
                    {
                        // For example, if writing "1200" moves the end tag to 1204, the loop
                        // writes "1204" and checks again.
                        prevIndex = parent.OuterHtml.IndexOf("</HTML>");
                        meta.SetAttribute("content", prevIndex.ToString(CultureInfo.InvariantCulture));
                        curIndex = parent.OuterHtml.IndexOf("</HTML>");
                    }
                }
                // Nothing is written if the target folder does not exist.
                if (ZlpIOHelper.DirectoryExists(path))
                {
                    if (OutputReportPath.EndsWith("\\"))
                    {
                        ZlpIOHelper.WriteAllText(path + reportName, parent.OuterHtml);
                    }
                    else
                    {
                        ZlpIOHelper.WriteAllText(path + "\\" + reportName, parent.OuterHtml);
                    }
                }
            }
        }

        /// <summary>
        /// The file is read as a stream and hashed. If the file cannot be opened, for example
        /// because it is locked, it is copied to the temp folder and hashed once from there;
        /// tryCopy=false stops further attempts. Any failure returns "".
        /// </summary>
        private string CalculateMd5(string path, bool tryCopy = true)
        {
            try
            {
                using (FileStream stream = ZlpIOHelper.OpenRead(path))
                {
                    MD5CryptoServiceProvider algo = new MD5CryptoServiceProvider();

                    // BitConverter gives upper-case hex pairs joined by dashes, and the dashes are
                    // removed.
                    return BitConverter.ToString(algo.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch
            {
                if (tryCopy)
                {
                    try
                    {
                        string tmpDir = string.IsNullOrEmpty(_tempPath) ? CreateTempPath(ProductManager.GetTempPath(), ProductManager.ProductHandle) : _tempPath;
                        tmpDir += "\\" + ZlpPathHelper.GetFileName(path);
                        int count = 2;
                        // Finds a free temp name by adding a number. For example, "a.log" becomes
                        // "a2.log", then "a3.log".
                        while (ZlpIOHelper.FileExists(tmpDir))
                        {
                            tmpDir = ZlpPathHelper.GetDirectoryName(tmpDir) + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(tmpDir) + count + ZlpPathHelper.GetExtension(tmpDir);
                            count++;
                        }
                        ZlpIOHelper.CopyFile(path, tmpDir, false);
                        string hash = CalculateMd5(tmpDir, false);
                        try
                        {
                            ZlpIOHelper.DeleteFile(tmpDir);
                        }
                        catch (Exception e)
                        {
                            Log(LogType.Error, "CalculateMD5 (" + tmpDir + " delete) Error " + e.Message + " " + e.StackTrace);
                        }
                        return hash;
                    }                    
                    catch (Exception e)
                    {
                        Log(LogType.Error, "CalculateMD5 Error " + e.Message + " " + e.StackTrace);
                    }
                }
                return "";
            }
             
        }

        /// <summary>
        /// The same streaming and temp-copy fallback as CalculateMd5, using SHA-1.
        /// </summary>
        private string CalculateSha1(string path, bool tryCopy = true)
        {
            try
            {
                using (FileStream stream = ZlpIOHelper.OpenRead(path))
                {
                    SHA1CryptoServiceProvider algo = new SHA1CryptoServiceProvider();

                    return BitConverter.ToString(algo.ComputeHash(stream)).Replace("-", string.Empty);
                }
            }
            catch
            {
                if (tryCopy)
                {
                    try
                    {
                        string tmpDir = string.IsNullOrEmpty(_tempPath) ? CreateTempPath(ProductManager.GetTempPath(), ProductManager.ProductHandle) : _tempPath;
                        tmpDir += "\\" + ZlpPathHelper.GetFileName(path);
                        int count = 2;
                        while (ZlpIOHelper.FileExists(tmpDir))
                        {
                            tmpDir = ZlpPathHelper.GetDirectoryName(tmpDir) + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(tmpDir) + count + ZlpPathHelper.GetExtension(tmpDir);
                            count++;
                        }
                        ZlpIOHelper.CopyFile(path, tmpDir, false);
                        string hash = CalculateSha1(tmpDir, false);
                        try
                        {
                            ZlpIOHelper.DeleteFile(tmpDir);
                        }
                        catch (Exception e)
                        {
                            Log(LogType.Error, "CalculateSHA1 (" + tmpDir + " delete) Error " + e.Message + " " + e.StackTrace);
                        }
                        return hash;
                    }
                    catch (Exception e)
                    {
                        Log(LogType.Error, "CalculateSHA1 Error " + e.Message + " " + e.StackTrace);
                    }
                }
                return "";

            }
        }

        /// <summary>
        /// Same copy fallback as CalculateMd5. The stream is hashed directly, without being read
        /// into a buffer first.
        /// </summary>
        private string CalculateCrc32(string path, bool tryCopy = true)
        {
            try
            {
                using (FileStream stream = ZlpIOHelper.OpenRead(path))
                {
                    Crc32 algo = new Crc32();
                    // After ComputeHash, the checksum is read from CrcValueArr and printed as hex.
                    algo.ComputeHash(stream);

                    return BitConverter.ToString(algo.CrcValueArr).Replace("-", string.Empty);
                }
            }           
            catch
            {
                if (tryCopy)
                {
                    try
                    {
                        string tmpDir = string.IsNullOrEmpty(_tempPath) ? CreateTempPath(ProductManager.GetTempPath(), ProductManager.ProductHandle) : _tempPath;
                        tmpDir += "\\" + ZlpPathHelper.GetFileName(path);
                        int count = 2;
                        while (ZlpIOHelper.FileExists(tmpDir))
                        {
                            tmpDir = ZlpPathHelper.GetDirectoryName(tmpDir) + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(tmpDir) + count + ZlpPathHelper.GetExtension(tmpDir);
                            count++;
                        }
                        ZlpIOHelper.CopyFile(path, tmpDir, false);
                        string hash = CalculateCrc32(tmpDir, false);
                        try
                        {
                            ZlpIOHelper.DeleteFile(tmpDir);
                        }
                        catch (Exception e)
                        {
                            Log(LogType.Error, "CalculateCRC32 (" + tmpDir + " delete) Error " + e.Message + " " + e.StackTrace);
                        }
                        return hash;
                    }
                    catch (Exception e)
                    {
                        Log(LogType.Error, "CalculateCRC32 Error " + e.Message + " " + e.StackTrace);
                    }
                }
                return "";
            }
        }
    }
}
