namespace LordaRio.UI.Controls
{
    /// <summary>
    /// The kind of status node UGTree.AddProcessingNode shows under a root.
    /// </summary>
    public enum ProcessingNodeStatus
    {
        Processing,
        Ndr,
        NoMoreMemory,
        ConnectionBreak,
        NoSearchResults,
        Canceled
    }
}
