using System;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace orui_classic.src.WELVATOR
{
    /// <summary>
    /// Finds the process that started this one.
    /// </summary>
    public static class ParentProcessUtilities
    {
        /// <summary>
        /// The parent process, or null when it cannot be found (it has ended, or the system does
        /// not say).
        /// </summary>
        public static Process GetParentProcess()
        {
            try
            {
                int parentId;
                if (File.Exists("/proc/self/stat"))
                {
                    // "pid (name) state ppid ...": the name may hold spaces, so count from its ')'.
                    string stat = File.ReadAllText("/proc/self/stat");
                    parentId = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                }
                else
                {
                    string query = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId=" + Process.GetCurrentProcess().Id;
                    using (var searcher = new ManagementObjectSearcher(query))
                    using (var results = searcher.Get())
                    {
                        parentId = 0;
                        foreach (ManagementBaseObject result in results)
                        {
                            parentId = Convert.ToInt32(result["ParentProcessId"]);
                        }
                    }
                }
                return Process.GetProcessById(parentId);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is FormatException || e is ManagementException || e is InvalidOperationException)
            {
                return null;
            }
        }
    }
}
