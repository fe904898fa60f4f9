/*
 * Reads the program's command-line switches into static fields, flags and lists that other code
 * reads later. ParseCommandLine tokenises a raw command line while keeping quoted runs together.
 * Before it tokenises, it cuts braced and bracketed blocks out into the static lists, or rewrites
 * them as quoted values. ProcessCommandLine walks a token array and consumes the switches it
 * knows. It applies some of them at once (language, activation key, log level, output file
 * creation) and hands back only the tokens it did not recognise. Dash-prefixed tokens become
 * key/value entries in InitParams, and the Use* properties report from the collected values
 * whether AWS, Azure or stream input is configured. All state is static and the lists only grow,
 * so a second parse appends to or keeps what the first one stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using AsyncClient.DataTypes.Full;
using LordaRio.UI;
using LordaRio.UI.Common;
using ZetaLongPaths;

namespace LordaRio.ServiceClasses
{
    static class UGStartup
    {
        /// <summary>
        /// Gets one entry for every dash-prefixed token other than "-sourcestream", plus one for
        /// /switchlist. Keys are lowercased and duplicates are kept.
        /// </summary>
        public static readonly List<InitParam> InitParams = new List<InitParam>();

        //aws param
        private const string AwsAccessKeyParam = "/awsaccesskey";
        private const string AwsSecretKeyParam = "/awssecretkey";

        private const string AwsBucketNameParam = "/awsbucketname";
        private const string AwsObjectNameParam = "/awsobjectname";

        /// <summary>
        /// Each stays empty unless its switch is given. "/awsaccesskey=" alone yields an empty
        /// value, which keeps UseAwsStream false.
        /// </summary>
        public static string AwsAccessKey = "";
        public static string AwsSecretKey = "";

        public static string AwsBucketName = "";
        public static string AwsObjectName = "";

        //azr Param
        private const string AzrAccountParam = "/azraccountname";
        private const string AzrAccountKeyParam = "/azraccountkey";
        private const string AzrContainerParam = "/azrcontainer";
        private const string AzrBlobNameParam = "/azrblob";

        /// <summary>
        /// Filled the same way as the AWS values; UseAzure needs all four non-empty.
        /// </summary>
        public static string AzrAccount = "";
        public static string AzrAccountKey = "";
        public static string AzrContainer = "";
        public static string AzrBlobName = "";

        //inj param
        private const string InjectionUserParam = "/injectionuser";
        private const string InjectionPasswordParam = "/injectionpassword";

        /// <summary>
        /// Taken as given with no check; an empty value results when the switch is followed only by
        /// its separator.
        /// </summary>
        public static string InjectionUser = string.Empty;
        public static string InjectionPassword = string.Empty;

        //Backup params
        private const string InitDirParam = "/initdir";
        /// <summary>
        /// Set when /initdir or /inputfile appears a second time; the first occurrence keeps its
        /// value.
        /// </summary>
        public static bool IsIncorrectParams;
        private const string InputFileParam = "/inputfile";

        private const string TransctionLogsDirParam = "/transactionlogsdir";
        /// <summary>
        /// Matched as a prefix, so any longer token that begins with these letters and reaches this
        /// branch is taken as /stm.
        /// </summary>
        private const string StmParam = "/stm";
        public static bool ShowErrorInConsole;

        //Restore params
        public const string ShowSearchEdbFormParam = "/showsearchedb";

        /// <summary>
        /// /restartapp is accepted and dropped by ProcessCommandLine without setting anything.
        /// </summary>
        public const string SetLanguageAndCloseApplication = "/setlang";
        public const string RestartApplication = "/restartapp";
        private const string RedirectOutputParam = "/redirect";
        private const string SetNewLicenseKey = "/setkey";
        private const string FullDebugParam = "/fulldebug";
        /// <summary>
        /// These switches, like /debugmode and /switchlist, match only the whole token, not a
        /// prefix: /nc compares ignoring case under the invariant culture, the others ordinally
        /// ignoring case.
        /// </summary>
        private const string NoCloseParam = "/nc";
        private const string ClearTempParam = "/cleartemp";
        private const string DebugParam = "/debugmode";
        private const string FullLogging = "/fulllogging";

        public static MainMode RunMode = MainMode.mmGUI;

        /// <summary>
        /// switches param
        /// </summary>
        public const string SwitchListParam = "/switchlist";

        /// <summary>
        /// whether need to show switch list
        /// return true for /switchlist param
        /// </summary>
        public static bool NeedShowSwitchList { get; private set; }

        public static bool IsDebugMode { get; private set; }

        /// <summary>
        /// Also overwritten with the Personal folder when /inputfile names a missing file, even if
        /// /initdir was given.
        /// </summary>
        public static string InitDir { get; private set; }
        public static bool InitDirSet { get; private set; }
        /// <summary>
        /// Becomes empty when the named file is missing, while InputFileSet stays true.
        /// </summary>
        public static string InputFile { get; private set; }
        public static bool InputFileSet { get; private set; }
        /// <summary>
        /// TransactionLogsDir and StmPath are emptied when the named directory or file does not
        /// exist.
        /// </summary>
        public static string TransactionLogsDir { get; private set; }
        public static string StmPath { get; private set; }
        public static bool ShowSearchEdbForm { get; private set; }
        public static bool SetLanguageAndCloseApp { get; private set; }
        /// <summary>
        /// Holds the requested path, a fallback file path built in the catch block, or empty when
        /// no file could be created.
        /// </summary>
        public static string RedirectOutputPath { get; private set; }
        public static bool KeepConsoleAfterFinish { get; private set; }
        public static bool NeedClearTemp { get; private set; }
        public static bool FullDebug { get; private set; }

        /// <summary>
        /// True only when all four AWS values are non-empty; one missing value leaves it false even
        /// if the other three are set.
        /// </summary>
        public static bool UseAwsStream
        {
            get
            {
                return !string.IsNullOrEmpty(AwsAccessKey) &&
                        !string.IsNullOrEmpty(AwsSecretKey) &&
                        !string.IsNullOrEmpty(AwsBucketName) &&
                        !string.IsNullOrEmpty(AwsObjectName);
            }
        }

        /// <summary>
        /// True only when account, key, container and blob name are all non-empty.
        /// </summary>
        public static bool UseAzure
        {
            get
            {
                return !string.IsNullOrEmpty(AzrAccount) &&
                        !string.IsNullOrEmpty(AzrAccountKey) &&
                        !string.IsNullOrEmpty(AzrContainer) &&
                        !string.IsNullOrEmpty(AzrBlobName);
            }
        }

        /// <summary>
        /// Matched by exact, case-sensitive equality, unlike the slash switches.
        /// </summary>
        private const string UseStreamAlwaysParam = "-sourcestream";

        public static bool UseStreamAlways { get; private set; }

        public const string StreamFileName = "stream.txt";

        /// <summary>
        /// Checked on every read, relative to the current working directory, so creating or
        /// deleting stream.txt while running changes the result.
        /// </summary>
        public static bool UseStreamFile => File.Exists(StreamFileName);

        /// <summary>
        /// True if any of the four sources is configured; reading it also touches the file system
        /// through UseStreamFile.
        /// </summary>
        public static bool UseStream => UseAwsStream || UseAzure || UseStreamAlways || UseStreamFile;

        /// <summary>
        /// Takes the first branch whose switch matches each argument, so branch order decides the
        /// outcome when one switch name is a prefix of another. Consumed switches disappear; every
        /// other non-dash token keeps its order and is returned by replacing the caller's array
        /// with a new, possibly shorter one.
        /// </summary>
        public static void ProcessCommandLine(ref string[] args)
        {
            var parameters = new List<string>();

            // Values start one character past the switch name, skipping the separator:
            // "/awsbucketname=logs" gives "logs".
            foreach (var arg in args)
            {
                //aws param
                if (arg.StartsWith(AwsAccessKeyParam, StringComparison.CurrentCultureIgnoreCase))
                    AwsAccessKey = arg.Substring(AwsAccessKeyParam.Length + 1);

                else if (arg.StartsWith(AwsSecretKeyParam, StringComparison.CurrentCultureIgnoreCase))
                    AwsSecretKey = arg.Substring(AwsSecretKeyParam.Length + 1);

                else if (arg.StartsWith(AwsBucketNameParam, StringComparison.CurrentCultureIgnoreCase))
                    AwsBucketName = arg.Substring(AwsBucketNameParam.Length + 1);

                else if (arg.StartsWith(AwsObjectNameParam, StringComparison.CurrentCultureIgnoreCase))
                    AwsObjectName = arg.Substring(AwsObjectNameParam.Length + 1);

                //azr
                else if (arg.StartsWith(AzrAccountParam, StringComparison.CurrentCultureIgnoreCase))
                    AzrAccount = arg.Substring(AzrAccountParam.Length + 1);

                else if (arg.StartsWith(AzrAccountKeyParam, StringComparison.CurrentCultureIgnoreCase))
                    AzrAccountKey = arg.Substring(AzrAccountKeyParam.Length + 1);

                //fulldebug
                else if (arg.StartsWith(FullDebugParam, StringComparison.CurrentCultureIgnoreCase))
                    FullDebug = true;

                else if (arg.StartsWith(AzrContainerParam, StringComparison.CurrentCultureIgnoreCase))
                    AzrContainer = arg.Substring(AzrContainerParam.Length + 1);

                else if (arg.StartsWith(AzrBlobNameParam, StringComparison.CurrentCultureIgnoreCase))
                    AzrBlobName = arg.Substring(AzrBlobNameParam.Length + 1);

                //inj
                else if (arg.StartsWith(InjectionUserParam, StringComparison.CurrentCultureIgnoreCase))
                    InjectionUser = arg.Substring(InjectionUserParam.Length + 1);

                else if (arg.StartsWith(InjectionPasswordParam, StringComparison.CurrentCultureIgnoreCase))
                    InjectionPassword = arg.Substring(InjectionPasswordParam.Length + 1);

                //Backup params
                else if (arg.StartsWith(InitDirParam, StringComparison.CurrentCultureIgnoreCase))
                    if (!InitDirSet)
                    {
                        // The flag is set before the existence check, so a second /initdir counts
                        // as a duplicate even when the first named a missing directory.
                        InitDirSet = true;
                        InitDir = arg.Substring(InitDirParam.Length + 1);

                        // A missing directory falls back to the user's Personal folder instead of
                        // failing.
                        if (!ZlpIOHelper.DirectoryExists(InitDir))
                            InitDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                    else
                    {
                        // Unlike a repeated /inputfile, which is only flagged, a repeated /initdir
                        // is also passed back in args.
                        IsIncorrectParams = true;
                        parameters.Add(arg);
                    }

                else if (arg.StartsWith(InputFileParam, StringComparison.CurrentCultureIgnoreCase))
                    if (!InputFileSet)
                    {
                        InputFileSet = true;
                        InputFile = arg.Substring(InputFileParam.Length + 1);

                        if (!ZlpIOHelper.FileExists(InputFile))
                        {
                            // This resets InitDir too, replacing any directory set by an earlier
                            // /initdir.
                            InitDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                            InputFile = "";
                        }
                    }
                    else
                        IsIncorrectParams = true;
                else if (arg.StartsWith(TransctionLogsDirParam, StringComparison.CurrentCultureIgnoreCase))
                {
                    TransactionLogsDir = arg.Substring(TransctionLogsDirParam.Length + 1);

                    if (!ZlpIOHelper.DirectoryExists(TransactionLogsDir))
                        TransactionLogsDir = "";
                }
                else if (arg.StartsWith(StmParam, StringComparison.CurrentCultureIgnoreCase))
                {
                    StmPath = arg.Substring(StmParam.Length + 1);

                    if (!ZlpIOHelper.FileExists(StmPath))
                        StmPath = "";
                }

                //Restore params
                else if (arg.StartsWith(ShowSearchEdbFormParam, StringComparison.CurrentCultureIgnoreCase))
                    ShowSearchEdbForm = true;

                else if (arg.StartsWith(SetLanguageAndCloseApplication, StringComparison.CurrentCultureIgnoreCase))
                {
                    // Applied immediately while parsing; the text after the separator is passed on
                    // as given.
                    ProductManager.SetUserResource("Language",
                        arg.Substring(SetLanguageAndCloseApplication.Length + 1));
                    SetLanguageAndCloseApp = true;
                }
                else if (arg.StartsWith(SetNewLicenseKey, StringComparison.CurrentCultureIgnoreCase))
                {
                    string key = arg.Substring(SetNewLicenseKey.Length + 1);
                    // The key is saved during parsing, so it takes effect regardless of later
                    // arguments, and it is not kept in any field here.
                    CommonUtils.GetKeyWorker().SaveActivationInfo(ProductManager.InternalProductHandle, false, key,
                        ProductManager.SupportEmail);
                }
                else if (arg.StartsWith(RestartApplication, StringComparison.CurrentCultureIgnoreCase)) { }
                else if (arg.StartsWith(RedirectOutputParam, StringComparison.CurrentCultureIgnoreCase))
                {
                    // File.Create both tests the path and empties any existing file, since it
                    // truncates.
                    RedirectOutputPath = arg.Substring(RedirectOutputParam.Length + 1);

                    try
                    {
                        // Closed at once, so the output can open the file again.
                        File.Create(RedirectOutputPath).Dispose();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Access denied turns redirection off with no fallback file.
                        Logger.Log(LogType.LOG_ERROR,
                            $"Failed to redirect output to {RedirectOutputPath}. Access denied.");
                        RedirectOutputPath = "";
                    }
                    catch (Exception e)
                    {
                        // Any other failure builds a fallback path: by default the same file name
                        // in the current directory.
                        var name = Path.GetFileName(RedirectOutputPath);
                        var directory = Environment.CurrentDirectory;

                        // IO and argument errors switch to the fixed name console-output.log. An
                        // IOException for a path that is an existing directory puts that file
                        // inside the directory; any other IOException puts it in the current
                        // directory.
                        if (e is IOException || e is ArgumentException || e is ArgumentNullException)
                        {
                            name = "console-output.log";

                            if (e is IOException && Directory.Exists(RedirectOutputPath))
                            {
                                directory = RedirectOutputPath;
                            }
                        }

                        var filename = Path.Combine(directory, name);

                        Logger.Log(LogType.LOG_ERROR,
                            $"Failed to redirect output to {RedirectOutputPath}. Exception:{e.Message}. Creating file {filename}");

                        try
                        {
                            // If even the fallback cannot be created, redirection is turned off,
                            // and continue moves to the next argument without storing the fallback
                            // path.
                            File.Create(filename).Dispose();
                        }
                        catch (Exception e2)
                        {
                            Logger.Log(LogType.LOG_ERROR,
                                $"Failed to create file {RedirectOutputPath}. Exception:{e2.Message}.");
                            RedirectOutputPath = "";
                            continue;
                        }

                        RedirectOutputPath = filename;
                    }
                }
                else if (string.Equals(arg, NoCloseParam, StringComparison.InvariantCultureIgnoreCase))
                {
                    KeepConsoleAfterFinish = true;
                }
                else if (string.Equals(arg, ClearTempParam, StringComparison.OrdinalIgnoreCase))
                {
                    NeedClearTemp = true;
                }
                else if (string.Equals(arg, FullLogging, StringComparison.OrdinalIgnoreCase))
                {
                    // Changes the shared logger at once, so messages logged for arguments that
                    // follow, such as /redirect errors, already use full detail.
                    Logger.LogDetailsLevel = LoggerrDetailsLevel.LL_Full;
                }
                else if (string.Equals(arg, DebugParam, StringComparison.OrdinalIgnoreCase))
                {
                    IsDebugMode = true;
                }

                else if (string.Equals(arg, SwitchListParam, StringComparison.OrdinalIgnoreCase))
                {
                    NeedShowSwitchList = true;
                    // Stored without its slash as "switchlist", alongside the keys taken from
                    // dash-prefixed tokens.
                    InitParams.Add(new InitParam
                    {
                        Key = SwitchListParam.Substring(1).ToLower(),
                        Value = ""
                    });
                }
                else if (arg.StartsWith("-"))
                {
                    // Only the exact lowercase token counts; "-SourceStream" falls through and
                    // becomes an InitParam with key "sourcestream".
                    if (arg == UseStreamAlwaysParam)
                        UseStreamAlways = true;
                    else
                    {
                        // The key runs up to the first '=' and the value keeps everything after
                        // it: "-Mode=a=b" gives key "mode" and value "a=b".
                        var idx = arg.IndexOf("=");
                        if (idx != -1)
                        {
                            var key = arg.Substring(1, idx - 1);
                            var value = arg.Substring(idx + 1);

                            InitParams.Add(new InitParam
                            { Key = key.ToLower(), Value = value });
                        }
                        else
                        {
                            // A dash token without '=' becomes a key with an empty value; "-"
                            // alone gives an empty key.
                            var key = arg.Substring(1);
                            InitParams.Add(new InitParam
                            { Key = key.ToLower(), Value = "" });
                        }
                    }
                }
                else
                {
                    // Unknown slash switches and plain values are passed back unchanged.
                    parameters.Add(arg);
                }
            }
            args = parameters.ToArray();
        }

        /// !!! Warning: the structure and realization of this method must not be changed !!!
        public static string[] ParseCommandLine()
            => ParseCommandLine(Environment.CommandLine);

        /// <summary>
        /// Works in fixed stages: cut or rewrite special blocks, tokenise, drop the program's own
        /// name, rejoin a split /fl value, strip every double quote. Each block stage has its own
        /// try block; a failure is logged and later stages run on the string as it then stands.
        /// </summary>
        public static string[] ParseCommandLine(string commandLine)
        {
            List<string> parameters = new List<string>();
            // Matches either a token with one quoted section, such as /a="x y", or a run of
            // non-blanks. Because the whole pattern is captured, Split returns the matched tokens
            // along with the gaps between them, and trimming later drops the blank gaps.
            Regex rex = new Regex("([^\\s\"]*\"[^\"]*\")|([^\\s]+)");

            String cl = commandLine;

            #region Parse ListParam

            try
            {
                // Only the first braced list is read. The braces' contents and the closing brace
                // are cut out, leaving the marker and "={" joined to whatever followed "}".
                if (cl.Contains(ConsoleRecoverer.ListParam + "={"))
                {
                    // beg points just past "={"; tmp then holds the text up to the first "}" after
                    // it.
                    int beg = cl.IndexOf(ConsoleRecoverer.ListParam) + ConsoleRecoverer.ListParam.Length + 2;
                    String tmp = cl.Substring(beg);
                    String cl2 = cl.Substring(0, cl.IndexOf(ConsoleRecoverer.ListParam) + ConsoleRecoverer.ListParam.Length + 2);
                    tmp = tmp.Substring(0, tmp.IndexOf("}"));
                    cl2 += cl.Substring(beg + 1 + tmp.Length);

                    // Items may be separated by commas or blanks, with quotes and stray commas
                    // trimmed: {a, "b c", a} adds "a" and "b c", and the repeated "a" is skipped.
                    foreach (string param in new Regex("([^\\s\"]*\"[^\"]*\")|([^,\\s]+)").Split(tmp))
                    {
                        var tmpParam = param;
                        tmpParam = tmpParam.Trim();
                        tmpParam = tmpParam.Trim('"');
                        tmpParam = tmpParam.Trim(',');
                        tmpParam = tmpParam.Trim('"');
                        if (tmpParam != string.Empty && !ListParamList.Contains(tmpParam))
                        {
                            ListParamList.Add(tmpParam);
                        }
                    }

                    // cl changes only after all items are read, so an exception leaves the string
                    // as it was.
                    cl = cl2;
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_ERROR, "ParseCommandLine ListParam error " + e.Message + " " + e.StackTrace);
            }

            #endregion ListParam

            #region Parse PreParam

            try
            {
                if (cl.Contains(ConsoleRecoverer.PreParam))
                {
                    // ParsePrePostParams writes through ref, so blocks cut before an exception
                    // stay cut in cl.
                    ParsePrePostParams(0, ref cl, rex);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_ERROR, "ParseCommandLine PreParam error " + e.Message + " " + e.StackTrace);
            }

            #endregion PreParam

            #region Parse PostParam

            try
            {
                if (cl.Contains(ConsoleRecoverer.PostParam))
                {
                    ParsePrePostParams(1, ref cl, rex);
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_ERROR, "ParseCommandLine PostParam error " + e.Message + " " + e.StackTrace);
            }

            #endregion PostParam

            #region Parse ReportParam

            try
            {
                if (cl.Contains(ConsoleRecoverer.ReportParam))
                {
                    // startIndex skips the marker and one separator character. If the value there
                    // opens with "{", that brace and the first following "}" become quotes, so {a
                    // b} turns into "a b" and the regex keeps it as one token.
                    int startIndex = cl.IndexOf(ConsoleRecoverer.ReportParam) + ConsoleRecoverer.ReportParam.Length + 1;

                    // Guards the Substring call when the marker and separator end the line.
                    if (cl.Length - 1 >= startIndex)
                    {
                        var brackeString = cl.Substring(startIndex);
                        if (brackeString.StartsWith("{"))
                        {
                            StringBuilder tmpStringBuilder = new StringBuilder(cl);
                            tmpStringBuilder[startIndex] = '"';
                            int idxEndBracket = brackeString.IndexOf("}");
                            tmpStringBuilder[startIndex + idxEndBracket] = '"';
                            cl = tmpStringBuilder.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_ERROR, "ParseCommandLine ReportParam error " + e.Message + " " + e.StackTrace);
            }

            #endregion ReportParam

            #region Parse HashParam

            try
            {
                if (cl.Contains(ConsoleRecoverer.HashParam))
                {
                    // Applies the same quoting rewrite as for the report value.
                    int startIndex = cl.IndexOf(ConsoleRecoverer.HashParam) + ConsoleRecoverer.HashParam.Length + 1;
                    var brackeString = cl.Substring(startIndex);
                    if (brackeString.StartsWith("{"))
                    {
                        StringBuilder tmpStringBuilder = new StringBuilder(cl);
                        tmpStringBuilder[startIndex] = '"';
                        int idxEndBracket = brackeString.IndexOf("}");
                        tmpStringBuilder[startIndex + idxEndBracket] = '"';
                        cl = tmpStringBuilder.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogType.LOG_ERROR, "ParseCommandLine HashParam error " + e.Message + " " + e.StackTrace);
            }

            #endregion HashParam

            // Blank gaps returned by Split are dropped, and outer quotes are trimmed, so "C:\My
            // App\x.exe" becomes C:\My App\x.exe.
            foreach (string match in rex.Split(cl))
            {
                String tmpString = match.ToString();
                tmpString = tmpString.Trim()
                                     .Trim('"');
                if (tmpString != string.Empty)
                {
                    parameters.Add(tmpString);
                }
            }
            // Removes a leading token that names this program, as Environment.CommandLine starts
            // with it. The comparisons are exact and case-sensitive, so a token matching none of
            // the three forms stays in the list.
            if (parameters.Count > 0 && (parameters[0] == Assembly.GetExecutingAssembly().Location
                || parameters[0] == Assembly.GetExecutingAssembly().GetName().Name
                || parameters[0] == Assembly.GetExecutingAssembly().GetName().Name + ".exe"))
            {
                parameters.RemoveAt(0);
            }

            // A braced /fl value split across several tokens is joined back into one, with a space
            // between the parts. Without a token that ends with "}" the tokens are left as they are.
            if (parameters.Count > 0 && parameters[0].IndexOf("/fl={") != -1 && parameters.Exists(p => p.EndsWith("}")))
            {
                // Example: ["/fl={my", "big", "file}", "/x"] stops at i = 2 with fullName "/fl={my
                // big file}", and RemoveRange(1, 2) leaves ["/fl={my big file}", "/x"]. The Exists
                // check above keeps this loop inside the list.
                int i = 0;
                string fullName = "";
                while (!parameters[i].EndsWith("}"))
                {
                    fullName += parameters[i] + " ";
                    i++;
                }

                fullName += parameters[i];
                parameters.RemoveRange(1, i); //Remove parts of FullName
                parameters[0] = fullName;
            }

            String[] retString = parameters.ToArray();
            for (int i = 0; i < parameters.Count; i++)
            {
                // Removes quotes left inside tokens: /a="x y" has only its trailing quote trimmed
                // earlier, and ends here as /a=x y.
                retString[i] = retString[i].Replace("\"", "");
            }
            return retString;
        }

        /// <summary>
        /// Cuts every bracketed block that follows the pre (type 0) or post (type 1) marker out of
        /// commandLine. The marker itself stays, and each block's tokens are stored as one inner
        /// list.
        /// </summary>
        private static void ParsePrePostParams(byte type, ref string commandLine, Regex rex)
        {
            List<List<string>> listToFill = new List<List<string>>();
            String param = "";
            if (type == 0)
            {
                listToFill = PreParamList;
                param = ConsoleRecoverer.PreParam;
            }
            else if (type == 1)
            {
                listToFill = PostParamList;
                param = ConsoleRecoverer.PostParam;
            }
            // The target list is filled only while empty, so a later parse still cuts the blocks
            // but keeps the first results.
            bool needParse = (listToFill.Count == 0);

            // Each index is treated as a position in the string before any block was cut;
            // currCommandLineDiff shifts it onto the shortened string.
            var listIndexesOfStartSubstrings = Utils.FindSubStringIndexes(commandLine, param);
            int currCommandLineDiff = 0;
            foreach (int index in listIndexesOfStartSubstrings)
            {
                // The +2 skips the two characters after the marker, such as "=[", and brackeString
                // then becomes the text up to the first "]".
                int startIndex = index - currCommandLineDiff + param.Length + 2;
                var brackeString = commandLine.Substring(startIndex);
                // The new string keeps the text up to the end of the marker and resumes just after
                // "]".
                var tmpCommandLine = commandLine.Substring(0, index - currCommandLineDiff + param.Length);
                brackeString = brackeString.Substring(0, brackeString.IndexOf("]"));
                tmpCommandLine += commandLine.Substring(startIndex + 1 + brackeString.Length);
                if (needParse)
                {
                    List<string> tmpListCommands = new List<string>();
                    foreach (string match in rex.Split(brackeString))
                    {
                        String tmpString = match.ToString();
                        tmpString = tmpString.Trim()
                                             .Trim('"');
                        if (tmpString != string.Empty)
                        {
                            tmpListCommands.Add(tmpString);
                        }
                    }
                    listToFill.Add(tmpListCommands);
                }

                // Example: with markers of length 1 at 0 and 8 in a 13-character line whose first
                // block is "=[a b]", cutting 6 characters makes the diff 6, so the second marker
                // is found at 8 - 6 = 2.
                currCommandLineDiff += commandLine.Length - tmpCommandLine.Length;
                commandLine = tmpCommandLine;
            }
        }

        /// <summary>
        /// One inner list of tokens per pre block, in command-line order, shared with any caller.
        /// </summary>
        public static readonly List<List<string>> PreParamList = new List<List<string>>();

        /// <summary>
        /// Filled the same way as PreParamList, from the post blocks.
        /// </summary>
        public static readonly List<List<string>> PostParamList = new List<List<string>>();

        /// <summary>
        /// Items from the first braced list, each stored at most once.
        /// </summary>
        public static readonly List<string> ListParamList = new List<string>();
    }
}
