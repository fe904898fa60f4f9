using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TinyPG.Glike
{
    /// <summary>
    /// Rule and token kinds of the Glike search language. The order matters: when two expected
    /// tokens match the same length, the lower value wins (keywords before KW_UNKNOWN and WORD,
    /// ANDOPERATOR before the WHITESPACE skip token, DATE before DIGITS).
    /// </summary>
    public enum TokenType
    {
        _NONE_ = 0,
        _UNDETERMINED_ = 1,

        // Non-terminals
        Start = 2,
        LogicExpr,
        Expr,
        FromExpr,
        ToExpr,
        SubjExpr,
        BodyExpr,
        InExpr,
        AttNameExpr,
        UnknownExpr,
        AfterExpr,
        BeforeExpr,
        NewerExpr,
        OlderExpr,
        CreateTimeExpr,
        ActualWorkExpr,
        TotalWorkExpr,
        ExcludeExpr,
        SimpleExpr,

        // Terminals
        EOF,
        OROPERATOR,
        ANDOPERATOR,
        BROPEN,
        BRCLOSE,
        KW_FROM,
        KW_TO,
        KW_SUBJECT,
        KW_BODY,
        KW_IN,
        KW_ATTNAME,
        KW_AFTER,
        KW_BEFORE,
        KW_NEWER,
        KW_OLDER,
        KW_CREATETIME,
        KW_ATTACH,
        KW_SIZE,
        KW_LARGER,
        KW_SMALLER,
        KW_ACTUAL_WORK,
        KW_TOTAL_WORK,
        KW_EXCLUDE,
        KW_UNKNOWN,
        DATERANGE,
        RELATIVE_DATE,
        DATE,
        DIGITS,
        WORD,

        // Skip token
        WHITESPACE
    }

    /// <summary>
    /// A scanned token, or the range of a rule node.
    /// </summary>
    public class Token
    {
        /// <summary>Creates an empty token at position 0.</summary>
        public Token()
            : this(0, 0)
        {
        }

        /// <summary>Creates an undetermined token covering the given range.</summary>
        public Token(int start, int end)
        {
            Type = TokenType._UNDETERMINED_;
            StartPos = start;
            EndPos = end;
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

        /// <summary>Length of the covered range.</summary>
        public int Length
        {
            get { return EndPos - StartPos; }
        }

        /// <summary>Skip tokens (whitespace) met just before this token.</summary>
        public List<Token> Skipped { get; set; }

        /// <summary>Widens this token's range so that it also covers the given token.</summary>
        public void UpdateRange(Token token)
        {
            if (token.StartPos < StartPos)
                StartPos = token.StartPos;
            if (token.EndPos > EndPos)
                EndPos = token.EndPos;
        }

        public override string ToString()
        {
            return Text != null ? Type + " '" + Text + "'" : Type.ToString();
        }
    }

    /// <summary>
    /// Regular expression scanner driven by the token lists the parser expects. Whitespace is
    /// the AND operator wherever the parser expects one, and is skipped everywhere else.
    /// </summary>
    public class Scanner
    {
        private readonly Dictionary<TokenType, Regex> _patterns = new Dictionary<TokenType, Regex>();
        private readonly List<TokenType> _skipList = new List<TokenType> { TokenType.WHITESPACE };
        private Token _lookAheadToken;

        /// <summary>Text being scanned.</summary>
        public string Input;

        /// <summary>Position of the next token.</summary>
        public int StartPos;

        /// <summary>End of the last scanned token.</summary>
        public int EndPos;

        /// <summary>Skip tokens passed so far.</summary>
        public List<Token> Skipped = new List<Token>();

        public Scanner()
        {
            const RegexOptions ic = RegexOptions.IgnoreCase;
            Add(TokenType.EOF, @"\z");
            Add(TokenType.OROPERATOR, @"\s+OR\s+");
            Add(TokenType.ANDOPERATOR, @"\s+(?:AND\s+)?");
            Add(TokenType.BROPEN, @"\(");
            Add(TokenType.BRCLOSE, @"\)");
            Add(TokenType.KW_FROM, "from:", ic);
            Add(TokenType.KW_TO, "to:", ic);
            Add(TokenType.KW_SUBJECT, "subject:", ic);
            Add(TokenType.KW_BODY, "body:", ic);
            Add(TokenType.KW_IN, "in:", ic);
            Add(TokenType.KW_ATTNAME, "filename:", ic);
            Add(TokenType.KW_AFTER, "after:", ic);
            Add(TokenType.KW_BEFORE, "before:", ic);
            Add(TokenType.KW_NEWER, "newer:", ic);
            Add(TokenType.KW_OLDER, "older:", ic);
            Add(TokenType.KW_CREATETIME, "createtime:", ic);
            Add(TokenType.KW_ATTACH, @"has:attachment\b", ic);
            Add(TokenType.KW_SIZE, @"size:\d+[kmg]?\b", ic);
            Add(TokenType.KW_LARGER, @"larger:\d+[kmg]?\b", ic);
            Add(TokenType.KW_SMALLER, @"smaller:\d+[kmg]?\b", ic);
            Add(TokenType.KW_ACTUAL_WORK, "actualwork:", ic);
            Add(TokenType.KW_TOTAL_WORK, "totalwork:", ic);
            Add(TokenType.KW_EXCLUDE, "-");
            Add(TokenType.KW_UNKNOWN, "[A-Za-z_][A-Za-z0-9_]*:");
            Add(TokenType.DATERANGE, @"\[\d{4,14} \d{4,14}\]");
            Add(TokenType.RELATIVE_DATE, @"\d+[dwmy]\b", ic);
            Add(TokenType.DATE, @"\d{4,14}\b");
            Add(TokenType.DIGITS, @"\d+");
            Add(TokenType.WORD, "\"[^\"]*\"|[^\\s()\":\\-][^\\s()\":]*");
            Add(TokenType.WHITESPACE, @"\s+");
        }

        private void Add(TokenType type, string pattern, RegexOptions options = RegexOptions.None)
        {
            // \G anchors each pattern at the scan position.
            _patterns.Add(type, new Regex(@"\G(?:" + pattern + ")", options | RegexOptions.CultureInvariant));
        }

        /// <summary>Starts scanning a new input.</summary>
        public void Init(string input)
        {
            Input = input ?? "";
            StartPos = EndPos = 0;
            Skipped = new List<Token>();
            _lookAheadToken = null;
        }

        /// <summary>Returns an empty token of the given kind at the current position (for rule nodes).</summary>
        public Token GetToken(TokenType type)
        {
            return new Token(StartPos, EndPos) { Type = type };
        }

        /// <summary>Scans the next token and moves past it.</summary>
        public Token Scan(params TokenType[] expectedTokens)
        {
            var token = LookAhead(expectedTokens);
            _lookAheadToken = null;
            Skipped.AddRange(token.Skipped);
            StartPos = EndPos = token.EndPos;
            return token;
        }

        /// <summary>
        /// Returns the next token without moving past it: the longest match among the expected
        /// tokens, the lower kind on equal length. Skip tokens are passed over. When nothing
        /// matches, the token is _UNDETERMINED_, holds the next character (or "EOF") and covers
        /// nothing. A determined result is kept until the next Scan.
        /// </summary>
        public Token LookAhead(params TokenType[] expectedTokens)
        {
            if (_lookAheadToken != null && _lookAheadToken.Type != TokenType._UNDETERMINED_)
                return _lookAheadToken;

            var skipped = new List<Token>();
            var pos = StartPos;
            Token token;
            while (true)
            {
                token = new Token(pos, pos);
                var length = -1;
                foreach (var type in expectedTokens)
                    Match(type, pos, token, ref length);
                foreach (var type in _skipList)
                    Match(type, pos, token, ref length);

                if (length < 0)
                {
                    token.Text = pos < Input.Length ? Input.Substring(pos, 1) : "EOF";
                    break;
                }
                token.EndPos = pos + length;
                token.Text = Input.Substring(pos, length);
                if (!_skipList.Contains(token.Type))
                    break;
                skipped.Add(token);
                pos = token.EndPos;
            }

            token.Skipped = skipped;
            _lookAheadToken = token;
            return token;
        }

        private void Match(TokenType type, int pos, Token best, ref int length)
        {
            var match = _patterns[type].Match(Input, pos);
            if (match.Success && (match.Length > length || match.Length == length && type < best.Type))
            {
                length = match.Length;
                best.Type = type;
            }
        }
    }
}
