using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using LordaRio.LicenseManager;
using LordaRio.Protection;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI;
using LordaRio.UI.Common;
using Microsoft.API;

namespace LordaRio
{
    /// <summary>
    /// The program's start and the process-wide state that forms and controls read.
    /// </summary>
    internal static class Program
    {
        private const int HwndBroadcast = 0xFFFF;
        private const uint WmActivateInstance = 2024;
        private const int ActivateInstanceParam = 10;

        #region Process-wide state

        /// <summary>
        /// Set when the licence does not allow the command line.
        /// </summary>
        public static bool CliNotSupported { get; set; }

        /// <summary>
        /// Opening files is never disabled in this build.
        /// </summary>
        public static bool IsFileOpenDisabled { get; set; }

        public static float DpiX { get; set; } = 96f;
        public static float DpiY { get; set; } = 96f;
        public static float ScaleFactor { get; set; } = 1f;

        /// <summary>
        /// Build date of the program; the demo banner counts its days from it.
        /// </summary>
        public static DateTime SignDate => System.IO.File.GetLastWriteTime(typeof(Program).Assembly.Location);

        public static bool ShowBannerPanel { get; set; }

        /// <summary>
        /// True while a file is being closed in the background; opening waits for CloseProcessEvent.
        /// </summary>
        public static bool IsCloseThreadRunning { get; set; }

        /// <summary>
        /// Raised when the background close has ended.
        /// </summary>
        public static event EventHandler CloseProcessEvent;

        #endregion

        /// <summary>
        /// Starts the updater (Options > Updates > Check for updates, or the check at the start)
        /// with the program's version, the version the update server offers (User/UpdateServerVersion)
        /// and the "update automatically" choice. The window reports its result.
        /// </summary>
        public static void LaunchUpdateProcess(bool showResult)
        {
            string arguments = string.Format("/version={0} /latest=\"{1}\" /auto={2}", ProductManager.ShortBuildVersion,
                ProductManager.ReadResourceDefault("User/UpdateServerVersion", ""),
                ProductManager.ConvertResourceStringToBoolean(ProductManager.ReadResourceDefault("User/UpdateAutomatically", "true")) ? 1 : 0);
            bool started = UiCommon.src.AutoUpdateCommonResources.StartUpdater(arguments);
            Logger.Log(LogType.Info, "[Program]LaunchUpdateProcess " + arguments + " (show result: " + showResult + "): " + (started ? "started" : "not started"));
        }

        /// <summary>
        /// Reads the command line, then dispatches: console recovery (arguments, behind the
        /// console licence check), the licence manager ("mode:a|d|l" with a licence), or the
        /// window. The exit code is the recovery's result, or non-zero after a refusal.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            return Run(UGStartup.ParseCommandLine());
        }

        /// <summary>
        /// The start for arguments already split from the command line.
        /// </summary>
        internal static int Run(string[] args)
        {
            UGStartup.ProcessCommandLine(ref args);
            if (UGStartup.SetLanguageAndCloseApp)
            {
                return 0;
            }

            ConsoleRecoverer recoverer;
            try
            {
                recoverer = new ConsoleRecovererEsr(args);
            }
            catch (InvalidSignException e)
            {
                Logger.Log(LogType.Error, "[Program]" + e.Message);
                ConsoleRecoverer.InitConsole();
                Console.WriteLine(CommandLine.InvalidSign);
                return (int)BinReturnValue.Error;
            }

            MainMode mode = MainMode.mmGUI;
            ConsoleResult result = recoverer.DetectRunParams(ref mode);
            if (mode == MainMode.Console)
            {
                UGStartup.RunMode = MainMode.Console;
                if (result == ConsoleResult.Help)
                {
                    recoverer.ShowHelp();
                    return 0;
                }
                if (result != ConsoleResult.Ok)
                {
                    recoverer.ShowError(result, mode);
                    return (int)BinReturnValue.Error;
                }
                return recoverer.StartRecover();
            }
            if (result == ConsoleResult.KeyError || result == ConsoleResult.CommandLineNotSupported)
            {
                // Arguments without a usable licence: ShowError's KeyError case prints the refusal.
                ConsoleRecoverer.InitConsole();
                recoverer.ShowError(ConsoleResult.KeyError, MainMode.Console);
                return (int)BinReturnValue.Error;
            }
            // Windows Forms needs a display, so it is set up only once a window is to be shown.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (mode != MainMode.Wizard)
            {
                using (var wizard = new WizardMainForm(mode))
                {
                    wizard.ShowDialog();
                }
                return 0;
            }
            return StartWindow();
        }

        /// <summary>
        /// The window start (no arguments, or "mode:" without a licence). The main window checks
        /// the licence in its constructor; without a valid key the start ends in that refusal and
        /// the licence manager, and the window is not run.
        /// </summary>
        private static int StartWindow()
        {
            var form = new DbMainForm();
            if (form.IsLicenseInvalid)
            {
                Console.Error.WriteLine(string.Format(ProductManager.ReadResource("App/Strings/LicenseManager/Key/LicenseRefused"),
                    ProductManager.ProductName, form.LicenseError));
                using (var wizard = new WizardMainForm(MainMode.Wizard))
                {
                    wizard.ShowDialog();
                }
                return 1;
            }
            // A second start asks the running window to come forward (DbMainForm.WndProc) and ends.
            if (!CommonUtils.AcquireCloseMutex())
            {
                Win32.PostMessage(new HandleRef(null, (IntPtr)HwndBroadcast), WmActivateInstance, (IntPtr)ActivateInstanceParam, IntPtr.Zero);
                form.Dispose();
                return 0;
            }
            if (UGStartup.NeedClearTemp)
            {
                ProductManager.RemoveTempDatabase();
            }
            // The file and folders given at start are what the window opens first: the last file
            // (reopened when the window is shown) and the folder of the open dialog.
            if (!string.IsNullOrEmpty(UGStartup.InitDir))
            {
                ProductManager.LastOpenDirectory = UGStartup.InitDir;
            }
            if (UGStartup.InputFileSet)
            {
                ProductManager.SetUserResource("LastOpenedFile", UGStartup.InputFile);
                ProductManager.SetUserResource("LastOpenedFileLogsFolder", UGStartup.TransactionLogsDir ?? "");
            }
            ProductManager.WriteTerminationInfo(false);
            // Options > Updates > Check for updates on start.
            if (ProductManager.AutoUpdatesEnable && ProductManager.ConvertResourceStringToBoolean(ProductManager.ReadResourceDefault("User/AutoUpdateEnable", "true")))
            {
                LaunchUpdateProcess(false);
            }
            Application.Run(form);
            return 0;
        }
    }
}
