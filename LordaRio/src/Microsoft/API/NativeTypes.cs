using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Microsoft.API
{
    /// <summary>A Win32 rectangle (left, top, right, bottom).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(Rectangle rectangle)
        {
            Left = rectangle.Left;
            Top = rectangle.Top;
            Right = rectangle.Right;
            Bottom = rectangle.Bottom;
        }
    }

    /// <summary>A tree-view item as TVM_SETITEM takes it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TVITEM
    {
        public int mask;
        public IntPtr hItem;
        public int state;
        public int stateMask;
        public IntPtr pszText;
        public int cchTextMax;
        public int iImage;
        public int iSelectedImage;
        public int cChildren;
        public IntPtr lParam;
    }

    /// <summary>The shell's information on a file or drive.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>What SHGetFileInfo is asked for.</summary>
    [Flags]
    public enum SHGetFileInfoFlags : uint
    {
        SHGFI_ICON = 0x100,
        SHGFI_DISPLAYNAME = 0x200,
        SHGFI_SMALLICON = 0x1
    }
}
