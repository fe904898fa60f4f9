/*
 * Handles the parts of the search control that deal with queries and messages. It turns a
 * FindQuery into text in several forms: a multi-line preview, a raw query string in search syntax,
 * and a tab caption. It also answers typed requests from the publisher about running searches,
 * clears the form fields and keeps the Clear All button in step with them. Query strings make a
 * round trip: GetRawQueryString builds the syntax, CreateQueryFromString parses it back, and the
 * result is rebuilt and escaped. Notification messages live in _messages. AddMessage and
 * RemoveMessage only change that list, while ClearMessages and DrawMessages rebuild the label rows
 * in messagesLayoutPanel and resize the form to fit.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LordaRio.Resources;
using LordaRio.ServiceClasses;
using LordaRio.UI.Common;
using LordaRio.UI.Controls;
using AsyncClient.DataTypes.Full;
using TinyPG.Glike;

#endregion

namespace LordaRio.UI.UserControls
{
    public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        /// <summary>
        /// Error text goes through the publisher as an AddMessage notification instead of straight
        /// into _messages, so it reaches whichever handler the publisher routes it to.
        /// </summary>
        private void ShowError(string message)
        {
            mPublisher.Notify(UGCommand.AddMessage,
                new NotificationMessage(NotificationMessage.MessageTypes.Error, message, ""), "");
        }

        /// <summary>
        /// Only raises _stopSearchFlag. The button caption is reset here just when no search is
        /// running; otherwise it is left unchanged.
        /// </summary>
        private void StopSearch()
        {
            _stopSearchFlag = true;
            if (!_isSearching)
            {
                bStartSearch.Text = UGSearchControl.BStartSearchText;
            }
        }

        /// <summary>
        /// The semaphore release is wrapped so that a failure is logged and the rest still runs.
        /// _searchThread is cleared in every case, but the start button is re-enabled only when
        /// _isSearching is false.
        /// </summary>
        private void OnSearchFinish(int searchId)
        {
            try 
            {
                Logger.Log(LogType.FileAndConsole, "ReleaseSearchSemaphore OnSearchFinish " + searchId);
                ReleaseSearchSemaphore(searchId);
            }
            catch(Exception ex)
            {
                Log(LogType.FileAndConsole, "OnSearchFinish ReleaseSemaphore Error: " + ex.Message + " " + ex.StackTrace);
            }

            if (!_isSearching)
            {
                bStartSearch.Enabled = true;
            }
            _searchThread = null;
        }

        private void bSearchIn_Click(object sender, EventArgs e)
        {
            try
            {
                // The flag is set before the tree dialog is requested, so it is already up when
                // focus moves to the dialog.
                UGCommonSearchControl.PreventCloseOnLoseFocus = true;
                Log(LogType.FileOnly, "bSearchIn Click");
                mPublisher.Notify(UGCommand.ShowTreeDialog, null, ControlOwned.Main.ToString());
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "bSearchIn_Click Error: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds one line per non-empty field, each prefixed by its form label with the '&amp;'
        /// mnemonic markers removed. A complex HaveWords text is shown verbatim, and all other
        /// fields are ignored. If HaveWords parses into more than one find field, the preview is
        /// built from that parsed query instead of the original one.
        /// </summary>
        private string CreatePreviewStringFromQuery(FindQuery query)
        {
            var stringForPreview = "";

            // query string can be transformed to simple query and than here we count FindFields from the simple query
            
            //  Have words
            var haveWords = GetSearchFieldValue(query, "HaveWords");
            if (!string.IsNullOrEmpty(haveWords))
            {
                if (IsComplexQuery(haveWords))
                {
                    stringForPreview += string.Format("{0}\n", haveWords);
                    return stringForPreview;
                }
                else
                {
                    var fq = CreateQueryFromString(haveWords);
                    if (fq.FindFields.Count > 1)
                    {
                        return CreatePreviewStringFromQuery(fq);
                    }
                }
                
                stringForPreview += string.Format("{0}\n", haveWords);
            }

            //  Doesn't have
            var excludeWords = GetSearchFieldValue(query, "Exclude");
            if (!string.IsNullOrEmpty(excludeWords))
            {
                // Stripping '&' turns a label such as "&From:" into "From:", so the access-key
                // marker does not show in the preview.
                stringForPreview += string.Format("{0} {1}\n", lDoesntHave.Text.Replace("&", ""), excludeWords);
            }

            //  From
            var fromWords = GetSearchFieldValue(query, "From");
            if (!string.IsNullOrEmpty(fromWords))
            {
                stringForPreview += string.Format("{0} {1}\n", lFrom.Text.Replace("&", ""), fromWords);
            }
            //  To
            var toWords = GetSearchFieldValue(query, "To");
            if (!string.IsNullOrEmpty(toWords))
            {
                stringForPreview += string.Format("{0} {1}\n", lTo.Text.Replace("&", ""), toWords);
            }
            //  Subject
            var subjectWords = GetSearchFieldValue(query, "Subject");
            if (!string.IsNullOrEmpty(subjectWords))
            {
                stringForPreview += string.Format("{0} {1}\n", lSubject.Text.Replace("&", ""), subjectWords);
            }
            //  Date From/To
            var dateFrom = GetSearchFieldValue(query, "DateFrom");
            var dateTo = GetSearchFieldValue(query, "DateTo");
            // A date line appears only when both ends are set. A DateFrom equal to
            // DateTime.MinValue gives "before <DateTo>". A DateTo whose date equals
            // DateTime.MaxValue's date gives "after <DateFrom>". Anything else gives "<DateFrom> -
            // <DateTo>", all as short dates.
            if (!string.IsNullOrEmpty(dateFrom) && !string.IsNullOrEmpty(dateTo))
            {
                var dtBefore = DateTime.ParseExact(dateFrom, SearchFieldDateFormat, CultureInfo.CurrentCulture);
                if (dtBefore == DateTime.MinValue)
                {
                    stringForPreview += string.Format("{0} {1} ", lDateRange.Text.Replace("&", ""), UGSearchControl.SearchDateBeforeText);
                    dtBefore = DateTime.ParseExact(dateTo, SearchFieldDateFormat, CultureInfo.CurrentCulture);
                    stringForPreview += string.Format("{0}\n", dtBefore.ToShortDateString());
                }
                else
                {
                    var dtAfter = DateTime.ParseExact(dateTo, SearchFieldDateFormat, CultureInfo.CurrentCulture);
                    if (dtAfter.Date == DateTime.MaxValue.Date)
                    {
                        stringForPreview += string.Format("{0} {1} ", lDateRange.Text.Replace("&", ""), UGSearchControl.SearchDateAfterText);
                        stringForPreview += string.Format("{0}\n", dtBefore.ToShortDateString());                        
                    }
                    else
                    {
                        stringForPreview += string.Format("{0} {1} - ", lDateRange.Text.Replace("&", ""), dtBefore.ToShortDateString());
                        stringForPreview += string.Format("{0}\n", dtAfter.ToShortDateString());
                    }
                }
            }
            //  Has attachment
            var hasAttach = GetSearchFieldValue(query, "HaveAtt");
            if (!string.IsNullOrEmpty(hasAttach))
            {
                // The attachment flag is shown as the checkbox label alone, with no value after
                // it.
                stringForPreview += string.Format("{0} {1}\n", cbHasAttach.Text.Replace("&", ""), "");
            }

            return stringForPreview;
        }

        /// <summary>
        /// Keeps the search scope (clearScope is false), then moves focus to the Search In button.
        /// </summary>
        private void bClearAll_Click(object sender, EventArgs e)
        {
            ClearSearchFields(false);
            bSearchIn.Select();
        }

        /// <summary>
        /// _suppressOnFieldChanged stays true while the fields are emptied, so each text or date
        /// change made here is not handled as a user edit. The finally block lowers it again even
        /// if a step throws. With clearScope the scope text is reset to the entire database and
        /// other subscribers are told to clear as well.
        /// </summary>
        public void ClearSearchFields(bool clearScope)
        {
            try
            {
                _suppressOnFieldChanged = true;
                Log(LogType.FileOnly, "ClearSearchFields");
                tHasWords.Text = string.Empty;
                tDoesntHave.Text = string.Empty;
                tFrom.Text = string.Empty;
                tTo.Text = string.Empty;
                tSubject.Text = string.Empty;
                cbHasAttach.Checked = false;
                dtFrom.DateTimeValue = DateTime.MinValue;
                dtTo.DateTimeValue = DateTime.MinValue;
                if (clearScope)
                {
                    tSearchIn.Text = UGSearchControl.EntireDbText;
                    mPublisher.Notify(UGCommand.ClearSearchFields, null, "");
                }
                // Runs after every field is empty, so Clear All is normally disabled afterwards
                // unless nodes are still selected.
                CheckClearAllState();
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "ClearSearchFields Error: " + ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                _suppressOnFieldChanged = false;
            }
        }

        /// <summary>
        /// Clear All is disabled when the active page's search has reached
        /// SearchAndRestoreFinished. It is also disabled when no node is selected and every text,
        /// checkbox and date field holds its empty value (empty string, unchecked,
        /// DateTime.MinValue). Otherwise it is enabled.
        /// </summary>
        private void CheckClearAllState()
        {
            try
            {
                var activePageControlOwned = (int)mPublisher.Request(UGCommand.GetActivePageControlOwned, null, string.Empty);
                var sp = GetSearchProperties(activePageControlOwned);
                if (sp != null && sp.Status == SearchStatus.SearchAndRestoreFinished)
                {
                    bClearAll.Enabled = false;
                }
                else
                {
                    if (_selectedNodes.Count == 0 && tHasWords.Text == string.Empty
                        && tDoesntHave.Text == string.Empty && tFrom.Text == string.Empty && tTo.Text == string.Empty
                        && tSubject.Text == string.Empty && !cbHasAttach.Checked && dtFrom.DateTimeValue == DateTime.MinValue
                        && dtTo.DateTimeValue == DateTime.MinValue)
                    {
                        bClearAll.Enabled = false;
                    }
                    else
                    {
                        bClearAll.Enabled = true;
                    }                    
                }
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "CheckClearAllState Error: " + ex.Message + " " + ex.StackTrace);
            }

        }

        private void RedrawButtons()
        {
            // Without visual styles the buttons get an explicit ButtonFace colour. With visual
            // styles they go back to the themed background.
            if (!Application.RenderWithVisualStyles)
            {
                bStartSearch.BackColor = bSearchIn.BackColor = bClearAll.BackColor = SystemColors.ButtonFace;
            }
            else
                bStartSearch.UseVisualStyleBackColor = bSearchIn.UseVisualStyleBackColor = bClearAll.UseVisualStyleBackColor = true;
        }

        protected override void WndProc(ref Message m)
        {
            try
            {
                // RedrawButtons runs before the message is passed to the base, so the new button
                // colours are set before the base handles the theme message.
                if (m.Msg == 0x031A) //theme change
                {
                    RedrawButtons();
                }
                base.WndProc(ref m);
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "UGEsrSearch WndProc call Exception: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Each case casts obj to the type it expects. A wrong type or null unboxing throws, and
        /// the catch below logs the error and returns null. For the search-specific cases,
        /// toElement carries a 1-based search id as a string.
        /// </summary>
        public object Query(UGCommand command, object obj, string toElement = "")
        {
            try
            {
                switch (command)
                {
                    case UGCommand.GetWaitingItemPos:
                        var objId = (ObjId)obj;
                        // A linear scan that matches on both Id and SubId. It returns the first
                        // matching index, or -1 when no waiting item matches.
                        for (var i = 0; i < _waitingItems.Count; i++)
                        {
                            if (_waitingItems[i].ItemInfo.Description.Id == objId.Id && _waitingItems[i].ItemInfo.Description.SubId == objId.SubId)
                                return i;
                        }
                        return -1;
                    case UGCommand.GetWaitingItem:
                        {
                            var index = (int) obj;
                            // An out-of-range index returns null instead of throwing.
                            if (index >= 0 && index < _waitingItems.Count)
                                return _waitingItems[index].ItemInfo;
                            return null;
                        }                        
                    case UGCommand.GetSearchNodesCheckList:
                        {
                            // TryParse leaves 0 on failure, so a missing or non-numeric id falls
                            // into the null result just as 0 does.
                            int.TryParse(toElement, out var parsedIntSearchId);
                            if (parsedIntSearchId > 0)
                            {
                                return GetNodesCheckList(parsedIntSearchId);
                            }
                            return null;
                        }                        
                    case UGCommand.GetSearchItemsCountForNode:
                        {
                            var uiNode = (UGTreeNode) obj;
                            if (uiNode != null)
                            {
                                // toElement is the search id. Parsing fails to 0 for a search run
                                // with an incorrect query, and that case reports 0 items.
                                // Otherwise the map is 0-based: "2" reads _nodesItemsMap[1].
                                int.TryParse(toElement, out var index);

                                // search with incorrect query
                                if (index == 0)
                                {
                                    return 0;
                                }

                                var itemsCount = _nodesItemsMap[index-1];

                                return GetNodeItemsCount(uiNode, itemsCount, true);
                            }
                            // A null node breaks out of the switch and reaches the final return
                            // null.
                            break;
                        }
                    case UGCommand.GetSearchItemsIdsList:
                        {
                            var uiNode = (UGTreeNode) obj;
                            // Convert.ToInt32 throws on non-numeric text, and the catch turns that
                            // into a null result.
                            var tmp = _nodesItemsMap[Convert.ToInt32(toElement)-1];

                            // The false argument lists items of this node only; the recursive
                            // variant below passes true.
                            return GetNodeItemsList(uiNode, tmp, false);
                        }
                    case UGCommand.GetRecursiveSearchItemsIdsList:
                        {
                            var uiNode = (UGTreeNode) obj;
                            var tmp = _nodesItemsMap[Convert.ToInt32(toElement) - 1];

                            return GetNodeItemsList(uiNode, tmp, true);
                        }
                    case UGCommand.GetSearchItemById:
                        {
                            var appId = (int) obj;
                            int.TryParse(toElement, out var parsedIntSearchId);
                            // Checks that the map exists, that the id is positive, that id-1 is
                            // within the map, and that the item id is present. Only then is the
                            // lookup indexed, so every miss returns null.
                            if (_searchItemMap != null && parsedIntSearchId > 0 
                                                       && _searchItemMap.Count >= parsedIntSearchId 
                                                       && _searchItemMap[parsedIntSearchId - 1].Contains(appId))
                            {
                                return _searchItemMap[parsedIntSearchId - 1][appId];
                            }
                            return null;
                        }
                    case UGCommand.GetSearchProperties:
                        {
                            var controlOwned = (int) obj;
                            return GetSearchProperties(controlOwned);
                        }                        
                    case UGCommand.GetActiveSearchField:
                        if (tHasWords.Focused)
                            return SearchField.HasWords;
                        return null;
                    case UGCommand.GetAdditionalMailboxesState:
                        return cbAdditionalMailboxes.Checked;
                    case UGCommand.GetAdditionalMailboxes:
                        // Returns a new list each time, so a caller adding or removing entries
                        // does not change _additionalMailboxes.
                        return new List<UGTreeNode>(_additionalMailboxes);
                    case UGCommand.GetPreventCloseSearchFlag:
                        return PreventCloseOnLoseFocus;
                    case UGCommand.CreateSearchQueryForDll:
                        var searchQuery = (FindQuery) obj;
                        if (searchQuery != null)
                        {
                            // Converts using the publisher's time zone. A null query is returned
                            // unchanged as null.
                            return CreateQueryForDll(searchQuery, mPublisher.TimeZone);
                        }
                        return obj;
                    default:
                        return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                Log(LogType.FileAndConsole, "Query Error: " + command.ToString() + " " + ex.Message + " " + ex.StackTrace);
                return null;
            }

        }

        /// <summary>
        /// Only the HasWords field can be set this way; any other field value is ignored.
        /// </summary>
        public void SetSearchFieldText(SearchField searchField, string text)
        {
            if (searchField == SearchField.HasWords)
            {
                tHasWords.Text = text;
            }
        }

       

        /// <summary>
        /// Builds the text shown when a search finds nothing: a heading, the scope, the query
        /// preview and a no-match line. It is HTML with the preview background colour, except on a
        /// Server Core OS where it is plain text with blank lines between the parts.
        /// </summary>
        private string GetEmptyBody(SearchProperties searchProperties)
        {
            var search = CreatePreviewStringFromQuery(searchProperties.Query); 
            var body = string.Empty;
            var yourSearch = ProductManager.ReadResource("App/Strings/SearchStrings/Messages/YourSearch");
            var didNotMatchItems = ProductManager.ReadResource("App/Strings/SearchStrings/Messages/DidNotMatchItems");
            var rootNode = mPublisher.Request(UGCommand.GetRootNode, null, ControlOwned.Main.ToString()) as UGTreeNode;
            var scopeAsString = string.Format("{0}: {1}", ProductManager.ReadResource("App/Strings/SearchStrings/SearchScopePrefix"),
                GetSelectedNodesNames(searchProperties.SearchInNodes, false, UGController.IsEdbDllInited, rootNode).Replace("&", "&amp;"));

            if (!CommonUtils.CheckServerCoreOs())
            {
                // Newlines become <br> before '&' is escaped; because <br> has no '&', the
                // inserted tags are left intact.
                var searchHtml = search.Replace("\n", "<br>").Replace("&", "&amp;");
                var hex = Utils.GetHexColor(Colors.PreviewBackColor);
                body = string.Format("<html><head>{0}</head>" +
                           "<body bgcolor=\"{1}\"><font face=\"Arial\"><p><p>{2}</p>" +
                           "<p>{3}</p><p>{4}</p><p>{5}</p></font></body></html>",
                           Resources.Common.NodePreviewStyle, hex, yourSearch, scopeAsString, searchHtml, didNotMatchItems);
            }
            else
            {
                var searchHtml = search;
                body = string.Format("{0}\n\n{1}\n\n{2}\n{3}", yourSearch, scopeAsString, searchHtml, didNotMatchItems);
            }
            return body;            
        }

        /// <summary>
        /// A foundCount of -1 means the search is queued. Otherwise the count is formatted with
        /// group separators in the current culture: id 3 and 1234 under en-US give "&lt;Search&gt;
        /// 3 (1,234)" followed by four spaces. A non-empty HaveWords field replaces the id with its
        /// user-readable query. '&amp;' is doubled so WinForms shows it literally instead of as a
        /// mnemonic, and tabs become spaces. With several HaveWords fields the last one wins.
        /// </summary>
        public static string GetSearchTabCaption(int searchId, FindQuery query, int foundCount)
        {
            var sFoundCount = foundCount == -1 ? string.Empty : string.Format("({0})", foundCount.ToString("N0", CultureInfo.CurrentCulture));
            var searchTabCaption = string.Format("{0} {1} {2}    ", Resources.UGSearchControl.Search, searchId, sFoundCount);
            var queryString = string.Empty;
            if (query != null)
            {
                foreach (var fsi in query.FindFields)
                {
                    if (fsi.FieldName == "HaveWords" && !string.IsNullOrEmpty(fsi.FindString))
                    {
                        var queryUserString = QueryToUserString(fsi.FindString);
                        searchTabCaption = string.Format("{0}: {1} {2}", Resources.UGSearchControl.Search,
                            queryUserString.Replace("&", "&&").Replace("\t", " "), sFoundCount);
                        queryString = fsi.FindString;
                    }
                }
            }
            // For a queued search the queue text replaces the caption, followed by the query when
            // there is one.
            if (foundCount == -1)
            {
                if (!string.IsNullOrEmpty(queryString))
                {
                    var queryUserString = QueryToUserString(queryString);
                    searchTabCaption = string.Format("{0}: {1}", Resources.UGSearchControl.SearchInQueueText,
                        queryUserString.Replace("&", "&&").Replace("\t", " "));
                }
                else
                    searchTabCaption = Resources.UGSearchControl.SearchInQueueText;
            }
            // At a 1.25 scale factor or below 96 DPI, two leading spaces are added to the caption.
            if (Program.ScaleFactor == 1.25 || Program.DpiX < 96)
                searchTabCaption = "  " + searchTabCaption;
            return searchTabCaption;
        }

        /// <summary>
        /// With no count, the caption is always the queued form.
        /// </summary>
        public static string GetSearchTabCaption(int searchId, FindQuery query)
        {
            return GetSearchTabCaption(searchId, query, -1);
        }

        private void SetActiveField(SearchField field)
        {
            if (field == SearchField.HasWords)
            {
                tHasWords.Select();
            }
        }

        /// <summary>
        /// Strips exactly one outer pair, and only when the text both starts with "(" and ends with
        /// ")": "(abc)" becomes "abc", "((a))" becomes "(a)", and "(a" is left as is.
        /// </summary>
        private string RemoveBraces(string targetString)
        {
            var result = targetString;

            if (result.StartsWith("(") && result.EndsWith(")"))
            {
                result = result.Substring(1);
                result = result.Substring(0, result.Length - 1);
            }

            return result;
        }

        

        public string CreateStringFromQuery(FindQuery query, bool searchWithIncorrectQuery = true)
        {
            if (query == null)
            {
                return string.Empty;
            }
            var rawQuery = GetRawQueryString(query);
            var q = CreateQueryFromString(rawQuery, searchWithIncorrectQuery);
            rawQuery = GetRawQueryString(q);

            // replace multiple * as '*'
            var regex = new Regex(@"\*+");
            rawQuery = regex.Replace(rawQuery, "*");

            // The backslash comes first in this list, so the backslashes added for later
            // characters are not escaped a second time.
            var specialCharacters = new[] { "\\", "&", "|", "!", "(", ")", "{", "}", "[", "]", "^", "~", ":", "+", "-", "*", "?" };

            
            var regexV = new Regex(@"(?:(?:https?|ftp|file):\/\/|www\.|ftp\.)(?:\([-A-Z0-9+&@#\/%=~_|$?!:;,.]*\)|[-A-Z0-9+&@#\/%=~_|$?!:;,.])*(?:\([-A-Z0-9+&@#\/%=~_|$?!:;,.]*\)|[A-Z0-9+&@#\/%=~_|$])", RegexOptions.IgnoreCase);
            var rawQueryMatches = regexV.Matches(rawQuery);
            foreach (Match m in rawQueryMatches)
            {
                var original = m.Groups[0].Value;
                var newValue = original;
                foreach (var c in specialCharacters)
                {
                    newValue = newValue.Replace(c, "\\" + c);
                }
                rawQuery = rawQuery.Replace(m.Groups[0].Value, newValue);
            }

            return rawQuery;
        }

        /// <summary>
        /// Joins the fields, space-separated and in FindFields order, into query syntax. HaveWords
        /// is appended as typed. Exclude, From, To and Subject have one outer brace pair removed
        /// and spaces trimmed, then are re-wrapped: From "(bob)" with Exclude "spam" gives
        /// "from:(bob) -(spam)". The single trailing space is trimmed at the end.
        /// </summary>
        private string GetRawQueryString(FindQuery query)
        {
            if (query == null)
            {
                return string.Empty;
            }
            var result = "";
            foreach (var fsi in query.FindFields)
            {
                if (!string.IsNullOrEmpty(fsi.FindString))
                {
                    var findString = RemoveBraces(fsi.FindString);
                    findString = findString.Trim(new [] {' '});
                    switch (fsi.FieldName)
                    {
                        case "HaveWords":
                            result = result + fsi.FindString + " ";
                            break;
                        case "Exclude":
                            result += string.Format("{0}({1}) ", "-", findString);
                            break;
                        case "From":
                            result += string.Format("{0}({1}) ", "from:", findString);
                            break;
                        case "To":
                            result += string.Format("{0}({1}) ", "to:", findString);
                            break;
                        case "Subject":
                            result += string.Format("{0}({1}) ", "subject:", findString);
                            break;
                        case "DateFrom":
                            DateTime dt;
                            // A date that does not match SearchFieldDateFormat is skipped
                            // entirely. A DateFrom on DateTime.MinValue's date is left out as an
                            // open start.
                            if (!DateTime.TryParseExact(fsi.FindString, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dt)) continue;
                            if (dt.Date != DateTime.MinValue.Date)
                                result += string.Format("{0}{1} ", "after:", fsi.FindString);
                            break;
                        case "DateTo":
                            if (!DateTime.TryParseExact(fsi.FindString, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dt)) continue;
                            // A DateTo on DateTime.MaxValue's date is left out as an open end. The
                            // date text is emitted as stored, not re-formatted.
                            if (dt.Date != DateTime.MaxValue.Date)
                                result += string.Format("{0}{1} ", "before:", fsi.FindString);
                            break;
                        case "HaveAtt":
                            // The stored value is ignored; any non-empty HaveAtt string adds
                            // has:attachment.
                            result += string.Format("{0} ", "has:attachment");
                            break;
                        default:
                            break;
                    }
                }
            }

            return result.TrimEnd(new char[] { ' ' });
        }

        /// <summary>
        /// Returns true when the parsed query uses OR, any of the listed attribute, size, work,
        /// create-time or relative-date tokens, or repeats a date, sender, recipient, subject or
        /// exclude expression. These are the queries that CreatePreviewStringFromQuery shows
        /// verbatim. Empty text, an empty parse or any parse error gives false.
        /// </summary>
        public bool IsComplexQuery(string query)
        {
            if (string.IsNullOrEmpty(query))
                return false;
            var parsedInputText = QueryParser.Parse(query);

            if (parsedInputText.Nodes.Count == 0 ||
                parsedInputText.Errors.Count > 0)
                return false;

            var parseNode = parsedInputText.Nodes[0];
            return HasToken(parseNode, TokenType.OROPERATOR)
                || HasToken(parseNode, TokenType.AttNameExpr)
                || HasToken(parseNode, TokenType.KW_SIZE)
                || HasToken(parseNode, TokenType.KW_LARGER)
                || HasToken(parseNode, TokenType.KW_SMALLER)
                || HasToken(parseNode, TokenType.CreateTimeExpr)
                || HasToken(parseNode, TokenType.RELATIVE_DATE)
                || HasToken(parseNode, TokenType.KW_ACTUAL_WORK)
                || HasToken(parseNode, TokenType.KW_TOTAL_WORK)
                || CountTokens(parseNode, TokenType.AfterExpr) > 1
                || CountTokens(parseNode, TokenType.BeforeExpr) > 1
                || CountTokens(parseNode, TokenType.CreateTimeExpr) > 1
                || CountTokens(parseNode, TokenType.ExcludeExpr) > 1
                || CountTokens(parseNode, TokenType.FromExpr) > 1
                || CountTokens(parseNode, TokenType.NewerExpr) > 1
                || CountTokens(parseNode, TokenType.OlderExpr) > 1
                || CountTokens(parseNode, TokenType.SubjExpr) > 1
                || CountTokens(parseNode, TokenType.ToExpr) > 1;
        }

        /// <summary>
        /// Parses the string itself and treats an empty, unparsable or erroneous query as not
        /// containing the token.
        /// </summary>
        private bool HasToken(string queryString, TokenType tokenType)
        {
            if (string.IsNullOrEmpty(queryString))
                return false;
            var parsedInputText = QueryParser.Parse(queryString);
            if (parsedInputText.Nodes.Count == 0 ||
                parsedInputText.Errors.Count > 0)
                return false;

            var parseNode = parsedInputText.Nodes[0];
            return CountTokens(parseNode, tokenType) > 0;
        }

        private bool HasToken(ParseNode node, TokenType tokenType)
        {
            return CountTokens(node, tokenType) > 0;
        }

        /// <summary>
        /// Counts matches over the whole subtree, the given node included, by recursing into every
        /// child. A null node counts as 0.
        /// </summary>
        private int CountTokens(ParseNode node, TokenType tokenType)
        {
            var result = 0;
            if (node == null)
                return result;
            if (node.Token.Type == tokenType)
                result++;
            foreach (var n in node.Nodes)
            {
                result += CountTokens(n, tokenType);
            }
            return result;
        }

        public void AddMessage(NotificationMessage message)
        {
            // A message whose ID is already listed is ignored, so each ID appears at most once.
            // Nothing is redrawn here; DrawMessages does that.
            if (_messages.FindAll(msg => msg.ID == message.ID).Count > 0)
                return;
            _messages.Add(message);
        }

        public void RemoveMessage(NotificationMessage.MessageId messageId)
        {
            // Removes every entry with this ID, and does not redraw.
            _messages.RemoveAll(msg => msg.ID == messageId);
        }

        public void ClearMessages()
        {
            // Unlike the single removal, this redraws at once, which hides the panel when the list
            // is empty.
            _messages.Clear();
            DrawMessages();
        }

        public void ClearMessages(params NotificationMessage.MessageId[] messageIds)
        {
            // IDs that are not present are simply skipped. The panel is redrawn once, after all
            // removals.
            foreach (var messageId in messageIds)
                _messages.RemoveAll(msg => msg.ID == messageId);
            DrawMessages();
        }

        /// <summary>
        /// Reuses the label in each row and only adds or removes rows to match the message count.
        /// Layout is suspended on both the form and the panel while the rows change. Afterwards the
        /// form height is set to fit the table plus panel1's top and bottom padding.
        /// </summary>
        public void DrawMessages()
        {
            AdvancedSearchForm.SuspendLayout();
            messagesLayoutPanel.SuspendLayout();
            if (_messages.Count == 0)
            {
                messagesLayoutPanel.Visible = false;
            }
            else
            {
                if (messagesLayoutPanel.RowStyles.Count > _messages.Count)
                {
                    // Removes surplus rows from the bottom up. With 3 row styles and 1 message,
                    // rows 2 and then 1 are removed.
                    for (int i = messagesLayoutPanel.RowStyles.Count - 1, j = _messages.Count; i >= j; i--)
                    {
                        // A row style may have no label, so a control is removed only when one
                        // exists at that index.
                        if (i < messagesLayoutPanel.Controls.Count)
                            messagesLayoutPanel.Controls.RemoveAt(i);
                        messagesLayoutPanel.RowStyles.RemoveAt(i);
                    }
                }
                else if (messagesLayoutPanel.RowStyles.Count < _messages.Count)
                {
                    for (int i = messagesLayoutPanel.RowStyles.Count; i < _messages.Count; i++)
                    {
                        messagesLayoutPanel.RowStyles.Add(new RowStyle());
                    }
                }

                // Existing labels get new text and colour. New labels wrap at the form width minus
                // 16 pixels and get a 3-pixel bottom margin.
                for (int i = 0; i < _messages.Count; i++)
                {
                    var control = messagesLayoutPanel.GetControlFromPosition(0, i);
                    if (control != null)
                    {
                        control.Text = _messages[i].Message;
                        control.ForeColor = GetMessageColor(_messages[i].Type);
                    }
                    else
                    {
                        control = new Label()
                        {
                            Text = _messages[i].Message,
                            ForeColor = GetMessageColor(_messages[i].Type),
                            AutoSize = true,
                            MaximumSize = new Size(AdvancedSearchForm.Width - 16, 0),
                            Margin = new Padding(0, 0, 0, 3)
                        };
                        messagesLayoutPanel.Controls.Add(control, 0, i);
                    }
                }
                messagesLayoutPanel.Visible = true;
            }
            messagesLayoutPanel.ResumeLayout(true);
            AdvancedSearchForm.ResumeLayout(true);

            // Layout is performed first, so PreferredSize already includes the labels just
            // changed.
            tableLayoutPanel1.PerformLayout();
            tableLayoutPanel1.Height = tableLayoutPanel1.PreferredSize.Height;
            AdvancedSearchForm.Height = tableLayoutPanel1.Height + panel1.Padding.Top + panel1.Padding.Bottom;
        }

        /// <summary>
        /// Info and Error share the same Coral colour; Success is green, and any other type falls
        /// back to the system window text colour.
        /// </summary>
        private Color GetMessageColor(NotificationMessage.MessageTypes messageType)
        {
            switch (messageType)
            {
                case NotificationMessage.MessageTypes.Success:
                    return Color.Green;
                case NotificationMessage.MessageTypes.Info:
                    return Color.Coral;
                case NotificationMessage.MessageTypes.Error:
                    return Color.Coral;
                default:
                    return SystemColors.WindowText;
            }
        }
    }
}
