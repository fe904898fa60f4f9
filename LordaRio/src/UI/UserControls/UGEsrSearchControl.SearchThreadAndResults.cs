/*
 * Runs searches for one workspace on background threads and sends the results into the shared
 * search tree through the publisher. ThreadProcRtSearch keeps asking the publisher to start a
 * search until realtime indexing is finished and no items are left unplaced. The searcher then
 * calls OnStartedSearch, which starts ThreadProcSearch with the stored query. That thread rewrites
 * the query's dates, asks only for messages newer than the highest index already seen, and places
 * each hit under its parent node. The helpers below it keep per-search item maps, found counts,
 * status lines and notifications, all indexed by the search's 1-based id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using AsyncClient.SearchSystem;
using TinyPG.Glike;
using FindField = AsyncClient.DataTypes.Full.FindField;
using FindQuery = AsyncClient.DataTypes.Full.FindQuery;
using ObjId = AsyncClient.DataTypes.Full.ObjId;
using ObjectInfo = AsyncClient.DataTypes.Full.ObjectInfo;


namespace LordaRio.UI.UserControls
{
    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        /// <summary>
        /// Runs until realtime indexing is finished and every missed item has been placed, so one
        /// workspace can be searched many times. Each pass stores the id in _currentWorkspaceId
        /// before StartSearch, because OnStartedSearch and ThreadProcSearch read the workspace from
        /// that field rather than getting it as an argument.
        /// </summary>
        private void ThreadProcRtSearch(object searchIndex)
        {
            int searchId = (int) searchIndex;
            SearchProperties props = GetSearchProperties(searchId);
            if (props == null)
                return;
            while (!props.RealtimeIndexFinished || props.MissedItems.Count > 0)
            {
                // Checked once per pass; a stop request takes effect only after the current sleep
                // ends.
                if (_stopSearchFlag || mPublisher.NeedStopActions || props.BreakFlag)
                    return;

                Logger.Log(LogType.Debug, "AcquireSearchSemaphore ThreadProcRtSearch " + searchId);
                AcquireSearchSemaphore(searchId);
                _currentWorkspaceId = searchId;

                Log(LogType.Info, string.Format("ThreadProcRtSearch workspace {0} StartSearch", _currentWorkspaceId));
                mPublisher.StartSearch();

                // The wait grows with the index size at 0.03 ms per indexed message and is kept
                // between 3 s and 10 min. For example, 500,000 messages give 15,000 ms, while
                // 50,000 give 1,500 ms, which is raised to 3,000.
                int sleepTime = Convert.ToInt32((_searcher == null ? 0 : _searcher.GetIndexedMessagesCountForCurrentSearch())*0.03);
                Thread.Sleep(Math.Min(Math.Max(3000, sleepTime), 600000));
            }
        }

        /// <summary>
        /// Uses whatever equality FindQuery defines, so the result depends on how that type
        /// compares queries.
        /// </summary>
        private bool HasSameSearch(FindQuery query)
        {
            if (_searchQueryList.Contains(query))
                return true;
            return false;
        }

        /// <summary>
        /// Search ids start at 1 and map to list slot id - 1; an id of 0 or less, or past the end
        /// of the list, gives null.
        /// </summary>
        private Dictionary<DataId, Dictionary<ObjId, bool>> GetNodesCheckList(int searchId)
        {
            if (searchId > 0 && _nodesCheckList.Count >= searchId)
                return _nodesCheckList[searchId - 1];
            return null;
        }

        /// <summary>
        /// A query is empty if it has no fields or no places to look in, even when the other list
        /// has entries.
        /// </summary>
        private bool IsEmptyQuery(FindQuery query)
        {
            if (query.FindFields.Count == 0 || query.FindIn.Count == 0)
                return true;
            return false;
        }

        /// <summary>
        /// Builds the preview HTML for the search root. The style prefix is left out on Server
        /// Core, and the "searching in …" text is added only while nothing has been found. When
        /// items have been found the result is null, not an empty string.
        /// </summary>
        private string GetSearchRootPreview(bool hasFoundItems, ICollection<UGTreeNode> searchInNodes)
        {
            string previewStr = "";
            if(!CommonUtils.CheckServerCoreOs())
               previewStr += LordaRio.Resources.Common.NodePreviewStyle;
            if (!hasFoundItems)
            {
                // The "searching" text is added only when the query list has an entry for the
                // current workspace id; otherwise the result stays as the style prefix alone, or
                // an empty string.
                if (_searchQueryList.Count >= _currentWorkspaceId)
                {
                    var rootNode = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString()) as UGTreeNode;
                    previewStr += string.Format("{0} {1}...", UGSearchControl.SearchingText,
                        GetSelectedNodesNames(searchInNodes, true, UGController.IsEdbDllInited, rootNode).Replace("&", "&amp;"));
                }
            }
            else
            {
                previewStr = null;
            }
            return previewStr;
        }
        /// <summary>
        /// Builds the tab or message caption from the HaveWords text. The loop does not stop at the
        /// first match, so if several HaveWords fields are present the last one wins. With no words
        /// the caption is just "Search N", using the id.
        /// </summary>
        public static string GetSearchQueryCaption(FindQuery query, int searchId, bool truncateQuery)
        {
            if (query == null)
                return string.Empty;
            string ret = "";
            foreach (FindField field in query.FindFields)
            {
                if (String.Equals(field.FieldName, "HaveWords"))
                    ret = field.FindString;
            }
            if (!string.IsNullOrEmpty(ret))
            {
                ret = QueryToUserString(ret, truncateQuery);
                return string.Format("{0}: {1}", UGSearchControl.Search, ret);
            }
            ret = string.Format("{0} {1}", UGSearchControl.Search, searchId);
            return ret;
        }

        /// <summary>
        /// Wraps the text in «» for display. Text of the form ""phrase"" loses its outer quotes, so
        /// ""abc"" becomes «"abc"», and it is shortened only when truncate is set. Any other text,
        /// for example hello, becomes «hello» and is always shortened, whatever the flag says.
        /// </summary>
        private static string QueryToUserString(string text, bool truncate = true)
        {
            if (Regex.IsMatch(text, @"^""("".+"")""$"))
                //Если фраза в кавычках, отрезаем дополнительные кавычки и ставим другие
                text = Regex.Replace(text, @"^""(.+)""$",
                                     m =>
                                         String.Format(
                                             truncate
                                                 ? "{0}" + Truncate(m.Groups[1].Value) + "{1}"
                                                 : "{0}" + m.Groups[1].Value + "{1}",
                                             "«", "»"));
            else
                text = string.Format("{0}{2}{1}", "«", "»", Truncate(text));

            return text;
        }

        /// <summary>
        /// Strings up to 24 characters are kept as they are. Longer ones keep their first 20
        /// characters plus "...", so a 30-character string becomes 23 characters.
        /// </summary>
        private static string Truncate(string text)
        {
            if (text.Length > 24)
                return text.Substring(0, 20) + "...";
            return text;
        }

        /// <summary>
        /// Called when the searcher begins a search. It stores the searcher and moves the work onto
        /// a background STA thread named after the workspace. It always returns NoResult, because
        /// results arrive later through ThreadProcSearch. Exceptions are logged and not rethrown.
        /// </summary>
        public QueryState OnStartedSearch(Searcher searcher)
        {
            try
            {
                Log(LogType.Info, "OnStartedSearch");

                _searcher = searcher;
                _stopSearchFlag = false;

                Logger.Log(LogType.Debug, "OnStartedSearch getting search properties " + _currentWorkspaceId);
                // _currentWorkspaceId was set by ThreadProcRtSearch just before StartSearch, which
                // is how this callback knows which search it belongs to.
                SearchProperties props = GetSearchProperties(_currentWorkspaceId);
                if (props == null)
                {
                    Logger.Log(LogType.Debug, "OnStartedSearch props==null returning");
                    // we can't find workspace id for current search => needed search doesn't exist 
                    return QueryState.NoResult;
                }
                _searchThread = new Thread(ThreadProcSearch)
                {
                    Name = string.Format("SearchThread_{0}", _currentWorkspaceId),
                    IsBackground = true
                };
                _searchThread.SetApartmentState(ApartmentState.STA);
                _searchThread.Start(props.Query);

            }
            catch (Exception ex)
            {
                Log(LogType.Error, "OnStartedSearch Error: " + ex.Message + " " + ex.StackTrace);
            }

            return QueryState.NoResult;
        }

        private string CreateStringFromParseTree(ParseNode root)
        {
            return GetNodeText(root);
        }

        /// <summary>
        /// Reads the text with SearchFieldDateTimeFormat as a time with no zone. ToUniversalTime
        /// treats that as local time. If parsing fails, TryParseExact leaves DateTime.MinValue, and
        /// the result is MinValue converted and formatted.
        /// </summary>
        private string ConvertDateTimeToUTC(string localDateTimeString)
        {
            DateTime parsedDate = DateTime.MinValue;
            DateTime.TryParseExact(localDateTimeString, SearchFieldDateTimeFormat, new DateTimeFormatInfo(),
                DateTimeStyles.None, out parsedDate);
            parsedDate = parsedDate.ToUniversalTime();
            return parsedDate.ToString(SearchFieldDateTimeFormat);
        }

        /// <summary>
        /// Walks the parse tree and completes partial dates in place, changing token text and type.
        /// After/newer fill the missing tail with 19000101000000, and before/older with
        /// 21991231235959. For example, "2021" becomes 20210101000000 as a lower bound and
        /// 20211231235959 as an upper bound. Date expressions end the walk at that node; every
        /// other node has its children visited.
        /// </summary>
        private void ModifyDateNodes(ref ParseNode root, UGController.TimeZones timeZone)
        {
            if (root == null)
                return;
            if (root.Token.Type == TokenType.AfterExpr || root.Token.Type == TokenType.NewerExpr
                                                       || root.Token.Type == TokenType.BeforeExpr ||
                root.Token.Type == TokenType.OlderExpr)
            {
                // Relative dates are left as they are, for the search engine to resolve.
                if (root.Nodes[1].Token.Type == TokenType.RELATIVE_DATE)
                    return;
                ParseNode date = root.Nodes[1];
                string dateText = date.Token.Text;
                string standardDateString = "19000101000000";
                if (root.Token.Type == TokenType.BeforeExpr || root.Token.Type == TokenType.OlderExpr)
                    standardDateString = "21991231235959";
                // Only shortened dates are completed and moved to UTC. A date already 14
                // characters long is passed on without time-zone conversion.
                if (dateText.Length < standardDateString.Length)
                {
                    dateText += standardDateString.Substring(dateText.Length);
                    if (timeZone == UGController.TimeZones.LocalToUtc)
                    {
                        dateText = ConvertDateTimeToUTC(dateText);
                    }
                    date.Token.Text = dateText;
                }
                return;
            }
            // A single creation date is turned into a range that covers the whole period given.
            // For example, "202103" becomes [20210301000000 20210331235959] (before any UTC
            // shift), and the token type changes to DATERANGE.
            if (root.Token.Type == TokenType.CreateTimeExpr)
            {
                const string minDateString = "19000101000000";
                const string maxDateString = "21991231235959";
                ParseNode date = root.Nodes[1];
                if (date.Token.Type == TokenType.DATE)
                {
                    string dateText = date.Token.Text;
                    string dateMin = dateText + minDateString.Substring(dateText.Length);
                    string dateMax = dateText + maxDateString.Substring(dateText.Length);
                    if (timeZone == UGController.TimeZones.LocalToUtc)
                    {
                        dateMin = ConvertDateTimeToUTC(dateMin);
                        dateMax = ConvertDateTimeToUTC(dateMax);
                    }
                    date.Token.Type = TokenType.DATERANGE;
                    date.Token.Text = string.Format("[{0} {1}]", dateMin, dateMax);
                    return;
                }
                else if (date.Token.Type == TokenType.DATERANGE)
                {
                    string beginRng, endRng;
                    string dateText = date.Token.Text;
                    // Splits the existing range text into its two ends. Each end is then padded
                    // like a single date: the start with minimum digits and the end with maximum
                    // digits.
                    ParseCreateTime(dateText, out beginRng, out endRng);
                    beginRng += minDateString.Substring(beginRng.Length);
                    endRng += maxDateString.Substring(endRng.Length);
                    if (timeZone == UGController.TimeZones.LocalToUtc)
                    {
                        beginRng = ConvertDateTimeToUTC(beginRng);
                        endRng = ConvertDateTimeToUTC(endRng);
                    }
                    date.Token.Text = string.Format("[{0} {1}]", beginRng, endRng);
                    return;
                }
            }
            for (int i = 0; i < root.Nodes.Count; i++)
            {
                ParseNode node = root.Nodes[i];
                ModifyDateNodes(ref node, timeZone);
            }
        }

        /// <summary>
        /// Turns the UI query into the form the search engine takes: a single HaveWords field that
        /// holds the whole expression text, plus the original FindIn list and FindWholeWords flag.
        /// Dates are rewritten only when the text parses without errors; otherwise the text is sent
        /// unchanged.
        /// </summary>
        public FindQuery CreateQueryForDll(FindQuery query, UGController.TimeZones timeZone)
        {
            if (query == null)
                return null;
            string queryString = CreateStringFromQuery(query, true);
            ParseTree parseTree = QueryParser.Parse(queryString);
            if (parseTree.Errors.Count == 0)
            {
                ParseNode root = parseTree.Nodes[0];
                ModifyDateNodes(ref root, timeZone);
                queryString = CreateStringFromParseTree(root);
            }
            Log(LogType.Info, string.Format("CreateQueryForDll queryString={0}", queryString));

            FindQuery createdQuery = new FindQuery
            {
                FindFields =
                {
                    new FindField
                    {
                        FieldName = "HaveWords",
                        FindString = queryString
                    }
                }
            };
            createdQuery.FindIn.AddRange(query.FindIn);
            createdQuery.FindWholeWords = query.FindWholeWords;
            return createdQuery;
        }

        /// <summary>
        /// Does one search pass on its own thread. It captures the workspace id at once, because
        /// _currentWorkspaceId can change during the pass. First it collects all hits from the
        /// searcher and calls EndSearch. Then it places each hit in the tree, retries the ones
        /// whose parent could not be found, and finally resets the UI and sends the finish
        /// notifications.
        /// </summary>
        private void ThreadProcSearch(object searchQuery)
        {
            int workspaceId = _currentWorkspaceId;
            Log(LogType.Info, string.Format("ThreadProcSearch Start workspaceId={0}", workspaceId));
            mPublisher.Notify(UGCommand.SearchStarted, null, workspaceId.ToString());
            _isSearching = true;
            FindQuery query = (FindQuery) searchQuery;
            ulong maxSequenceNumber = GetMaxMessageIndex(workspaceId);
            FindQuery createdQuery = CreateQueryForDll(query, mPublisher.TimeZone);
            // Makes the search incremental. If the highest message index seen so far is 120, only
            // indexes above 121 are asked for. If none has been seen, 0 is sent.
            string sequenceNumberString = (maxSequenceNumber == 0
                ? 0
                : maxSequenceNumber + 1).ToString(CultureInfo.InvariantCulture);
            createdQuery.FindFields.Add(new FindField
            {
                FieldName = "SearchByMessageIndexGreatherThan",
                FindString = sequenceNumberString
            });
            try
            {
                _searcher.DoSearch(createdQuery);
            }
            catch (AccessViolationException ex)
            {
                SearchProperties propsErr = GetSearchProperties(workspaceId);
                propsErr.Status = SearchProperties.SearchStatuses.Cancelled;
                propsErr.Error = ex.Message;
                UpdateSearchResults(workspaceId, 0);
                mPublisher.Notify(UGCommand.SearchFinished, null, workspaceId.ToString());
                mPublisher.Notify(UGCommand.CancelRealTimeSearch, workspaceId);
                string msg = ProductManager.ReadResource("App/Strings/SearchStrings/Messages/SearchError");
                mPublisher.Notify(UGCommand.AddMessage,
                    new NotificationMessage(NotificationMessage.MessageTypes.Error, msg, ""));
                Log(LogType.Error, "ThreadProcSearch Error: " + ex.Message + " " + ex.StackTrace);
                Log(LogType.Error, string.Format("Query: {0}", query.Dump()));
                mPublisher.Notify(UGCommand.CriticalError, null, "");
                ProductManager.CriticalErrorOccured = true;
                return;
            }
            SearchResultInfo info = null;
            int numberOfItems = 0;
            List<SearchResultInfo> allInfos = new List<SearchResultInfo>();
            // The same variable is passed back by ref on every call, so each hit is moved into its
            // own SearchResultInfo before it is kept. A stop request ends collection early but
            // still lets the hits gathered so far be placed.
            while (_searcher.GetNextSearchValue(ref info))
            {
                if (_stopSearchFlag || mPublisher.NeedStopActions)
                    break;
                SearchResultInfo msg = new SearchResultInfo();
                info.CopyTo(msg);
                allInfos.Add(msg);
            }
            Logger.Log(LogType.Debug, "Controller.EndSearch " + workspaceId, false);
            // The searcher is released before the slower tree placement begins.
            mPublisher.EndSearch();
            SearchProperties props = GetSearchProperties(workspaceId);
            foreach (SearchResultInfo msg in allInfos)
            {
                // On a global stop, this early return is the only path here that releases the
                // search semaphore.
                if (mPublisher.NeedStopActions)
                {
                    ReleaseSearchSemaphore(workspaceId);
                    return;
                }
                if (props.BreakFlag)
                    break;
                UGTreeNode parentNode = (UGTreeNode) mPublisher.Request(UGCommand.GetItemParentNodeById,
                    new NotifyArgs(0, msg), "");
                int iTry = 0;
                // The parent node may not be in the tree yet, so the lookup is retried every 50
                // ms, up to MailboxesCountWarningLimit times.
                while (parentNode == null && iTry < MailboxesCountWarningLimit)
                {
                    if (props.BreakFlag)
                        break;
                    Thread.Sleep(50);
                    parentNode = (UGTreeNode) mPublisher.Request(UGCommand.GetItemParentNodeById, new NotifyArgs(0, msg),
                        "");
                    iTry++;
                }
                if (parentNode == null)
                {
                    Log(LogType.Warn, "Couldn't find parent node for item. Add in missed items list.");
                    // An unplaced item is listed once. A non-empty MissedItems list also keeps
                    // ThreadProcRtSearch looping.
                    if (!props.MissedItems.Contains(msg))
                        props.MissedItems.Add(msg);
                }
                else
                {
                    if (iTry > 0)
                        Log(LogType.Info, string.Format("Node was received after {0} tries", iTry));
                    // An item placed now is taken off the missed list in case an earlier pass
                    // added it.
                    props.MissedItems.RemoveAll((m) => m.Equals(msg));
                    SearchItemInfo mapInfo = new SearchItemInfo {ObjInfo = msg};
                    // The node is added and counts are updated only when the item was recorded in
                    // the item-to-node map; if AddSearchItemId returns false, the item is skipped.
                    if (AddSearchItemId(mapInfo, props.SearchId))
                    {
                        numberOfItems++;
                        AddItemInEmulList(mapInfo, props.SearchId);
                        mPublisher.Notify(UGCommand.AddSearchNode, parentNode, workspaceId.ToString());
                        mPublisher.Notify(UGCommand.UpdateFoundCountForNode, mapInfo.ObjInfo, workspaceId.ToString());
                    }
                }
            }
            if (props.MissedItems.Count > 0)
            {
                Log(LogType.Info, string.Format("Missing {0} items", props.MissedItems.Count));
                Log(LogType.Info, "Try to distribute missing items after the search is finished");
                // A single extra try for items that had no parent, without waiting. This pass does
                // not remove items it places from MissedItems.
                foreach (ObjectInfo missedItem in props.MissedItems)
                {
                    if (mPublisher.NeedStopActions)
                    {
                        ReleaseSearchSemaphore(workspaceId);
                        return;
                    }
                    if (props.BreakFlag)
                        break;
                    SearchResultInfo itemInfo = (SearchResultInfo) missedItem;
                    if (itemInfo == null)
                        continue;
                    UGTreeNode parentNode = (UGTreeNode) mPublisher.Request(UGCommand.GetItemParentNodeById,
                        new NotifyArgs(0, itemInfo), "");
                    if (parentNode != null)
                    {
                        Log(LogType.Warn, "Found parent node for missing item");
                        SearchItemInfo mapInfo = new SearchItemInfo {ObjInfo = itemInfo};
                        if (AddSearchItemId(mapInfo, props.SearchId))
                        {
                            numberOfItems++;
                            AddItemInEmulList(mapInfo, props.SearchId);
                            mPublisher.Notify(UGCommand.AddSearchNode, parentNode, workspaceId.ToString());
                            mPublisher.Notify(UGCommand.UpdateFoundCountForNode, mapInfo.ObjInfo,
                                workspaceId.ToString());
                        }
                    }
                }
            }
            else
            {
                Log(LogType.Info, string.Format("No items missing"));
            }
            Log(LogType.Info, string.Format("Total found: {0}", numberOfItems));
            // Button and thread fields belong to the UI thread, so they are reset there.
            UGContainer.InvokeIfRequired(() =>
            {
                if (!bStartSearch.Enabled)
                {
                    bStartSearch.Enabled = true;
                }
                _searchThread = null;
                _isSearching = false;
            }, this);

            Log(LogType.Info,
                string.Format("ThreadProcSearch End workspace = {0}; total found = {1}", workspaceId, numberOfItems));
            UpdateSearchResults(workspaceId, numberOfItems);
            mPublisher.Notify(UGCommand.SearchFinished, null, workspaceId.ToString());
            AddSearchCompletedMessage(workspaceId);
            ShowSearchCompletedStatus(workspaceId);
            // OnSearchFinish is marshalled to the UI thread if this code is still running on the
            // search thread.
            SearchFinishDelegate del = OnSearchFinish;
            if (InvokeRequired)
            {
                Invoke(del, workspaceId);
            }
            else
            {
                del(workspaceId);
            }
        }


        /// <summary>
        /// Gives the highest message index stored for this search, or 0 when its item map is
        /// missing or empty. This assumes the workspace has properties, because props is used
        /// without a null check.
        /// </summary>
        private ulong GetMaxMessageIndex(int workspaceId)
        {
            SearchProperties props = GetSearchProperties(workspaceId);
            if (_searchItemMap.Count >= props.SearchId && _searchItemMap[props.SearchId - 1].Count > 0)
                return _searchItemMap[props.SearchId - 1].IndexedMessagesMaxSequenceNumber;
            return 0;
        }

        /// <summary>
        /// Adds this pass's count to the running total. A "no results" node appears only when the
        /// search has ended as Completed or Cancelled with a total of zero. The tab count is
        /// updated only when the total has grown since the last call, and PreviousFoundCnt then
        /// records the new total.
        /// </summary>
        private void UpdateSearchResults(int workspaceId, int foundCount)
        {
            SearchProperties props = GetSearchProperties(workspaceId);
            if (props == null)
                return;
            props.TotalFound += foundCount;
            if (props.Status == SearchProperties.SearchStatuses.Completed ||
                props.Status == SearchProperties.SearchStatuses.Cancelled)
            {
                if (props.TotalFound == 0)
                {
                    AddNoResultsNode(workspaceId);
                }
            }
            if (props.TotalFound != 0)
            {
                UGTreeNode root =
                    (UGTreeNode) mPublisher.Request(UGCommand.GetRootNode, null, workspaceId.ToString());
                if (root != null)
                {
                    root.NodeInfo.PreviewText = GetSearchRootPreview(true, root.SearchNodes);
                }
            }
            if (props.TotalFound > props.PreviousFoundCnt)
            {
                mPublisher.Notify(UGCommand.UpdateSearchTabFoundCount, props.TotalFound, props.SearchId.ToString());
            }
            props.PreviousFoundCnt = props.TotalFound;
        }

        /// <summary>
        /// Sends a completion message only for finished searches: Info for Completed and Warning
        /// for Cancelled. The id is 10000 plus the search id, so search 3 uses 10003. The found
        /// count is formatted with thousands separators in the current culture.
        /// </summary>
        private void AddSearchCompletedMessage(int workspaceId)
        {
            SearchProperties props = GetSearchProperties(workspaceId);
            if (props == null)
                return;
            if (props.Status != SearchProperties.SearchStatuses.Completed &&
                props.Status != SearchProperties.SearchStatuses.Cancelled)
                return;
            NotificationMessage.MessageTypes msgType = NotificationMessage.MessageTypes.Info;
            string text = "";
            if (props.Status == SearchProperties.SearchStatuses.Completed)
            {
                text = string.Format(UGSearchControl.SearchCompletedMessageMask,
                    GetSearchQueryCaption(props.Query, props.SearchId, false).Replace("&", "&amp;"));
            }
            else if (props.Status == SearchProperties.SearchStatuses.Cancelled)
            {
                text = string.Format(UGSearchControl.SearchCancelledMessageMask,
                    GetSearchQueryCaption(props.Query, props.SearchId, false).Replace("&", "&amp;"));
                msgType = NotificationMessage.MessageTypes.Warning;
            }
            string foundItemsCount = props.TotalFound == 0
                ? UGTreeControl.NoSearchResultsNodeText
                : string.Format(UGSearchControl.FoundCountMask,
                    props.TotalFound.ToString("N0", CultureInfo.CurrentCulture));
            string msgText = string.Format("{0} {1}", text, foundItemsCount);
            NotificationMessage.MessageId msgId = (NotificationMessage.MessageId) (10000 + props.SearchId);
            mPublisher.Notify(UGCommand.AddMessage,
                new NotificationMessage(msgId, msgType, msgText, "", false, true));
        }

        /// <summary>
        /// Shows the empty-result preview and node, and hides paging, only if the tree root really
        /// has no search items. This guards against a zero total while items are already shown.
        /// </summary>
        private void AddNoResultsNode(int workspaceId)
        {
            var props = GetSearchProperties(workspaceId);
            if (props == null)
                return;
            UGTreeNode root = (UGTreeNode) mPublisher.Request(UGCommand.GetRootNode, null, workspaceId.ToString());
            if (root == null)
                return;
            int searchItemsCount = (int) mPublisher.Request(UGCommand.GetSearchItemsCountForNode, root, workspaceId.ToString());
            if (searchItemsCount != 0)
                return;
            root.NodeInfo.PreviewText = GetEmptyBody(props);
            mPublisher.Notify(UGCommand.AddNoSearchResultsNode, null, workspaceId.ToString());
            mPublisher.Notify(UGCommand.HidePageNavigation, null, workspaceId.ToString());
        }

        /// <summary>
        /// Sets three status entries in a fixed order: it resets the search-priority slot, then
        /// writes the summary text at normal priority and again at search priority. Searches that
        /// never started are skipped.
        /// </summary>
        private void ShowSearchCompletedStatus(int workspaceId)
        {
            SearchProperties props = GetSearchProperties(workspaceId);
            if (props == null || props.Status == SearchProperties.SearchStatuses.NotStarted)
                return;
            UGStatusInfo info = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, -1, -1, string.Empty, false,
                props.SearchId);
            mPublisher.SetStatus(info);
            info = new UGStatusInfo(StatusMessagePriority.MP_NORMAL, 0, -1,
                GetSearchStatusText(props, UGController.IsEdbDllInited), false, props.SearchId);
            mPublisher.SetStatus(info);
            info = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, 0, -1,
                GetSearchStatusText(props, UGController.IsEdbDllInited), false, props.SearchId);
            mPublisher.SetStatus(info);
        }

        /// <summary>
        /// Linear lookup by id; the first match wins, and an unknown id gives null.
        /// </summary>
        private SearchProperties GetSearchProperties(int searchId)
        {
            foreach (SearchProperties props in _searchPropsList)
            {
                if (props.SearchId == searchId)
                    return props;
            }
            return null;
        }

        /// <summary>
        /// Records that an item belongs to a node, creating the node's set on first use. Any
        /// exception, such as an invalid search id index or a failing add, is logged and reported
        /// as false instead of being thrown.
        /// </summary>
        private bool AddSearchItemToNodeMap(int searchId, DataId nodeId, ObjId itemId)
        {
            try
            {
                Dictionary<DataId, ObjIdMap> map = _nodesItemsMap[searchId - 1];
                ObjIdMap objs;
                map.TryGetValue(nodeId, out objs);
                if (objs != null)
                {
                    objs.Add(itemId);
                }
                else
                {
                    objs = new ObjIdMap {itemId};
                    map.Add(nodeId, objs);
                }
            }
            catch (Exception ex)
            {
                Log(LogType.Error, "AddSearchItemToNodeMap (maybe mailbox db contains duplicate message? " + itemId + "): " + ex.Message + " " + ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds or updates the item in the search's 1-based slot and keeps
        /// IndexedMessagesMaxSequenceNumber at the highest MessageIndex seen, which
        /// GetMaxMessageIndex later uses as the incremental lower bound. When no slot exists for
        /// the id, a new map is appended at the end of the list. The result is whatever the node
        /// map reports.
        /// </summary>
        private bool AddSearchItemId(SearchItemInfo info, int searchId)
        {
            if (searchId > 0 && _searchItemMap.Count >= searchId)
            {
                if (_searchItemMap[searchId - 1].Contains(info.ItemId))
                {
                    _searchItemMap[searchId - 1][info.ItemId].ObjInfo = info.ObjInfo;
                    _searchItemMap[searchId - 1][info.ItemId].Range = info.Range;
                }
                else
                {
                    _searchItemMap[searchId - 1].Add(info);
                }
                if (_searchItemMap[searchId - 1].IndexedMessagesMaxSequenceNumber < info.ObjInfo.MessageIndex)
                    _searchItemMap[searchId - 1].IndexedMessagesMaxSequenceNumber = info.ObjInfo.MessageIndex;
            }
            else
            {
                SearchInfoMap map = new SearchInfoMap { IndexedMessagesMaxSequenceNumber = info.ObjInfo.MessageIndex };
                SearchItemInfo mapInfo = new SearchItemInfo() { ObjInfo = info.ObjInfo, Range = info.Range };
                map.Add(mapInfo);
                _searchItemMap.Add(map);
            }
            return AddSearchItemToNodeMap(searchId, info.ObjInfo.Parent.Key, info.ObjInfo.obj_id);
        }

        /// <summary>
        /// Wraps the found object in an ItemInfo so the check lists can track it, passing on that
        /// new item's own Checked value.
        /// </summary>
        private void AddItemInEmulList(SearchItemInfo info, int searchId)
        {
            SearchItemFullInfo fullInfo = new SearchItemFullInfo();
            AsyncClient.DataTypes.Full.ItemInfo itemInfo = new AsyncClient.DataTypes.Full.ItemInfo();
            fullInfo.ItemInfo = itemInfo;
            fullInfo.ItemInfo.Description = info.ObjInfo;
            UpdateCheckLists(fullInfo.ItemInfo, fullInfo.ItemInfo.Checked, searchId);
        }

        /// <summary>
        /// Added means a field was appended. NotAdded means the text was empty and empty fields are
        /// not wanted. Error means the enum value has no query field name.
        /// </summary>
        private AsfResult AddSearchField(ref List<FindField> fieldList, SearchField field, bool addEmptyFields)
        {
            string fieldName = GetSearchFieldName(field);
            string fieldText = GetSearchFieldText(field);
            if (!string.IsNullOrEmpty(fieldName))
            {
                if (!string.IsNullOrEmpty(fieldText) || addEmptyFields)
                {
                    FindField newField = new FindField
                    {
                        FieldName = fieldName,
                        FindString = fieldText
                    };
                    fieldList.Add(newField);
                    return AsfResult.Added;
                }
                else
                {                   
                    return AsfResult.NotAdded;
                }
            }
            return AsfResult.Error;
        }

        /// <summary>
        /// Date fields come from GetSearchFieldText as dd.MM.yyyy and are rewritten in
        /// SearchFieldDateFormat. An empty date may still add an empty field when addEmptyFields is
        /// set, yet the result is NotAdded. Text that fails to parse is dropped with NotAdded.
        /// </summary>
        private AsfResult AddSearchDateField(ref List<FindField> fieldList, SearchField field, bool addEmptyFields)
        {
            string fieldName = GetSearchFieldName(field);
            string fieldText = GetSearchFieldText(field);
            if (string.IsNullOrEmpty(fieldName))
                return AsfResult.Error;
            if (string.IsNullOrEmpty(fieldText))
            {
                if (addEmptyFields)
                {
                    FindField newField = new FindField
                    {
                        FieldName = fieldName,
                        FindString = ""
                    };
                    fieldList.Add(newField);
                }

                return AsfResult.NotAdded;
            }
            DateTime parsedDate;
            if (DateTime.TryParseExact(fieldText, "dd.MM.yyyy", new DateTimeFormatInfo(),
                DateTimeStyles.None, out parsedDate))
            {
                FindField newField = new FindField
                {
                    FieldName = fieldName,
                    FindString = parsedDate.ToString(SearchFieldDateFormat)
                };
                fieldList.Add(newField);
                return AsfResult.Added;
            }
            return AsfResult.NotAdded;
        }

        /// <summary>
        /// Maps each UI field to the field name used in FindQuery; values without a mapping give an
        /// empty name, which callers treat as an error.
        /// </summary>
        public static string GetSearchFieldName(SearchField field)
        {
            switch (field)
            {
                case SearchField.HasWords:
                    return "HaveWords";
                case SearchField.DoesntHaveWords:
                    return "Exclude";
                case SearchField.From:
                    return "From";
                case SearchField.To:
                    return "To";
                case SearchField.Subject:
                    return "Subject";
                case SearchField.DateFrom:
                    return "DateFrom";
                case SearchField.DateTo:
                    return "DateTo";
                case SearchField.HasAttach:
                    return "HaveAtt";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reads the current text of the matching control. A lone "*" counts as no filter, an unset
        /// date (MinValue) gives an empty string, and the attachment box gives "1" when checked and
        /// an empty string otherwise.
        /// </summary>
        private string GetSearchFieldText(SearchField field)
        {
            switch (field)
            {
                case SearchField.HasWords:
                    // if this field contains "*" then just ignore it 
                    if (tHasWords.Text == "*")
                        return string.Empty;
                    else
                        return tHasWords.Text;
                case SearchField.DoesntHaveWords:
                    // if this field contains "*" then just ignore it 
                    if (tDoesntHave.Text == "*")
                        return string.Empty;
                    else
                        return tDoesntHave.Text;
                case SearchField.From:
                    // if this field contains "*" then just ignore it 
                    if (tFrom.Text == "*")
                        return string.Empty;
                    else
                        return tFrom.Text;
                case SearchField.To:
                    // if this field contains "*" then just ignore it 
                    if (tTo.Text == "*")
                        return string.Empty;
                    else
                        return tTo.Text;
                case SearchField.Subject:
                    // if this field contains "*" then just ignore it 
                    if (tSubject.Text == "*")
                        return string.Empty;
                    else
                        return tSubject.Text;
                case SearchField.DateFrom:
                    if (dtFrom.DateTimeValue != DateTime.MinValue)
                        return dtFrom.DateTimeValue.ToString("dd.MM.yyyy");
                    else
                        return string.Empty;
                case SearchField.DateTo:
                    if (dtTo.DateTimeValue != DateTime.MinValue)
                        return dtTo.DateTimeValue.ToString("dd.MM.yyyy");
                    else
                        return string.Empty;
                case SearchField.HasAttach:
                    if (cbHasAttach.Checked == true)
                        return "1";
                    else
                        return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the first field with this exact (case-sensitive) name, or an empty string when
        /// the query, the name or the field is missing.
        /// </summary>
        private string GetSearchFieldValue(FindQuery query, string fieldName)
        {
            if (query == null || string.IsNullOrEmpty(fieldName))
                return string.Empty;
            foreach (FindField field in query.FindFields)
            {
                if (String.Equals(field.FieldName, fieldName))
                    return field.FindString;
            }
            return string.Empty;
        }
    }
}
