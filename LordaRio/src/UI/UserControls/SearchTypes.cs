global using SearchStatus = LordaRio.UI.UserControls.SearchProperties.SearchStatuses;
using LordaRio.ServiceClasses;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// A field of the advanced search form.
    /// </summary>
    public enum SearchField
    {
        HasWords,
        DoesntHaveWords,
        From,
        To,
        Subject,
        DateFrom,
        DateTo,
        HasAttach
    }

    /// <summary>
    /// Result of adding a search field to a query.
    /// </summary>
    public enum AsfResult
    {
        Added,
        NotAdded,
        Error
    }

    /// <summary>
    /// Raised on the UI thread when a search has finished.
    /// </summary>
    public delegate void SearchFinishDelegate(int searchId);

    /// <summary>
    /// The selection change a search control applies: the nodes and the command that sent them.
    /// </summary>
    class SetSelectedNodesThreadArgs
    {
        public readonly SetSelectedNodesParams Params;
        public readonly UGCommand Command;

        public SetSelectedNodesThreadArgs(SetSelectedNodesParams param, UGCommand command)
        {
            Params = param;
            Command = command;
        }
    }
}
