// Stand-in for the third-party long-path file library (ZetaLongPaths): file and folder objects.
// They hand on to System.IO; FullName keeps the separator style of the path they were made from.
using System;
using System.IO;

namespace ZetaLongPaths
{
    /// <summary>
    /// A file path with its properties read from disk.
    /// </summary>
    public sealed class ZlpFileInfo
    {
        public ZlpFileInfo(string path)
        {
            FullName = ZlpPathHelper.GetFullPath(path);
        }

        public string FullName { get; private set; }

        public string Name => ZlpPathHelper.GetFileName(FullName);

        /// <summary>The extension with its dot.</summary>
        public string Extension => ZlpPathHelper.GetExtension(FullName);

        public string DirectoryName => ZlpPathHelper.GetDirectoryName(FullName);

        public long Length => new FileInfo(ZlpPathHelper.ToLocal(FullName)).Length;

        public DateTime LastWriteTime => File.GetLastWriteTime(ZlpPathHelper.ToLocal(FullName));

        /// <summary>Moves the file; FullName then names the new place.</summary>
        public void MoveTo(string destination)
        {
            File.Move(ZlpPathHelper.ToLocal(FullName), ZlpPathHelper.ToLocal(destination));
            FullName = ZlpPathHelper.GetFullPath(destination);
        }
    }

    /// <summary>
    /// A folder path with its listings read from disk.
    /// </summary>
    public sealed class ZlpDirectoryInfo
    {
        public ZlpDirectoryInfo(string path)
        {
            FullName = ZlpPathHelper.GetFullPath(path);
        }

        public string FullName { get; private set; }

        public ZlpFileInfo[] GetFiles()
        {
            return ZlpIOHelper.GetFiles(FullName);
        }

        public ZlpFileInfo[] GetFiles(string pattern, SearchOption option)
        {
            return ZlpIOHelper.GetFiles(FullName, pattern, option);
        }

        public ZlpDirectoryInfo[] GetDirectories()
        {
            return ZlpIOHelper.GetDirectories(FullName);
        }

        /// <summary>Moves the folder; FullName then names the new place.</summary>
        public void MoveTo(string destination)
        {
            Directory.Move(ZlpPathHelper.ToLocal(FullName), ZlpPathHelper.ToLocal(destination));
            FullName = ZlpPathHelper.GetFullPath(destination);
        }

        public void Delete(bool recursive)
        {
            ZlpIOHelper.DeleteDirectory(FullName, recursive);
        }
    }
}
