/*
 * Sequential-layout structs that mirror Win32 point, rectangle and window-position records for
 * interop. They also give RECT helpers to move and resize it by location and size, and print
 * values as colon-separated text.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Win32Types {
    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int x;
        public int y;

        public POINT(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public POINT(Point point)
        {
            this.x = point.X;
            this.y = point.Y;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;

        public POINT Location
        {
            get
            {
                return new POINT(left, top);
            }
            set
            {
                // Moving keeps the size because right and bottom shift by the same amount as left
                // and top. Example: left 10, right 50 and a new x of 30 make right 70, so the
                // width stays 40.
                right -= left - value.x;
                bottom -= top - value.y;
                left = value.x;
                top = value.y;
            }
        }

        internal uint Width
        {
            get
            {
                // The absolute value keeps the width positive when right lies before left; the
                // setter always measures from left.
                return (uint)Math.Abs(right - left);
            }
            set
            {
                right = left + (int)value;
            }
        }

        internal uint Height
        {
            get
            {
                return (uint)Math.Abs(bottom - top);
            }
            set
            {
                bottom = top + (int)value;
            }
        }

        public override string ToString()
        {
            return left + ":" + top + ":" + right + ":" + bottom;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct WINDOWPOS
    {
        public IntPtr hwnd;
        public IntPtr hwndAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public uint flags;

        public override string ToString()
        {
            // Flags are formatted through the SWP_Flags enum rather than as a plain number.
            return x + ":" + y + ":" + cx + ":" + cy + ":" + ((SWP_Flags)flags);
        }
    }
}
