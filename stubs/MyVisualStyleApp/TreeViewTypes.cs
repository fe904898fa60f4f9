// Stand-in for the MyVisualStyleApp sample library: the Win32 window and tree-view constants and
// the hit-test structure that the tree control uses, with their Win32 values.
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace MyVisualStyleApp
{
    /// <summary>
    /// Window constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// GetWindowLong index of the extended window style.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
    }

    /// <summary>
    /// Tree-view messages.
    /// </summary>
    public static class TreeViewMessages
    {
        /// <summary>
        /// Asks which part of which item lies under a point (TV_FIRST + 17).
        /// </summary>
        public const int TVM_HITTEST = 0x1100 + 17;
    }

    /// <summary>
    /// Parts of a tree-view item that a hit test reports.
    /// </summary>
    [Flags]
    public enum TVHITTESTINFOFLAGS
    {
        TVHT_ONITEMLABEL = 0x0004,
        TVHT_ONITEMSTATEICON = 0x0040
    }

    /// <summary>
    /// The TVM_HITTEST argument: the point in, the hit parts and item out.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TV_HITTESTINFO
    {
        public Point pt;
        public TVHITTESTINFOFLAGS flags;
        public IntPtr hItem;
    }
}
