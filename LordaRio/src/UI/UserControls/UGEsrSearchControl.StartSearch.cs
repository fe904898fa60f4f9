/*
 * Builds search queries from the quick-search string or the advanced fields, starts or reruns a
 * realtime search in a new or existing search tab, and handles the items the search finds. Each
 * search has a 1-based id, and its state sits at index id−1 in parallel lists: _searchQueryList,
 * _nodesItemsMap, _nodesCheckList, _searchPropsList and _searchItemMap. Found items go from
 * OnSearchItemFound to AddSearchItem, which sets each item's check from its parent node and from
 * per-parent check lists. UpdateCheckLists and OnNodeCheckChangedNotify keep those lists. Other UI
 * parts are reached only through mPublisher Notify and Request commands.
 */
using System;
using AsyncClient;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
namespace LordaRio.UI.UserControls
{
    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        /// <summary>
        /// Decides whether a scope covers the whole file. Null gives false, and an empty collection
        /// gives true. A parentless node with Id 1 gives true at once. Otherwise every node must be
        /// a direct child of a node with Id 1, and their count must equal root.TotalNodesCount.
        /// Example: three such children with a TotalNodesCount of 3 give true; with a
        /// TotalNodesCount of 4 they give false.
        /// </summary>
        public static bool IsEntireFileSelected(ICollection<UGTreeNode> nodes, UGTreeNode root)
        {
            if (nodes == null)
                return false;
            if (nodes.Count == 0)
                return true;
            var wasFileSelected = false;
            var allChildrenSelected = true;
            foreach (var node in nodes)
            {
                // Returns on the first such node, whatever the other nodes in the collection are.
                if (node.Parent == null && node.NodeInfo.Description.Id == 1)
                    return true;
                var p = node.Parent as UGTreeNode;
                if (p != null && p.NodeInfo.Description.Id == 1)
                    wasFileSelected = true;
                else
                    allChildrenSelected = false;
            }
            // Any node whose parent is missing or does not have Id 1 clears allChildrenSelected
            // and fails here.
            if (!wasFileSelected || !allChildrenSelected)
                return false;
            // The count comparison catches a selection that leaves out some children; without a
            // root, completeness can't be confirmed, so the result is false.
            if (root == null || nodes.Count != root.TotalNodesCount)
                return false;
            return true;
        }

        /// <summary>
        /// For each node that became fully checked or cleared, overwrites every recorded item check
        /// under that node's DataId in the current workspace. Items found later then inherit the
        /// state through GetItemCheckByParentNode. Partial changes are skipped because they carry
        /// no per-item state.
        /// </summary>
        private void OnNodeCheckChangedNotify(List<NodeCheckChangedEnum> nccEnumList)
        {
            foreach (var ncc in nccEnumList)
            {
                if (ncc.State == (int)CheckModes.Partially)
                    continue;

                // The lookup uses _currentWorkspaceId; a null result ends the whole batch, not
                // just this entry.
                var nodesCheckList = GetNodesCheckList(_currentWorkspaceId);

                if (nodesCheckList == null)
                    return;

                var parentId = new DataId
                {
                    Id = ncc.ObjId.NodeInfo.Description.Id,
                    SubId = ncc.ObjId.NodeInfo.Description.SubId,
                    RootId = ncc.ObjId.NodeInfo.Description.RootId
                };

                if (nodesCheckList.ContainsKey(parentId))
                {
                    var checkList = nodesCheckList[parentId];
                    // The keys are copied first so the dictionary is not changed while its own key
                    // collection is being enumerated.
                    foreach (var key in new List<ObjId>(checkList.Keys))
                    {
                        // Clear (0) becomes false and Checked (1) becomes true.
                        checkList[key] = Convert.ToBoolean(ncc.State);
                    }
                }
            }
        }

        private void RefreshSearch(object searchId)
        {
            // Search ids are 1-based, so only 1 through Count are accepted. Example: with three
            // queries, id 3 selects _searchQueryList[2], while 0, negatives and 4 are ignored. The
            // unboxing cast requires an int.
            var searchIndex = (int)searchId;
            if (searchIndex <= 0 || _searchQueryList.Count < searchIndex)
                return;
            Logger.Log(LogType.Info, "AcquireSearchSemaphore RefreshSearch " + searchIndex);
            // The semaphore is taken before the current query and workspace are switched and the
            // search is restarted.
            AcquireSearchSemaphore(searchIndex);
            _currentQuery = _searchQueryList[searchIndex - 1];
            _currentWorkspaceId = searchIndex;
            mPublisher.StartSearch();
        }

        /// <summary>
        /// Gathers the ObjIds stored under this node's key and then, depth first, those of all
        /// descendants. Nested calls are always recursive. On an exception, the error is logged and
        /// whatever was gathered so far is returned.
        /// </summary>
        private List<ObjId> GetNodeItemsList(UGTreeNode node, Dictionary<DataId, ObjIdMap> nodesItems, bool recursive = true)
        {
            var retList = new List<ObjId>();
            try
            {
                if (nodesItems.ContainsKey(node.NodeInfo.Description.Key))
                    retList.AddRange(nodesItems[node.NodeInfo.Description.Key]);
				if (recursive)
                    foreach (UGTreeNode child in node.Nodes)
                        retList.AddRange(GetNodeItemsList(child, nodesItems));
            }
            catch (Exception ex)
            {
                Log(LogType.FileError, "GetNodeItemsList: " + ex.Message + " " + ex.StackTrace);
            }
            return retList;
        }

        /// <summary>
        /// Same traversal as GetNodeItemsList, but it sums the counts. Example: a node with 2 items
        /// and one child with 3 gives 5 when recursive, and 2 when not.
        /// </summary>
        private int GetNodeItemsCount(UGTreeNode node, Dictionary<DataId, ObjIdMap> nodesItems, bool recursive = true)
        {
            int count = 0;
            try
            {
                if (nodesItems.ContainsKey(node.NodeInfo.Description.Key))
                    count += nodesItems[node.NodeInfo.Description.Key].Count;
                if (recursive)
                    foreach (UGTreeNode child in node.Nodes)
                        count += GetNodeItemsCount(child, nodesItems);
            }
            catch (Exception ex)
            {
                Log(LogType.FileError, "GetNodeItemsCount: " + ex.Message + " " + ex.StackTrace);
            }
            return count;
        }

        /// <summary>
        /// Errors from AddSearchItem are logged, not rethrown, and QsStop is returned in every
        /// case.
        /// </summary>
        public QueryState OnSearchItemFound(ItemInfo item, string toElement)
        {
            try
            {
                AddSearchItem(item);
            }
            catch (Exception ex)
            {
                Log(LogType.FileError, "OnSearchItemFound Error: " + ex.Message + " " + ex.StackTrace);
            }
            return QueryState.QsStop;
        }

        private void AddSearchItem(ItemInfo item)
        {
            // The lock keeps item handling in order, so the item map and notifications stay
            // consistent when items arrive from several threads.
            lock (_syncObjSort)
            {
                var searchId = _itemRequestManager.GetRequestWorkspace(item.Description.obj_id, true);
                // -1 from the request manager means no workspace claims this item, so the item is
                // dropped.
                if (searchId == -1)
                    return;
                item.SearchId = searchId;

                var loc = (string)mPublisher.Request(UGCommand.FindFullElementPath, item.Description.obj_id, "");
                // Builds the location column from the element's full path (Type 3, column mask
                // {1}) and inserts it at position 1, after the first data field.
                var fieldData = new Field { Digit = 0, Icon = 0, IsCheckable = false, Name = _locationColumnTitle, Text = loc, Type = 3 };
                fieldData.ColumnMask = new List<int> {1};
                Field elemField = fieldData;
                item.Data.Insert(1, elemField);

                var parentNode = (UGTreeNode)mPublisher.Request(UGCommand.GetItemParentNodeById, new NotifyArgs(searchId, item.Description), "");
                // Without a parent node, item.Checked keeps the value it arrived with.
                if (parentNode != null)
                {
                    var itemCheck = GetItemCheckByParentNode(item, parentNode, searchId);
                    // Any nonzero value converts to true. A Partially result (2), returned when
                    // the check list has no entry for the item, therefore also marks it checked.
                    item.Checked = Convert.ToBoolean(itemCheck);
                }
                mPublisher.Notify(UGCommand.GotSearchItem, new NotifyArgs(searchId, item));
            }
        }

        /// <summary>
        /// Takes the item's check from its parent's counts, then lets a per-item entry in the
        /// workspace check list override a partial state. Example: 5 of 5 gives Checked, 2 of 5
        /// gives Partially and the lookup, 0 of 5 gives Clear.
        /// </summary>
        private int GetItemCheckByParentNode(ItemInfo item, UGTreeNode parent, int workspaceId)
        {
            int itemCheck;
            // The > 0 conditions make an empty parent (0 of 0) count as Clear rather than Checked.
            if (parent.CheckedItemsCount == parent.TotalItemsCount && parent.CheckedItemsCount > 0 && parent.TotalItemsCount > 0)
                itemCheck = (int)CheckModes.Checked;
            else if (parent.CheckedItemsCount > 0)
                itemCheck = (int)CheckModes.Partially;
            else
                itemCheck = (int)CheckModes.Clear;

            if (itemCheck == (int)CheckModes.Partially)
            {
                var parentDescr = parent.NodeInfo;
                var nodesCheckList = GetNodesCheckList(workspaceId);
                // The key is built from the parent's Id, SubId and RootId, the same three fields
                // the other check-list methods use.
                var parentId = new DataId
                {
                    Id = parentDescr.Description.Id,
                    SubId = parentDescr.Description.SubId,
                    RootId = parentDescr.Description.RootId
                };
                if (nodesCheckList.ContainsKey(parentId))
                {
                    var checkList = nodesCheckList[parentId];
                    if (checkList.ContainsKey(item.Description.obj_id))
                        itemCheck = Convert.ToInt32(checkList[item.Description.obj_id]);
                }
            }
            return itemCheck;
        }

        /// <summary>
        /// Records one item's check under its parent's DataId, taken from obj_id.Parent, in the
        /// given search's check list. The parent's inner dictionary is created with the first item.
        /// GetItemCheckByParentNode reads these entries, and OnNodeCheckChangedNotify overwrites
        /// them in bulk.
        /// </summary>
        private void UpdateCheckLists(ItemInfo itemInfo, bool check, int searchId)
        {
            var objId = itemInfo.Description.obj_id;
            var parentId = new DataId
            {
                Id = itemInfo.Description.obj_id.Parent.Id,
                SubId = itemInfo.Description.obj_id.Parent.SubId,
                RootId = itemInfo.Description.obj_id.Parent.RootId
            };

            var nodesCheckList = GetNodesCheckList(searchId);
            if (nodesCheckList.ContainsKey(parentId))
            {
                if (nodesCheckList[parentId].ContainsKey(objId))
                    nodesCheckList[parentId][objId] = check;
                else
                    nodesCheckList[parentId].Add(objId, check);
            }
            else
            {
                var cl = new Dictionary<ObjId, bool>{{ objId, check }};
                nodesCheckList.Add(parentId, cl);
            }
        }

        private void bStartSearch_Click(object sender, EventArgs e)
        {
            Log(LogType.ForceNormal, "StartSearchClick");
            StartSearch(true);
        }

        /// <summary>
        /// Collapses every run of asterisks into one, then returns an empty string if all that
        /// remains is a lone asterisk, bare or in double quotes. Example: "a**b" becomes "a*b",
        /// "***" becomes "", and "\"**\"" becomes "". Null or empty input is returned unchanged.
        /// </summary>
        private string RemoveSingleAsterisk(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            var res = input;
            var re = new Regex(@"\*+");
            res = re.Replace(res, "*");
            if (string.Equals(res, "*", StringComparison.OrdinalIgnoreCase) || string.Equals(res, "\"*\"", StringComparison.OrdinalIgnoreCase))
                return "";
            return res;
        }
        
        /// <summary>
        /// Builds the query along one of three paths. A non-empty, valid QueryString becomes a
        /// single HaveWords field. An invalid QueryString becomes a single HaveWords field, quoted
        /// unless supressErrors is set. Otherwise the advanced fields are assembled, validated and
        /// flattened into one HaveWords string. Returns null only after showing a validation error,
        /// which can happen only when supressErrors is false. FindIn is always filled from
        /// _selectedNodes first.
        /// </summary>
        private FindQuery GetSearchQuery(bool supressErrors, bool addEmptyFields = false)
        {
            var query = new FindQuery();
            query.DateOrder = false;
            query.FindWholeWords = FindWholeWordsOnly;
            SetSelectedNodes(query);

            //only one Haves field
            if (!string.IsNullOrEmpty(QueryString) && IsValidQuery(QueryString))
            {
                query.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = QueryString });
                return query;
            }

            //supress parsing
            if (!IsValidQuery(QueryString))
            {
                // QueryString itself is overwritten with the asterisk-reduced text, so callers see
                // the changed value.
                QueryString = RemoveSingleAsterisk(QueryString);
                if (supressErrors)
                    query.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = string.Format("{0}", QueryString) });
                else
                    query.FindFields.Add(new FindField
                    {
                        FieldName = "HaveWords",
                        FindString = string.Format("\"{0}\"", QueryString)
                    });
                return query;
            }

            // Each advanced field is added in turn, with addEmptyFields passed along unchanged.
            AddSearchField(ref query.FindFields, SearchField.HasWords, addEmptyFields);
            AddSearchField(ref query.FindFields, SearchField.DoesntHaveWords, addEmptyFields);
            AddSearchField(ref query.FindFields, SearchField.From, addEmptyFields);
            AddSearchField(ref query.FindFields, SearchField.To, addEmptyFields);
            AddSearchField(ref query.FindFields, SearchField.Subject, addEmptyFields);
            AddSearchField(ref query.FindFields, SearchField.HasAttach, addEmptyFields);

            // A date that was not added counts as an error only if its box has text; an empty date
            // box passes.
            if (AddSearchDateField(ref query.FindFields, SearchField.DateFrom, addEmptyFields) != AsfResult.Added && !supressErrors)
            {
                if (!string.IsNullOrEmpty(GetSearchFieldText(SearchField.DateFrom)))
                {
                    ShowError(UGSearchControl.InvalidDateFormatText);
                    return null;
                }
            }

            if (AddSearchDateField(ref query.FindFields, SearchField.DateTo, addEmptyFields) != AsfResult.Added && !supressErrors)
            {
                if (!string.IsNullOrEmpty(GetSearchFieldText(SearchField.DateTo)))
                {
                    ShowError(UGSearchControl.InvalidDateFormatText);
                    return null;
                }
            }

            bool isMinDate = false, isMaxDate = false;
            // isMinDate means DateTo is empty and isMaxDate means DateFrom is empty. When exactly
            // one is empty, the missing bound is filled in: an empty DateTo gets DateTime.MaxValue
            // and an empty DateFrom gets DateTime.MinValue, both formatted with
            // SearchFieldDateFormat. Example: From set and To blank adds DateTo = MaxValue. When
            // both are blank, no bound is added.
            if (string.IsNullOrEmpty(GetSearchFieldText(SearchField.DateTo)))
                isMinDate = true;
            if (string.IsNullOrEmpty(GetSearchFieldText(SearchField.DateFrom)))
                isMaxDate = true;
            if (isMinDate != isMaxDate)
            {
                string fieldName;
                DateTime dateTime;
                if (isMinDate)
                {
                    fieldName = GetSearchFieldName(SearchField.DateTo);
                    dateTime = DateTime.MaxValue;
                }
                else
                {
                    fieldName = GetSearchFieldName(SearchField.DateFrom);
                    dateTime = DateTime.MinValue;
                }
                var findField = new FindField { FieldName = fieldName, FindString = dateTime.ToString(SearchFieldDateFormat) };
                query.FindFields.Add(findField);
            }

            if (!isMaxDate && !isMinDate)
            {
                // With both dates given, the range is checked on the picker values' date parts, so
                // the same day for both is allowed.
                if (dtTo.DateTimeValue.Date < dtFrom.DateTimeValue.Date && !supressErrors)
                {
                    ShowError(UGSearchControl.InvalidDateRange);
                    return null;
                }
            }

            if (CheckFieldsEquality(SearchField.HasWords, SearchField.DoesntHaveWords) && !supressErrors)
            {
                ShowError(UGSearchControl.HasWordsEqualsNotHasWords);
                return null;
            }

            // Flattens the structured query into a single string, collapses asterisks and quotes
            // the result if it is not a valid query. The structured form is saved with Clone
            // before the fields are cleared, and StartSearch later reloads it into the advanced
            // form. An empty string leaves the query with no fields, which StartSearch reports as
            // a search without parameters.
            var qStr = CreateStringFromQuery(query, true);
            qStr = RemoveSingleAsterisk(qStr);
            if (!IsValidQuery(qStr))
                qStr = string.Format("\"{0}\"", qStr);

            _lastUserExtendedSearchQuery = query.Clone() as FindQuery;

            query.FindFields.Clear();
            if (!string.IsNullOrEmpty(qStr))
                query.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = qStr });

            return query;
        }

        /// <summary>
        /// An empty selection leaves FindIn empty, and StartSearch answers that by opening the
        /// advanced search.
        /// </summary>
        private void SetSelectedNodes(FindQuery query)
        {
            foreach (var node in _selectedNodes)
            {
                query.FindIn.Add(node.NodeInfo.Description.obj_id);
            }
        }

        /// <summary>
        /// Lets the start button also stop a search. It returns true only when the active page's
        /// search is InProgress and a cancel was sent, and false when there is no active workspace,
        /// no properties or another status.
        /// </summary>
        private bool CancelCurrentSearch()
        {
            var activeWorkspace = (UGWorkspace)mPublisher.Request(UGCommand.GetActivePageWorkspace, null);
            if (activeWorkspace == null)
                return false;
            var searchProps = mPublisher.Request(UGCommand.GetSearchProperties, activeWorkspace.ControlOwned);
            if (searchProps == null || ((SearchProperties)searchProps).Status != SearchStatus.InProgress)
                return false;

            Log(LogType.ForceNormal, "CancelRealTimeSearch " + activeWorkspace.ControlOwned);
            mPublisher.Notify(UGCommand.CancelRealTimeSearch, activeWorkspace.ControlOwned);
            return true;
        }

        public override void CheckStartSearch()
        {
            if (bStartSearch.Enabled)
                StartSearch(true);
        }

        /// <summary>
        /// Returns at once when IsSqlDllInited is true, and stops instead of starting when
        /// CancelCurrentSearch succeeds. owner is the active page's ControlOwned: 0 opens a new
        /// search tab, and a nonzero value reruns the search in that tab with owner as its id. Both
        /// branches start the realtime search and a background worker, then set the status bar.
        /// </summary>
        public void StartSearch(bool fromExtendedSearchForm)
        {
            if (UGController.IsSqlDllInited)
                return;

            if (CancelCurrentSearch())
                return;

            var owner = (int)mPublisher.Request(UGCommand.GetActivePageControlOwned, null);
            _stopSearchFlag = false;
            var query = GetSearchQuery(false, false);
            // null means GetSearchQuery has already shown an error.
            if (query == null)
                return;
            if (!string.IsNullOrEmpty(QueryString))
            {
                // The advanced fields are cleared and the quick string is shown in the HasWords
                // box. _suppressOnFieldChanged is held true around the assignment so the
                // field-change handling skips it.
                ClearSearchFields(false);
                _suppressOnFieldChanged = true;
                tHasWords.Text = QueryString;
                _suppressOnFieldChanged = false;
            }

            if (query.FindIn.Count == 0)
            {
                ShowAdvancedSearch(new Point(-1,-1), new Size(-1, -1), true);
                mPublisher.Notify(UGCommand.SelectInitialTab, null, ControlOwned.Main.ToString());
                return;
            }

            if (query.FindFields.Count == 0)
            {
                mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageTypes.Warning, UGSearchControl.SearchWithoutParameters));
                mPublisher.Notify(UGCommand.LoadSearchFields, query);
                return;
            }


            // When the only field holds exactly that marker string, its search string is emptied
            // before the query is saved and run.
            if (query.FindFields.Count == 1 && query.FindFields[0].FindString.Equals("!@!@!"))
                query.FindFields[0].FindString = string.Empty;
            UGCommonSearchControl.PreventCloseOnLoseFocus = false;
            HideAdvancedSearch();
            Log(LogType.ForceNormal, "StartSearch");
            mPublisher.Notify(UGCommand.SaveCurrentPageQuery, query);
            // For a new search that matches an existing one, the matching tab is selected and
            // owner switches to it. If that tab is still running, nothing more happens; otherwise
            // the query is rerun there. The Request is made only when both earlier conditions
            // hold, because it selects a tab.
            if (HasSameSearch(query) && owner == 0
                && (bool)mPublisher.Request(UGCommand.SelectTabByFindQuery, query))
            {
                owner = (int)mPublisher.Request(UGCommand.GetActivePageControlOwned, null);
                var props = GetSearchProperties(owner);
                if (props != null && props.Status == SearchStatus.InProgress)
                    return;
            }
            mPublisher.Notify(UGCommand.DisableErrorMessages, null);

            SearchProperties sProps;
            if (owner == 0)
            {
                // Every per-search list gets one new entry, so index id−1 stays aligned. Example:
                // after two searches _searchIndex is 2, and the third search gets id 3, stored at
                // index 2.
                _searchIndex++;
                _currentWorkspaceId = _searchIndex;
                _searchQueryList.Add(query);
                _currentQuery = query;

                // A scope of just the node with Id 1 is emptied here, before realtimeTask copies
                // FindIn, so the task is created with an empty Id list.
                if (_currentQuery.FindIn.Count == 1 && _currentQuery.FindIn[0].Id == 1)
                    _currentQuery.FindIn.Clear();

                _nodesItemsMap.Add(new Dictionary<DataId, ObjIdMap>());
                _nodesCheckList.Add(new Dictionary<DataId, Dictionary<ObjId, bool>>());

                var realtimeTask = new IndexTask
                {
                    Id = new List<ObjId>(_currentQuery.FindIn),
                    IndexLevel = 1,
                    SearchId = _searchIndex
                };

                sProps = new SearchProperties(_searchIndex, query, realtimeTask, false, IsScopeUserDefined, _selectedNodes);
                _searchPropsList.Add(sProps);

                // "&" is escaped as "&amp;" in the caption. The message id is SearchInProgress
                // plus the search id, so each search owns its own progress message.
                var qCaption = GetSearchQueryCaption(query, _searchIndex, false).Replace("&", "&amp;");
                var msg = string.Format(Messages.SearchInProgressMsgMask, qCaption, _searchIndex);
                mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.SearchInProgress + _searchIndex, NotificationMessage.MessageTypes.Progress, msg, "", true, true));

                // _searchItemMap is not appended here; an existing entry at id−1 is only cleared.
                if (_searchItemMap.Count >= sProps.SearchId && _searchItemMap[sProps.SearchId - 1] != null)
                    _searchItemMap[sProps.SearchId - 1].Clear();

                // PreventCloseOnLoseFocus stays true while the tab is added and selected, and is
                // reset afterwards.
                UGCommonSearchControl.PreventCloseOnLoseFocus = true;
                var ws = (UGWorkspace)mPublisher.Request(UGCommand.AddSearchTab, new NotifyArgs(_searchIndex, query));
                if (ws != null)
                {
                    // When the saved structured query is empty, the workspace keeps its existing
                    // query or takes this one. Its HaveWords fields get QueryString and the other
                    // fields are blanked, changing that object in place. Otherwise the saved query
                    // is stored as it is.
                    if (_lastUserExtendedSearchQuery != null && _lastUserExtendedSearchQuery.IsEmptyQuery)
                    {
                        if (ws.LastUserSearchQuery == null)
                            ws.LastUserSearchQuery = _lastUserExtendedSearchQuery;
                        foreach (var ff in ws.LastUserSearchQuery.FindFields)
                            ff.FindString = ff.FieldName == "HaveWords" ? QueryString : "";
                    }
                    else
                        ws.LastUserSearchQuery = _lastUserExtendedSearchQuery;
                    ws.LastUserSearchQueryString = QueryString;
                }
                mPublisher.Notify(UGCommand.SelectTab, _searchIndex);
                UGCommonSearchControl.PreventCloseOnLoseFocus = false;
                mPublisher.SetImageList(_searchIndex);

                var rootNode = (UGTreeNode)mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString());
                if (rootNode != null)
                {
                    // The search root copies the Main tree root's NodeInfo, is marked as a search
                    // node, and carries the selected nodes and the scope flag for its preview.
                    var resultNode = new UGTreeNode(qCaption, new NodeInfo(rootNode.NodeInfo)) { NodeInfo = { SearchNode = true, Name = GetSearchTabCaption(_searchIndex, query).TrimEnd(' ') } };

                    resultNode.SearchNodes.AddRange(_selectedNodes);
                    resultNode.IsSearchScopeUserDefined = IsScopeUserDefined;
                    resultNode.NodeInfo.PreviewText = GetSearchRootPreview(false, _selectedNodes);
                    mPublisher.Notify(UGCommand.AddSearchRoot, new NotifyArgs(_searchIndex, resultNode));
                }

                if (fromExtendedSearchForm)
                {
                    // From the extended form, the advanced fields are reloaded with the structured
                    // query. The stored string is replaced by CreateStringFromQuery of the
                    // flattened query, overriding the value set above.
                    mPublisher.Notify(UGCommand.LoadSearchFields, _lastUserExtendedSearchQuery);
                    if (ws != null)
                        ws.LastUserSearchQueryString = CreateStringFromQuery(query, false);
                }

                mPublisher.StartRealtimeSearch(realtimeTask);
                // The worker gets the search id as an object; IsBackground keeps it from holding
                // the process open at exit.
                var t = new Thread(ThreadProcRtSearch) { Name = string.Format("ThreadProcRtSearch_{0}", _searchIndex), IsBackground = true };
                t.Start(_searchIndex);
            }
            else
            {
                // A rerun reuses id owner. Its entries at owner−1 are replaced or cleared in
                // place, which requires owner to be within the lists' range.
                _currentWorkspaceId = owner;
                _searchQueryList[owner - 1] = query;
                _currentQuery = query;
                _nodesItemsMap[owner - 1].Clear();
                _nodesCheckList[owner - 1].Clear();

                var ws = (UGWorkspace)mPublisher.Request(UGCommand.GetWorkspace, _currentWorkspaceId);
                if (ws != null)
                {
                    if (_lastUserExtendedSearchQuery != null && _lastUserExtendedSearchQuery.IsEmptyQuery)
                    {
                        if (ws.LastUserSearchQuery == null)
                            ws.LastUserSearchQuery = _lastUserExtendedSearchQuery;
                        foreach (var ff in ws.LastUserSearchQuery.FindFields)
                            ff.FindString = ff.FieldName == "HaveWords" ? QueryString : "";
                    }
                    else
                        ws.LastUserSearchQuery = _lastUserExtendedSearchQuery;
                    ws.LastUserSearchQueryString = QueryString;
                }

                var realtimeTask = new IndexTask
                                       {
                                           Id = new List<ObjId>(_currentQuery.FindIn),
                                           IndexLevel = 1,
                                           SearchId = owner
                                       };

                // The scope is cleared after realtimeTask has copied FindIn, so the task keeps the
                // single ObjId while the stored query has none.
                if (_currentQuery.FindIn.Count == 1 && _currentQuery.FindIn[0].Id == 1)
                    _currentQuery.FindIn.Clear();


                sProps = new SearchProperties(owner, query, realtimeTask, false, IsScopeUserDefined, _selectedNodes);
                _searchPropsList[owner - 1] = sProps;
                // The previous run's stopped message for this id is hidden before the new progress
                // message is added.
                mPublisher.Notify(UGCommand.DisableMessage, NotificationMessage.MessageId.SearchStopped+owner);
                var qCaption = GetSearchQueryCaption(query, owner, false).Replace("&", "&amp;");
                var msg = string.Format(Messages.SearchInProgressMsgMask, qCaption, owner);
                mPublisher.Notify(UGCommand.AddMessage, new NotificationMessage(NotificationMessage.MessageId.SearchInProgress + owner, NotificationMessage.MessageTypes.Progress, msg, "", true, true));
                mPublisher.Notify(UGCommand.EditSearchTab, new NotifyArgs(owner, query));

                // The owner's tree control is cleared before the new search root is added.
                mPublisher.Notify(UGCommand.ClearCtrl, "UGTreeControl", owner.ToString());
                var rootNode = (UGTreeNode)mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString());
                if (rootNode != null)
                {
                    var resultNode = new UGTreeNode(qCaption, new NodeInfo(rootNode.NodeInfo)) {NodeInfo = {SearchNode = true, Name = GetSearchTabCaption(_searchIndex, query).TrimEnd(' ')}};
                    resultNode.SearchNodes.AddRange(_selectedNodes);
                    resultNode.IsSearchScopeUserDefined = IsScopeUserDefined;
                    resultNode.NodeInfo.PreviewText = GetSearchRootPreview(false, _selectedNodes);
                    mPublisher.Notify(UGCommand.AddSearchRoot, new NotifyArgs(owner, resultNode));
                }

                if (_searchItemMap.Count >= sProps.SearchId && _searchItemMap[sProps.SearchId - 1] != null)
                    _searchItemMap[sProps.SearchId - 1].Clear();

                if (fromExtendedSearchForm)
                {
                    mPublisher.Notify(UGCommand.LoadSearchFields, _lastUserExtendedSearchQuery);
                    if (ws != null)
                        ws.LastUserSearchQueryString = CreateStringFromQuery(query, false);
                }

                Log(LogType.ForceNormal, string.Format("StartRealtimeSearch...searchId={0}; IndexLevel={1}", realtimeTask.SearchId, realtimeTask.IndexLevel));
                mPublisher.StartRealtimeSearch(realtimeTask);
                var t = new Thread(ThreadProcRtSearch) { Name = string.Format("ThreadProcRtSearch_{0}", _searchIndex), IsBackground = true };
                t.Start(owner);
            }
            // The status text comes from sProps, with IsEdbDllInited choosing database or file
            // wording. Afterwards the first open form is activated.
            var statusInfo = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, -5, -5, GetSearchStatusText(sProps, UGController.IsEdbDllInited), false, sProps.SearchId);

            mPublisher.SetStatus(statusInfo);
            Application.OpenForms[0].Activate();
        }

        /// <summary>
        /// Returns an empty string for null props. While a search is in progress, the text
        /// describes its scope: user-defined, the entire file or database, one node's path, or the
        /// first path plus a count of the others. When it is finished, the text gives the match
        /// count or a no-match message.
        /// </summary>
        private string GetSearchStatusText(SearchProperties props, bool isDatabase)
        {
            if (props == null)
                return string.Empty;

            if (props.Status == SearchStatus.InProgress)
            {
                if (props.IsScopeUserDefined)
                    return string.Format("{0} {1}...", UGSearchControl.SearchingText, UGComboBox.UserDefinedLocationsText);

                var rootNode = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString()) as UGTreeNode;
                if (IsEntireFileSelected(props.SearchInNodes, rootNode))
                {
                    var selection = isDatabase ? UGComboBox.SearchCueEntireDb : UGComboBox.SearchCueEntireFile;
                    return string.Format("{0} {1}...", UGSearchControl.SearchingText, selection);
                }

                // An empty SearchInNodes has already returned through IsEntireFileSelected, so
                // indexing [0] here always has at least one node.
                if (props.SearchInNodes.Count == 1)
                    return string.Format("{0} {1}...", UGSearchControl.SearchingText, props.SearchInNodes[0].FullPathNoRoot);

                // Example: three scope nodes show the first node's path and the number 2.
                return string.Format(UGSearchControl.SearchStatusScopeMask, props.SearchInNodes[0].FullPathNoRoot, props.SearchInNodes.Count - 1);
            }

            if (props.TotalFound == 0)
                return UGSearchControl.SearchCompleteNoMatchStatusText;

            // The total is formatted with N0 in the current culture, for example 12345 as "12,345"
            // in en-US.
            return string.Format(UGSearchControl.SearchCompleteStatusMask, props.TotalFound.ToString("N0", CultureInfo.CurrentCulture));
        }
    }

    /// <summary>
    /// Check state of a tree node or item, as the tree's state image index: 0 clear, 1 checked,
    /// 2 partially checked.
    /// </summary>
    public enum CheckModes
    {
        Clear,
        Checked,
        Partially
    }
}
