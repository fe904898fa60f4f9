using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using System.Runtime.CompilerServices;

// The program keeps process-wide state (settings, the licence worker, Windows Forms), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace LordaRio.Tests
{
    /// <summary>
    /// Points the per-user settings of the program at a fresh folder for this test run, and
    /// starts the program as a user does.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "lordario-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(Home);
            // A control touched from a thread other than the one that made it throws, as on Windows under a debugger.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = true;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        }

        public static string ProgramPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordaRio.exe");

        /// <summary>
        /// Runs the program with the given arguments and its own empty user folder; returns the
        /// exit code and what it wrote. A program still running after the time-out (a window it
        /// waits on) is ended and gives -1.
        /// </summary>
        public static int Run(string arguments, out string output, string home = null, int timeoutSeconds = 60)
        {
            var start = new ProcessStartInfo("mono", "\"" + ProgramPath + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            home = home ?? Path.Combine(Home, Guid.NewGuid().ToString("N"));
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                bool ended = process.WaitForExit(timeoutSeconds * 1000);
                if (!ended)
                {
                    process.Kill();
                    process.WaitForExit();
                }
                output = stdout.Result + stderr.Result;
                return ended ? process.ExitCode : -1;
            }
        }
    }

    /// <summary>
    /// UGStartup's statics (run mode, switches, start parameters) as they were when made; put back
    /// on Dispose, so the window tests that run later in this process start without them.
    /// </summary>
    internal sealed class StartupState : IDisposable
    {
        private readonly FieldInfo[] _fields = typeof(UGStartup).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(f => !f.IsLiteral && !f.IsInitOnly).ToArray();
        private readonly object[] _values;
        private readonly InitParam[] _initParams = UGStartup.InitParams.ToArray();

        public StartupState()
        {
            _values = _fields.Select(f => f.GetValue(null)).ToArray();
        }

        public void Dispose()
        {
            for (int i = 0; i < _fields.Length; i++)
                _fields[i].SetValue(null, _values[i]);
            UGStartup.InitParams.Clear();
            UGStartup.InitParams.AddRange(_initParams);
        }
    }
}
