using System;
using System.Collections.Generic;
using TinyPG.Sql;
using TinyPG.Sql.Parser;

namespace TinyPG.Compiler
{
    /// <summary>
    /// Parser of the SQL condition language of SQL search:
    /// Start -> OrExpr? EOF; OrExpr -> AndExpr (OR AndExpr)*; AndExpr -> CompareExpr (AND CompareExpr)*;
    /// CompareExpr -> FIELDNAME (= | &lt;&gt; | &lt; | &gt; | &lt;= | &gt;= | LIKE) VALUE | BROPEN OrExpr BRCLOSE.
    /// Also tells the autocomplete what may follow a typed text.
    /// </summary>
    public class Parser
    {
        private static readonly TokenType[] Operand = { TokenType.FIELDNAME, TokenType.BROPEN };
        private static readonly TokenType[] Comparisons =
        {
            TokenType.EQUALS, TokenType.NOTEQUALS, TokenType.SMALLER, TokenType.LARGER,
            TokenType.SMALLERTHAN, TokenType.LARGERTHAN, TokenType.LIKE
        };
        private static readonly string[] ComparisonTexts = { "=", "<>", "<", ">", "<=", ">=", "LIKE" };
        private static readonly TokenType[] Follow = { TokenType.AND, TokenType.OR, TokenType.BRCLOSE, TokenType.EOF };
        private static readonly char[] WordBreaks = { ' ', '(', ')' };

        private readonly Scanner _scanner;
        private List<string> _fieldNames = new List<string>();
        private ParseTree _tree;

        public Parser(Scanner scanner)
        {
            _scanner = scanner;
        }

        /// <summary>What the text given to the last GetNextTokens call expects next.</summary>
        public NextTokenTypes NextTokenType { get; private set; }

        /// <summary>Sets the field names of the current table: they scan as FIELDNAME and are offered by GetNextTokens.</summary>
        public void UpdateScannerRules(List<string> fieldNames)
        {
            _fieldNames = new List<string>(fieldNames);
            _scanner.UpdateRules(_fieldNames);
        }

        #region Parsing

        /// <summary>Parses a condition; never throws, errors go to the tree's Errors.</summary>
        public ParseTree Parse(string input)
        {
            _tree = new ParseTree();
            _scanner.Init(input);
            var start = Add(_tree, _scanner.GetToken(TokenType.Start));
            if (_scanner.LookAhead(TokenType.EOF, TokenType.FIELDNAME, TokenType.BROPEN).Type == TokenType.EOF || ParseOrExpr(start))
                Expect(start, TokenType.EOF);
            return _tree;
        }

        private bool ParseOrExpr(ParseNode parent)
        {
            var node = Add(parent, _scanner.GetToken(TokenType.OrExpr));
            if (!ParseAndExpr(node))
                return false;
            while (_scanner.LookAhead(Follow).Type == TokenType.OR)
            {
                if (!Expect(node, TokenType.OR) || !ParseAndExpr(node))
                    return false;
            }
            return true;
        }

        private bool ParseAndExpr(ParseNode parent)
        {
            var node = Add(parent, _scanner.GetToken(TokenType.AndExpr));
            if (!ParseCompareExpr(node))
                return false;
            while (_scanner.LookAhead(Follow).Type == TokenType.AND)
            {
                if (!Expect(node, TokenType.AND) || !ParseCompareExpr(node))
                    return false;
            }
            return true;
        }

        private bool ParseCompareExpr(ParseNode parent)
        {
            var node = Add(parent, _scanner.GetToken(TokenType.CompareExpr));
            if (_scanner.LookAhead(Operand).Type == TokenType.BROPEN)
                return Expect(node, TokenType.BROPEN) && ParseOrExpr(node) && Expect(node, TokenType.BRCLOSE);
            return Expect(node, TokenType.FIELDNAME) && Expect(node, Comparisons) && Expect(node, TokenType.VALUE);
        }

        /// <summary>Scans one of the expected tokens into parent, or records an error.</summary>
        private bool Expect(ParseNode parent, params TokenType[] expected)
        {
            var token = _scanner.Scan(expected);
            if (Array.IndexOf(expected, token.Type) < 0)
            {
                _tree.Errors.Add(new ParseError(string.Format("Unexpected token '{0}' found. Expected {1}", token.Text,
                    string.Join(", ", expected)), token.StartPos, token.EndPos - token.StartPos));
                return false;
            }
            Add(parent, token);
            return true;
        }

        private static ParseNode Add(ParseNode parent, Token token)
        {
            var node = parent.CreateNode(token, string.IsNullOrEmpty(token.Text) ? token.Type.ToString() : token.Text);
            parent.Nodes.Add(node);
            return node;
        }

        #endregion

        #region Autocomplete

        /// <summary>
        /// Returns the words that may follow the text before the caret (the word being typed is
        /// left out) and sets NextTokenType: field names after nothing, a bracket, AND or OR; the
        /// comparisons after a field; nothing for a value; AND, OR (and ")" inside brackets)
        /// after a value. Text that does not scan gives an empty list.
        /// </summary>
        public List<string> GetNextTokens(string textToCaret)
        {
            var text = textToCaret ?? "";
            _scanner.Init(text.Substring(0, text.LastIndexOfAny(WordBreaks) + 1));
            var next = NextTokenTypes.Database;
            var depth = 0;
            while (_scanner.LookAhead(TokenType.EOF).Type != TokenType.EOF)
            {
                var token = _scanner.Scan(Expected(next, depth));
                switch (token.Type)
                {
                    case TokenType._UNDETERMINED_:
                        NextTokenType = NextTokenTypes.None;
                        return new List<string>();
                    case TokenType.BROPEN:
                        depth++;
                        break;
                    case TokenType.BRCLOSE:
                        depth--;
                        break;
                    case TokenType.FIELDNAME:
                        next = NextTokenTypes.Condition;
                        break;
                    case TokenType.VALUE:
                        next = NextTokenTypes.Logic;
                        break;
                    case TokenType.AND:
                    case TokenType.OR:
                        next = NextTokenTypes.Database;
                        break;
                    default:
                        next = NextTokenTypes.Value;
                        break;
                }
            }

            NextTokenType = next;
            switch (next)
            {
                case NextTokenTypes.Database:
                    return new List<string>(_fieldNames);
                case NextTokenTypes.Condition:
                    return new List<string>(ComparisonTexts);
                case NextTokenTypes.Logic:
                    return depth > 0 ? new List<string> { "AND", "OR", ")" } : new List<string> { "AND", "OR" };
                default:
                    return new List<string>();
            }
        }

        private static TokenType[] Expected(NextTokenTypes next, int depth)
        {
            switch (next)
            {
                case NextTokenTypes.Database:
                    return Operand;
                case NextTokenTypes.Condition:
                    return Comparisons;
                case NextTokenTypes.Value:
                    return new[] { TokenType.VALUE };
                default:
                    return depth > 0 ? new[] { TokenType.AND, TokenType.OR, TokenType.BRCLOSE } : new[] { TokenType.AND, TokenType.OR };
            }
        }

        #endregion
    }
}
