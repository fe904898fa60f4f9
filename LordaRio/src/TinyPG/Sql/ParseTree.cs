using System.Collections.Generic;
using System.Text;

namespace TinyPG.Sql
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
        public ParseError(string message, int position, int length)
        {
            Message = message;
            Position = position;
            Length = length;
        }

        public string Message { get; private set; }
        public int Position { get; private set; }
        public int Length { get; private set; }
    }

    /// <summary>
    /// A node of the parse tree: a rule with its children, or a scanned token. Callers edit,
    /// clone, trim and print trees and parse the printed text again.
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

        /// <summary>Creates a child node of this node (it is not added to Nodes).</summary>
        public virtual ParseNode CreateNode(Token token, string text)
        {
            return new ParseNode(token, text) { Parent = this };
        }

        /// <summary>Deep copy with the same parent; the children of the copy point to the copy.</summary>
        public ParseNode Clone()
        {
            var clone = new ParseNode(Token.Clone(), Text) { Parent = Parent };
            foreach (var node in Nodes)
            {
                var child = node.Clone();
                child.Parent = clone;
                clone.Nodes.Add(child);
            }
            return clone;
        }

        /// <summary>
        /// Removes the children of the given kind that are left without a neighbour: those at
        /// either end, and all but one of a run (as after a term was taken out of "a AND b AND c").
        /// </summary>
        public void Trim(TokenType type)
        {
            for (var i = Nodes.Count - 1; i >= 0; i--)
            {
                if (Nodes[i].Token.Type == type &&
                    (i == 0 || i == Nodes.Count - 1 || Nodes[i - 1].Token.Type == type))
                    Nodes.RemoveAt(i);
            }
        }

        /// <summary>
        /// The token texts below this node in input order, one blank apart (EOF left out); the
        /// result parses to the same tree.
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            AppendText(text);
            return text.ToString();
        }

        private void AppendText(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Token.Text) && Token.Type != TokenType.EOF)
            {
                if (text.Length > 0)
                    text.Append(' ');
                text.Append(Token.Text);
            }
            foreach (var node in Nodes)
                node.AppendText(text);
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
        }

        /// <summary>Errors of this parse.</summary>
        public ParseErrors Errors { get; private set; }
    }
}
