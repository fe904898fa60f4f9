/*
 * Turns a search string into a FindQuery, which is a list of named FindField entries, by walking
 * the tree that QueryParser.Parse builds. The same class also holds the search semaphore helpers,
 * the Escape handler, the auto-sizing mailbox box and disposal. CreateQueryFromString checks
 * validity first and falls back to one HaveWords field for invalid input. It hands complex queries
 * to CreateStringFromParseTree and otherwise runs one GetTokenText pass per field kind. The passes
 * share state through ParseNode.IsProcessed: every node whose text is taken is marked and yields
 * nothing afterwards, so the order of passes decides which field gets a node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AsyncClient.DataTypes.Full;
using LordaRio.ServiceClasses;


namespace LordaRio.UI.UserControls 
{
	public partial class UGEsrSearchControl : MiddleSearchControlClass
    {
        #region Private Methods
        #region Query Parser
        /// <summary>
        /// Builds the query in stages. Empty input gives no fields, and input failing IsValidQuery
        /// gives one HaveWords field. A complex query gives one HaveWords field rebuilt from the
        /// tree. Anything else is split into Exclude, Subject, From, To, HaveAtt, DateFrom, DateTo
        /// and HaveWords fields, each added only when its pass yields non-blank text.
        /// searchWithIncorrectRequest matters only on the invalid path, where it wraps the raw text
        /// in double quotes.
        /// </summary>
        public FindQuery CreateQueryFromString(string queryString, bool searchWithIncorrectRequest = true)
        {
            FindQuery query = new FindQuery();
            if (string.IsNullOrEmpty(queryString))
            {
                return query;
            }

            // The tree is built from the untrimmed string, while IsValidQuery parses a copy with
            // trailing spaces removed; every pass below walks this one tree from its root node.
            TinyPG.Glike.ParseTree parseInfo = QueryParser.Parse(queryString);

            if (!IsValidQuery(queryString))
            {
                // Invalid input is not split further; with the default flag, input x becomes the
                // single quoted phrase "x".
                query.FindFields.Add(new FindField
                {
                    FieldName = "HaveWords",
                    FindString = searchWithIncorrectRequest ? string.Format("\"{0}\"", queryString) : queryString
                });
                return query;
            }


            if (IsComplexQuery(queryString))
            {
                string replaced = CreateStringFromParseTree(parseInfo.Nodes[0]);
                query.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = replaced });
                return query;
            }

            // Exclusions are read first; everything GetTokenText reads is marked processed, so
            // words inside an exclusion are not picked up again by the free-word pass at the end.
            string tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.ExcludeExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "Exclude", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.SubjExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "Subject", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.FromExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "From", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.ToExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "To", FindString = tokenstr.TrimEnd(' ') });
            }

            // Only the presence of an attachment keyword matters; its text is dropped and the
            // field value is always "1".
            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.KW_ATTACH);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "HaveAtt", FindString = "1" });
            }

            // After and newer both map to DateFrom, and before and older both map to DateTo, so a
            // query holding several of them adds several fields with the same name, in this order.
            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.AfterExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "DateFrom", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.BeforeExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "DateTo", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.NewerExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "DateFrom", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.OlderExpr);
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                query.FindFields.Add(new FindField { FieldName = "DateTo", FindString = tokenstr.TrimEnd(' ') });
            }

            tokenstr = GetTokenText(parseInfo.Nodes[0], TinyPG.Glike.TokenType.CreateTimeExpr);
            string dateFrom;
            string dateTo;
            // A created-time range arrives as one bracketed token; if either bound fails in
            // ParseCreateTime, neither field is added.
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')) && ParseCreateTime(tokenstr, out dateFrom, out dateTo))
            {
                query.FindFields.Add(new FindField { FieldName = "DateFrom", FindString = dateFrom.TrimEnd(' ') });
                query.FindFields.Add(new FindField { FieldName = "DateTo", FindString = dateTo.TrimEnd(' ') });
            }

            // The free-word pass runs last so it only sees what no earlier pass consumed; unknown
            // and body expressions come through here with their keyword kept and their inner text
            // in parentheses.
            tokenstr = GetTokenText(parseInfo.Nodes[0], new List<TinyPG.Glike.TokenType>() { TinyPG.Glike.TokenType.WORD, TinyPG.Glike.TokenType.ANDOPERATOR,
                TinyPG.Glike.TokenType.BodyExpr, TinyPG.Glike.TokenType.UnknownExpr });
            if (!string.IsNullOrEmpty(tokenstr.TrimEnd(' ')))
            {
                // Collapses every run of whitespace, including the separator each word carries, to
                // one space before the trailing one is cut.
                var rgx = new Regex("\\s+");
                tokenstr = rgx.Replace(tokenstr, " ");
                query.FindFields.Add(new FindField { FieldName = "HaveWords", FindString = tokenstr.TrimEnd(' ') });
            }

            return query;
        }

        /// <summary>
        /// Splits a created-time range into two dates written in SearchFieldDateFormat. Returns
        /// false when the range is empty or has no space, or when a bound parses neither in the
        /// current culture nor as SearchFieldDateFormat. Example: "[X Y]" loses its brackets,
        /// splits at the first space into X and Y, and each part is parsed and rewritten. On false
        /// the out values are not usable results and must be ignored.
        /// </summary>
        private bool ParseCreateTime(string dateRange, out string dateFrom, out string dateTo)
        {
            if (string.IsNullOrEmpty(dateRange))
            {
                dateFrom = "";
                dateTo = "";
                return false;
            }

            // Only brackets at the ends are stripped; everything after the first space, including
            // any further spaces, goes to dateTo.
            dateRange = dateRange.Trim(new char[] { '[', ']' });
            int dateRangeSeparator = dateRange.IndexOf(" ", StringComparison.OrdinalIgnoreCase);
            if (dateRangeSeparator < 0)
            {
                dateFrom = "";
                dateTo = "";
                return false;
            }
            dateFrom = dateRange.Substring(0, dateRangeSeparator);
            dateTo = dateRange.Substring(dateRangeSeparator + 1);
            // The current-culture parse is tried first; the exact format is the fallback, read
            // with a fresh DateTimeFormatInfo, which has culture-invariant settings.
            DateTime dt = new DateTime();
            // date parsed successful. Convert it to server format
            if (System.DateTime.TryParse(dateFrom, out dt) ||
                System.DateTime.TryParseExact(dateFrom, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dt))
            {
                dateFrom = dt.ToString(SearchFieldDateFormat);
            }
            else
            {
                return false;
            }
            // date parsed successful. Convert it to server format
            if (System.DateTime.TryParse(dateTo, out dt) ||
                System.DateTime.TryParseExact(dateTo, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dt))
            {
                dateTo = dt.ToString(SearchFieldDateFormat);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True only for the after, before, newer, older and created-time kinds, whose second child
        /// GetExprTokenText treats as a date instead of nested text.
        /// </summary>
        private bool IsDateToken(TinyPG.Glike.ParseNode node)
        {
            if (node == null)
                return false;

            return node.Token.Type == TinyPG.Glike.TokenType.AfterExpr || node.Token.Type == TinyPG.Glike.TokenType.BeforeExpr
                || node.Token.Type == TinyPG.Glike.TokenType.NewerExpr || node.Token.Type == TinyPG.Glike.TokenType.OlderExpr
                || node.Token.Type == TinyPG.Glike.TokenType.CreateTimeExpr;
        }

        /// <summary>
        /// Renders one expression node and marks it processed. It returns empty for a null,
        /// childless or already processed node, so each expression is emitted at most once across
        /// all passes. The first child's text is kept only for unknown and body expressions or when
        /// addKeywords is set. Example: an unknown expression with first child K and one further
        /// word W gives "K(W) " in the word pass.
        /// </summary>
        private string GetExprTokenText(TinyPG.Glike.ParseNode node, bool addKeywords = false)
        {
            if (node == null || node.IsProcessed || node.Nodes.Count == 0)
                return string.Empty;

            string txt = "";
            if (node.Token.Type == TinyPG.Glike.TokenType.UnknownExpr || node.Token.Type == TinyPG.Glike.TokenType.BodyExpr || addKeywords)
            {
                txt += node.Nodes[0].Token.Text;
            }
            if (IsDateToken(node))
            {
                // A single DATE is rewritten to SearchFieldDateFormat if it parses in the current
                // culture or as that format. Otherwise it becomes SearchFieldDateTimeFormat if it
                // matches that exactly. If none fits, no date text is added, but the children are
                // still marked processed.
                if (node.Nodes.Count == 2 && node.Nodes[1].Token.Type == TinyPG.Glike.TokenType.DATE)
                {
                    string dt = node.Nodes[1].Token.Text;
                    DateTime dtTime = new DateTime();
                    // date parsed successful. Convert it to server format
                    if (System.DateTime.TryParse(dt, out dtTime) ||
                        System.DateTime.TryParseExact(dt, SearchFieldDateFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dtTime))
                    {
                        txt += dtTime.ToString(SearchFieldDateFormat);
                    }
                    else if (System.DateTime.TryParseExact(dt, SearchFieldDateTimeFormat, new DateTimeFormatInfo(), DateTimeStyles.None, out dtTime))
                    {
                        txt += dtTime.ToString(SearchFieldDateTimeFormat);
                    }
                    foreach (var child in node.Nodes)
                    {
                        child.IsProcessed = true;
                    }
                }
                else if (node.Nodes[1].Token.Type == TinyPG.Glike.TokenType.DATERANGE || node.Nodes[1].Token.Type == TinyPG.Glike.TokenType.RELATIVE_DATE)
                {
                    string dt = node.Nodes[1].Token.Text;
                    txt += dt;
                }
            }
            else
            {
                // Children from index 1 on are rendered through GetNodeText, which marks every
                // node it visits, so their words cannot reappear in the free-word pass.
                txt += "(";
                if (node.Nodes.Count > 1)
                {
                    for (int i = 1; i < node.Nodes.Count; i++)
                    {
                        txt += GetNodeText(node.Nodes[i]);
                    }
                }
                txt += ")";
            }
            // The trailing space keeps an unknown or body expression apart from the next free word
            // when the word pass joins them.
            if ((node.Token.Type == TinyPG.Glike.TokenType.UnknownExpr || node.Token.Type == TinyPG.Glike.TokenType.BodyExpr) && !addKeywords)
            {
                txt += " ";
            }
            node.IsProcessed = true;
            return txt;
        }

        /// <summary>
        /// True for the expression kinds that GetTokenText and GetNodeText hand to GetExprTokenText
        /// rather than reading as plain tokens; the list is rebuilt on every call.
        /// </summary>
        private bool IsExprToken(TinyPG.Glike.TokenType tokenType)
        {
            List<TinyPG.Glike.TokenType> expressionTokens = new List<TinyPG.Glike.TokenType>()
            {
                 TinyPG.Glike.TokenType.FromExpr,
                 TinyPG.Glike.TokenType.BodyExpr,
                 TinyPG.Glike.TokenType.SubjExpr,
                 TinyPG.Glike.TokenType.ToExpr,
                 TinyPG.Glike.TokenType.UnknownExpr,
                 TinyPG.Glike.TokenType.AttNameExpr,
                  TinyPG.Glike.TokenType.InExpr,
                   TinyPG.Glike.TokenType.ExcludeExpr,
                     TinyPG.Glike.TokenType.AfterExpr,
                       TinyPG.Glike.TokenType.BeforeExpr,
                         TinyPG.Glike.TokenType.NewerExpr,
                       TinyPG.Glike.TokenType.OlderExpr,
                       TinyPG.Glike.TokenType.CreateTimeExpr,
                       TinyPG.Glike.TokenType.ActualWorkExpr,
                       TinyPG.Glike.TokenType.TotalWorkExpr,
            };
            if (expressionTokens.Contains(tokenType))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks the tree depth first and concatenates the text of each node whose type is in
        /// tokenTypes. Non-matching nodes are only searched through, and the search stops at a
        /// matching node. Every matched node is marked processed, so a later call gets nothing more
        /// from it.
        /// </summary>
        private string GetTokenText(TinyPG.Glike.ParseNode node, List<TinyPG.Glike.TokenType> tokenTypes)
        {
            if (node == null)
                throw new ArgumentNullException("node");
            string retStr = "";
            if (tokenTypes.Contains(node.Token.Type))
            {
                if (IsExprToken(node.Token.Type))
                {
                    return GetExprTokenText(node);
                }
                if (node.IsProcessed)    // avoid duplicate same type tokens NOT_EQ -> NOT
                {
                    return retStr;
                }
                if (node.Token.Type == TinyPG.Glike.TokenType.KW_UNKNOWN
                    || node.Token.Type == TinyPG.Glike.TokenType.WORD
                    || node.Token.Type == TinyPG.Glike.TokenType.KW_ATTACH)
                {
                    // Words and keywords keep their full text plus a space separator.
                    retStr += node.Token.Text + " ";
                }
                else if (node.Token.Type == TinyPG.Glike.TokenType.ANDOPERATOR)
                {
                    // An AND is kept only between two bare words, and it gets no separator of its
                    // own.
                    if (NeedAddAndOperator(node))
                    {
                        retStr += node.Token.Text;
                    }
                }
                else
                {
                    // Other tokens are cut to the part after their first colon, so a token written
                    // field:value contributes "value "; a token with no colon is kept whole.
                    int pos = node.Token.Text.IndexOf(":", StringComparison.OrdinalIgnoreCase);
                    if (pos == -1)
                        retStr += node.Token.Text;
                    else
                        retStr += node.Token.Text.Substring(pos + 1);
                    retStr += " ";
                }
                node.IsProcessed = true;
                return retStr;
            }
            foreach (TinyPG.Glike.ParseNode child in node.Nodes)
            {
                retStr += GetTokenText(child, tokenTypes);
            }
            return retStr;
        }

        /// <summary>
        /// Finds the operator among its parent's children and returns true only when the siblings
        /// directly before and after it are each an Expr node wrapping a single WORD. A node that
        /// is not an AND, or one with no parent, gives false.
        /// </summary>
        private bool NeedAddAndOperator(TinyPG.Glike.ParseNode node)
        {
            if (node == null || node.Token.Type != TinyPG.Glike.TokenType.ANDOPERATOR)
                return false;
            var parentNode = node.Parent;
            if (parentNode == null)
                return false;
            for (int i = 0; i < parentNode.Nodes.Count; i++)
            {
                if (parentNode.Nodes[i] == node)
                {
                    var previousNode = parentNode.Nodes[i - 1];
                    var nextNode = parentNode.Nodes[i + 1];
                    if (IsSingleWord(previousNode) && IsSingleWord(nextNode))
                        return true;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// An Expr with more than one child, or whose only child is not a WORD, does not count.
        /// </summary>
        private bool IsSingleWord(TinyPG.Glike.ParseNode node)
        {
            if (node == null || node.Token.Type != TinyPG.Glike.TokenType.Expr)
                return false;
            if (node.Nodes.Count == 1 && node.Nodes[0].Token.Type == TinyPG.Glike.TokenType.WORD)
                return true;
            return false;
        }

        /// <summary>
        /// Rebuilds the raw text of a subtree for GetExprTokenText and marks every visited node
        /// processed. Brackets are dropped, and nested expressions keep their keyword because
        /// addKeywords is passed as true.
        /// </summary>
        private string GetNodeText(TinyPG.Glike.ParseNode node)
        {
            if (node == null)
                return "";
            string txt = "";
            if (node.Token.Type == TinyPG.Glike.TokenType.BROPEN || node.Token.Type == TinyPG.Glike.TokenType.BRCLOSE)
            {
                return txt;
            }
            if (IsExprToken(node.Token.Type))
            {
                txt += GetExprTokenText(node, true);
                node.IsProcessed = true;
                return txt;
            }
            txt += node.Token.Text;
            node.IsProcessed = true;
            foreach (TinyPG.Glike.ParseNode child in node.Nodes)
            {
                txt += GetNodeText(child);
            }
            return txt;
        }

        /// <summary>
        /// Single-type shortcut used by the field passes in CreateQueryFromString.
        /// </summary>
        private string GetTokenText(TinyPG.Glike.ParseNode node, TinyPG.Glike.TokenType tokenType)
        {
            return GetTokenText(node, new List<TinyPG.Glike.TokenType>() { tokenType });
        }

        /// <summary>
        /// Empty input counts as valid. Otherwise the trimmed text is parsed and rejected when the
        /// root reports the word "or" or "and" through HasWord, or when the parser recorded any
        /// error.
        /// </summary>
        public bool IsValidQuery(string queryString)
        {
            if (string.IsNullOrEmpty(queryString))
            {
                return true;
            }

            TinyPG.Glike.ParseTree parseInfo = QueryParser.Parse(queryString.TrimEnd(' '));

            if (parseInfo.Nodes.Count > 0)
            {
                if (parseInfo.Nodes[0].HasWord("or") || parseInfo.Nodes[0].HasWord("and"))
                {
                    return false;
                }
            }
            return parseInfo.Errors.Count == 0;
        }

        #endregion
        #region Semaphore
        /// <summary>
        /// Blocks the calling thread on _searchSemaphore until it can enter, logging before and
        /// after so traces show when a search began and stopped waiting. Each acquire needs a
        /// matching ReleaseSearchSemaphore, or later searches keep waiting.
        /// </summary>
        private void AcquireSearchSemaphore(int searchId)
        {
            Logger.Log(LogType.Trace, string.Format("Acquiring semaphore searchId={0}", searchId), false);
            _searchSemaphore.WaitOne();
            Logger.Log(LogType.Trace, string.Format("Acquired semaphore searchId={0}", searchId), false);
        }

        /// <summary>
        /// Returns what AcquireSearchSemaphore took; searchId is used only in the log lines.
        /// </summary>
        private void ReleaseSearchSemaphore(int searchId)
        {
            Logger.Log(LogType.Trace, string.Format("Releasing semaphore searchId={0}", searchId), false);
            _searchSemaphore.Release();
            Logger.Log(LogType.Trace, string.Format("Released semaphore searchId={0}", searchId), false);
        }
        #endregion
        #endregion
		#region Public Methods
		/// <summary>
		/// Escape closes the advanced search by publishing HideAdvancedSearch with a null argument.
		/// </summary>
		public override void OnEscapePressed()
        {
            mPublisher.Notify(UGCommand.HideAdvancedSearch, null, "");
        }
        #endregion

        /// <summary>
        /// Resizes the box to fit its wrapped text. Measuring at the current width, with height 0
        /// and WordBreak, gives the wrapped height, and 4 pixels of margin are added, so text
        /// measuring 30 pixels tall sets the height to 34.
        /// </summary>
        private void cbAdditionalMailboxes_TextChanged(object sender, EventArgs e)
        {
            Size sz = System.Windows.Forms.TextRenderer.MeasureText(cbAdditionalMailboxes.Text, cbAdditionalMailboxes.Font,
                    new Size(cbAdditionalMailboxes.Width, 0), TextFormatFlags.WordBreak);
            cbAdditionalMailboxes.Height = sz.Height + 4;
        }
        #region Override

        /// <summary>
        /// Disposes the designer container only on an explicit Dispose, not from a finalizer, and
        /// always passes the call on to the base class.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
