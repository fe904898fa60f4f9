using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LordaRio.ServiceClasses;
using ZetaLongPaths;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// A file found by the file search. Tag holds the ZlpFileInfo of the file.
    /// </summary>
    public class FoundListViewItem : ListViewItem
    {
        public FoundListViewItem(string fullPath, FileSearcher.FoundItemType type, string[] columns) : base(columns)
        {
            FullPath = fullPath;
            Type = type;
            ToolTipText = fullPath;
        }

        /// <summary>
        /// Full path of the file.
        /// </summary>
        public string FullPath { get; private set; }

        /// <summary>
        /// Where the file was found.
        /// </summary>
        public FileSearcher.FoundItemType Type { get; private set; }
    }

    /// <summary>
    /// Walks drives and folders on a worker thread and reports the files that match the filters.
    /// </summary>
    public class FileSearcher
    {
        /// <summary>
        /// Folder: a file on a mounted disk; Unmount: a file inside an unmounted volume.
        /// </summary>
        public enum FoundItemType
        {
            Folder,
            Unmount
        }

        private readonly object _lock = new object();
        private Thread _thread;
        private volatile bool _break;
        private List<FoundListViewItem> _foundItems = new List<FoundListViewItem>();

        public event Action<FoundListViewItem> ItemFound;
        public event Action<int> ProgressChanged;
        public event Action<int> ProgressMaximumChanged;
        public event EventHandler SearchStarted;
        public event EventHandler SearchCompleted;

        /// <summary>
        /// True while the worker thread runs.
        /// </summary>
        public bool IsSearching
        {
            get { return _thread != null && _thread.IsAlive; }
        }

        /// <summary>
        /// The files found by the last search.
        /// </summary>
        public List<FoundListViewItem> FoundItems
        {
            get
            {
                lock (_lock)
                {
                    return new List<FoundListViewItem>(_foundItems);
                }
            }
        }

        /// <summary>
        /// Starts a search of the roots. Unmounted volumes are counted in the progress but give no
        /// files: reading them needs the native volume reader, which is not present.
        /// </summary>
        public void StartSearch(List<DriveInfo> drives, List<string> unmountedVolumes, List<string> folders, List<FilterDescription> filters)
        {
            if (IsSearching)
            {
                return;
            }
            var roots = drives.Select(d => d.RootDirectory.FullName).Concat(folders).ToList();
            var masks = filters.Where(f => !f.IsEmpty).ToList();
            var total = roots.Count + unmountedVolumes.Count;
            _break = false;
            lock (_lock)
            {
                _foundItems = new List<FoundListViewItem>();
            }
            _thread = new Thread(() => Search(roots, masks, total)) { IsBackground = true, Name = "FileSearcher" };
            _thread.Start();
        }

        /// <summary>
        /// Stops the running search; SearchCompleted is still raised.
        /// </summary>
        public void CancelSearch()
        {
            SetBreakFlag(true);
        }

        /// <summary>
        /// Sets or clears the flag that stops the walk.
        /// </summary>
        public void SetBreakFlag(bool value)
        {
            _break = value;
        }

        private void Search(List<string> roots, List<FilterDescription> filters, int total)
        {
            try
            {
                SearchStarted?.Invoke(this, EventArgs.Empty);
                ProgressMaximumChanged?.Invoke(total);
                for (var i = 0; i < roots.Count && !_break; i++)
                {
                    Walk(roots[i], filters);
                    ProgressChanged?.Invoke(i + 1);
                }
                if (!_break)
                {
                    ProgressChanged?.Invoke(total);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogType.Error, "[FileSearcher]Search Error: " + ex.Message + " " + ex.StackTrace, false);
            }
            finally
            {
                SearchCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Depth-first walk without recursion; folders that cannot be read and linked folders are
        /// skipped.
        /// </summary>
        private void Walk(string root, List<FilterDescription> filters)
        {
            var pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0 && !_break)
            {
                var dir = pending.Pop();
                try
                {
                    foreach (var file in Directory.GetFiles(dir))
                    {
                        if (_break)
                        {
                            return;
                        }
                        if (filters.Any(f => f.IsMatch(file)))
                        {
                            AddFound(file);
                        }
                    }
                    var subs = Directory.GetDirectories(dir);
                    for (var i = subs.Length - 1; i >= 0; i--)
                    {
                        if ((File.GetAttributes(subs[i]) & FileAttributes.ReparsePoint) == 0)
                        {
                            pending.Push(subs[i]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(LogType.Warning, "[FileSearcher]Skipped " + dir + ": " + ex.Message, false);
                }
            }
        }

        private void AddFound(string path)
        {
            var info = new FileInfo(path);
            var item = new FoundListViewItem(path, FoundItemType.Folder, new[]
            {
                path,
                FormatSize(info.Length),
                info.CreationTime.ToString("g"),
                info.LastWriteTime.ToString("g"),
                info.Extension.TrimStart('.').ToUpperInvariant()
            })
            {
                Tag = new ZlpFileInfo(path)
            };
            lock (_lock)
            {
                _foundItems.Add(item);
            }
            ItemFound?.Invoke(item);
        }

        private static string FormatSize(long size)
        {
            string[] units = { "bytes", "KB", "MB", "GB", "TB" };
            double value = size;
            var unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return unit == 0 ? string.Format("{0} {1}", size, units[0]) : string.Format("{0:0.##} {1}", value, units[unit]);
        }
    }
}
