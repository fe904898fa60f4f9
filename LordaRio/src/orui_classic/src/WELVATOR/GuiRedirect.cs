using System;
using System.IO;
using System.Runtime.InteropServices;
using LordaRio.ServiceClasses;

namespace orui_classic.src.WELVATOR
{
    /// <summary>
    /// Sends the console output of the windowed program to the console it was started from.
    /// </summary>
    public static class GuiRedirect
    {
        private const int AttachParentProcess = -1;

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        /// <summary>
        /// With /redirect=file the output goes to that file. Otherwise, on Windows, a windowed
        /// program has no console of its own: attach to the parent's and write there. Elsewhere
        /// standard output already is the starting terminal.
        /// </summary>
        public static void Redirect()
        {
            if (!string.IsNullOrEmpty(UGStartup.RedirectOutputPath))
            {
                Console.SetOut(new StreamWriter(UGStartup.RedirectOutputPath) { AutoFlush = true });
                return;
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Console.IsOutputRedirected && AttachConsole(AttachParentProcess))
            {
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
        }
    }
}
