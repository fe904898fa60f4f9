using System;
using System.Collections.Generic;

namespace TinyPG.Glike
{
    /// <summary>
    /// Errors found while parsing.
    /// </summary>
    public class ParseErrors : List<ParseError>
    {
    }

    /// <summary>
    /// One parse error.
    /// </summary>
    public class ParseError
    {
        public ParseError(string message, int code, int line, int col, int pos, int length)
        {
            Message = message;
            Code = code;
            Line = line;
            Column = col;
            Position = pos;
            Length = length;
        }

        public string Message { get; private set; }
        public int Code { get; private set; }
        public int Line { get; private set; }
        public int Column { get; private set; }
        public int Position { get; private set; }
        public int Length { get; private set; }
    }

    /// <summary>
    /// A node of the parse tree: a rule with its children, or a scanned token.
    /// </summary>
    public class ParseNode
    {
        protected ParseNode(Token token, string text)
        {
            Token = token;
            Text = text;
            Nodes = new List<ParseNode>();
        }

        /// <summary>Child nodes in input order.</summary>
        public List<ParseNode> Nodes { get; private set; }

        /// <summary>The node this one was created under.</summary>
        public ParseNode Parent { get; set; }

        /// <summary>Token of the node; its Type is the rule or token kind.</summary>
        public Token Token { get; set; }

        /// <summary>Display text of the node.</summary>
        public string Text { get; set; }

        /// <summary>Set by callers once the node has been turned into a search field.</summary>
        public bool IsProcessed { get; set; }

        /// <summary>Creates a child node of this node (it is not added to Nodes).</summary>
        public virtual ParseNode CreateNode(Token token, string text)
        {
            return new ParseNode(token, text) { Parent = this };
        }

        /// <summary>
        /// True when this node or a node below it is a WORD with the given text (any case).
        /// </summary>
        public bool HasWord(string word)
        {
            if (Token.Type == TokenType.WORD && string.Equals(Token.Text, word, StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (var node in Nodes)
            {
                if (node.HasWord(word))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Root of a parse: Nodes[0] is the Start node; Errors holds what went wrong.
    /// </summary>
    public class ParseTree : ParseNode
    {
        public ParseTree()
            : base(new Token(), "ParseTree")
        {
            Errors = new ParseErrors();
            Skipped = new List<Token>();
        }

        /// <summary>Errors of this parse.</summary>
        public ParseErrors Errors { get; private set; }

        /// <summary>Skip tokens passed by the scanner.</summary>
        public List<Token> Skipped { get; set; }
    }
}
