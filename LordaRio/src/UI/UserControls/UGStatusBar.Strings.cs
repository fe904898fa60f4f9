namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Texts of the UGStatusBar resource class, reached under the control's name from inside this namespace.
    /// </summary>
    public partial class UGStatusBar
    {
        public static string ReadyText => Resources.UGStatusBar.ReadyText;
        public static string StGetItemsText => Resources.UGStatusBar.StGetItemsText;
        public static string StGetFileText => Resources.UGStatusBar.StGetFileText;
        public static string StCloseEngText => Resources.UGStatusBar.StCloseEngText;
    }
}
