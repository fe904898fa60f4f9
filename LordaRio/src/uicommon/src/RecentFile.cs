namespace uicommon.src
{
    /// <summary>
    /// An entry of the File > Recent menu: the file and the transaction-log folder it was opened with.
    /// </summary>
    public class RecentFile
    {
        public string FileName { get; set; }
        public string LogFilesPath { get; set; }
    }
}
