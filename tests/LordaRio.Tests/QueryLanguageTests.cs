using System.Collections.Generic;
using System.Linq;
using Xunit;
using G = TinyPG.Glike;
using NextTokenTypes = TinyPG.Sql.Parser.NextTokenTypes;
using S = TinyPG.Sql;

namespace LordaRio.Tests
{
    /// <summary>
    /// The Glike mail-search language and the SQL condition language of the search controls.
    /// </summary>
    public class QueryLanguageTests
    {
        private readonly G.Parser _glike = new G.Parser(new G.Scanner());
        private readonly TinyPG.Compiler.Parser _sql = new TinyPG.Compiler.Parser(new S.Scanner());

        public QueryLanguageTests()
        {
            _sql.UpdateScannerRules(new List<string> { "Name", "CustomerID", "Order Date" });
        }

        [Theory]
        [InlineData("from:bob", G.TokenType.FromExpr, "KW_FROM WORD")]
        [InlineData("to:(alice bob)", G.TokenType.ToExpr, "KW_TO BROPEN WORD ANDOPERATOR WORD BRCLOSE")]
        [InlineData("subject:report", G.TokenType.SubjExpr, "KW_SUBJECT WORD")]
        [InlineData("body:hi", G.TokenType.BodyExpr, "KW_BODY WORD")]
        [InlineData("hello -spam", G.TokenType.ExcludeExpr, "WORD ANDOPERATOR KW_EXCLUDE WORD")]
        [InlineData("after:20200101 before:2d", G.TokenType.BeforeExpr, "KW_AFTER DATE ANDOPERATOR KW_BEFORE RELATIVE_DATE")]
        [InlineData("has:attachment", G.TokenType.KW_ATTACH, "KW_ATTACH")]
        [InlineData("(a OR b) c", G.TokenType.OROPERATOR, "BROPEN WORD OROPERATOR WORD BRCLOSE ANDOPERATOR WORD")]
        public void GlikeQueryParsesIntoTheNodesTheSearchControlsRead(string query, G.TokenType kind, string leaves)
        {
            var tree = _glike.Parse(query);

            Assert.Empty(tree.Errors);
            var start = tree.Nodes[0];
            Assert.Equal(G.TokenType.Start, start.Token.Type);
            Assert.Contains(All(start), n => n.Token.Type == kind);
            Assert.Equal(leaves + " EOF", string.Join(" ", All(start).Where(n => n.Nodes.Count == 0).Select(n => n.Token.Type)));
            // The controls rebuild query text by joining token texts, so the blanks live in tokens.
            Assert.Equal(query, string.Concat(All(start).Select(n => n.Token.Text)));
            Assert.All(All(start).Skip(1), n => Assert.Contains(n, n.Parent.Nodes));
        }

        [Theory]
        [InlineData("from:")]
        [InlineData("(a b")]
        [InlineData("a )")]
        [InlineData("hello ")]
        public void MalformedGlikeQueryGivesParseError(string query)
        {
            Assert.NotEmpty(_glike.Parse(query).Errors);
        }

        [Theory]
        [InlineData("a or b", true)]
        [InlineData("a OR b", false)]
        public void OnlyLowerCaseOrIsAWord(string query, bool hasWord)
        {
            Assert.Equal(hasWord, _glike.Parse(query).Nodes[0].HasWord("or"));
        }

        [Theory]
        [InlineData("Name = 'x' AND (CustomerID = 1 OR CustomerID = 2)")]
        [InlineData("[Order Date] >= 20200101 OR Name LIKE 'a%' AND CustomerID <> 5")]
        [InlineData("((Name = 'it\\'s' OR Order Date < 3) AND CustomerID<=7)")]
        public void SqlConditionParsesAndItsTextParsesToTheSameTree(string query)
        {
            var tree = _sql.Parse(query);

            Assert.Empty(tree.Errors);
            var orExpr = tree.Nodes[0].Nodes[0];
            Assert.Equal(S.TokenType.OrExpr, orExpr.Token.Type);
            Assert.All(orExpr.Nodes.Where(n => n.Token.Type != S.TokenType.OR), n => Assert.Equal(S.TokenType.AndExpr, n.Token.Type));
            var compare = All(tree).First(n => n.Token.Type == S.TokenType.CompareExpr && n.Nodes[0].Token.Type == S.TokenType.FIELDNAME);
            Assert.Equal(S.TokenType.VALUE, compare.Nodes[2].Token.Type);
            var again = _sql.Parse(tree.Nodes[0].ToString());
            Assert.Empty(again.Errors);
            Assert.Equal(Dump(tree), Dump(again));
        }

        [Theory]
        [InlineData("Unknown = 1")]
        [InlineData("Name = 1 OR")]
        [InlineData("(Name = 1")]
        [InlineData("Name = 1 x")]
        public void MalformedSqlConditionGivesParseError(string query)
        {
            Assert.NotEmpty(_sql.Parse(query).Errors);
        }

        [Fact]
        public void TakingAGroupOutOfAnAndSequenceLeavesParsableText()
        {
            var and = _sql.Parse("Name = 1 AND (CustomerID = 2 OR CustomerID = 3) AND CustomerID = 4").Nodes[0].Nodes[0].Nodes[0];
            and.Nodes.RemoveAt(2);
            and.Trim(S.TokenType.AND);

            Assert.Equal("Name = 1 AND CustomerID = 4", and.ToString());
            Assert.Equal(and.ToString(), and.Clone().ToString());
        }

        [Theory]
        [InlineData("", NextTokenTypes.Database, "Order Date")]
        [InlineData("Name = 'x' AND Cus", NextTokenTypes.Database, "CustomerID")]
        [InlineData("Name ", NextTokenTypes.Condition, "LIKE")]
        [InlineData("Name = ", NextTokenTypes.Value, null)]
        [InlineData("(Name = 'x' ", NextTokenTypes.Logic, ")")]
        [InlineData("Unknown ", NextTokenTypes.None, null)]
        public void AutocompleteOffersWhatMayFollowTheCaret(string text, NextTokenTypes next, string offered)
        {
            var tokens = _sql.GetNextTokens(text);

            Assert.Equal(next, _sql.NextTokenType);
            if (offered == null)
                Assert.Empty(tokens);
            else
                Assert.Contains(offered, tokens);
        }

        private static IEnumerable<G.ParseNode> All(G.ParseNode node)
        {
            return new[] { node }.Concat(node.Nodes.SelectMany(All));
        }

        private static IEnumerable<S.ParseNode> All(S.ParseNode node)
        {
            return new[] { node }.Concat(node.Nodes.SelectMany(All));
        }

        private static string Dump(S.ParseNode node)
        {
            return node.Token.Type + ":" + node.Token.Text + "(" + string.Join(",", node.Nodes.Select(Dump)) + ")";
        }
    }
}
