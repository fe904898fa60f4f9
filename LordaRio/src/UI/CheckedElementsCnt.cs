namespace LordaRio.UI
{
    /// <summary>
    /// The checked-object counts of a tree, as the status bar shows them (UGTree fills it in
    /// ConstructCheckedElementsCnt).
    /// </summary>
    public class CheckedElementsCnt
    {
        public int CheckedNodes { get; set; }
        public int CheckedItemes { get; set; }
        public int CheckedMailboxes { get; set; }
        public int CheckedFolders { get; set; }
        public int ThirdstateMailboxes { get; set; }
        public int CheckObjects { get; set; }

        /// <summary>True when nothing is checked.</summary>
        public bool IsEmpty => CheckedNodes == 0 && CheckedItemes == 0 && CheckedMailboxes == 0 && CheckedFolders == 0
                               && ThirdstateMailboxes == 0 && CheckObjects == 0;

        /// <summary>The number of checked elements: mailboxes, folders, items and objects.</summary>
        public static implicit operator long(CheckedElementsCnt cnt)
        {
            return (long)cnt.CheckedMailboxes + cnt.CheckedFolders + cnt.CheckedItemes + cnt.CheckObjects;
        }
    }
}
