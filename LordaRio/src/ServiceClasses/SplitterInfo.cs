namespace LordaRio.ServiceClasses
{
    /// <summary>
    /// Payload of UGCommand.SetSplitterInfo: collapse or expand one panel of a splitter.
    /// </summary>
    public class SplitterInfo
    {
        /// <summary>
        /// The splitters a panel can ask to change.
        /// </summary>
        public enum SplitterId
        {
            Preview,
            EsPreview,
            EsTree
        }

        public SplitterId Splitter { get; set; }
        public int PanelNum { get; set; }
        public bool Collapsed { get; set; }
    }
}
