// Stand-in for the separate updater program (LordaRioUpdater.exe) and its update server, which
// cannot be had here. The program starts it with its own version, the version that the update
// server offers (the setting User/UpdateServerVersion) and the "update automatically" flag. It
// compares the two versions; nothing is downloaded or installed. Its exit code is the program's
// AutoUpdateCommonResources.ExitCodes: 0 no newer version, 2 no server (no version named),
// 3 no version information (a name that is not a version), 5 a newer version was offered. Lines
// on standard output are requests to the program ("[CloseToUpdate]"); lines on standard input are
// the program's answers ("[ClosingSuccess]", "[CantClose]") and "[RefreshAutoUpdateFlag]0|1".
using System;
using System.Threading;
using System.Windows.Forms;

namespace LordaRioUpdater
{
    internal static class Updater
    {
        private const int NoUpdates = 0, NoConnection = 2, NotFound = 3, UpdateOffered = 5;

        private static volatile bool _updateAutomatically;
        private static string _answer;
        private static readonly AutoResetEvent Answered = new AutoResetEvent(false);

        /// <summary>/version=&lt;program version&gt; /latest=&lt;offered version&gt; /auto=0|1</summary>
        [STAThread]
        private static int Main(string[] args)
        {
            string programVersion = Argument(args, "/version="), offered = Argument(args, "/latest=");
            _updateAutomatically = Argument(args, "/auto=") == "1";
            new Thread(ReadProgram) { IsBackground = true }.Start();

            if (string.IsNullOrWhiteSpace(offered))
                return NoConnection;
            Version latest, current;
            if (!Version.TryParse(offered.Trim(), out latest) || !Version.TryParse(programVersion, out current))
                return NotFound;
            if (Full(latest) <= Full(current))
                return NoUpdates;

            var text = string.Format("Version {0} is available (this is version {1}).", latest, current);
            if (_updateAutomatically)
            {
                // Installing needs the program closed: ask it, and wait for its answer.
                Console.WriteLine("[CloseToUpdate]");
                Console.Out.Flush();
                Answered.WaitOne(60000);
                text += _answer == "[ClosingSuccess]" ? " The program was closed for the update." : " The program could not be closed for the update.";
            }
            MessageBox.Show(text + "\nThis stand-in updater downloads and installs nothing.", "Updates");
            return UpdateOffered;
        }

        private static string Argument(string[] args, string name)
        {
            foreach (var arg in args)
            {
                if (arg.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(name.Length).Trim('"');
            }
            return "";
        }

        /// <summary>A version with its missing parts as 0, so 1.0 and 1.0.0.0 are equal.</summary>
        private static Version Full(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        private static void ReadProgram()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.StartsWith("[RefreshAutoUpdateFlag]"))
                {
                    _updateAutomatically = line.EndsWith("1");
                }
                else
                {
                    _answer = line;
                    Answered.Set();
                }
            }
        }
    }
}
