using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MyVisualStyleApp;

namespace Microsoft.API
{
    /// <summary>
    /// The program's Win32 helper: window messages, scroll bars, hooks and shell calls. On Windows
    /// each call goes to user32/kernel32/shell32. Elsewhere (Mono) a call that a job needs is
    /// answered by its managed equivalent (the tree hit test, the list's scroll range, the
    /// keyboard hook, the line count of a text box, window activation); any other call does
    /// nothing and returns the "nothing done" value (0, false, IntPtr.Zero), which the callers
    /// already ignore.
    /// </summary>
    public static class Win32
    {
        #region Constants

        public const int GWL_STYLE = -16;
        public const int WS_HSCROLL = 0x00100000;
        public const int WS_VSCROLL = 0x00200000;
        public const int SB_HORZ = 0;
        public const int SB_VERT = 1;
        public const int SB_LINEDOWN = 1;
        public const int SC_RESTORE = 0xF120;
        public const int SW_HIDE = 0;
        public const int SW_RESTORE = 9;
        public const int VK_PRIOR = 0x21;
        public const int VK_NEXT = 0x22;
        public const int VK_END = 0x23;
        public const int VK_LEFT = 0x25;
        public const int VK_RIGHT = 0x27;
        public const int VK_DOWN = 0x28;
        public const int WM_KEYDOWN = 0x0100;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int WM_HSCROLL = 0x0114;
        public const int WM_VSCROLL = 0x0115;
        public const int WM_MOUSEWHEEL = 0x020A;
        public const int WM_NCLBUTTONDOWN = 0x00A1;
        public const int WM_HOTKEY = 0x0312;
        public const int HDM_FIRST = 0x1200;
        public const int HDM_HITTEST = HDM_FIRST + 6;
        public const int HHT_ONHEADER = 0x0002;
        public const int HDIF_FORMAT = 0x0004;
        public const int LVM_GETHEADER = 0x1000 + 31;
        public const int LVM_SETITEMCOUNT = 0x1000 + 47;
        private const int EM_GETLINECOUNT = 0x00BA;
        private const int SIF_ALL = 0x17;

        /// <summary>True where the Win32 libraries exist.</summary>
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        #endregion

        #region Types

        public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        public enum HookType
        {
            WH_KEYBOARD = 2
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SCROLLINFO
        {
            public uint cbSize;
            public uint fMask;
            public int nMin;
            public int nMax;
            public uint nPage;
            public int nPos;
            public int nTrackPos;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct HDITEM
        {
            public int mask;
            public int cxy;
            public IntPtr pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public int fmt;
            public IntPtr lParam;
            public int iImage;
            public int iOrder;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class HDHITTESTINFO
        {
            public int pt_x;
            public int pt_y;
            public int flags;
            public int iItem;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class OpenFileName
        {
            public int structSize;
            public IntPtr dlgOwner = IntPtr.Zero;
            public IntPtr instance = IntPtr.Zero;
            public string filter;
            public string customFilter;
            public int maxCustFilter;
            public int filterIndex;
            public string file;
            public int maxFile;
            public string fileTitle;
            public int maxFileTitle;
            public string initialDir;
            public string title;
            public int flags;
            public short fileOffset;
            public short fileExtension;
            public string defExt;
            public IntPtr custData = IntPtr.Zero;
            public IntPtr hook = IntPtr.Zero;
            public string templateName;
            public IntPtr reservedPtr = IntPtr.Zero;
            public int reservedInt;
            public int flagsEx;
        }

        #endregion

        #region Messages

        /// <summary>
        /// Elsewhere than Windows only the mouse wheel is delivered: to the window procedure of
        /// the program's control.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (IsWindows)
            {
                return Native.SendMessage(hWnd, msg, wParam, lParam);
            }
            var control = Control.FromHandle(hWnd) ?? Control.FromChildHandle(hWnd);
            if (msg == WM_MOUSEWHEEL && control != null)
            {
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(control, new object[] { Message.Create(hWnd, msg, wParam, lParam) });
            }
            return IntPtr.Zero;
        }

        public static IntPtr SendMessage(IntPtr hWnd, uint msg, int wParam, int lParam)
        {
            if (IsWindows)
            {
                return Native.SendMessage(hWnd, (int)msg, (IntPtr)wParam, (IntPtr)lParam);
            }
            // The line count of a text box decides whether a preview header field wraps.
            var box = Control.FromHandle(hWnd) as TextBoxBase;
            if (msg == EM_GETLINECOUNT && box != null)
            {
                return (IntPtr)(box.GetLineFromCharIndex(box.TextLength) + 1);
            }
            return IntPtr.Zero;
        }

        public static IntPtr SendMessage(IntPtr hWnd, int msg, bool wParam, IntPtr lParam)
        {
            return SendMessage(hWnd, msg, (IntPtr)(wParam ? 1 : 0), lParam);
        }

        /// <summary>
        /// TVM_HITTEST: which part of which tree item lies under info.pt. Elsewhere than Windows
        /// the tree's own HitTest answers it (its location values equal the TVHT_ flags).
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, ref TV_HITTESTINFO info)
        {
            if (IsWindows)
            {
                return Native.SendMessage(hWnd, msg, (IntPtr)wParam, ref info);
            }
            var tree = Control.FromHandle(hWnd) as TreeView;
            if (msg != TreeViewMessages.TVM_HITTEST || tree == null)
            {
                return IntPtr.Zero;
            }
            var hit = tree.HitTest(info.pt);
            info.flags = (TVHITTESTINFOFLAGS)(int)hit.Location;
            info.hItem = hit.Node != null ? hit.Node.Handle : IntPtr.Zero;
            return info.hItem;
        }

        public static IntPtr SendMessageHDITEM(IntPtr hWnd, int msg, IntPtr wParam, ref HDITEM item)
        {
            return IsWindows ? Native.SendMessage(hWnd, msg, wParam, ref item) : IntPtr.Zero;
        }

        public static IntPtr SendMessageHDHITTESTINFO(IntPtr hWnd, int msg, IntPtr wParam, HDHITTESTINFO info)
        {
            return IsWindows ? Native.SendMessage(hWnd, msg, wParam, info) : IntPtr.Zero;
        }

        public static bool PostMessage(HandleRef hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            return IsWindows && Native.PostMessage(hWnd, msg, wParam, lParam);
        }

        #endregion

        #region Window styles and scroll bars

        public static int GetWindowLong(IntPtr hWnd, int index)
        {
            return IsWindows ? Native.GetWindowLong(hWnd, index) : 0;
        }

        public static int SetWindowLong(IntPtr hWnd, int index, int value)
        {
            return IsWindows ? Native.SetWindowLong(hWnd, index, value) : 0;
        }

        public static int GetScrollPos(IntPtr hWnd, int bar)
        {
            return IsWindows ? Native.GetScrollPos(hWnd, bar) : 0;
        }

        public static int GetScrollPos(IntPtr hWnd, Orientation bar)
        {
            return GetScrollPos(hWnd, bar == Orientation.Horizontal ? SB_HORZ : SB_VERT);
        }

        public static int SetScrollPos(IntPtr hWnd, int bar, int pos, bool redraw)
        {
            return IsWindows ? Native.SetScrollPos(hWnd, bar, pos, redraw) : 0;
        }

        public static int SetScrollPos(IntPtr hWnd, Orientation bar, int pos, bool redraw)
        {
            return SetScrollPos(hWnd, bar == Orientation.Horizontal ? SB_HORZ : SB_VERT, pos, redraw);
        }

        public static bool ShowScrollBar(IntPtr hWnd, int bar, bool show)
        {
            return IsWindows && Native.ShowScrollBar(hWnd, bar, show);
        }

        public static bool GetHScrollInfo(Control control, ref SCROLLINFO info)
        {
            return IsWindows && GetScrollInfo(control, SB_HORZ, ref info);
        }

        /// <summary>
        /// The vertical scroll range of a control. Elsewhere than Windows a list view answers in
        /// rows (range = item count, page = rows shown, position = top row), as the native list
        /// does; other controls give false.
        /// </summary>
        public static bool GetVScrollInfo(Control control, ref SCROLLINFO info)
        {
            if (IsWindows)
            {
                return GetScrollInfo(control, SB_VERT, ref info);
            }
            var list = control as ListView;
            if (list == null)
            {
                return false;
            }
            var count = list.VirtualMode ? list.VirtualListSize : list.Items.Count;
            var top = count > 0 && list.TopItem != null ? list.TopItem.Index : 0;
            var rowHeight = count > 0 ? list.GetItemRect(top).Height : 0;
            info.nMin = 0;
            info.nMax = count - 1;
            info.nPage = rowHeight > 0 ? (uint)(list.ClientSize.Height / rowHeight) : 0;
            info.nPos = top;
            return true;
        }

        public static bool LockWindowUpdate(IntPtr hWnd)
        {
            return IsWindows && Native.LockWindowUpdate(hWnd);
        }

        public static bool HideCaret(IntPtr hWnd)
        {
            return IsWindows && Native.HideCaret(hWnd);
        }

        private static bool GetScrollInfo(Control control, int bar, ref SCROLLINFO info)
        {
            info.cbSize = (uint)Marshal.SizeOf(info);
            info.fMask = SIF_ALL;
            return Native.GetScrollInfo(control.Handle, bar, ref info);
        }

        #endregion

        #region Windows and input

        /// <summary>
        /// The window under a screen point. Elsewhere than Windows the wheel messages carry
        /// coordinates relative to a window instead, so the program's innermost visible control
        /// under the mouse pointer is given (IntPtr.Zero over no window of the program).
        /// </summary>
        public static IntPtr WindowFromPoint(Point point)
        {
            if (IsWindows)
            {
                return Native.WindowFromPoint(point);
            }
            var cursor = Cursor.Position;
            for (var i = Application.OpenForms.Count - 1; i >= 0; i--)
            {
                Control control = Application.OpenForms[i];
                if (!control.Visible || !control.Bounds.Contains(cursor))
                {
                    continue;
                }
                // Inner parts of the library's own controls (a list's item area) are not descended into.
                Control child;
                while ((child = control.GetChildAtPoint(control.PointToClient(cursor), GetChildAtPointSkip.Invisible)) != null && child.GetType().IsVisible)
                {
                    control = child;
                }
                return control.Handle;
            }
            return IntPtr.Zero;
        }

        public static Point GetCursorPosition()
        {
            return Cursor.Position;
        }

        public static IntPtr FindWindow(string className, string windowName)
        {
            return IsWindows ? Native.FindWindow(className, windowName) : IntPtr.Zero;
        }

        /// <summary>Hides or restores a window; elsewhere than Windows, a form of this program.</summary>
        public static bool ShowWindow(IntPtr hWnd, int command)
        {
            if (IsWindows)
            {
                return Native.ShowWindow(hWnd, command);
            }
            var form = Control.FromHandle(hWnd) as Form;
            if (form == null)
            {
                return false;
            }
            if (command == SW_HIDE)
            {
                form.Hide();
            }
            else if (command == SW_RESTORE)
            {
                if (form.WindowState == FormWindowState.Minimized)
                {
                    form.WindowState = FormWindowState.Normal;
                }
                form.Show();
            }
            return true;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            if (IsWindows)
            {
                return Native.SetForegroundWindow(hWnd);
            }
            var form = Control.FromHandle(hWnd) as Form;
            form?.Activate();
            return form != null;
        }

        /// <summary>Restores the window when minimized and brings it to the front.</summary>
        public static void ShowWindowToFront(IntPtr hWnd)
        {
            ShowWindow(hWnd, SW_RESTORE);
            SetForegroundWindow(hWnd);
        }

        /// <summary>Brings the window to the front even when another process owns the foreground.</summary>
        public static void _ForceForegroundWindow(IntPtr hWnd)
        {
            if (!IsWindows)
            {
                SetForegroundWindow(hWnd);
                return;
            }
            uint processId;
            var foregroundThread = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out processId);
            var thisThread = Native.GetCurrentThreadId();
            if (foregroundThread != thisThread)
            {
                Native.AttachThreadInput(foregroundThread, thisThread, true);
                Native.SetForegroundWindow(hWnd);
                Native.AttachThreadInput(foregroundThread, thisThread, false);
            }
            else
            {
                Native.SetForegroundWindow(hWnd);
            }
        }

        /// <summary>True while the key is held; elsewhere than Windows only for Alt, Ctrl and Shift.</summary>
        public static bool IsKeyPushedDown(Keys key)
        {
            if (IsWindows)
            {
                return (Native.GetAsyncKeyState((int)key) & 0x8000) != 0;
            }
            var modifier = key == Keys.Menu ? Keys.Alt : key == Keys.ControlKey ? Keys.Control : key == Keys.ShiftKey ? Keys.Shift : Keys.None;
            return modifier != Keys.None && (Control.ModifierKeys & modifier) == modifier;
        }

        public static uint GetCurrentThreadId()
        {
            return IsWindows ? Native.GetCurrentThreadId() : (uint)System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Installs a keyboard hook for the thread. Elsewhere than Windows a message filter calls
        /// the hook with each key pressed in the application (code 0, wParam = key, lParam > 0).
        /// </summary>
        public static IntPtr SetWindowsHookEx(HookType hookType, HookProc proc, IntPtr module, int threadId)
        {
            if (IsWindows)
            {
                return Native.SetWindowsHookEx((int)hookType, proc, module, threadId);
            }
            Application.AddMessageFilter(new KeyboardHookFilter(proc));
            return (IntPtr)1;
        }

        public static IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam)
        {
            return IsWindows ? Native.CallNextHookEx(hook, code, wParam, lParam) : IntPtr.Zero;
        }

        /// <summary>
        /// The managed keyboard hook: passes key presses to the hook procedure. On Windows the hook
        /// runs before the key reaches a window, so a key whose hook moved the focus is posted again
        /// (through Mono's own focus and post calls) to the window that has the focus now.
        /// </summary>
        private class KeyboardHookFilter : IMessageFilter
        {
            private static readonly MethodInfo[] Xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI").GetMethods(BindingFlags.Static | BindingFlags.NonPublic);
            private static readonly MethodInfo GetFocus = Xplat.First(x => x.Name == "GetFocus");
            private static readonly MethodInfo Post = Xplat.First(x => x.Name == "PostMessage" && x.GetParameters().Length == 4);
            private readonly HookProc _proc;

            public KeyboardHookFilter(HookProc proc)
            {
                _proc = proc;
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg == WM_KEYDOWN)
                {
                    var focus = GetFocus.Invoke(null, null);
                    _proc(0, m.WParam, (IntPtr)1);
                    var moved = GetFocus.Invoke(null, null);
                    if (!moved.Equals(focus))
                    {
                        Post.Invoke(null, new[] { moved, Enum.ToObject(Post.GetParameters()[1].ParameterType, m.Msg), m.WParam, m.LParam });
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        #region Files and volumes

        /// <summary>The Windows open-file dialog; not available elsewhere (returns false).</summary>
        public static bool GetOpenFileName([In, Out] OpenFileName ofn)
        {
            return IsWindows && Native.GetOpenFileName(ofn);
        }

        /// <summary>
        /// Shell information of a file or drive. Elsewhere than Windows the display name is the
        /// path's last part (the path itself for a root) and the icon a blank one.
        /// </summary>
        public static IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, SHGetFileInfoFlags flags)
        {
            if (IsWindows)
            {
                return Native.SHGetFileInfo(path, attributes, ref info, size, flags);
            }
            var name = Path.GetFileName(path.TrimEnd('\\', '/'));
            info.szDisplayName = string.IsNullOrEmpty(name) ? path : name;
            if ((flags & SHGetFileInfoFlags.SHGFI_ICON) != 0)
            {
                using (var blank = new Bitmap(16, 16))
                {
                    info.hIcon = blank.GetHicon();
                }
            }
            return (IntPtr)1;
        }

        /// <summary>
        /// The volume name of a mount point ("\\?\Volume{...}\" on Windows). Elsewhere the mount
        /// point itself names the volume.
        /// </summary>
        public static string GetVolumeNameFromPath(string path)
        {
            if (!IsWindows)
            {
                return path;
            }
            var volume = new StringBuilder(260);
            return Native.GetVolumeNameForVolumeMountPoint(path, volume, (uint)volume.Capacity) ? volume.ToString() : null;
        }

        /// <summary>All volume names of the machine; none elsewhere than Windows.</summary>
        public static List<string> GetVolumesList()
        {
            var volumes = new List<string>();
            if (!IsWindows)
            {
                return volumes;
            }
            var volume = new StringBuilder(260);
            var find = Native.FindFirstVolume(volume, (uint)volume.Capacity);
            if (find == new IntPtr(-1))
            {
                return volumes;
            }
            do
            {
                volumes.Add(volume.ToString());
            }
            while (Native.FindNextVolume(find, volume, (uint)volume.Capacity));
            Native.FindVolumeClose(find);
            return volumes;
        }

        /// <summary>
        /// Writes a byte count the way Windows shows it: "N bytes" below 1 KB, else three
        /// significant digits (cut, not rounded) and KB, MB, GB, TB, PB or EB.
        /// </summary>
        public static string StrFormatByteSize(long size, StringBuilder buffer, int bufferSize)
        {
            string text;
            if (size < 1024)
            {
                text = size.ToString(CultureInfo.CurrentCulture) + " bytes";
            }
            else
            {
                string[] units = { "KB", "MB", "GB", "TB", "PB", "EB" };
                var value = size / 1024.0;
                var unit = 0;
                while (value >= 1024 && unit < units.Length - 1)
                {
                    value /= 1024;
                    unit++;
                }
                var decimals = value >= 100 ? 0 : value >= 10 ? 1 : 2;
                var scale = Math.Pow(10, decimals);
                value = Math.Floor(value * scale) / scale;
                text = value.ToString("F" + decimals, CultureInfo.CurrentCulture) + " " + units[unit];
            }
            if (text.Length >= bufferSize)
            {
                text = text.Substring(0, bufferSize - 1);
            }
            buffer.Clear().Append(text);
            return text;
        }

        #endregion

        #region Native

        private static class Native
        {
            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref TV_HITTESTINFO lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref HDITEM lParam);

            [DllImport("user32.dll")]
            public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, [In, Out] HDHITTESTINFO lParam);

            [DllImport("user32.dll")]
            public static extern bool PostMessage(HandleRef hWnd, uint msg, IntPtr wParam, IntPtr lParam);

            [DllImport("user32.dll")]
            public static extern int GetWindowLong(IntPtr hWnd, int index);

            [DllImport("user32.dll")]
            public static extern int SetWindowLong(IntPtr hWnd, int index, int value);

            [DllImport("user32.dll")]
            public static extern int GetScrollPos(IntPtr hWnd, int bar);

            [DllImport("user32.dll")]
            public static extern int SetScrollPos(IntPtr hWnd, int bar, int pos, bool redraw);

            [DllImport("user32.dll")]
            public static extern bool GetScrollInfo(IntPtr hWnd, int bar, ref SCROLLINFO info);

            [DllImport("user32.dll")]
            public static extern bool ShowScrollBar(IntPtr hWnd, int bar, bool show);

            [DllImport("user32.dll")]
            public static extern bool LockWindowUpdate(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern bool HideCaret(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern IntPtr WindowFromPoint(Point point);

            [DllImport("user32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr FindWindow(string className, string windowName);

            [DllImport("user32.dll")]
            public static extern bool ShowWindow(IntPtr hWnd, int command);

            [DllImport("user32.dll")]
            public static extern bool SetForegroundWindow(IntPtr hWnd);

            [DllImport("user32.dll")]
            public static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll")]
            public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

            [DllImport("user32.dll")]
            public static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);

            [DllImport("user32.dll")]
            public static extern short GetAsyncKeyState(int key);

            [DllImport("user32.dll")]
            public static extern IntPtr SetWindowsHookEx(int hookType, HookProc proc, IntPtr module, int threadId);

            [DllImport("user32.dll")]
            public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

            [DllImport("kernel32.dll")]
            public static extern uint GetCurrentThreadId();

            [DllImport("comdlg32.dll", CharSet = CharSet.Auto)]
            public static extern bool GetOpenFileName([In, Out] OpenFileName ofn);

            [DllImport("shell32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, SHGetFileInfoFlags flags);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, uint length);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern IntPtr FindFirstVolume(StringBuilder volumeName, uint length);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            public static extern bool FindNextVolume(IntPtr find, StringBuilder volumeName, uint length);

            [DllImport("kernel32.dll")]
            public static extern bool FindVolumeClose(IntPtr find);
        }

        #endregion
    }
}
