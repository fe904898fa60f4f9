using System;
using System.Windows.Forms;

namespace UiCommon.src
{
    /// <summary>
    /// State shared with the separate updater program. No updater program ships with this build,
    /// so UpdateFileExists is false (the update menu is hidden) and messages to it go nowhere.
    /// </summary>
    public static class AutoUpdateCommonResources
    {
        /// <summary>
        /// How the updater's last check ended.
        /// </summary>
        public enum ExitCodes
        {
            AlreadyLatestOrNoUpdates,
            SomeErrorOccured,
            NoConection,
            NotFound,
            ServiceUnavailable
        }

        public static IntPtr UpdateFormHandle { get; set; }
        public static bool HasUpdateProcess { get; set; }
        public static string UpdateFileName => "LordaRioUpdater.exe";
        public static bool UpdateFileExists => System.IO.File.Exists(System.IO.Path.Combine(Application.StartupPath, UpdateFileName));
        public static ExitCodes UpdateExitCodes { get; set; }

        /// <summary>
        /// Sends a line to the running updater; nothing is sent when none runs.
        /// </summary>
        public static void UpdaterInputStream(string message)
        {
        }

        /// <summary>
        /// Places the updater's window over the owner.
        /// </summary>
        public static void SetUpdateFormOwner(Form owner, string title)
        {
        }
    }
}
