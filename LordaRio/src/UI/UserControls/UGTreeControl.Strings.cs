namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Texts of the UGTreeControl resource class, reached under the control's name from inside this namespace.
    /// </summary>
    public partial class UGTreeControl
    {
        public static string NoSearchResultsNodeText => Resources.UGTreeControl.NoSearchResultsNodeText;
        public static string ProcessingText => Resources.UGTreeControl.ProcessingText;
        public static string NdrText => Resources.UGTreeControl.NdrText;
        public static string NoMoreMemoryTextLight => Resources.UGTreeControl.NoMoreMemoryTextLight;
        public static string ConnectionBreakNodeText => Resources.UGTreeControl.ConnectionBreakNodeText;
        public static string NodeCanceledText => Resources.UGTreeControl.NodeCanceledText;
    }
}
