// Stand-in for the third-party long-path file library (ZetaLongPaths): path helpers. Every call
// hands on to System.IO; a '\' in a path is taken as the local separator, and a path handed back
// keeps the separator style of the path it came from.
using System.IO;

namespace ZetaLongPaths
{
    /// <summary>
    /// Path string helpers.
    /// </summary>
    public static class ZlpPathHelper
    {
        /// <summary>Turns '\' into the local separator.</summary>
        internal static string ToLocal(string path)
        {
            return path == null || Path.DirectorySeparatorChar == '\\' ? path : path.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>Writes a local path in the separator style of <paramref name="like"/>.</summary>
        internal static string Like(string path, string like)
        {
            return path == null || like == null || like.IndexOf('\\') < 0 ? path : path.Replace(Path.DirectorySeparatorChar, '\\');
        }

        public static string GetDirectoryName(string path)
        {
            return Like(Path.GetDirectoryName(ToLocal(path)), path);
        }

        /// <summary>The extension with its dot.</summary>
        public static string GetExtension(string path)
        {
            return Path.GetExtension(ToLocal(path));
        }

        public static string GetFileName(string path)
        {
            return Path.GetFileName(ToLocal(path));
        }

        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(ToLocal(path));
        }

        public static string GetFullPath(string path)
        {
            return Like(Path.GetFullPath(ToLocal(path)), path);
        }

        public static string GetDirectoryRoot(string path)
        {
            return Like(Path.GetPathRoot(GetFullPath(ToLocal(path))), path);
        }
    }
}
