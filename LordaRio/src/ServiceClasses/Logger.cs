using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using LordaRio.UI.Common;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Appends timestamped lines to log_&lt;handle&gt;.log in the product's log folder. Safe to
    /// call from any thread and never throws.
    /// </summary>
    public static class Logger
    {
        private const string LogSwitch = "/log";
        private static readonly object _sync = new object();
        private static string _logFile;

        /// <summary>
        /// LL_Full writes the lines logged with writeFile: false too.
        /// </summary>
        public static LoggerrDetailsLevel LogDetailsLevel { get; set; } = LoggerrDetailsLevel.LL_Normal;

        /// <summary>
        /// Full path of the current log file.
        /// </summary>
        public static string LogFile
        {
            get
            {
                if (_logFile == null)
                {
                    _logFile = Path.Combine(ProductManager.GetLogFolder(), "log_" + ProductManager.InternalProductHandle + ".log");
                }
                return _logFile;
            }
        }

        /// <summary>
        /// The existing folder given by the "/log=folder" switch, or "" when it is absent or
        /// does not exist.
        /// </summary>
        public static string LogParameterPath
        {
            get
            {
                foreach (string arg in Environment.GetCommandLineArgs().Skip(1))
                {
                    if (arg.StartsWith(LogSwitch + "=", StringComparison.OrdinalIgnoreCase) ||
                        arg.StartsWith(LogSwitch + ":", StringComparison.OrdinalIgnoreCase))
                    {
                        string folder = arg.Substring(LogSwitch.Length + 1).Trim('"');
                        return Directory.Exists(folder) ? folder : "";
                    }
                }
                return "";
            }
        }

        /// <summary>
        /// Writes one line. Lines logged with writeFile false are component chatter and are only
        /// written at LL_Full. Console runs print their own text, so nothing is echoed there.
        /// </summary>
        public static void Log(LogType type, string message, bool writeFile = true)
        {
            if (!writeFile && LogDetailsLevel != LoggerrDetailsLevel.LL_Full)
            {
                return;
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, Level(type), message);
            try
            {
                lock (_sync)
                {
                    File.AppendAllText(LogFile, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Logging must never stop the caller.
            }
        }

        /// <summary>
        /// Writes an error line.
        /// </summary>
        public static void WriteError(string text, bool writeFile)
        {
            Log(LogType.Error, text, writeFile);
        }

        /// <summary>
        /// Writes a debug line.
        /// </summary>
        public static void WriteDebug(string text, bool writeFile)
        {
            Log(LogType.Debug, text, writeFile);
        }

        /// <summary>
        /// Logs the product's name, handle and program version.
        /// </summary>
        public static void LogCurrentProduct()
        {
            Log(LogType.Information, string.Format("Product: {0} ({1}), version {2}", ProductManager.ProductName,
                ProductManager.InternalProductHandle, Application.ProductVersion));
        }

        /// <summary>
        /// Deletes the log files in the log folder except the one in use.
        /// </summary>
        public static void RemoveLogs()
        {
            lock (_sync)
            {
                foreach (string file in Directory.GetFiles(ProductManager.GetLogFolder(), "*.log"))
                {
                    if (!string.Equals(Path.GetFullPath(file), Path.GetFullPath(LogFile), StringComparison.Ordinal))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the settings kept in memory to disk.
        /// </summary>
        public static void FlushXml()
        {
            XmlManager.Save();
        }

        /// <summary>
        /// Shows where the log is written and at which level (Options > Debug > Logging Info).
        /// </summary>
        public static void ShowDebugForm()
        {
            MessageBox.Show("Log file: " + LogFile + Environment.NewLine + "Level: " + LogDetailsLevel,
                ProductManager.ProductName);
        }

        private static string Level(LogType type)
        {
            string name = type.ToString().ToLowerInvariant();
            if (name.Contains("err") || name == "exception")
            {
                return "ERROR";
            }
            if (name.Contains("warn"))
            {
                return "WARN";
            }
            if (name.Contains("debug") || name == "trace" || name == "verbose")
            {
                return "DEBUG";
            }
            return "INFO";
        }
    }
}
