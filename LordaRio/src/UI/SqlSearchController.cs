/*
 * Parses the search-query text with a TinyPG parser and rewrites it into an OR of AND groups. It
 * turns the result into SqlSearchCriterion lists and checks each value against the regular
 * expression of its field, taken from a Keys XML description. It also opens and updates search
 * tabs through the UGController. ParseKeysXml (or LoadKeysXml) fills the shared field, key and
 * foreign-key lists, and UpdateParserRules gives the field names to the scanner. Field lists must
 * be loaded before queries are resolved, because field names and IDs are looked up in them.
 * IsValidQuery chains CreateTreeForBackEnd, CreateSqlSearchСriterionsList and QueryValuesIsValid,
 * and FieldIsValid caches its results in a static table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using LordaRio.ServiceClasses;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Simplest;
using TinyPG.Sql;
using TinyPG.Compiler;
using TinyPG.Controls;
using LordaRio.UI.Controls;
using LordaRio.UI.Common;
using LordaRio.UI.UserForms;

namespace LordaRio.UI
{
    /// <summary>
    /// Holds the schema loaded from the Keys XML, the parser built once in the constructor, and the
    /// counters used for search tabs.
    /// </summary>
    public class SqlSearchController
    {
        #region Common

        /// <summary>
        /// Every field from the XML, calculated ones included. GetFieldById and GetFieldByName
        /// search this list rather than the filtered Fields, and key and foreign-key entries hold
        /// references to these same KeyField objects.
        /// </summary>
        private List<KeyField> _fields = new List<KeyField>();
        private List<Key> _keys = new List<Key>();
        private List<ForeignKey> _fKeys = new List<ForeignKey>();

        /// <summary>
        /// Fields that are not calculated
        /// </summary>
        public List<KeyField> Fields
        {
            // Builds a new filtered list on each access, so adding to or removing from the result
            // never changes _fields, and repeated calls repeat the scan.
            get
            {
                var ret = new List<KeyField>();
                foreach (var keyField in _fields)
                {
                    if (!keyField.IsCalculated)
                        ret.Add(keyField);
                }
                return ret;
            }
        }

        /// <summary>
        /// The same filtered fields, recomputed on each access and typed as Object.
        /// </summary>
        public List<Object> FieldsObject
        { get { return Fields.ConvertAll(obj => (Object)obj); } }


        /// <summary>
        /// Returns the stored list itself rather than a copy, so changes made by callers change the
        /// controller's state.
        /// </summary>
        public List<Key> Keys
        {
            get { return _keys; }
        }

        /// <summary>
        /// Leaves out any foreign key that has at least one source field marked IsCalculated, and
        /// builds a new list on each call.
        /// </summary>
        public List<ForeignKey> FKeys
        {
            get
            {
                var ret = new List<ForeignKey>();
                foreach (var fKey in _fKeys)
                {
                    if (!fKey.ContainsCalculatedField)
                        ret.Add(fKey);
                }
                return ret;
            }
        }

        /// <summary>
        /// Removes duplicates from FKeys using ForeignKey.Equals and keeps the first key of each
        /// set. For example, two keys on different tables that both use source fields [A, B] in
        /// that order become one entry, while [A, B] and [B, A] stay separate.
        /// </summary>
        public List<ForeignKey> DifferentFKeys
        {
            get
            {
                var ret = new List<ForeignKey>();
                foreach (var fKey in FKeys)
                {
                    if (!ContainsFKey(ret, fKey))
                        ret.Add(fKey);
                }
                return ret;
            }
        }

        /// <summary>
        /// Starts with a no-op handler, so the event can be raised before anyone has subscribed.
        /// </summary>
        public event EventHandler FieldsChanged = delegate { };

        /// <summary>
        /// The literal query text that becomes a null criterion value for nullable fields. It is
        /// compared case-sensitively.
        /// </summary>
        private const string NullValue = "NULL";
        private Scanner _scanner;
        private SqlDebugForm _debugForm;
        public NodeInfo SearchNode;

        /// <summary>
        /// Built once in the constructor around _scanner. UpdateParserRules changes its scanner
        /// rules in place.
        /// </summary>
        public Parser SqlParser
        {
            get;
            private set;
        }

        private readonly UGController _controller;
        /// <summary>
        /// The group of related requests still waiting for replies. It starts as null, and while it
        /// is null CheckRelatedSearch ignores every node.
        /// </summary>
        public RelatedSearch RelatedWaitSearch;
        /// <summary>
        /// IntKeys of the parent nodes whose searches are still running. CheckSearchNode removes
        /// one of them per finished search and clears the search status once the list is empty.
        /// </summary>
        public List<int> RelatedSearchQueryIntKeys = new List<int>();
        /// <summary>
        /// Index of the most recent search tab. It is passed to SelectTab, raised when a tab is
        /// added, and set back to 0 by RefreshSearchCounter.
        /// </summary>
        public int SearchCounter;

        #endregion

        #region Constructor

        /// <summary>
        /// The scanner is created first because the parser is built on top of it and keeps the same
        /// instance.
        /// </summary>
        public SqlSearchController(UGController controller)
        {
            _scanner = new Scanner();
            SqlParser = new Parser(_scanner);
            _controller = controller;
        }

        #endregion

        #region Parser helpers

        /// <summary>
        /// The named comparison operators. Code elsewhere compares Condition objects by reference
        /// against these static instances, so a new Condition with the same text would not match
        /// them.
        /// </summary>
        public class Conditions
        {
            public class Condition
            {
                public string Name;
                public string Value;

                public Condition(string name, string value)
                {
                    Name = name;
                    Value = value;
                }
            }

            public static Condition Unknown = new Condition("Unknown", "");
            public static Condition Equals = new Condition("Equals", "=");
            public static Condition NotEquals = new Condition("NotEquals", "<>");
            public static Condition Larger = new Condition("Larger", ">");
            public static Condition Smaller = new Condition("Smaller", "<");
            public static Condition LargerEquals = new Condition("LargerEquals", ">=");
            public static Condition SmallerEquals = new Condition("SmallerEquals", "<=");
            public static Condition Like = new Condition("Like", "LIKE");

            /// <summary>
            /// Builds a new list on each access, in the order =, &lt;&gt;, &lt;, &gt;, &lt;=,
            /// &gt;=, LIKE. Unknown is left out.
            /// </summary>
            public static List<string> ConditionsList
            {
                get
                {
                    return new List<string> { Equals.Value, NotEquals.Value, Smaller.Value, Larger.Value, SmallerEquals.Value, LargerEquals.Value, Like.Value };
                }
            }

        }

        /// <summary>
        /// One comparison taken from an AND group by CreateSearchQueryList. Value keeps its raw
        /// token text, quotes included.
        /// </summary>
        public class SingleQuery
        {
            public string FieldName;
            public Conditions.Condition Condition = Conditions.Unknown;
            public string Value;

            /// <summary>
            /// Returns true only when the field name, a condition other than Unknown and a
            /// non-empty value are all present. CreateSearchQueryList keeps a query only when this
            /// is true.
            /// </summary>
            public bool IsNotFull()
            {
                if (string.IsNullOrEmpty(FieldName) || Condition == Conditions.Unknown || string.IsNullOrEmpty(Value))
                    return false;
                return true;
            }
        }

        #endregion

        /// <summary>
        /// Checks grammar only. An empty string counts as valid here, while IsValidQuery rejects
        /// it.
        /// </summary>
        public bool IsValidQueryTree(string queryString)
        {
            if (string.IsNullOrEmpty(queryString))
                return true;
            ParseTree tree = SqlParser.Parse(queryString);
            return tree.Errors.Count == 0;
        }

        /// <summary>
        /// Applies three checks in turn and stops at the first failure: grammar of the simplified
        /// tree, then every comparison must have three parts and a known field name, then every
        /// value must match its field's pattern.
        /// </summary>
        public bool IsValidQuery(string queryString)
        {
            if (string.IsNullOrEmpty(queryString))
                return false;
            var tree = CreateTreeForBackEnd(queryString);
            if (tree.Errors.Count > 0)
                return false;
            var hasErrors = false;
            var conditions = CreateSqlSearchСriterionsList(tree, ref hasErrors);
            if (hasErrors)
                return false;
            return QueryValuesIsValid(conditions);
        }

        /// <summary>
        /// Text that does not parse is returned unchanged. The &lt;&gt; rewrite runs first because
        /// it produces bracketed OR groups, and RemoveParentheses then spreads those groups across
        /// the AND sequences around them.
        /// </summary>
        public string SimplifyQuery(string queryString)
        {
            if (!IsValidQueryTree(queryString))
                return queryString;
            var ret = SimplifyNotEquals(queryString);
            ret = RemoveParentheses(ret);
            return ret;
        }

        /// <summary>
        /// An empty query gives an empty ParseTree, which CreateSqlSearchСriterionsList turns into
        /// an empty list.
        /// </summary>
        public ParseTree CreateTreeForBackEnd(string queryString)
        {
            if (string.IsNullOrEmpty(queryString))
                return new ParseTree();
            string simpleQueryString = SimplifyQuery(queryString);
            ParseTree simpleTree = SqlParser.Parse(simpleQueryString);
            var root = simpleTree.Nodes[0];
            // Removing the separator and end tokens leaves the OrExpr holding only AndExpr
            // children and each AndExpr holding only CompareExpr children.
            // CreateSqlSearchСriterionsList depends on that shape and flags anything else as an
            // error.
            RemoveNodes(root, new List<TokenType> { TokenType.AND, TokenType.OR, TokenType.EOF });
            return simpleTree;
        }

        #region Simplify queries

        /// <summary>
        /// Rewrites each "FIELD &lt;&gt; VALUE" comparison in place as "( FIELD &lt; VALUE OR FIELD
        /// &gt; VALUE )". For example, "A &lt;&gt; 1" becomes "(A &lt; 1 OR A &gt; 1)". The result
        /// is returned as serialized text, not as a tree.
        /// </summary>
        private string SimplifyNotEquals(string queryString)
        {
            if (!IsValidQueryTree(queryString))
                return queryString;
            ParseTree tree = SqlParser.Parse(queryString);
            List<ParseNode> nodes = GetNotEqualsNodes(tree.Nodes[0]);
            // The rewritten nodes no longer have a NOTEQUALS child, so the search that follows a
            // pass comes back empty and the loop ends.
            while (nodes.Count > 0)
            {
                foreach (ParseNode node in nodes)
                {
                    ParseNode fieldNameNode = node.Nodes[0];
                    ParseNode valueNode = node.Nodes[2];
                    node.Nodes.Clear();
                    // The node keeps its CompareExpr type but now has the BROPEN, OrExpr, BRCLOSE
                    // shape that GetParenthesesExprNodes looks for.
                    node.Nodes.Add(node.CreateNode(new Token { Type = TokenType.BROPEN, Text = "(" }, "("));
                    ParseNode orExpreNode = node.CreateNode(new Token { Type = TokenType.OrExpr }, "");

                    ParseNode andExpreNode = orExpreNode.CreateNode(new Token { Type = TokenType.AndExpr }, "");
                    ParseNode compareExpreNode = andExpreNode.CreateNode(new Token { Type = TokenType.CompareExpr }, "");
                    compareExpreNode.Nodes.Add(compareExpreNode.CreateNode(new Token { Type = TokenType.FIELDNAME, Text = fieldNameNode.Token.Text }, fieldNameNode.Token.Text));
                    compareExpreNode.Nodes.Add(compareExpreNode.CreateNode(new Token { Type = TokenType.SMALLER, Text = "<" }, "<"));
                    compareExpreNode.Nodes.Add(compareExpreNode.CreateNode(new Token { Type = TokenType.VALUE, Text = valueNode.Token.Text }, valueNode.Token.Text));
                    andExpreNode.Nodes.Add(compareExpreNode);

                    ParseNode andExpreNode2 = orExpreNode.CreateNode(new Token { Type = TokenType.AndExpr }, "");
                    ParseNode compareExpreNode2 = andExpreNode2.CreateNode(new Token { Type = TokenType.CompareExpr }, "");
                    compareExpreNode2.Nodes.Add(compareExpreNode.CreateNode(new Token { Type = TokenType.FIELDNAME, Text = fieldNameNode.Token.Text }, fieldNameNode.Token.Text));
                    compareExpreNode2.Nodes.Add(compareExpreNode.CreateNode(new Token { Type = TokenType.LARGER, Text = ">" }, ">"));
                    compareExpreNode2.Nodes.Add(compareExpreNode.CreateNode(new Token { Type = TokenType.VALUE, Text = valueNode.Token.Text }, valueNode.Token.Text));
                    andExpreNode2.Nodes.Add(compareExpreNode2);

                    orExpreNode.Nodes.Add(andExpreNode);
                    orExpreNode.Nodes.Add(orExpreNode.CreateNode(new Token { Type = TokenType.OR, Text = "OR" }, "OR"));
                    orExpreNode.Nodes.Add(andExpreNode2);

                    node.Nodes.Add(orExpreNode);
                    node.Nodes.Add(node.CreateNode(new Token { Type = TokenType.BRCLOSE, Text = ")" }, ")"));

                }
                nodes = GetNotEqualsNodes(tree.Nodes[0]);
            }
            return tree.Nodes[0].ToString();
        }

        /// <summary>
        /// Walks the whole subtree. It adds a matching node and then still searches that node's
        /// children, so matches at every depth are collected.
        /// </summary>
        private List<ParseNode> GetNotEqualsNodes(ParseNode root)
        {
            List<ParseNode> notEqualsNodes = new List<ParseNode>();
            if (root == null)
                return notEqualsNodes;
            foreach (ParseNode node in root.Nodes)
            {
                if (node.Token.Type == TokenType.CompareExpr &&
                    node.Nodes.Count == 3 &&
                    node.Nodes[0].Token.Type == TokenType.FIELDNAME &&
                    node.Nodes[1].Token.Type == TokenType.NOTEQUALS &&
                    node.Nodes[2].Token.Type == TokenType.VALUE)
                {
                    notEqualsNodes.Add(node);
                }
                notEqualsNodes.AddRange(GetNotEqualsNodes(node));
            }
            return notEqualsNodes;
        }

        /// <summary>
        /// Multiplies out bracketed OR groups until none remain. For "(A &lt; 1 OR A &gt; 1) AND B
        /// = 2", the group is removed from its AND sequence, which leaves "B = 2". The sequence is
        /// cloned once per inner branch, the branch is appended to each clone, and the clones are
        /// added to the outer OR, giving "B = 2 AND A &lt; 1 OR B = 2 AND A &gt; 1".
        /// </summary>
        private string RemoveParentheses(string queryString)
        {
            if (!IsValidQueryTree(queryString))
                return queryString;
            ParseTree tree = SqlParser.Parse(queryString);
            List<ParseNode> nodes = GetParenthesesExprNodes(tree.Nodes[0]);
            while (nodes.Count > 0)
            {
                // Only the first group is rewritten on each pass. The tree is serialized and
                // parsed again after every rewrite, so the other nodes found earlier would no
                // longer belong to the tree.
                ParseNode node = nodes[0];
                ParseNode orNode = node.Nodes[1];
                List<ParseNode> andNodes = GetNodes(orNode, TokenType.AndExpr);
                if (andNodes.Count == 0)
                    continue;
                // The bracketed node's AndExpr and the OrExpr above it are both taken apart. Any
                // other OR branches stay first, and the new sequences are appended after them.
                ParseNode parentSequence = node.Parent;
                parentSequence.Nodes.Remove(node);
                parentSequence.Trim(TokenType.AND);
                ParseNode upperSequence = parentSequence.Parent;
                upperSequence.Nodes.Remove(parentSequence);
                upperSequence.Trim(TokenType.OR);

                // Each clone is the remaining AND sequence. An AND token is inserted only if the
                // clone still has terms, so a group that stood alone becomes its branches
                // unchanged.
                List<ParseNode> newSequences = new List<ParseNode>();
                foreach (ParseNode andNode in andNodes)
                {
                    ParseNode clone = parentSequence.Clone();
                    if (clone.Nodes.Count > 0)
                    {
                        ParseNode andToken = clone.CreateNode(new Token { Type = TokenType.AND, Text = "AND" }, "AND");
                        clone.Nodes.Add(andToken);
                    }
                    clone.Nodes.Add(andNode);
                    newSequences.Add(clone);
                }
                foreach (ParseNode newSequence in newSequences)
                {
                    if (upperSequence.Nodes.Count > 0)
                    {
                        ParseNode orToken = upperSequence.CreateNode(new Token { Type = TokenType.OR, Text = "OR" }, "OR");
                        upperSequence.Nodes.Add(orToken);
                    }
                    upperSequence.Nodes.Add(newSequence);
                }
                // Parsing the serialized text again flattens the AndExpr nodes nested inside the
                // clones into plain sequences and gives fresh nodes for the next search.
                string newQueryString = tree.Nodes[0].ToString();
                tree = SqlParser.Parse(newQueryString);
                nodes = GetParenthesesExprNodes(tree.Nodes[0]);
            }
            return tree.Nodes[0].ToString();
        }

        /// <summary>
        /// A group qualifies only when its inner OrExpr contains no other OrExpr. CountTokens
        /// includes the node itself in its count, so a count of 1 means no deeper OrExpr. Nested
        /// brackets are therefore resolved from the innermost outward.
        /// </summary>
        private List<ParseNode> GetParenthesesExprNodes(ParseNode root)
        {
            List<ParseNode> parenthesesNodes = new List<ParseNode>();
            if (root == null)
                return parenthesesNodes;
            foreach (ParseNode node in root.Nodes)
            {
                if (node.Token.Type == TokenType.CompareExpr &&
                        node.Nodes.Count == 3 &&
                        node.Nodes[0].Token.Type == TokenType.BROPEN &&
                        node.Nodes[1].Token.Type == TokenType.OrExpr && CountTokens(node.Nodes[1], TokenType.OrExpr) == 1 &&
                        node.Nodes[2].Token.Type == TokenType.BRCLOSE)
                {
                    parenthesesNodes.Add(node);
                }
                parenthesesNodes.AddRange(GetParenthesesExprNodes(node));
            }
            return parenthesesNodes;
        }

        #endregion
        #region Other tree methods

        /// <summary>
        /// Overload that throws away the error flag, so comparisons that cannot be resolved are
        /// dropped without notice.
        /// </summary>
        public List<SqlSearchCriterion> CreateSqlSearchСriterionsList(ParseTree parseTree)
        {
            bool foo = false;
            return CreateSqlSearchСriterionsList(parseTree, ref foo);
        }

        /// <summary>
        /// Expects the backend tree from CreateTreeForBackEnd. The result holds one entry per OR
        /// branch, and each entry lists the AND-ed criteria of that branch. hasErrors is only ever
        /// set to true, never back to false, so the caller must start it at false.
        /// </summary>
        public List<SqlSearchCriterion> CreateSqlSearchСriterionsList(ParseTree parseTree, ref bool hasErrors)
        {
            var ret = new List<SqlSearchCriterion>();
            if (parseTree == null || parseTree.Nodes.Count == 0 || parseTree.Nodes[0].Nodes.Count == 0)
                return ret;

            // The outer loop visits the AndExpr children of the top OrExpr, and the inner loop
            // visits their CompareExpr children.
            foreach (ParseNode orExpreNode in parseTree.Nodes[0].Nodes[0].Nodes)
            {
                List<mSqlSearchСriterion> conditions = new List<mSqlSearchСriterion>();
                foreach (ParseNode andExpreNode in orExpreNode.Nodes)
                {
                    if (andExpreNode.Nodes.Count == 3 && andExpreNode.Token.Type == TokenType.CompareExpr)
                    {
                        mSqlSearchСriterion сriterion = new mSqlSearchСriterion();
                        KeyField field = null;
                        foreach (ParseNode node in andExpreNode.Nodes)
                        {
                            if (node.Token.Type == TokenType.FIELDNAME)
                            {
                                // Accepts the name with or without one pair of square brackets.
                                // Calculated fields are searched as well. An unknown name stops
                                // reading this comparison with fieldId still empty, so the
                                // comparison is rejected below.
                                field = GetFieldByName(node.Token.Text);
                                if (field == null)
                                {
                                    hasErrors = true;
                                    Log(LogType.FileAndConsole, string.Format("Can't find field. Field name: {0}", node.Token.Text));
                                    break;
                                }
                                сriterion.fieldId = field.Id;
                            }
                            else if (TokenIsContiotion(node.Token.Type))
                            {
                                // The operator text is stored as written, for example "<=".
                                // NOTEQUALS is not accepted here, so a "<>" comparison that was
                                // not simplified leaves the condition empty and is flagged as an
                                // error.
                                сriterion.condition = node.Token.Text;
                            }
                            else if (node.Token.Type == TokenType.VALUE)
                            {
                                string value = node.Token.Text;
                                // The field was set by the FIELDNAME child, which comes before
                                // VALUE in a comparison. NULL written exactly in upper case on a
                                // nullable field becomes a null value, and any other text is
                                // stored as a string.
                                if (field != null && field.IsNull && value == NullValue)
                                    сriterion.value = null;
                                else
                                {
                                    // One pair of surrounding single quotes is removed before
                                    // unescaping, so 'abc' becomes abc.
                                    if (value.StartsWith("'") && value.EndsWith("'"))
                                        value = value.Substring(1, value.Length - 2);
                                    value = StringEscaper.UnescapeString(value);
                                    сriterion.value = value;
                                }
                            }
                        }
                        // A comparison without a resolved field or an operator is dropped and
                        // flagged. The value may still be null or empty.
                        if (!(string.IsNullOrEmpty(сriterion.fieldId) || string.IsNullOrEmpty(сriterion.condition)))
                            conditions.Add(сriterion);
                        else
                            hasErrors = true;
                    }
                    else
                        hasErrors = true;
                }
                // The group is added even if every comparison in it was rejected, so the output
                // always has one entry per OR branch.
                ret.Add(new SqlSearchCriterion(conditions));
            }
            return ret;
        }

        /// <summary>
        /// Six operator tokens count as conditions: &gt;, &lt;, =, the two tokens mapped to &gt;=
        /// and &lt;=, and LIKE.
        /// </summary>
        private static bool TokenIsContiotion(TokenType tokenType)
        {
            if (tokenType == TokenType.LARGER ||
                tokenType == TokenType.SMALLER ||
                tokenType == TokenType.EQUALS ||
                tokenType == TokenType.LARGERTHAN ||
                tokenType == TokenType.SMALLERTHAN ||
                tokenType == TokenType.LIKE)
                return true;
            return false;
        }

        /// <summary>
        /// Returns true when every AND group can be answered by a single key, as decided by the
        /// list overload. A query with no usable groups counts as simple.
        /// </summary>
        public bool QueryIsSimple(ParseTree parseTree)
        {
            IEnumerable<List<SingleQuery>> searchQueryList = CreateSearchQueryList(parseTree);
            return QueryIsSimple(searchQueryList);
        }

        private bool QueryIsSimple(IEnumerable<List<SingleQuery>> searchQueryList)
        {
            foreach (List<SingleQuery> queryList in searchQueryList)
            {
                if (!QueryIsSimple(queryList))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Each key field is scored against the first comparison on that field: an equality adds 1,
        /// and any other operator adds 0.5 and stops the scan for that key. The group is simple
        /// only if the score equals the number of comparisons. With key [A, B, C], "A = 1 AND C =
        /// 3" scores 2 of 2 and passes. "A = 1 AND B &gt; 2" scores 1.5 and fails, and so does any
        /// comparison on a field outside the key.
        /// </summary>
        private bool QueryIsSimple(List<SingleQuery> queryList)
        {
            double queryCount = queryList.Count;
            foreach (Key key in Keys)
            {
                double count = 0;
                foreach (KeyField field in key.Fields)
                {
                    bool isLike = false;
                    foreach (SingleQuery query in queryList)
                    {
                        if (CompareFieldsNames(query.FieldName, field.Name))
                        {
                            if (query.Condition == Conditions.Equals)
                            {
                                count++;
                                break;
                            }
                            // A half point can never equal a whole number of comparisons, so any
                            // non-equality on a key field makes that key fail.
                            count += 0.5;
                            isLike = true;
                            break;
                        }
                    }
                    if (isLike)
                        break;
                }
                if (count.Equals(queryCount))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the name from the query has its brackets removed. A key field stored as "[A]"
        /// matches only "[A]".
        /// </summary>
        private bool CompareFieldsNames(string parseName, string keyName)
        {
            if (parseName == keyName)
                return true;

            if (RemoveBrackets(parseName) == keyName)
                return true;

            return false;
        }

        /// <summary>
        /// Removes one pair of square brackets: "[A]" becomes "A". The length check leaves "[]"
        /// unchanged.
        /// </summary>
        private static string RemoveBrackets(string field)
        {
            if (field.StartsWith("[") && field.EndsWith("]") && field.Length > 2)
                return field.Substring(1, field.Length - 2);
            return field;
        }

        /// <summary>
        /// Unlike the criteria builder, this reads NOTEQUALS too and maps each token type to a
        /// shared Conditions instance. It looks only at AndExpr children, so OR tokens left in a
        /// tree that was not stripped are skipped.
        /// </summary>
        private IEnumerable<List<SingleQuery>> CreateSearchQueryList(ParseTree parseTree)
        {
            var list = new List<List<SingleQuery>>();
            foreach (ParseNode orExpreNode in parseTree.Nodes[0].Nodes[0].Nodes)
            {
                if (orExpreNode.Token.Type == TokenType.AndExpr)
                {
                    List<SingleQuery> queryList = new List<SingleQuery>();
                    foreach (ParseNode andExpreNode in orExpreNode.Nodes)
                    {
                        if (andExpreNode.Token.Type == TokenType.CompareExpr && andExpreNode.Nodes.Count == 3)
                        {
                            SingleQuery newQuery = new SingleQuery();
                            foreach (ParseNode node in andExpreNode.Nodes)
                            {
                                if (node.Token.Type == TokenType.FIELDNAME)
                                    newQuery.FieldName = node.Token.Text;
                                else if (node.Token.Type == TokenType.VALUE)
                                    newQuery.Value = node.Token.Text;
                                else if (node.Token.Type == TokenType.LARGER)
                                    newQuery.Condition = Conditions.Larger;
                                else if (node.Token.Type == TokenType.SMALLER)
                                    newQuery.Condition = Conditions.Smaller;
                                else if (node.Token.Type == TokenType.LARGERTHAN)
                                    newQuery.Condition = Conditions.LargerEquals;
                                else if (node.Token.Type == TokenType.SMALLERTHAN)
                                    newQuery.Condition = Conditions.SmallerEquals;
                                else if (node.Token.Type == TokenType.EQUALS)
                                    newQuery.Condition = Conditions.Equals;
                                else if (node.Token.Type == TokenType.NOTEQUALS)
                                    newQuery.Condition = Conditions.NotEquals;
                                else if (node.Token.Type == TokenType.LIKE)
                                    newQuery.Condition = Conditions.Like;
                            }
                            // Incomplete comparisons are dropped, and groups left empty are not
                            // added.
                            if (newQuery.IsNotFull())
                                queryList.Add(newQuery);
                        }
                    }
                    if (queryList.Count > 0)
                        list.Add(queryList);
                }
            }
            return list;
        }
        #endregion
        #region Keys.xml

        /// <summary>
        /// Raises FieldsChanged with this controller as the sender.
        /// </summary>
        public void OnFieldsChanged()
        {
            if (FieldsChanged != null)
                FieldsChanged(this, new EventArgs());
        }

        /// <summary>
        /// Внутренняя настройка интерфейса поиска
        /// </summary>
        public void LoadKeysXml(KeysXml keysXml)
        {
            // Replaces the three lists with the ones from keysXml, without copying them. Parser
            // rules are left as they were, and FieldsChanged is not raised.
            _fields = keysXml.Fields;
            _keys = keysXml.Keys;
            _fKeys = keysXml.FKeys;
        }

        /// <summary>
        /// Fills both the returned KeysXml and the controller's own lists as it goes. _fields has
        /// to be set before keys and foreign keys are read, because their field IDs are looked up
        /// in it. After an exception both may be only partly filled: for example, _fields may be
        /// new while _keys is left unchanged.
        /// </summary>
        public KeysXml ParseKeysXml(string xml)
        {
            var ret = new KeysXml();

            try
            {
                var dom = new XmlDocument();
                dom.LoadXml(xml);

                var rootNode = dom.SelectSingleNode("Search");
                if (rootNode == null)
                {
                    throw new Exception("Missing 'Search' node");
                }

                // A missing or empty Fields element throws. The error is logged below and the
                // returned KeysXml has no fields, so IsEmpty is true.
                var fieldsNode = rootNode.SelectSingleNode("Fields");
                if (fieldsNode == null || !fieldsNode.HasChildNodes)
                {
                    throw new Exception("Missing 'Fields' node");
                }

                var fields = ParseFields(fieldsNode);
                _fields = ret.Fields = fields;

                // When Keys is missing, _keys keeps its previous value and ret.Keys stays empty. A
                // missing FKeys section, by contrast, resets _fKeys to an empty list.
                var keysNode = rootNode.SelectSingleNode("Keys");
                if (keysNode != null && keysNode.HasChildNodes)
                {
                    var keys = ParseKeys(keysNode);
                    _keys = ret.Keys = keys;
                }
                else
                {
                    Log(LogType.Console, "Missing 'Keys' node");
                }

                var fKeys = new List<ForeignKey>();
                var fKeysNode = rootNode.SelectSingleNode("FKeys");
                if (fKeysNode != null && fKeysNode.HasChildNodes)
                    fKeys = ParseFKeys(fKeysNode);

                _fKeys = ret.FKeys = fKeys;
            }
            catch (Exception e)
            {
                // Every parse failure is caught and logged here, including an unknown field ID
                // thrown from ParseKeyFields.
                Log(LogType.FileAndConsole, string.Format("ParseKeysXml error: {0}", e.Message + "  " + e.StackTrace));
            }

            return ret;
        }

        /// <summary>
        /// Gives the scanner the names of the non-calculated fields. With no such fields it returns
        /// early and the previous rules stay in place.
        /// </summary>
        public void UpdateParserRules()
        {
            if (Fields == null || Fields.Count == 0)
                return;
            var fields = new List<string>();
            foreach (var field in Fields)
            {
                fields.Add(field.Name);
            }
            SqlParser.UpdateScannerRules(fields);
        }

        /// <summary>
        /// Child elements with unknown names are ignored, and a Field with no ID is still added.
        /// IsCalculated and IsNull are set only when their text is exactly "1".
        /// </summary>
        private List<KeyField> ParseFields(XmlNode fieldsNode)
        {
            var ret = new List<KeyField>();
            foreach (XmlNode fieldNode in fieldsNode.ChildNodes)
            {
                if (fieldNode.Name == "Field")
                {
                    var field = new KeyField();
                    // Children are read in document order, so Validation must come before IsNull.
                    // Otherwise Validation overwrites RegExp and the "(NULL)|" alternative is
                    // lost.
                    foreach (XmlNode node in fieldNode.ChildNodes)
                    {
                        if (node.Name == "ID")
                        { field.Id = node.InnerText; }
                        else if (node.Name == "Name")
                        { field.Name = node.InnerText; }
                        else if (node.Name == "Type")
                        { field.Type = node.InnerText; }
                        else if (node.Name == "Validation")
                        { field.RegExp = node.InnerText; }
                        else if (node.Name == "IsCalculated" && node.InnerText == "1")
                            field.IsCalculated = true;
                        else if (node.Name == "IsNull" && node.InnerText == "1")
                        { field.IsNull = true; field.RegExp = "(NULL)|" + field.RegExp; }
                    }
                    ret.Add(field);
                }
            }
            return ret;
        }

        /// <summary>
        /// Keys are matched to fields by ID in _fields. A key with no fields is logged and skipped.
        /// </summary>
        private List<Key> ParseKeys(XmlNode keysNode)
        {
            var ret = new List<Key>();
            foreach (XmlNode keyNode in keysNode.ChildNodes)
            {
                if (keyNode.Name == "Key")
                {
                    var key = new Key();
                    key.Fields = new List<KeyField>();
                    foreach (XmlNode node in keyNode.ChildNodes)
                    {
                        if (node.Name == "ID")
                        { key.Id = node.InnerText; }
                        else if (node.Name == "Name")
                        { key.Name = node.InnerText; }
                        else if (node.Name == "Fields" && node.HasChildNodes)
                        { key.Fields.AddRange(ParseKeyFields(node)); }
                    }
                    if (key.Fields.Count > 0)
                        ret.Add(key);
                    else
                        Log(LogType.Console, string.Format("Key {0} does not contain fields.", key.Name));
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the shared KeyField objects from _fields, not copies. An unknown ID throws and
        /// stops the whole ParseKeysXml call.
        /// </summary>
        private List<KeyField> ParseKeyFields(XmlNode fieldNode)
        {
            var ret = new List<KeyField>();
            foreach (XmlNode node in fieldNode.ChildNodes)
            {
                if (node.Name == "ID")
                {
                    string fieldId = node.InnerText;
                    var field = GetFieldById(fieldId);
                    if (field == null)
                        throw new Exception("Can't find field by id: " + fieldId);
                    // Because the object is shared, Indexed also shows as set through Fields and
                    // _fields.
                    field.Indexed = true;
                    ret.Add(field);
                }
            }
            return ret;
        }

        /// <summary>
        /// Public, but it still resolves source fields through _fields, so fields must be loaded
        /// first.
        /// </summary>
        public List<ForeignKey> ParseFKeys(XmlNode fKeysNode)
        {
            var fKeys = new List<ForeignKey>();
            foreach (XmlNode fKeyNode in fKeysNode.ChildNodes)
            {
                if (fKeyNode.Name == "FKey")
                {
                    // Errors are caught for each FKey separately, so one bad entry is logged and
                    // skipped while the rest are still read.
                    try
                    {
                        var fKey = new ForeignKey();
                        foreach (XmlNode node in fKeyNode.ChildNodes)
                        {
                            if (node.Name == "Name")
                            {
                                fKey.Name = node.InnerText;
                            }
                            else if (node.Name == "TableId")
                            {
                                // Text that is not a number throws a FormatException here, and
                                // that FKey is dropped.
                                fKey.TableId = Convert.ToUInt64(node.InnerText);
                            }
                            else if (node.Name == "Fields")
                            {
                                foreach (XmlNode fieldNode in node.ChildNodes)
                                {
                                    if (fieldNode.Name == "Field")
                                    {
                                        var field = new RefKeyField();
                                        foreach (XmlNode fieldComponentNode in fieldNode.ChildNodes)
                                        {
                                            if (fieldComponentNode.Name == "SrcID")
                                            {
                                                var fieldId = fieldComponentNode.InnerText;
                                                field.SourceField = GetFieldById(fieldId);
                                                if (field.SourceField == null)
                                                    throw new Exception("Can't find field by id: " + fieldId);
                                            }
                                            else if (fieldComponentNode.Name == "RefName")
                                            {
                                                field.RefName = fieldComponentNode.InnerText;
                                            }
                                            else if (fieldComponentNode.Name == "RefID")
                                            {
                                                field.RefId = Convert.ToInt32(fieldComponentNode.InnerText);
                                            }
                                        }
                                        fKey.Fields.Add(field);
                                    }
                                }
                            }
                        }
                        // A foreign key is kept only if at least one Field element was read.
                        if (fKey.Fields.Count > 0)
                            fKeys.Add(fKey);
                        else
                            Log(LogType.Console, string.Format("FKey {0} does not contain fields.", fKey.Name));
                    }
                    catch (Exception e)
                    {
                        Log(LogType.FileAndConsole, string.Format("ParseFKey error: {0}", e.Message + "  " + e.StackTrace));
                    }
                }
            }
            return fKeys;
        }

        /// <summary>
        /// Linear search over all fields, calculated ones included. Returns the first match or
        /// null.
        /// </summary>
        private KeyField GetFieldById(string id)
        {
            foreach (var field in _fields)
            {
                if (field.Id == id)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Returns the first field whose name matches, with or without one pair of brackets.
        /// </summary>
        private KeyField GetFieldByName(string name)
        {
            foreach (var field in _fields)
            {
                if (CompareFieldsNames(name, field.Name))
                    return field;
            }
            return null;
        }

        #endregion

        /// <summary>
        /// One field described in the Keys XML. The parser set RegExp, IsNull, IsCalculated and
        /// Indexed; the last of these is set when the field is part of a key.
        /// </summary>
        public class KeyField
        {
            public string Id;
            public string Name;
            public string Type;
            public bool Enable;
            public bool Indexed;
            public string RegExp;
            public bool IsCalculated;
            public bool IsNull;

            public bool NeedsQuotes
            {
                get
                {
                    // Case-insensitive match against 13 SQL type names: the character and text
                    // types, xml, uniqueidentifier and the date and time types. A null Type gives
                    // false. FieldIsValid trims quotes from values of these types before matching.
                    return
                        string.Equals(Type, "char", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "varchar", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "text", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "nvarchar", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "ntext", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "xml", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "uniqueidentifier", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "date", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "time", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "datetime2", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "datetimeoffset", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "smalldatetime", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(Type, "datetime", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        /// <summary>
        /// One column of a foreign key. SourceField is the shared KeyField resolved from SrcID, and
        /// RefId and RefName are read as given in the XML.
        /// </summary>
        public class RefKeyField
        {
            public KeyField SourceField;
            public int RefId;
            public string RefName;
        }

        /// <summary>
        /// A value type, so copies of a Key share the same Fields list.
        /// </summary>
        public struct Key
        {
            public string Id;
            public string Name;
            public List<KeyField> Fields;
        }

        /// <summary>
        /// A foreign key read from FKeys, with TableId parsed as an unsigned 64-bit number.
        /// </summary>
        public class ForeignKey
        {
            public string Name;
            public UInt64 TableId;
            public List<RefKeyField> Fields = new List<RefKeyField>();

            /// <summary>
            /// An overload, not an override of object.Equals, so collection lookups such as
            /// List.Contains do not use it. Two keys are equal when they have the same number of
            /// fields, at least one field, and the same SourceField object at each position. Name
            /// and TableId are ignored.
            /// </summary>
            public bool Equals(ForeignKey fKey)
            {
                if (Fields.Count == fKey.Fields.Count && Fields.Count > 0)
                {
                    bool sameKeysFlag = true;
                    for (int i = 0; i < Fields.Count; i++)
                    {
                        if (Fields[i].SourceField != fKey.Fields[i].SourceField)
                        {
                            sameKeysFlag = false;
                            break;
                        }
                    }
                    if (sameKeysFlag)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// True as soon as any source field is marked IsCalculated.
            /// </summary>
            public bool ContainsCalculatedField
            {
                get
                {
                    foreach (var @field in Fields)
                    {
                        if (@field.SourceField.IsCalculated)
                            return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Static, so all controllers share it. It is keyed by field Id and raw value text and
        /// holds at most one entry per field Id.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<string, string>, bool> FieldsValidStates = new Dictionary<KeyValuePair<string, string>, bool>();


        /// <summary>
        /// Collects replies for a group of requests. Once as many nodes have arrived as there are
        /// requests, the whole object is sent as the payload of a new search tab.
        /// </summary>
        public class RelatedSearch
        {
            public ControlOwned ControlOwned;
            public List<SqlSearchRequest> RequestsList = new List<SqlSearchRequest>();
            public List<NodeInfo> ReceivedNodes = new List<NodeInfo>();
            public NodeInfo SourceNode;
        }

        #region Search event

        /// <summary>
        /// Handles only a single search node. It links the node to its parent in the main tree,
        /// updates its tab, marks the parent's search as finished, and posts a completion message.
        /// Returns false when the input is not exactly one search node.
        /// </summary>
        public bool CheckSearchNode(List<NodeInfo> nodes)
        {
            if (nodes.Count != 1 || !UGTree.NodeIsSearch(nodes[0]))
                return false;

            // When the parent is found, the search node takes the parent's NodeInfo as its source
            // and the parent's name.
            var backNode = (UGTreeNode)_controller.Request(UGCommand.FindNode, nodes[0].Description.Parent, ControlOwned.Main.ToString());
            if (backNode != null)
            {
                nodes[0].SqlSearchSourceNode = backNode.NodeInfo;
                nodes[0].Name = backNode.NodeInfo.Name;
            }
            EditSearchTab(nodes[0], nodes[0].SearchId);

            // Removes one occurrence of the parent key. The search status is cleared only when no
            // searches are left running.
            if (RelatedSearchQueryIntKeys.Contains(nodes[0].Description.Parent.IntKey))
                RelatedSearchQueryIntKeys.Remove(nodes[0].Description.Parent.IntKey);

            if (RelatedSearchQueryIntKeys.Count == 0)
            {
                var status = new UGStatusInfo(StatusMessagePriority.MP_SEARCH, -1, -1, string.Empty, false, nodes[0].SearchId);
                _controller.SetStatus(status);
            }

            var node = (UGTreeNode)_controller.Request(UGCommand.GetNodeById, nodes[0].Description.FullKey.ParentId, ControlOwned.Main.ToString());
            var text = string.Format(ProductManager.ReadResource("App/Strings/SearchStrings/drsql/SqlSearch/SearchComplete"),
                                     nodes[0].SearchId + (node != null ? " (" + node.Name + ")" : ""));
            // The message id is 10000 plus the search id, so search 7 gets id 10007, and each
            // search keeps its own notification.
            _controller.Notify(UGCommand.AddMessage, new NotificationMessage((NotificationMessage.MessageId)(10000 + nodes[0].SearchId), NotificationMessage.MessageTypes.Info, text, "", true, true), "");
            return true;
        }

        /// <summary>
        /// Matches a node to the request whose Id equals the node's parent id. Returns true for any
        /// matching node, even when the group is not yet complete.
        /// </summary>
        private bool CheckRelatedSearch(NodeInfo node)
        {
            try
            {
                if (RelatedWaitSearch == null)
                    return false;

                foreach (var request in RelatedWaitSearch.RequestsList)
                {
                    if (request.Id.Id == node.Description.obj_id.Parent.Id)
                    {
                        RelatedWaitSearch.ReceivedNodes.Add(node);

                        // Completion is decided by count only, so the same node arriving twice
                        // counts twice.
                        if (RelatedWaitSearch.RequestsList.Count == RelatedWaitSearch.ReceivedNodes.Count)
                        {
                            // This tab is selected at the current SearchCounter and the counter is
                            // raised afterwards, while AddSearchTab raises it first.
                            RelatedWaitSearch.ControlOwned = (ControlOwned)SearchCounter;

                            _controller.Notify(UGCommand.AddSqlSearchTab, RelatedWaitSearch, "");
                            _controller.Notify(UGCommand.SelectTab, SearchCounter, "");
                            SearchCounter++;

                            // A new, empty group replaces the finished one, so later replies are
                            // collected separately.
                            RelatedWaitSearch = new RelatedSearch();
                        }
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "CheckRelatedSearch error: " + e.Message + "  " + e.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Clears the controller's search list and sets the counter to 0, so the next AddSearchTab
        /// selects tab 1.
        /// </summary>
        public void RefreshSearchCounter()
        {
            _controller.SqlSearchList.Clear();
            SearchCounter = 0;
        }

        /// <summary>
        /// Sends the search id and node together for the tab update. Any exception is logged, not
        /// thrown.
        /// </summary>
        public void EditSearchTab(NodeInfo node, int searchId)
        {
            try
            {
                var notify = new NotifyArgs(searchId, node);
                _controller.Notify(UGCommand.EditSqlSearchTab, notify, "");
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "AddSearchNode error: " + e.Message + "  " + e.StackTrace);
            }
        }

        /// <summary>
        /// The counter is raised before the tab is added, so SelectTab receives the new value.
        /// </summary>
        public void AddSearchTab(NodeInfo node)
        {
            try
            {
                SearchCounter++;
                _controller.Notify(UGCommand.AddSqlSearchTab, node, "");
                _controller.Notify(UGCommand.SelectTab, SearchCounter, "");
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "AddSearchNode error: " + e.Message + "  " + e.StackTrace);
            }
        }

        public void AddSearchTab()
        {
            try
            {
                SearchCounter++;
                _controller.Notify(UGCommand.AddSqlSearchTab, null, "");
                _controller.Notify(UGCommand.SelectTab, SearchCounter, "");
            }
            catch (Exception e)
            {
                Log(LogType.FileAndConsole, "AddSearchNode error: " + e.Message + "  " + e.StackTrace);
            }
        }

        #endregion


        /// <summary>
        /// What ParseKeysXml returns. IsEmpty looks only at Fields, since that is the one section
        /// the parser requires.
        /// </summary>
        public class KeysXml
        {
            public bool IsEmpty
            {
                get
                {
                    return Fields.Count == 0;
                }
            }

            public List<KeyField> Fields = new List<KeyField>();
            public List<Key> Keys = new List<Key>();
            public List<ForeignKey> FKeys = new List<ForeignKey>();
        }

        #region SqlDebugView

        /// <summary>
        /// Prefixes every message with the class tag before passing it to Logger.
        /// </summary>
        private void Log(LogType type, string text)
        {
            Logger.Log(type, string.Format("[SqlSearchController]{0}", text), true);
        }

        /// <summary>
        /// The debug form is created once and then reused.
        /// </summary>
        private void InitializeDebugForm()
        {
            if (_debugForm != null)
                return;
            _debugForm = new SqlDebugForm(this);
        }

        public void ShowDebugForm()
        {
            if (_debugForm == null)
                InitializeDebugForm();
            // The first open form in the application becomes the owner of the debug window.
            _debugForm.Show(Application.OpenForms[0]);
        }

        /// <summary>
        /// Creates the form if needed and updates its tree, without showing it.
        /// </summary>
        public void UpdateDebugForm(string queryString)
        {
            if (_debugForm == null)
                InitializeDebugForm();
            _debugForm.UpdateTree(queryString);
        }

        #endregion

        #region Parser actions

        /// <summary>
        /// Removes matching nodes at every depth of the subtree.
        /// </summary>
        private void RemoveNodes(ParseNode root, List<TokenType> tokens)
        {
            if (root == null || root.Nodes.Count == 0)
                return;
            // Removals are collected and applied after the loop, because removing items from a
            // List while enumerating it with foreach throws.
            List<ParseNode> removingNodes = new List<ParseNode>();
            foreach (ParseNode node in root.Nodes)
            {
                if (tokens.Contains(node.Token.Type))
                {
                    removingNodes.Add(node);
                }
                RemoveNodes(node, tokens);
            }
            foreach (ParseNode node in removingNodes)
            {
                root.Nodes.Remove(node);
            }
        }

        /// <summary>
        /// Produces one line per node, with one dash per level of depth followed by the token type
        /// and its quoted text, for example "-OrExpr ''".
        /// </summary>
        private string DumpTree(ParseNode root, int indent)
        {
            string ret = "";
            string prefix = "";
            for (int i = 0; i < indent; i++)
            {
                prefix += "-";
            }
            ret += string.Format("{2}{0} '{1}'\n", root.Token.Type, root.Token.Text, prefix);
            indent += 1;
            foreach (ParseNode node in root.Nodes)
            {
                ret += DumpTree(node, indent);
            }
            return ret;
        }

        private bool HasToken(ParseNode node, TokenType tokenType)
        {
            return CountTokens(node, tokenType) > 0;
        }

        /// <summary>
        /// Counts the node itself as well as all of its descendants. A null node counts as 0.
        /// </summary>
        private int CountTokens(ParseNode node, TokenType tokenType)
        {
            int ret = 0;
            if (node == null)
                return ret;
            if (node.Token.Type == tokenType)
                ret += 1;
            foreach (ParseNode child in node.Nodes)
            {
                ret += CountTokens(child, tokenType);
            }
            return ret;
        }

        /// <summary>
        /// Looks only at direct children, without recursion. A null parent gives null rather than
        /// an empty list.
        /// </summary>
        private List<ParseNode> GetNodes(ParseNode parentNode, TokenType tokenType)
        {
            if (parentNode == null)
                return null;
            List<ParseNode> tokenNodes = new List<ParseNode>();
            foreach (ParseNode node in parentNode.Nodes)
            {
                if (node.Token.Type == tokenType)
                {
                    tokenNodes.Add(node);
                }
            }
            return tokenNodes;
        }

        #endregion

        #region Backend validator

        //Ключ - сочетание id поля и текста запроса, значение - результат валидации
        public static bool FieldIsValid(KeyField field, string value)
        {
            // Results are cached by field Id and the raw value before any trimming. A cached
            // answer is returned before the field's RegExp is read.
            var compoundKey = new KeyValuePair<string, string>(field.Id, value);
            if (FieldsValidStates.ContainsKey(compoundKey))
                return FieldsValidStates[compoundKey];
            // A field without a pattern rejects every value, including empty ones.
            if (string.IsNullOrEmpty(field.RegExp))
                return false;
            // The pattern "No", with or without the NULL prefix added by ParseFields, accepts
            // every value.
            if (field.RegExp == "No" || field.RegExp == "(NULL)|No")
                return true;
            // Any null or empty value passes, whether or not the field is nullable. These early
            // answers are not cached.
            if ((field.IsNull && value == null) || string.IsNullOrEmpty(value))
                return true;

            try
            {
                var regex = new Regex(field.RegExp, RegexOptions.IgnoreCase);
                // For types that need quotes, quotes and spaces are stripped from both ends, so
                // 'abc' is matched as abc.
                if (field.NeedsQuotes)
                    value = value.Trim('\"', '\'', ' ');

                value = StringEscaper.UnescapeString(value);
                value = StringEscaper.StripSpecialChars(value);
                MatchCollection mcs = regex.Matches(value);
                // The value is valid only when the whole string is exactly one match. With pattern
                // \d+, "123" passes, "12a3" gives two matches and fails, and "abc12" matches only
                // "12" and fails.
                bool fieldValid = mcs.Count == 1 && mcs[0].Value == value;
                //Удаляем старые записи
                var enumerator = FieldsValidStates.Keys.GetEnumerator();
                var toDel = new List<KeyValuePair<string, string>>();
                while (enumerator.MoveNext())
                {
                    if (enumerator.Current.Key.Equals(field.Id))
                        toDel.Add(new KeyValuePair<string, string>(enumerator.Current.Key, enumerator.Current.Value));
                }
                foreach (var td in toDel)
                {
                    FieldsValidStates.Remove(td);
                }
                // Earlier entries for this field were removed just above, so only the most recent
                // value per field stays cached.
                FieldsValidStates.Add(compoundKey, fieldValid);
                return fieldValid;
            }
            catch
            {
                // A pattern that fails to compile, or any other error, gives false without being
                // cached, so the pattern is built again on the next call.
                return false;
            }
        }

        #endregion

        #region Autocomlete

        /// <summary>
        /// Asks the parser which tokens can follow the text typed so far and fills the suggestion
        /// list with them.
        /// </summary>
        public void UpdateSqlAutoComplete(SqlAutoComplete keywordComplete, string queryString)
        {
            List<string> nextTerms = SqlParser.GetNextTokens(queryString);
            // NextTokenType is copied before the empty check, so it is updated even when the list
            // is hidden.
            keywordComplete.NextTokenType = SqlParser.NextTokenType;
            if (nextTerms == null || nextTerms.Count == 0)
            {
                keywordComplete.Visible = false;
                keywordComplete.WordList.Items.Clear();
                return;
            }
            // The list is cleared and refilled in a single delegate, so it can run on the thread
            // that owns the control.
            var del = new MethodInvoker(() =>
            {
                keywordComplete.WordList.Items.Clear();
                foreach (string item in nextTerms)
                {
                    Logger.WriteDebug("UpdateSqlAutoComplete adding " + item, false);
                    keywordComplete.WordList.Items.Add(item);
                }
                keywordComplete.UpdateFormSize();
            });
            // Invoke blocks until the UI thread has filled the list.
            if (keywordComplete.InvokeRequired)
                keywordComplete.Invoke(del);
            else del.Invoke();
        }

        /// <summary>
        /// Criteria whose field Id cannot be found are skipped rather than failed. The first
        /// invalid value stops the check, and an empty list is valid.
        /// </summary>
        public bool QueryValuesIsValid(List<SqlSearchCriterion> searchСriterionsList)
        {
            foreach (SqlSearchCriterion p in searchСriterionsList)
            {
                foreach (var c in p.Сriterions)
                {
                    var fld = GetFieldById(c.fieldId);
                    if (fld != null)
                    {
                        if (!FieldIsValid(fld, c.value))
                            return false;
                    }
                }
            }
            return true;
        }

        #endregion


        /// <summary>
        /// Uses the overloaded ForeignKey.Equals, so two keys match when they share the same source
        /// fields, even if their tables differ.
        /// </summary>
        public bool ContainsFKey(List<ForeignKey> fKeysList, ForeignKey key)
        {
            foreach (ForeignKey fKey in fKeysList)
            {
                if (fKey.Equals(key))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Searches the unfiltered _fKeys, so keys with calculated fields are included, and so is
        /// the given key itself if it is in the list.
        /// </summary>
        public List<ForeignKey> GetSameKeys(ForeignKey key)
        {
            var foreignKeys = new List<ForeignKey>();
            foreach (ForeignKey fKey in _fKeys)
            {
                if (fKey.Equals(key))
                    foreignKeys.Add(fKey);
            }
            return foreignKeys;
        }

        /// <summary>
        /// Groups keys by TableId. For keys on tables 5, 7 and 5, the result is [[first, third],
        /// [second]].
        /// </summary>
        public List<List<ForeignKey>> GetSameTablesKeysList(List<ForeignKey> fKeys)
        {
            var retFKeys = new List<List<ForeignKey>>();

            var tableKeyIdPair = new Dictionary<UInt64, List<ForeignKey>>();

            foreach (var fKey in fKeys)
            {
                if (tableKeyIdPair.ContainsKey(fKey.TableId))
                    tableKeyIdPair[fKey.TableId].Add(fKey);
                else
                    tableKeyIdPair.Add(fKey.TableId, new List<ForeignKey> { fKey });
            }
            // The order of the groups follows Dictionary enumeration, which the Dictionary
            // contract leaves unspecified.
            retFKeys.AddRange(tableKeyIdPair.Values);

            return retFKeys;
        }
    }
}
