// Stand-in for the recovery engine's client library (AsyncClient): opening the input as a stream.
using System.IO;

namespace AsyncClient.IO
{
    /// <summary>Opens engine inputs as streams.</summary>
    public static class StreamUtils
    {
        /// <summary>Opens a local file for reading; <paramref name="fullName"/> stays as it is. Throws on failure.</summary>
        public static Stream GetInputStream(string fileName, ref string fullName)
        {
            return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }
    }
}
