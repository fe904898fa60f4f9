// Stand-in for the recovery engine's client library (AsyncClient): the search cursor handed over
// when a search starts. It evaluates the query against the messages of the opened StandInSource.
using System;
using System.Collections.Generic;
using System.Linq;
using AsyncClient.DataTypes.Full;
using AsyncClient.StandIn;

namespace AsyncClient.SearchSystem
{
    /// <summary>Runs a mail search and hands out its hits one by one.</summary>
    public class Searcher
    {
        private readonly UGClient _client;
        private List<SourceItem> _scope = new List<SourceItem>();
        private Queue<SourceItem> _hits = new Queue<SourceItem>();

        internal Searcher(UGClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Evaluates <paramref name="query"/> against the messages of its scope (FindIn; empty or
        /// the root is the whole file). Throws <see cref="AccessViolationException"/> for a query
        /// that cannot be read, as the engine does.
        /// </summary>
        public void DoSearch(FindQuery query)
        {
            MailQuery mailQuery;
            try
            {
                mailQuery = MailQuery.FromFindQuery(query);
                mailQuery.SearchAttachments = _client.SearchAttachments;
            }
            catch (FormatException e)
            {
                throw new AccessViolationException(e.Message, e);
            }
            _scope = _client.Messages(query.FindIn).ToList();
            _hits = new Queue<SourceItem>(_scope.Where(mailQuery.Match).OrderBy(m => m.Index));
        }

        /// <summary>Gives the next hit in a new object; false when there are no more.</summary>
        public bool GetNextSearchValue(ref SearchResultInfo info)
        {
            if (_hits.Count == 0)
                return false;
            var message = _hits.Dequeue();
            info = new SearchResultInfo { MessageIndex = message.Index };
            info.CopyFrom(UGClient.ItemId(message, UGClient.NodeId(message.Node)));
            return true;
        }

        /// <summary>The number of messages in the scope of the last search.</summary>
        public int GetIndexedMessagesCountForCurrentSearch() => _scope.Count;
    }
}
