// Stand-in for the third-party long-path file library (ZetaLongPaths): file system calls. Each
// hands on to System.IO after turning '\' into the local separator; listed paths keep the
// separator style of the folder that was listed.
using System.IO;
using System.Linq;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    /// <summary>
    /// File and folder operations.
    /// </summary>
    public static class ZlpIOHelper
    {
        public static bool FileExists(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(ZlpPathHelper.ToLocal(path));
        }

        public static bool DirectoryExists(string path)
        {
            return !string.IsNullOrEmpty(path) && Directory.Exists(ZlpPathHelper.ToLocal(path));
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(ZlpPathHelper.ToLocal(path));
        }

        public static void DeleteFile(string path)
        {
            File.Delete(ZlpPathHelper.ToLocal(path));
        }

        public static void DeleteDirectory(string path, bool recursive)
        {
            Directory.Delete(ZlpPathHelper.ToLocal(path), recursive);
        }

        public static void CopyFile(string source, string destination, bool overwrite)
        {
            File.Copy(ZlpPathHelper.ToLocal(source), ZlpPathHelper.ToLocal(destination), overwrite);
        }

        public static ZlpFileInfo[] GetFiles(string directory)
        {
            return GetFiles(directory, "*", SearchOption.TopDirectoryOnly);
        }

        public static ZlpFileInfo[] GetFiles(string directory, string pattern)
        {
            return GetFiles(directory, pattern, SearchOption.TopDirectoryOnly);
        }

        public static ZlpFileInfo[] GetFiles(string directory, string pattern, SearchOption option)
        {
            return Directory.GetFiles(ZlpPathHelper.ToLocal(directory), pattern, option)
                .Select(f => new ZlpFileInfo(ZlpPathHelper.Like(f, directory))).ToArray();
        }

        public static ZlpDirectoryInfo[] GetDirectories(string directory)
        {
            return Directory.GetDirectories(ZlpPathHelper.ToLocal(directory))
                .Select(d => new ZlpDirectoryInfo(ZlpPathHelper.Like(d, directory))).ToArray();
        }

        public static FileStream OpenRead(string path)
        {
            return File.OpenRead(ZlpPathHelper.ToLocal(path));
        }

        public static StreamReader GetStreamReader(string path)
        {
            return new StreamReader(ZlpPathHelper.ToLocal(path));
        }

        /// <summary>Creates or truncates the file.</summary>
        public static StreamWriter GetStreamWriter(string path)
        {
            return new StreamWriter(ZlpPathHelper.ToLocal(path), false);
        }

        public static string ReadAllText(string path)
        {
            return File.ReadAllText(ZlpPathHelper.ToLocal(path));
        }

        public static void WriteAllText(string path, string text)
        {
            File.WriteAllText(ZlpPathHelper.ToLocal(path), text);
        }

        /// <summary>
        /// Opens the file and hands its handle to the caller, who owns it from then on (the
        /// opening stream is kept from closing it when collected).
        /// </summary>
        public static SafeFileHandle CreateFileHandle(string path, Native.CreationDisposition disposition,
            Native.FileAccess access, Native.FileShare share)
        {
            FileAccess mode = access == Native.FileAccess.GenericWrite ? FileAccess.ReadWrite : FileAccess.Read;
            var stream = new FileStream(ZlpPathHelper.ToLocal(path), (FileMode)disposition, mode, (FileShare)share);
            System.GC.SuppressFinalize(stream);
            return stream.SafeFileHandle;
        }

        /// <summary>Long paths need no prefix here: the path is returned as it is.</summary>
        public static string CheckAddLongPathPrefix(string path, int maxLength)
        {
            return path;
        }
    }
}
