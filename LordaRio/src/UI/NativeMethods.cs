using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.API;

namespace LordaRio.UI
{
    /// <summary>
    /// Theme, icon and window-geometry calls of the UI. On Windows they go to uxtheme/user32.
    /// Elsewhere no theme is active (the tree then draws its own check boxes), icons need no
    /// freeing, and window geometry is read from this program's own controls.
    /// </summary>
    internal static class NativeMethods
    {
        public const int IS_THEME_ACTIVE = 1;
        public const string BUTTON = "BUTTON";
        public const int BP_CHECKBOX = 3;
        public const int CBS_UNCHECKEDHOT = 2;
        public const int CBS_CHECKEDHOT = 6;
        public const int CBS_MIXEDHOT = 10;

        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        public static int IsThemeActive()
        {
            return IsWindows && Native.IsThemeActive() ? IS_THEME_ACTIVE : 0;
        }

        public static IntPtr OpenThemeData(IntPtr hWnd, string classList)
        {
            return IsWindows ? Native.OpenThemeData(hWnd, classList) : IntPtr.Zero;
        }

        public static int DrawThemeBackground(IntPtr theme, IntPtr hdc, int part, int state, ref RECT rect, ref RECT clip)
        {
            return IsWindows ? Native.DrawThemeBackground(theme, hdc, part, state, ref rect, ref clip) : 0;
        }

        public static bool DestroyIcon(IntPtr icon)
        {
            return IsWindows && Native.DestroyIcon(icon);
        }

        /// <summary>The window's rectangle in screen coordinates.</summary>
        public static bool GetWindowRect(IntPtr hWnd, ref Win32Types.RECT rect)
        {
            if (IsWindows)
            {
                return Native.GetWindowRect(hWnd, ref rect);
            }
            var control = Control.FromHandle(hWnd);
            if (control == null)
            {
                return false;
            }
            var bounds = control.Parent != null ? control.Parent.RectangleToScreen(control.Bounds) : control.Bounds;
            rect.left = bounds.Left;
            rect.top = bounds.Top;
            rect.right = bounds.Right;
            rect.bottom = bounds.Bottom;
            return true;
        }

        /// <summary>Turns a screen point into the window's client coordinates.</summary>
        public static bool ScreenToClient(IntPtr hWnd, ref Win32Types.POINT point)
        {
            if (IsWindows)
            {
                return Native.ScreenToClient(hWnd, ref point);
            }
            var control = Control.FromHandle(hWnd);
            if (control == null)
            {
                return false;
            }
            var client = control.PointToClient(new Point(point.x, point.y));
            point.x = client.X;
            point.y = client.Y;
            return true;
        }

        private static class Native
        {
            [DllImport("uxtheme.dll")]
            public static extern bool IsThemeActive();

            [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr OpenThemeData(IntPtr hWnd, string classList);

            [DllImport("uxtheme.dll")]
            public static extern int DrawThemeBackground(IntPtr theme, IntPtr hdc, int part, int state, ref RECT rect, ref RECT clip);

            [DllImport("user32.dll")]
            public static extern bool DestroyIcon(IntPtr icon);

            [DllImport("user32.dll")]
            public static extern bool GetWindowRect(IntPtr hWnd, ref Win32Types.RECT rect);

            [DllImport("user32.dll")]
            public static extern bool ScreenToClient(IntPtr hWnd, ref Win32Types.POINT point);
        }
    }
}
