using System.Windows.Forms;

namespace LordaRio.UI.UserForms
{
    /// <summary>
    /// Kind of a place the file search can walk.
    /// </summary>
    public enum SearchLocationType
    {
        Drive,
        UnmountedDrive,
        Folder
    }

    /// <summary>
    /// The list of drives, unmounted volumes and added folders of the file search form.
    /// </summary>
    public class SearchListView : ListView
    {
    }

    /// <summary>
    /// One place of the file search. Tag holds a DriveInfo for a drive and the path for a volume
    /// or a folder.
    /// </summary>
    public class SearchListViewItem : ListViewItem
    {
        public SearchListViewItem(string text, int imageIndex) : base(text, imageIndex)
        {
        }

        /// <summary>
        /// Kind of the place.
        /// </summary>
        public SearchLocationType Type { get; set; }
    }
}
