using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// The main window's hot keys. Each id is registered for its key; a press reaches the window
    /// as WM_HOTKEY with the id. Where the system has no RegisterHotKey, a message filter of the
    /// program delivers the same message.
    /// </summary>
    public class UGHotKeys
    {
        private const int WmHotKey = 0x0312;
        private const int WmKeyDown = 0x0100;
        private const int WmSysKeyDown = 0x0104;
        private const int ModAlt = 1;
        private const int ModControl = 2;
        private const int ModShift = 4;

        /// <summary>
        /// Id, modifiers and key of every hot key of the main window.
        /// </summary>
        private static readonly int[,] _keys =
        {
            { 1133, ModControl, (int)Keys.O }, { 1134, ModControl, (int)Keys.N }, { 1135, ModControl, (int)Keys.S },
            { 1147, ModAlt, (int)Keys.X }, { 1148, ModAlt, (int)Keys.R }, { 1124, ModControl, (int)Keys.B },
            { 1155, ModControl, (int)Keys.T }, { 1156, ModControl, (int)Keys.E }, { 1157, ModControl, (int)Keys.G },
            { 1159, ModControl, (int)Keys.R }, { 1167, ModControl, (int)Keys.Q }, { 1154, ModControl, (int)Keys.L },
            { 1160, 0, (int)Keys.F2 }, { 1162, ModControl | ModShift, (int)Keys.A }, { 1163, ModControl | ModShift, (int)Keys.S },
            { 1166, ModControl, (int)Keys.M }, { 1168, ModControl, (int)Keys.F }, { 1169, ModControl | ModShift, (int)Keys.F },
            { 1127, ModAlt, (int)Keys.M }, { 1033, ModControl, (int)Keys.Tab }, { 1034, ModControl | ModShift, (int)Keys.Tab },
            { 1145, ModAlt, (int)Keys.Home }, { 1143, ModAlt, (int)Keys.Left }, { 1144, ModAlt, (int)Keys.Right },
            { 1142, ModAlt, (int)Keys.End }, { 1164, ModAlt, (int)Keys.F5 }, { 1165, ModAlt, (int)Keys.P },
            { 1072, ModAlt, (int)Keys.D0 }, { 1073, ModAlt, (int)Keys.D1 }, { 1074, ModAlt, (int)Keys.D2 },
            { 1075, ModAlt, (int)Keys.D3 }, { 1076, ModAlt, (int)Keys.D4 }, { 1077, ModAlt, (int)Keys.D5 },
            { 1078, ModAlt, (int)Keys.D6 }, { 1079, ModAlt, (int)Keys.D7 }, { 1080, ModAlt, (int)Keys.D8 },
            { 1081, ModAlt, (int)Keys.D9 }, { 1126, ModControl | ModShift, (int)Keys.D1 }, { 1128, ModControl | ModShift, (int)Keys.D2 },
            { 1129, ModControl | ModShift, (int)Keys.D3 }, { 1130, ModControl | ModShift, (int)Keys.D4 },
            { 1131, ModControl | ModShift, (int)Keys.D5 }, { 1132, ModControl | ModShift, (int)Keys.D6 },
            { 1137, ModControl | ModShift, (int)Keys.D7 }, { 1146, ModControl | ModShift, (int)Keys.D8 },
            { 1150, ModControl | ModShift, (int)Keys.D9 }
        };

        private static readonly Dictionary<int, KeyValuePair<IntPtr, int>> _managed = new Dictionary<int, KeyValuePair<IntPtr, int>>();
        private static readonly ManagedHotKeys _filter = new ManagedHotKeys();
        private readonly IntPtr _window;

        public UGHotKeys(IntPtr windowHandle)
        {
            _window = windowHandle;
        }

        /// <summary>
        /// Registers every hot key of the main window.
        /// </summary>
        public void InitializeHotKeys()
        {
            EnableHotkeys();
        }

        public void EnableHotkeys()
        {
            for (int i = 0; i < _keys.GetLength(0); i++)
            {
                RegisterHotKey(_window, _keys[i, 0], _keys[i, 1], _keys[i, 2]);
            }
        }

        public void DisableHotkeys()
        {
            for (int i = 0; i < _keys.GetLength(0); i++)
            {
                UnregisterHotKey(_window, _keys[i, 0]);
            }
        }

        /// <summary>
        /// Registers a hot key for a window; false when it cannot be registered.
        /// </summary>
        public static bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int vk)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return NativeRegisterHotKey(hWnd, id, modifiers, vk);
            }
            lock (_managed)
            {
                _filter.Install();
                _managed[(modifiers << 16) | vk] = new KeyValuePair<IntPtr, int>(hWnd, id);
            }
            return true;
        }

        public static bool UnregisterHotKey(IntPtr hWnd, int id)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return NativeUnregisterHotKey(hWnd, id);
            }
            lock (_managed)
            {
                foreach (var entry in new List<KeyValuePair<int, KeyValuePair<IntPtr, int>>>(_managed))
                {
                    if (entry.Value.Key == hWnd && entry.Value.Value == id)
                    {
                        _managed.Remove(entry.Key);
                    }
                }
            }
            return true;
        }

        public static void UnRegisterKey(IntPtr hWnd, int id)
        {
            UnregisterHotKey(hWnd, id);
        }

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool NativeRegisterHotKey(IntPtr hWnd, int id, int modifiers, int vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool NativeUnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Turns key presses that match a registered hot key into WM_HOTKEY for its window.
        /// </summary>
        private class ManagedHotKeys : IMessageFilter
        {
            private bool _installed;

            public void Install()
            {
                if (!_installed)
                {
                    _installed = true;
                    Application.AddMessageFilter(this);
                }
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (m.Msg != WmKeyDown && m.Msg != WmSysKeyDown)
                {
                    return false;
                }
                Keys modifierKeys = Control.ModifierKeys;
                int modifiers = ((modifierKeys & Keys.Alt) != 0 ? ModAlt : 0) | ((modifierKeys & Keys.Control) != 0 ? ModControl : 0) |
                                ((modifierKeys & Keys.Shift) != 0 ? ModShift : 0);
                KeyValuePair<IntPtr, int> target;
                lock (_managed)
                {
                    if (!_managed.TryGetValue((modifiers << 16) | ((int)m.WParam & 0xFFFF), out target))
                    {
                        return false;
                    }
                }
                Control window = Control.FromHandle(target.Key);
                if (window == null || !window.ContainsFocus)
                {
                    return false;
                }
                var hotKey = Message.Create(target.Key, WmHotKey, (IntPtr)target.Value, IntPtr.Zero);
                typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(window, new object[] { hotKey });
                return true;
            }
        }
    }
}
