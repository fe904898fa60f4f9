/*
 * Presents in-memory byte arrays as virtual files that a shell drop target can receive through the
 * FileGroupDescriptorW and FileContents formats, and defines the search container that routes work
 * to two inner search controls. DataObjectEx needs SetFileList first: it writes the descriptor
 * block and advertises empty content formats. Each later FileContents request through GetData then
 * supplies the next file's bytes on demand. UGSearchControl owns an ESR and a SQL search control
 * and sends the publisher's search events to the ESR side. It passes notifications to both
 * controls and asks the ESR control before the SQL control on queries, logging exceptions instead
 * of rethrowing them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;
using LordaRio.UI.UserControls;

namespace LordaRio.UI.UserControls
{
    public class DataObjectEx : DataObject
    {
        /// <summary>
        /// Clipboard format names understood by the Windows shell. GetData matches
        /// CFSTR_FILECONTENTS without regard to case.
        /// </summary>
        public const string CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
        public const string CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
        public const string CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
        public const string CFSTR_FILECONTENTS = "FileContents";

        public struct DragFileInfo
        {
            public string FileName;
            public byte[] SourceFileBody;
            public DateTime WriteTime;
            public long FileSize;

            public DragFileInfo(string fileName, byte[] sourceFileBody)
            {
                FileName = fileName;
                SourceFileBody = sourceFileBody;

                // The write time is the current local time and the size is the body length, so a
                // null body throws a NullReferenceException here.
                WriteTime = DateTime.Now;
                FileSize = sourceFileBody.Length;
            }
        }

        // Flag usage:
        public const int FD_WRITESTIME = 0x00000020;
        /// <summary>
        /// Together with FD_WRITESTIME, these flags are combined for every file in
        /// GetFileDescriptor. They tell the receiver to use the write-time and size fields and let
        /// it show progress UI.
        /// </summary>
        public const int FD_FILESIZE = 0x00000040;
        public const int FD_PROGRESSUI = 0x00004000;

        // FILEDESCRIPTOR structure:
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct FILEDESCRIPTOR
        {
            /// <summary>
            /// Sequential layout keeps the fields in the native FILEDESCRIPTORW order, so the
            /// marshalled bytes match what the shell reads.
            /// </summary>
            public uint dwFlags;
            public Guid clsid;
            public Size sizel;
            public Point pointl;
            public uint dwFileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            /// <summary>
            /// The name is marshalled as an inline fixed buffer of 260 characters, not as a
            /// pointer, so every record has the same size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
        }

        /// <summary>
        /// _fileList is kept for GetFileContents. _fileIndex goes up by one on each FileContents
        /// request, so the n-th request gets the n-th file.
        /// </summary>
        private DragFileInfo[] _fileList;
        private int _fileIndex;

        /// <summary>
        /// The FileContents and PerformedDropEffect formats are registered with null so they are
        /// advertised at once. The real contents are filled in lazily by GetData.
        /// </summary>
        public void SetFileList(DragFileInfo[] fileList)
        {
            _fileList = fileList;

            var fileDescriptor = GetFileDescriptor(fileList);
            SetData(CFSTR_FILEDESCRIPTORW, fileDescriptor);
            SetData(CFSTR_FILECONTENTS, null);
            SetData(CFSTR_PERFORMEDDROPEFFECT, null);
        }

        // Method to construct the FileGroupDescriptorW structure:
        // typedef struct _FILEDESCRIPTORW {
        //   DWORD dwFlags;
        //   CLSID clsid;
        //   SIZEL sizel;
        //   POINT pointl;
        //   DWORD dwFileAttributes;
        //   FILETIME ftCreationTime;
        //   FILETIME ftLastAccessTime;
        //   FILETIME ftLastWriteTime;
        //   DWORD nFileSizeHigh;
        //   DWORD nFileSizeLow;
        //   WCHAR cFileName[260];
        // } FILEDESCRIPTORW, *LPFILEDESCRIPTORW;

        private MemoryStream GetFileDescriptor(DragFileInfo[] fileList)
        {
            // The stream holds a 4-byte file count followed by one fixed-size descriptor record
            // per file; for example, two files give a count of 2 and then two records.
            var result = new MemoryStream();

            // BitConverter turns the int into 4 bytes in machine byte order, which is
            // little-endian on Windows and matches the native count field.
            result.Write(BitConverter.GetBytes(fileList.Length), 0, 4); // The number of FILEDESCRIPTORW

            // One struct is reused, and each pass overwrites the name, write time, size and flags
            // before marshalling.
            var fileDescriptor = new FILEDESCRIPTOR();

            foreach (var fileInfo in fileList)
            {
                fileDescriptor.cFileName = fileInfo.FileName;

                // The 64-bit FILETIME is split into halves. For 0x01D0000080000000 the high part
                // is 0x01D00000 and the low part is 0x80000000, and the int casts keep that bit
                // pattern in the default unchecked context.
                var writeTime = fileInfo.WriteTime.ToFileTimeUtc();
                fileDescriptor.ftLastWriteTime.dwHighDateTime = (int)(writeTime >> 32);
                fileDescriptor.ftLastWriteTime.dwLowDateTime = (int)(writeTime & 0xffffffff);

                // The size is split the same way; for example, 5 GiB (0x140000000) gives a high
                // part of 1 and a low part of 0x40000000.
                fileDescriptor.nFileSizeHigh = (uint)(fileInfo.FileSize >> 32);
                fileDescriptor.nFileSizeLow = (uint)(fileInfo.FileSize & 0xffffffff);

                fileDescriptor.dwFlags = FD_PROGRESSUI | FD_WRITESTIME | FD_FILESIZE;

                // StructureToPtr lays out the struct in native form, with the string flattened
                // into its buffer. The bytes are copied into a managed array and the unmanaged
                // block is freed, so each record is Marshal.SizeOf bytes long.
                var size = Marshal.SizeOf(fileDescriptor);
                var fileDescriptorPointer = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(fileDescriptor, fileDescriptorPointer, true);
                var data = new byte[size];
                Marshal.Copy(fileDescriptorPointer, data, 0, size);
                Marshal.FreeHGlobal(fileDescriptorPointer);

                result.Write(data, 0, data.Length);
            }

            return result;
        }

        /// <summary>
        /// When a receiver asks for FileContents, the next file's body is stored under that format
        /// before the base lookup returns it. Other formats go straight to the base class.
        /// </summary>
        public override object GetData(string format, bool autoConvert)
        {
            if (string.Compare(format, CFSTR_FILECONTENTS, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Post-increment means the first request reads index 0 and the second reads index
                // 1.
                SetData(CFSTR_FILECONTENTS, GetFileContents(_fileIndex++));
            }

            return base.GetData(format, autoConvert);
        }

        /// <summary>
        /// With no list, or an index past the end, the result is an empty stream.
        /// </summary>
        private MemoryStream GetFileContents(int index)
        {
            var result = new MemoryStream();

            if (_fileList != null && _fileList.Length > index)
            {
                var data = _fileList[index].SourceFileBody;
                // An empty body is replaced by a single zero byte, so an existing file never
                // yields an empty stream.
                if (data.Length == 0)
                    data = new byte[] { 0 };
                result.Write(data, 0, data.Length);
            }

            return result;
        }
    }

    public partial class UGSearchControl : UGContainer
    {
        public enum SqlSearchMods
        {
            Query,
            Simplified,
            Related,
            SearchForm
        }
        /// <summary>
        /// The mode is static, so every instance shares one value, and it starts as Simplified.
        /// </summary>
        public static SqlSearchMods SqlSearchMode = SqlSearchMods.Simplified;
        public const string Asterisk = "*";
        public const string DateFormat = "dd.MM.yyyy";
        /// <summary>
        /// Both inner controls are created in the constructor and never replaced, so the forwarding
        /// members below can call them without null checks.
        /// </summary>
        private readonly UGEsrSearchControl _esrSearchControl;
        private readonly CommonSqlSearchControl _sqlSearchControl;

        public bool SearchFormVisible
        {
            get
            {
                // Once the SQL DLL is initialised, the result follows the SQL control; before that
                // it follows the ESR control. Either one counts as not visible if it is null.
                return (UGController.IsSqlDllInited) ? ((_sqlSearchControl != null) && _sqlSearchControl.SearchFormVisible) :
                    ((_esrSearchControl != null) && _esrSearchControl.SearchFormVisible);
            }
        }

        public UGSearchControl()
        {
            _esrSearchControl = new UGEsrSearchControl();
            _sqlSearchControl = new CommonSqlSearchControl();

            ContainerName = "UGSearchControl";
        }

        /// <summary>
        /// Only the ESR control receives the flag, and it is started before the SQL control.
        /// </summary>
        public void StartSearch(bool fromExtededSearchForm)
        {
            _esrSearchControl.StartSearch(fromExtededSearchForm);
            _sqlSearchControl.StartSearch();
        }

        private void Log(LogType type, string text)
        {
            // With ControlOwned "X" and text "Boom", this logs "[UGSearchControl][X]Boom".
            Logger.Log(type, string.Format("[UGSearchControl][{0}]{1}", this.ControlOwned, text), false);
        }

        /// <summary>
        /// The three search events go only to the ESR control. Initted also wires the SQL control's
        /// delegates.
        /// </summary>
        protected override void InitDelegates()
        {
            mPublisher.StartedSearch += OnStartedSearch;
            mPublisher.SearchItemGot += OnSearchItemFound;
            mPublisher.RealtimeIndexEnded += OnRealtimeIndexEnded;
            mPublisher.Initted += OnControllerInited;
        }

        private QueryState OnStartedSearch(AsyncClient.SearchSystem.Searcher searcher)
        {
            return _esrSearchControl.OnStartedSearch(searcher);
        }

        private QueryState OnSearchItemFound(ItemInfo item, string toElement)
        {
            return _esrSearchControl.OnSearchItemFound(item, toElement);
        }

        private QueryState OnRealtimeIndexEnded(IndexTask task)
        {
            return _esrSearchControl.OnRealtimeIndexEnded(task);
        }

        /// <summary>
        /// The SQL control's delegates are hooked up only when the controller reports that it is
        /// initialised, not in InitDelegates.
        /// </summary>
        private void OnControllerInited()
        {
            _esrSearchControl.OnControllerInited();
            _sqlSearchControl.InitDelegates();
        }

        public override void Notification(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                // AddUGTreeNode reaches the base only when there is no publisher. Other commands
                // reach the base without toElement. Every command then goes to the ESR control and
                // then the SQL control.
                if (command == UGCommand.AddUGTreeNode)
                {
                    if (mPublisher == null)
                        base.Notification(command, obj, toElement);
                }
                else
                {
                    base.Notification(command, obj);
                }

                _esrSearchControl.Notification(command, obj, toElement);
                _sqlSearchControl.Notification(command, obj, toElement);
            }
            catch (Exception ex)
            {
                // Nothing is rethrown. A failure in the base call skips both inner controls, and a
                // failure in the ESR control skips the SQL control.
                Log(LogType.arError, "Notification Error: " + command.ToString() + " " + ex.Message + " " + ex.StackTrace);
            }
        }

        public override object Query(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                // The SQL control is consulted only when the ESR control returns null. Any
                // exception is logged and the result is null.
                return _esrSearchControl.Query(command, obj, toElement) ?? _sqlSearchControl.Query(command, obj, toElement);
            }
            catch (Exception ex)
            {
                Log(LogType.arError, "Query Error: " + command.ToString() + " " + ex.Message + " " + ex.StackTrace);
                return null;
            }
        }

        public void OnSqlTextChanged(string text)
        {
            _sqlSearchControl.OnSqlTextChanged(text);
        }

        #region UGSearchControlPublic

        public string QueryStringEsr
        {
            get
            {
                return _esrSearchControl.QueryString;
            }
            set
            {
                _esrSearchControl.QueryString = value;
            }
        }

        public bool PreventCloseOnLoseFocus
        {
            get
            {
                // The flag is static on UGCommonSearchControl, so setting it through any instance
                // affects all of them.
                return UGCommonSearchControl.PreventCloseOnLoseFocus;
            }
            set
            {
                UGCommonSearchControl.PreventCloseOnLoseFocus = value;
            }
        }

        public void LoadSearchFields(FindQuery query)
        {
            _esrSearchControl.LoadSearchFields(query);
        }

        public string CreateStringFromQuery(FindQuery query, bool searchWithIncorrectQuery = true)
        {
            return _esrSearchControl.CreateStringFromQuery(query, searchWithIncorrectQuery);
        }

        public void ClearSearchFields(bool clearScope)
        {
            _esrSearchControl.ClearSearchFields(clearScope);
        }

        /// <summary>
        /// These static helpers forward to UGEsrSearchControl and need no instance.
        /// </summary>
        public static string GetSearchTabCaption(int searchId, FindQuery query, int foundCount)
        {
            return UGEsrSearchControl.GetSearchTabCaption(searchId, query, foundCount);
        }

        public static string GetSearchQueryCaption(FindQuery query, int searchId, bool truncateQuery)
        {
            return UGEsrSearchControl.GetSearchQueryCaption(query, searchId, truncateQuery);
        }

        public bool IncludeAdditionalMailboxes
        {
            get
            {
                return _esrSearchControl.IncludeAdditionalMailboxes;
            }
            set
            {
                _esrSearchControl.IncludeAdditionalMailboxes = value;
            }
        }

        public bool IsScopeUserDefined
        {
            get
            {
                return _esrSearchControl.IsScopeUserDefined;
            }
        }

        public bool IsValidQuery(string queryString)
        {
            return _esrSearchControl.IsValidQuery(queryString);
        }

        public FindQuery CreateQueryFromString(string queryString)
        {
            return _esrSearchControl.CreateQueryFromString(queryString, true);
        }

        public bool IsComplexQuery(string query)
        {
            return _esrSearchControl.IsComplexQuery(query);
        }

        public FindQuery CreateQueryForDll(FindQuery query, UGController.TimeZones timeZone)
        {
            return _esrSearchControl.CreateQueryForDll(query, timeZone);
        }

        #endregion UGSearchControlPublic
    }
}
