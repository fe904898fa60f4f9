namespace LordaRio.UI
{
    /// <summary>
    /// Which panel set a bus command is for; its name is the bus target. Main (the browse
    /// workspace, also called Source and GView) is 0, search workspaces use their positive search
    /// ids, and every other owner is negative. The tree's rules for GView (paged like Destination,
    /// scoped like a search workspace) fit the browse workspace only.
    /// </summary>
    public enum ControlOwned
    {
        Main = 0,
        Source = Main,
        GView = Main,
        Destination = -1,
        SearchDialogTree = -4,
        VSS_Control = -5,
        Unknown = -100
    }
}
