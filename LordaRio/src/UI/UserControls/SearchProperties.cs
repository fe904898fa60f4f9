using System.Collections.Generic;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.UI.Controls;

namespace LordaRio.UI.UserControls
{
    /// <summary>
    /// Holds the state of one running search and its results, keyed by SearchId.
    /// </summary>
    public class SearchProperties
    {
        public enum SearchStatuses
        {
            InProgress,
            Completed,
            Cancelled,
            NotStarted,
            SearchAndRestoreFinished,
            Running = InProgress
        }

        public bool BreakFlag = false;
        /// <summary>
        /// A value of -1 marks that no found count has been recorded yet, so the first count is
        /// always treated as a change.
        /// </summary>
        public int PreviousFoundCnt = -1;
        public int SearchId { get; private set; }
        public FindQuery Query { get; private set; }
        public IndexTask IndexTask { get; private set; }
        public bool RealtimeIndexFinished { get; set; }
        public int TotalFound { get; set; }
        public bool IsScopeUserDefined { get; private set; }
        /// <summary>
        /// The constructor copies the given collection, so later changes to the caller's collection
        /// do not affect the search, and passing null throws.
        /// </summary>
        public List<UGTreeNode> SearchInNodes { get; private set; } // SearchInNodes.Count == 0 means that we need to show all found items WITHOUT check its place in tree
        public SearchStatuses Status { get; set; }
        public string Error { get; set; }
        
        /// <summary>
        /// Contains items that was found but is missed in current Container store (after we received Searcher End event)
        /// </summary>
        public List<ObjectInfo> MissedItems { get; private set; }

        public SearchProperties(int searchId, FindQuery query, IndexTask indexTask, bool realtimeIndexFinished, bool isScopeUserDefined,
            ICollection<UGTreeNode> searchInNodes)
        {
            this.SearchId = searchId;
            this.Query = query;
            this.IndexTask = indexTask;
            this.RealtimeIndexFinished = realtimeIndexFinished;
            // Every search starts InProgress; Completed and Cancelled are set later by whoever
            // owns this object.
            this.Status = SearchStatuses.InProgress;
            this.IsScopeUserDefined = isScopeUserDefined;
            this.SearchInNodes = new List<UGTreeNode>(searchInNodes);
            this.MissedItems = new List<ObjectInfo>();
        }
    }
}
