namespace LordaRio.UI
{
    /// <summary>
    /// Toolbar actions whose state the main menu mirrors. OpenFile comes first: it is the
    /// "no cancellable operation" value of the cancel menu.
    /// </summary>
    public enum UGMenuItems
    {
        OpenFile,
        CancelOpenFile,
        SaveFile,
        CancelSaveFile,
        SaveToEs,
        CancelSaveToEs,
        StandardSaveToEs,
        CancelStandardSaveToEs,
        OpenEs
    }

    /// <summary>
    /// What happens to a mirrored menu item.
    /// </summary>
    public enum UGMenuItemsActions
    {
        Enable,
        Disable,
        Show,
        Hide
    }

    /// <summary>
    /// Raised by the toolbar when the state of its buttons changes.
    /// </summary>
    public delegate void UGVisibilityChangedDelegate(UGVisibilityEventArgs e);
}
