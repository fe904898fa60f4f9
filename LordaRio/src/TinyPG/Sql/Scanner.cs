using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TinyPG.Sql
{
    /// <summary>
    /// Rule and token kinds of the SQL condition language. AND and OR are printed by name into
    /// request texts, so their names are the keywords themselves.
    /// </summary>
    public enum TokenType
    {
        _NONE_ = 0,
        _UNDETERMINED_ = 1,

        // Non-terminals
        Start = 2,
        OrExpr,
        AndExpr,
        CompareExpr,

        // Terminals
        EOF,
        BROPEN,
        BRCLOSE,
        OR,
        AND,
        FIELDNAME,
        LARGERTHAN,
        SMALLERTHAN,
        NOTEQUALS,
        EQUALS,
        LARGER,
        SMALLER,
        LIKE,
        VALUE,

        // Skip token
        WHITESPACE
    }

    /// <summary>
    /// A scanned token, or the kind of a rule node.
    /// </summary>
    public class Token
    {
        /// <summary>Creates an undetermined token with empty text.</summary>
        public Token()
        {
            Type = TokenType._UNDETERMINED_;
            Text = "";
        }

        /// <summary>Token or rule kind.</summary>
        public TokenType Type { get; set; }

        /// <summary>Scanned text; empty for rule tokens.</summary>
        public string Text { get; set; }

        /// <summary>Start position in the input.</summary>
        public int StartPos { get; set; }

        /// <summary>End position (exclusive) in the input.</summary>
        public int EndPos { get; set; }

        /// <summary>Copy of this token.</summary>
        public Token Clone()
        {
            return (Token)MemberwiseClone();
        }

        public override string ToString()
        {
            return Type + " '" + Text + "'";
        }
    }

    /// <summary>
    /// Regular expression scanner of the SQL condition language. Field names are set at run time
    /// (UpdateRules); a name in brackets is always a FIELDNAME.
    /// </summary>
    public class Scanner
    {
        private const string BracketedName = @"\[[^\]]+\]";
        private readonly Dictionary<TokenType, Regex> _patterns = new Dictionary<TokenType, Regex>();
        private string _input = "";
        private int _pos;
        private Token _lookAheadToken;

        public Scanner()
        {
            Add(TokenType.EOF, @"\z");
            Add(TokenType.BROPEN, @"\(");
            Add(TokenType.BRCLOSE, @"\)");
            Add(TokenType.OR, @"OR\b", RegexOptions.IgnoreCase);
            Add(TokenType.AND, @"AND\b", RegexOptions.IgnoreCase);
            Add(TokenType.FIELDNAME, BracketedName);
            Add(TokenType.LARGERTHAN, ">=");
            Add(TokenType.SMALLERTHAN, "<=");
            Add(TokenType.NOTEQUALS, "<>");
            Add(TokenType.EQUALS, "=");
            Add(TokenType.LARGER, ">");
            Add(TokenType.SMALLER, "<");
            Add(TokenType.LIKE, @"LIKE\b", RegexOptions.IgnoreCase);
            Add(TokenType.VALUE, @"'(?:[^'\\]|\\.)*'|[^\s()'<>=]+");
            Add(TokenType.WHITESPACE, @"\s+");
        }

        private void Add(TokenType type, string pattern, RegexOptions options = RegexOptions.None)
        {
            // \G anchors each pattern at the scan position.
            _patterns[type] = new Regex(@"\G(?:" + pattern + ")", options | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Sets the field names that scan as FIELDNAME (besides names in brackets). Longer names
        /// are tried first, and a name must not run on into letters or digits.
        /// </summary>
        public void UpdateRules(IEnumerable<string> fieldNames)
        {
            var names = fieldNames.Where(n => !string.IsNullOrEmpty(n)).OrderByDescending(n => n.Length).Select(Regex.Escape).ToList();
            Add(TokenType.FIELDNAME, names.Count == 0 ? BracketedName : BracketedName + "|(?:" + string.Join("|", names) + @")(?!\w)");
        }

        /// <summary>Starts scanning a new input.</summary>
        public void Init(string input)
        {
            _input = input ?? "";
            _pos = 0;
            _lookAheadToken = null;
        }

        /// <summary>Returns an empty token of the given kind (for rule nodes).</summary>
        public Token GetToken(TokenType type)
        {
            return new Token { Type = type, StartPos = _pos, EndPos = _pos };
        }

        /// <summary>Scans the next token and moves past it.</summary>
        public Token Scan(params TokenType[] expectedTokens)
        {
            var token = LookAhead(expectedTokens);
            _lookAheadToken = null;
            _pos = token.EndPos;
            return token;
        }

        /// <summary>
        /// Returns the next token without moving past it: whitespace is skipped, the longest
        /// match among the expected tokens wins, the lower kind on equal length. When nothing
        /// matches, the token is _UNDETERMINED_, holds the next character (or "EOF") and covers
        /// nothing. A determined result is kept until the next Scan.
        /// </summary>
        public Token LookAhead(params TokenType[] expectedTokens)
        {
            if (_lookAheadToken != null && _lookAheadToken.Type != TokenType._UNDETERMINED_)
                return _lookAheadToken;

            var pos = _pos + _patterns[TokenType.WHITESPACE].Match(_input, _pos).Length;
            var token = new Token { StartPos = pos, EndPos = pos };
            var length = -1;
            foreach (var type in expectedTokens)
            {
                var match = _patterns[type].Match(_input, pos);
                if (match.Success && (match.Length > length || match.Length == length && type < token.Type))
                {
                    length = match.Length;
                    token.Type = type;
                }
            }
            if (length < 0)
                token.Text = pos < _input.Length ? _input.Substring(pos, 1) : "EOF";
            else
            {
                token.EndPos = pos + length;
                token.Text = _input.Substring(pos, length);
            }
            _lookAheadToken = token;
            return token;
        }
    }
}
