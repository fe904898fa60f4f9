// Stand-in for the third-party long-path file library (ZetaLongPaths): the Win32 flag types of
// ZlpIOHelper.CreateFileHandle, with the Win32 values.
namespace ZetaLongPaths.Native
{
    /// <summary>How CreateFileHandle opens or creates the file (values match System.IO.FileMode).</summary>
    public enum CreationDisposition : uint
    {
        CreateAlways = 2
    }

    /// <summary>Requested access.</summary>
    public enum FileAccess : uint
    {
        GenericWrite = 0x40000000
    }

    /// <summary>Sharing for other openers (values match System.IO.FileShare).</summary>
    public enum FileShare : uint
    {
        Read = 1
    }
}
