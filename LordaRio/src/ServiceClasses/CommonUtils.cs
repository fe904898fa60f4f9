using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using LordaRio.Protection;

namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Helpers shared by the window and the console runs.
    /// </summary>
    public static class CommonUtils
    {
        private static readonly object _sync = new object();
        private static IKey _keyWorker;
        private static Mutex _closeMutex;

        /// <summary>
        /// The one licence-key worker of the process, made on first use. Its constructor reads
        /// the resources and may throw InvalidSignException; that reaches the caller.
        /// </summary>
        public static IKey GetKeyWorker()
        {
            lock (_sync)
            {
                if (_keyWorker == null)
                {
                    _keyWorker = new Key();
                }
                return _keyWorker;
            }
        }

        /// <summary>
        /// Handle of the window that a second start brings to the front.
        /// </summary>
        public static IntPtr ActiveFormHandle { get; set; }

        /// <summary>
        /// Whether passwords of live-server connections are saved (User/SavePassword).
        /// </summary>
        public static bool SavePasswordWhenConnecting { get; set; }

        /// <summary>
        /// True where the system has no HTML browser engine, as on a server without a desktop;
        /// the code then shows plain text instead of HTML. Only Windows has that engine.
        /// </summary>
        public static bool CheckServerCoreOs()
        {
            return Environment.OSVersion.Platform != PlatformID.Win32NT;
        }

        /// <summary>
        /// Encrypts a saved connection's password for the current user (base64 text).
        /// </summary>
        public static string Encrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Decrypts what Encrypt gave; "" for anything else.
        /// </summary>
        public static string Decrypt(string text)
        {
            try
            {
                return string.IsNullOrEmpty(text)
                    ? ""
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return "";
            }
        }

        /// <summary>
        /// The name with the characters a file name cannot hold replaced by '_'.
        /// </summary>
        public static string GetValidFileName(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Runs the action on the control's thread.
        /// </summary>
        public static void InvokeIfRequired(Control control, MethodInvoker action)
        {
            if (control.InvokeRequired)
            {
                control.Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Text of a resource embedded in the program; "" when there is none.
        /// </summary>
        public static string ReadEmbedded(string resourceName)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return "";
                }
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Takes the mutex that marks this process as running until it closes; false when another
        /// run holds it. (Mono keeps named mutexes inside the process, so there it is always true.)
        /// </summary>
        public static bool AcquireCloseMutex()
        {
            lock (_sync)
            {
                if (_closeMutex == null)
                {
                    bool createdNew;
                    var mutex = new Mutex(true, "LordaRio." + UI.Common.ProductManager.InternalProductHandle + ".close", out createdNew);
                    if (!createdNew)
                    {
                        mutex.Dispose();
                        return false;
                    }
                    _closeMutex = mutex;
                }
                return true;
            }
        }

        /// <summary>
        /// Releases that mutex; nothing happens when it is not held.
        /// </summary>
        public static void ReleaseCloseMutex()
        {
            lock (_sync)
            {
                if (_closeMutex != null)
                {
                    try
                    {
                        _closeMutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                    }
                    _closeMutex.Dispose();
                    _closeMutex = null;
                }
            }
        }

        /// <summary>
        /// Reads the link time stamp of a program file (its PE header); false when it has none.
        /// </summary>
        public static bool RetrieveLinkerTimestamp(string file, ref DateTime stamp, ref string text)
        {
            try
            {
                var buffer = new byte[2048];
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    stream.Read(buffer, 0, buffer.Length);
                }
                int header = BitConverter.ToInt32(buffer, 0x3C);
                if (buffer[0] != 'M' || buffer[1] != 'Z' || header < 0 || header + 12 > buffer.Length ||
                    BitConverter.ToInt32(buffer, header) != 0x00004550)
                {
                    return false;
                }
                int seconds = BitConverter.ToInt32(buffer, header + 8);
                stamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
                text = stamp.ToString("yyyy-MM-dd HH:mm");
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// The key after '&amp;' in a menu or button text.
        /// </summary>
        public static void SetHotKeyFromText(string text, ref Keys hotKey)
        {
            int at = text.IndexOf('&');
            if (at >= 0 && at + 1 < text.Length && char.IsLetterOrDigit(text[at + 1]))
            {
                hotKey = (Keys)char.ToUpperInvariant(text[at + 1]);
            }
        }

        /// <summary>
        /// Shortens a path to maxLength characters, keeping its end.
        /// </summary>
        public static string TruncatePath(string path, int maxLength)
        {
            return Utils.TruncatePath(path, maxLength);
        }
    }
}
