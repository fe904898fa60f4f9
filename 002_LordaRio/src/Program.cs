using System;
using System.Windows.Forms;
using LordaRio.Protection;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;

namespace LordaRio
{
    /// <summary>
    /// The program's start and the process-wide state that forms and controls read.
    /// </summary>
    internal static class Program
    {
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

        #endregion

        /// <summary>
        /// Checks the licence key; with no valid key the start ends in the licence refusal.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            KeyErrors result;
            string error = "";
            try
            {
                result = CommonUtils.GetKeyWorker().ProductSerialProcessing(ProductManager.GetDateTime(), ref error, false);
            }
            catch (InvalidSignException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            if (result != KeyErrors.Ok)
            {
                Console.Error.WriteLine(string.Format(ProductManager.ReadResource("App/Strings/LicenseManager/Key/LicenseRefused"),
                    ProductManager.ProductName, result));
                return 1;
            }
            return 0;
        }
    }
}
