using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace UiCommon.src
{
    /// <summary>
    /// State shared with the separate updater program (LordaRioUpdater.exe beside the program; this
    /// build ships a stand-in of it). The program starts it, writes lines to its input and reads
    /// its requests; when it ends, its exit code becomes UpdateExitCodes and the main window that
    /// SetUpdateFormOwner names is told.
    /// </summary>
    public static class AutoUpdateCommonResources
    {
        /// <summary>
        /// How the updater's last check ended (the updater's exit code).
        /// </summary>
        public enum ExitCodes
        {
            AlreadyLatestOrNoUpdates,
            SomeErrorOccured,
            NoConection,
            NotFound,
            ServiceUnavailable
        }

        private static Process _updater;
        private static Form _owner;
        private static bool _closeRequested;

        public static IntPtr UpdateFormHandle { get; set; }
        public static bool HasUpdateProcess { get; set; }
        public static string UpdateFileName => "LordaRioUpdater.exe";
        public static bool UpdateFileExists => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateFileName));

        /// <summary>
        /// Null until a check has ended, and after a check that reported nothing to show (the
        /// updater told the user itself).
        /// </summary>
        public static ExitCodes? UpdateExitCodes { get; set; }

        /// <summary>
        /// Starts the updater with the given arguments unless one runs already or none is
        /// installed; false when it was not started.
        /// </summary>
        public static bool StartUpdater(string arguments)
        {
            if (HasUpdateProcess || !UpdateFileExists)
            {
                return false;
            }
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UpdateFileName), arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                },
                EnableRaisingEvents = true
            };
            process.OutputDataReceived += (sender, e) =>
            {
                if (e.Data == "[CloseToUpdate]")
                {
                    // A request made before the main window is shown waits for SetUpdateFormOwner.
                    _closeRequested = !TellOwner(owner => owner.CloseToUpdate());
                }
            };
            process.Exited += (sender, e) =>
            {
                int code = process.ExitCode;
                UpdateExitCodes = Enum.IsDefined(typeof(ExitCodes), code) ? (ExitCodes)code : null;
                _updater = null;
                HasUpdateProcess = false;
                TellOwner(owner => owner.CheckUpdaterExitCode());
            };
            HasUpdateProcess = true;
            _updater = process;
            process.Start();
            process.BeginOutputReadLine();
            return true;
        }

        /// <summary>
        /// Sends a line to the running updater; nothing is sent when none runs.
        /// </summary>
        public static void UpdaterInputStream(string message)
        {
            try
            {
                _updater?.StandardInput.WriteLine(message);
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                // The updater has just ended.
            }
        }

        /// <summary>
        /// Names the main window that the updater's results and requests go to.
        /// </summary>
        public static void SetUpdateFormOwner(Form owner, string title)
        {
            _owner = owner;
            if (_closeRequested)
            {
                _closeRequested = !TellOwner(form => form.CloseToUpdate());
            }
        }

        private static bool TellOwner(Action<IAutoUpdateMainForm> action)
        {
            var owner = _owner;
            if (!(owner is IAutoUpdateMainForm form) || !owner.IsHandleCreated || owner.IsDisposed)
            {
                return false;
            }
            owner.BeginInvoke(new MethodInvoker(() => action(form)));
            return true;
        }
    }
}
