/*
 * Parses an input string into a ParseTree by recursive descent, with one private method per
 * grammar rule, starting at ParseStart and descending through LogicExpr, Expr and the keyword
 * rules. Each rule method creates its node, adds it to the parent before reading any tokens, picks
 * a branch with scanner.LookAhead, takes tokens with scanner.Scan, and on normal exit passes its
 * token range up to the parent. The scanner and tree fields are shared by all rule methods, so
 * Parse has to set them before any rule runs. A token of the wrong type records a ParseError and
 * ends only the current rule, so the callers keep parsing and one input can produce several
 * errors.
 */
using System;

namespace TinyPG.Glike
{
    /// <summary>
    /// Holds one scanner for its lifetime and one current tree per Parse call. Every rule method
    /// reads both fields, so calls on one instance must not overlap.
    /// </summary>
    public class Parser
    {
        /// <summary>
        /// Error code given to a ParseError when Scan returns a token whose type differs from the
        /// one the rule required at that point; the message then ends with "Expected" and the
        /// missing type's name.
        /// </summary>
        private const int WarningCode = 4097;
        /// <summary>
        /// Error code given to a ParseError from a default switch branch, where the lookahead token
        /// matched none of the alternatives. No token is taken in that case and parsing goes on
        /// from the same position.
        /// </summary>
        private const int InformationCode = 2;

        /// <summary>
        /// Supplies every token the rules read. Its state carries over between calls, so it is
        /// reset through Init at the start of each Parse.
        /// </summary>
        private Scanner scanner;
        /// <summary>
        /// The tree of the Parse call in progress. Rule methods add their ParseErrors to
        /// tree.Errors here instead of receiving the tree as an argument.
        /// </summary>
        private ParseTree tree;

        /// <summary>
        /// Stores the scanner without reading it. No input is attached until Parse calls Init.
        /// </summary>
        public Parser(Scanner scanner)
        {
            this.scanner = scanner;
        }

        /// <summary>
        /// Parses into a fresh tree. The new tree is stored in the field and then passed on, and
        /// the overload sets the field again to the same object.
        /// </summary>
        public ParseTree Parse(string input)
        {
            this.tree = new ParseTree();

            return Parse(input, tree);
        }

        /// <summary>
        /// Lets the caller supply the tree, whose root becomes the parent of the Start node; the
        /// same tree object is returned with the parse results added to it.
        /// </summary>
        public ParseTree Parse(string input, ParseTree tree)
        {
            // Init has to come before ParseStart, because every LookAhead and Scan in the rule
            // methods reads the input set here.
            scanner.Init(input);
            // Set before parsing so that the rule methods add their errors to the tree being
            // returned, not to a tree left over from an earlier call.
            this.tree = tree;

            // Any syntax errors end up in tree.Errors, so callers have to inspect that list to
            // tell success from failure.
            ParseStart(tree);

            // Copied after ParseStart returns, so it holds whatever the scanner gathered as
            // Skipped during the whole parse.
            tree.Skipped = scanner.Skipped;
            return tree;
        }

        // Parses grammer definition of current node and its children.
        // <Start> ::= <LogicExpr>? EOF;
        private void ParseStart(ParseNode parent)
        {
            // Creates the Start node under the tree root, parses an optional LogicExpr, and then
            // requires EOF. Empty input therefore gives a Start node whose only child is the EOF
            // token node and records no error.
            Token t1;
            ParseNode node;
            ParseNode parseStartNode = parent.CreateNode(scanner.GetToken(TokenType.Start), "Start");
            parent.Nodes.Add(parseStartNode);

            // parse statement <LogicExpr> in Start
            t1 = scanner.LookAhead(TokenType.KW_FROM, TokenType.KW_TO, TokenType.KW_SUBJECT, TokenType.KW_BODY,
                    TokenType.KW_IN, TokenType.KW_ATTNAME, TokenType.KW_AFTER, TokenType.KW_BEFORE,
                    TokenType.KW_NEWER, TokenType.KW_OLDER, TokenType.KW_CREATETIME, TokenType.KW_ATTACH,
                    TokenType.KW_SIZE, TokenType.KW_LARGER, TokenType.KW_SMALLER, TokenType.KW_EXCLUDE,
                    TokenType.WORD, TokenType.KW_UNKNOWN, TokenType.BROPEN, TokenType.KW_ACTUAL_WORK,
                    TokenType.KW_TOTAL_WORK);
            // The case list equals the lookahead set, which is every token that can begin an Expr.
            // Any other first token skips LogicExpr and is checked against EOF. For example, input
            // that begins with BRCLOSE reaches the EOF check directly and gets a WarningCode
            // error.
            switch (t1.Type)
            {
                case TokenType.KW_FROM:
                case TokenType.KW_TO:
                case TokenType.KW_SUBJECT:
                case TokenType.KW_BODY:
                case TokenType.KW_IN:
                case TokenType.KW_ATTNAME:
                case TokenType.KW_AFTER:
                case TokenType.KW_BEFORE:
                case TokenType.KW_NEWER:
                case TokenType.KW_OLDER:
                case TokenType.KW_CREATETIME:
                case TokenType.KW_ATTACH:
                case TokenType.KW_SIZE:
                case TokenType.KW_LARGER:
                case TokenType.KW_SMALLER:
                case TokenType.KW_EXCLUDE:
                case TokenType.WORD:
                case TokenType.KW_UNKNOWN:
                case TokenType.BROPEN:
                case TokenType.KW_ACTUAL_WORK:
                case TokenType.KW_TOTAL_WORK:
                    // LogicExpr is the only direct child of Start apart from the EOF node, so the
                    // tree for one query is rooted at Start, LogicExpr, Expr.
                    ParseLogicExpr(parseStartNode); // AST
                    break;
            }

            // Runs even after errors inside LogicExpr, because those errors return only from their
            // own rule. Leftover tokens, such as a stray BRCLOSE after a complete expression, are
            // reported here.
            t1 = scanner.Scan(TokenType.EOF);
            node = parseStartNode.CreateNode(t1, t1.ToString());
            // The node is added and its range updated before the type check, so a wrong token at
            // the end still shows up in the tree as Start's last child.
            parseStartNode.Token.UpdateRange(t1);
            parseStartNode.Nodes.Add(node); // AST
            // With trailing input such as WORD WORD, the first WORD forms the Expr, no operator
            // follows, and this check finds a WORD instead of EOF. That gives one WarningCode
            // error pointing at the second word.
            if (t1.Type != TokenType.EOF)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.EOF.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                // Returning here leaves the root's token range without the Start range, because
                // the update below is skipped.
                return;
            }

            // Reached only when EOF was found, so the root token's range covers the whole parsed
            // input.
            parent.Token.UpdateRange(parseStartNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <LogicExpr> ::= <Expr> ((ANDOPERATOR | OROPERATOR) <Expr>)*;
        private void ParseLogicExpr(ParseNode parent)
        {
            // Builds one flat LogicExpr node holding alternating children, Expr, operator, Expr
            // and so on. No precedence is applied: WORD ANDOPERATOR WORD OROPERATOR WORD gives
            // five siblings, Expr AND Expr OR Expr, and grouping is left to whatever reads the
            // tree.
            Token t1;
            ParseNode node;
            ParseNode parseLogicExprNode = parent.CreateNode(scanner.GetToken(TokenType.LogicExpr), "LogicExpr");
            parent.Nodes.Add(parseLogicExprNode);

            // parse statement <Expr> in LogicExpr
            ParseExpr(parseLogicExprNode);

            // The first Expr has already been parsed, so this lookahead only decides whether a
            // further operator extends the chain. Zero operators means the LogicExpr holds just
            // that Expr.
            t1 = scanner.LookAhead(TokenType.ANDOPERATOR, TokenType.OROPERATOR);

            // Each pass takes one operator and then one Expr, which keeps the children in strict
            // alternation.
            while ((t1.Type == TokenType.ANDOPERATOR) || (t1.Type == TokenType.OROPERATOR))
            {
                // Reads the operator again inside the loop so that the switch can tell OR from AND
                // and scan the matching type.
                t1 = scanner.LookAhead(TokenType.ANDOPERATOR, TokenType.OROPERATOR);
                switch (t1.Type)
                {
                    case TokenType.OROPERATOR:
                        t1 = scanner.Scan(TokenType.OROPERATOR);
                        node = parseLogicExprNode.CreateNode(t1, t1.ToString());
                        parseLogicExprNode.Token.UpdateRange(t1);
                        parseLogicExprNode.Nodes.Add(node); // AST
                        if (t1.Type != TokenType.OROPERATOR)
                        {
                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                TokenType.OROPERATOR.ToString(), WarningCode, 0,
                                t1.StartPos, t1.StartPos, t1.Length));
                            return;
                        }
                        break;
                    case TokenType.ANDOPERATOR:
                        t1 = scanner.Scan(TokenType.ANDOPERATOR);
                        node = parseLogicExprNode.CreateNode(t1, t1.ToString());
                        parseLogicExprNode.Token.UpdateRange(t1);
                        parseLogicExprNode.Nodes.Add(node); // AST
                        if (t1.Type != TokenType.ANDOPERATOR)
                        {
                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                TokenType.ANDOPERATOR.ToString(), WarningCode, 0,
                                t1.StartPos, t1.StartPos, t1.Length));
                            return;
                        }
                        break;
                    default:
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        break;
                }

                // parse statement <Expr> in LogicExpr
                ParseExpr(parseLogicExprNode);
                // The next iteration depends on this lookahead. A dangling operator, as in WORD
                // ANDOPERATOR EOF, makes ParseExpr record an InformationCode error at EOF without
                // consuming it, and the loop then ends because EOF is not an operator.
                t1 = scanner.LookAhead(TokenType.ANDOPERATOR, TokenType.OROPERATOR);
            }

            // Skipped when an operator scan fails and returns early, in which case the parent's
            // range lacks this LogicExpr's extent.
            parent.Token.UpdateRange(parseLogicExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <Expr> ::= <FromExpr> | <ToExpr> | <SubjExpr> | <BodyExpr> | <InExpr> | <AttNameExpr> | <AfterExpr>
        // | <BeforeExpr> | <NewerExpr> | <OlderExpr> | <CreateTimeExpr> | KW_ATTACH | KW_SIZE | KW_LARGER | KW_SMALLER
        // | <ExcludeExpr> | WORD | <UnknownExpr> | BROPEN <LogicExpr> BRCLOSE | <ActualWorkExpr> | <TotalWorkExpr>;
        private void ParseExpr(ParseNode parent)
        {
            // Creates an Expr node and hands the work to the rule chosen by the lookahead token.
            // Keyword rules get their own child node, single-token alternatives add their token
            // directly under Expr, and BROPEN recurses into ParseLogicExpr, so brackets can nest
            // as deep as the call stack allows.
            Token t1;
            ParseNode node;
            ParseNode parseExprNode = parent.CreateNode(scanner.GetToken(TokenType.Expr), "Expr");
            parent.Nodes.Add(parseExprNode);

            t1 = scanner.LookAhead(TokenType.KW_FROM, TokenType.KW_TO, TokenType.KW_SUBJECT, TokenType.KW_BODY,
                        TokenType.KW_IN, TokenType.KW_ATTNAME, TokenType.KW_AFTER, TokenType.KW_BEFORE,
                        TokenType.KW_NEWER, TokenType.KW_OLDER, TokenType.KW_CREATETIME, TokenType.KW_ATTACH,
                        TokenType.KW_SIZE, TokenType.KW_LARGER, TokenType.KW_SMALLER, TokenType.KW_EXCLUDE,
                        TokenType.WORD, TokenType.KW_UNKNOWN, TokenType.BROPEN, TokenType.KW_ACTUAL_WORK,
                        TokenType.KW_TOTAL_WORK);
            // Each case in this switch matches one type from the lookahead set, so a token outside
            // the set can only reach the default branch.
            switch (t1.Type)
            {
                case TokenType.KW_FROM:
                    ParseFromExpr(parseExprNode);
                    break;
                case TokenType.KW_TO:
                    ParseToExpr(parseExprNode);
                    break;
                case TokenType.KW_SUBJECT:
                    ParseSubjExpr(parseExprNode);
                    break;
                case TokenType.KW_BODY:
                    ParseBodyExpr(parseExprNode);
                    break;
                case TokenType.KW_IN:
                    ParseInExpr(parseExprNode);
                    break;
                case TokenType.KW_ATTNAME:
                    ParseAttNameExpr(parseExprNode);
                    break;
                case TokenType.KW_AFTER:
                    ParseAfterExpr(parseExprNode);
                    break;
                case TokenType.KW_BEFORE:
                    ParseBeforeExpr(parseExprNode);
                    break;
                case TokenType.KW_NEWER:
                    ParseNewerExpr(parseExprNode);
                    break;
                case TokenType.KW_OLDER:
                    ParseOlderExpr(parseExprNode);
                    break;
                case TokenType.KW_CREATETIME:
                    ParseCreateTimeExpr(parseExprNode);
                    break;
                // KW_ATTACH, KW_SIZE, KW_LARGER and KW_SMALLER each stand alone as a whole Expr
                // with no argument. Their token node is added under Expr and no sub-rule is
                // called.
                case TokenType.KW_ATTACH:
                    t1 = scanner.Scan(TokenType.KW_ATTACH);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.KW_ATTACH)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.KW_ATTACH.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.KW_SIZE:
                    t1 = scanner.Scan(TokenType.KW_SIZE);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.KW_SIZE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.KW_SIZE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.KW_LARGER:
                    t1 = scanner.Scan(TokenType.KW_LARGER);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.KW_LARGER)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.KW_LARGER.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.KW_SMALLER:
                    t1 = scanner.Scan(TokenType.KW_SMALLER);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.KW_SMALLER)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.KW_SMALLER.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.KW_EXCLUDE:
                    ParseExcludeExpr(parseExprNode);
                    break;
                // A bare WORD is a complete Expr, so WORD ANDOPERATOR WORD parses as two Expr
                // nodes, each holding one WORD token.
                case TokenType.WORD:
                    t1 = scanner.Scan(TokenType.WORD);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.WORD)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.WORD.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.KW_UNKNOWN:
                    ParseUnknownExpr(parseExprNode);
                    break;
                // Grouping: the BROPEN token, a nested LogicExpr and the BRCLOSE token all become
                // children of this one Expr. BROPEN WORD OROPERATOR WORD BRCLOSE gives
                // Expr(BROPEN, LogicExpr, BRCLOSE).
                case TokenType.BROPEN:
                    t1 = scanner.Scan(TokenType.BROPEN);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.BROPEN)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.BROPEN.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    // parse statement <LogicExpr> in Expr
                    ParseLogicExpr(parseExprNode);
                    // Required even when the nested LogicExpr recorded errors, because those
                    // returned only from the inner rules; a missing close bracket gives a
                    // WarningCode error naming BRCLOSE.
                    t1 = scanner.Scan(TokenType.BRCLOSE);
                    node = parseExprNode.CreateNode(t1, t1.ToString());
                    parseExprNode.Token.UpdateRange(t1);
                    parseExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.BRCLOSE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.BRCLOSE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.KW_ACTUAL_WORK:
                    ParseActualWorkExpr(parseExprNode);
                    break;
                case TokenType.KW_TOTAL_WORK:
                    ParseTotalWorkExpr(parseExprNode);
                    break;
                // Reached when an Expr was required but the token can't start one, for example
                // after a trailing operator. The Expr node stays in the tree with no children, and
                // the token is left for the caller.
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            // Runs after the default branch too, so an empty Expr still passes its range up to the
            // parent.
            parent.Token.UpdateRange(parseExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <FromExpr> ::= KW_FROM <SimpleExpr>;
        private void ParseFromExpr(ParseNode parent)
        {
            // FromExpr is the first of seven rules with the same shape: keyword token, then one
            // SimpleExpr. KW_FROM WORD gives FromExpr(KW_FROM, SimpleExpr(WORD)). The others,
            // ToExpr, SubjExpr, BodyExpr, InExpr, AttNameExpr and UnknownExpr, differ only in the
            // keyword and node name, so a change to one usually applies to all seven.
            Token t1;
            ParseNode node;
            ParseNode parseFromExprNode = parent.CreateNode(scanner.GetToken(TokenType.FromExpr), "FromExpr");
            parent.Nodes.Add(parseFromExprNode);

            t1 = scanner.Scan(TokenType.KW_FROM);
            node = parseFromExprNode.CreateNode(t1, t1.ToString());
            parseFromExprNode.Token.UpdateRange(t1);
            parseFromExprNode.Nodes.Add(node); // AST
            // Callers pick this method after LookAhead saw KW_FROM, so this check exists for the
            // case where Scan yields a token of another type. The node for that token has already
            // been added above.
            if (t1.Type != TokenType.KW_FROM)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_FROM.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                // Returning here skips both the argument and the range update, so the FromExpr
                // node holds only the mismatched token.
                return;
            }

            // parse statement <SimpleExpr> in FromExpr
            ParseSimpleExpr(parseFromExprNode);

            // The parent is either an Expr node or an ExcludeExpr node, depending on which caller
            // reached this rule.
            parent.Token.UpdateRange(parseFromExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <ToExpr> ::= KW_TO <SimpleExpr>;
        private void ParseToExpr(ParseNode parent)
        {
            // Same layout as FromExpr with KW_TO: the keyword token node first, then a SimpleExpr
            // with either one WORD or a bracketed operator chain of words.
            Token t1;
            ParseNode node;
            ParseNode parseToExprNode = parent.CreateNode(scanner.GetToken(TokenType.ToExpr), "ToExpr");
            parent.Nodes.Add(parseToExprNode);

            t1 = scanner.Scan(TokenType.KW_TO);
            node = parseToExprNode.CreateNode(t1, t1.ToString());
            parseToExprNode.Token.UpdateRange(t1);
            parseToExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_TO)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_TO.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            // parse statement <SimpleExpr> in ToExpr
            ParseSimpleExpr(parseToExprNode);

            parent.Token.UpdateRange(parseToExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <SubjExpr> ::= KW_SUBJECT <SimpleExpr>;
        private void ParseSubjExpr(ParseNode parent)
        {
            // Same layout as FromExpr with KW_SUBJECT; a SubjExpr node always has the keyword as
            // its first child, and the SimpleExpr follows when the keyword matched.
            Token t1;
            ParseNode node;
            ParseNode parseSubjExprNode = parent.CreateNode(scanner.GetToken(TokenType.SubjExpr), "SubjExpr");
            parent.Nodes.Add(parseSubjExprNode);

            t1 = scanner.Scan(TokenType.KW_SUBJECT);
            node = parseSubjExprNode.CreateNode(t1, t1.ToString());
            parseSubjExprNode.Token.UpdateRange(t1);
            parseSubjExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_SUBJECT)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_SUBJECT.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            // parse statement <SimpleExpr> in SubjExpr
            ParseSimpleExpr(parseSubjExprNode);

            parent.Token.UpdateRange(parseSubjExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <BodyExpr> ::= KW_BODY <SimpleExpr>;
        private void ParseBodyExpr(ParseNode parent)
        {
            // Same layout as FromExpr with KW_BODY. It can be reached both from ParseExpr and from
            // both branches of ParseExcludeExpr.
            Token t1;
            ParseNode node;
            ParseNode parseBodyExprNode = parent.CreateNode(scanner.GetToken(TokenType.BodyExpr), "BodyExpr");
            parent.Nodes.Add(parseBodyExprNode);

            t1 = scanner.Scan(TokenType.KW_BODY);
            node = parseBodyExprNode.CreateNode(t1, t1.ToString());
            parseBodyExprNode.Token.UpdateRange(t1);
            parseBodyExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_BODY)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_BODY.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            // parse statement <SimpleExpr> in BodyExpr
            ParseSimpleExpr(parseBodyExprNode);

            parent.Token.UpdateRange(parseBodyExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <InExpr> ::= KW_IN <SimpleExpr>;
        private void ParseInExpr(ParseNode parent)
        {
            // Same layout as FromExpr with KW_IN. Only ParseExpr calls this rule; KW_IN is not
            // among the tokens ParseExcludeExpr accepts, so an InExpr cannot appear under an
            // ExcludeExpr.
            Token t1;
            ParseNode node;
            ParseNode parseInExprNode = parent.CreateNode(scanner.GetToken(TokenType.InExpr), "InExpr");
            parent.Nodes.Add(parseInExprNode);

            t1 = scanner.Scan(TokenType.KW_IN);
            node = parseInExprNode.CreateNode(t1, t1.ToString());
            parseInExprNode.Token.UpdateRange(t1);
            parseInExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_IN)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_IN.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            // parse statement <SimpleExpr> in InExpr
            ParseSimpleExpr(parseInExprNode);

            parent.Token.UpdateRange(parseInExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <AttNameExpr> ::= KW_ATTNAME <SimpleExpr>;
        private void ParseAttNameExpr(ParseNode parent)
        {
            // Same layout as FromExpr with KW_ATTNAME, which is separate from the bare KW_ATTACH
            // token that ParseExpr and ParseExcludeExpr add directly.
            Token t1;
            ParseNode node;
            ParseNode parseAttNameExprNode = parent.CreateNode(scanner.GetToken(TokenType.AttNameExpr), "AttNameExpr");
            parent.Nodes.Add(parseAttNameExprNode);

            t1 = scanner.Scan(TokenType.KW_ATTNAME);
            node = parseAttNameExprNode.CreateNode(t1, t1.ToString());
            parseAttNameExprNode.Token.UpdateRange(t1);
            parseAttNameExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_ATTNAME)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_ATTNAME.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            // parse statement <SimpleExpr> in AttNameExpr
            ParseSimpleExpr(parseAttNameExprNode);

            parent.Token.UpdateRange(parseAttNameExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <UnknownExpr> ::= KW_UNKNOWN <SimpleExpr>;
        private void ParseUnknownExpr(ParseNode parent)
        {
            // Same layout as FromExpr with KW_UNKNOWN; the keyword takes the same SimpleExpr
            // argument as the other text rules.
            Token t1;
            ParseNode node;
            ParseNode parseUnknownExprNode = parent.CreateNode(scanner.GetToken(TokenType.UnknownExpr), "UnknownExpr");
            parent.Nodes.Add(parseUnknownExprNode);

            t1 = scanner.Scan(TokenType.KW_UNKNOWN);
            node = parseUnknownExprNode.CreateNode(t1, t1.ToString());
            parseUnknownExprNode.Token.UpdateRange(t1);
            parseUnknownExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_UNKNOWN)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_UNKNOWN.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            // parse statement <SimpleExpr> in UnknownExpr
            ParseSimpleExpr(parseUnknownExprNode);

            parent.Token.UpdateRange(parseUnknownExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <AfterExpr> ::= KW_AFTER (DATE | RELATIVE_DATE);
        private void ParseAfterExpr(ParseNode parent)
        {
            // AfterExpr is the first of four rules with the same shape, a keyword followed by
            // exactly one DATE or RELATIVE_DATE token. KW_AFTER DATE gives AfterExpr(KW_AFTER,
            // DATE). BeforeExpr, NewerExpr and OlderExpr repeat this layout with their own
            // keyword.
            Token t1;
            ParseNode node;
            ParseNode parseAfterExprNode = parent.CreateNode(scanner.GetToken(TokenType.AfterExpr), "AfterExpr");
            parent.Nodes.Add(parseAfterExprNode);

            t1 = scanner.Scan(TokenType.KW_AFTER);
            node = parseAfterExprNode.CreateNode(t1, t1.ToString());
            parseAfterExprNode.Token.UpdateRange(t1);
            parseAfterExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_AFTER)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_AFTER.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // The argument type is chosen by lookahead, and that same type is then scanned. A WORD
            // here matches neither case and reaches the default branch, so no argument is taken.
            t1 = scanner.LookAhead(TokenType.DATE, TokenType.RELATIVE_DATE);
            switch (t1.Type)
            {
                case TokenType.DATE:
                    t1 = scanner.Scan(TokenType.DATE);
                    node = parseAfterExprNode.CreateNode(t1, t1.ToString());
                    parseAfterExprNode.Token.UpdateRange(t1);
                    parseAfterExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.RELATIVE_DATE:
                    t1 = scanner.Scan(TokenType.RELATIVE_DATE);
                    node = parseAfterExprNode.CreateNode(t1, t1.ToString());
                    parseAfterExprNode.Token.UpdateRange(t1);
                    parseAfterExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.RELATIVE_DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.RELATIVE_DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                // Leaves the AfterExpr with only its keyword child and records an InformationCode
                // error. The token that was not taken is then seen by the caller, for example as
                // the next token of a LogicExpr.
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            parent.Token.UpdateRange(parseAfterExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <BeforeExpr> ::= KW_BEFORE (DATE | RELATIVE_DATE);
        private void ParseBeforeExpr(ParseNode parent)
        {
            // Same layout as AfterExpr with KW_BEFORE; either date form is accepted and becomes
            // the node's second child.
            Token t1;
            ParseNode node;
            ParseNode parseBeforeExprNode = parent.CreateNode(scanner.GetToken(TokenType.BeforeExpr), "BeforeExpr");
            parent.Nodes.Add(parseBeforeExprNode);

            t1 = scanner.Scan(TokenType.KW_BEFORE);
            node = parseBeforeExprNode.CreateNode(t1, t1.ToString());
            parseBeforeExprNode.Token.UpdateRange(t1);
            parseBeforeExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_BEFORE)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_BEFORE.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            t1 = scanner.LookAhead(TokenType.DATE, TokenType.RELATIVE_DATE);
            switch (t1.Type)
            {
                case TokenType.DATE:
                    t1 = scanner.Scan(TokenType.DATE);
                    node = parseBeforeExprNode.CreateNode(t1, t1.ToString());
                    parseBeforeExprNode.Token.UpdateRange(t1);
                    parseBeforeExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.RELATIVE_DATE:
                    t1 = scanner.Scan(TokenType.RELATIVE_DATE);
                    node = parseBeforeExprNode.CreateNode(t1, t1.ToString());
                    parseBeforeExprNode.Token.UpdateRange(t1);
                    parseBeforeExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.RELATIVE_DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.RELATIVE_DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            parent.Token.UpdateRange(parseBeforeExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <NewerExpr> ::= KW_NEWER (DATE | RELATIVE_DATE);
        private void ParseNewerExpr(ParseNode parent)
        {
            // Same layout as AfterExpr with KW_NEWER, accepting DATE or RELATIVE_DATE as its one
            // argument token.
            Token t1;
            ParseNode node;
            ParseNode parseNewerExprNode = parent.CreateNode(scanner.GetToken(TokenType.NewerExpr), "NewerExpr");
            parent.Nodes.Add(parseNewerExprNode);

            t1 = scanner.Scan(TokenType.KW_NEWER);
            node = parseNewerExprNode.CreateNode(t1, t1.ToString());
            parseNewerExprNode.Token.UpdateRange(t1);
            parseNewerExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_NEWER)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_NEWER.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            t1 = scanner.LookAhead(TokenType.DATE, TokenType.RELATIVE_DATE);
            switch (t1.Type)
            {
                case TokenType.DATE:
                    t1 = scanner.Scan(TokenType.DATE);
                    node = parseNewerExprNode.CreateNode(t1, t1.ToString());
                    parseNewerExprNode.Token.UpdateRange(t1);
                    parseNewerExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.RELATIVE_DATE:
                    t1 = scanner.Scan(TokenType.RELATIVE_DATE);
                    node = parseNewerExprNode.CreateNode(t1, t1.ToString());
                    parseNewerExprNode.Token.UpdateRange(t1);
                    parseNewerExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.RELATIVE_DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.RELATIVE_DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            parent.Token.UpdateRange(parseNewerExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <OlderExpr> ::= KW_OLDER (DATE | RELATIVE_DATE);
        private void ParseOlderExpr(ParseNode parent)
        {
            // Same layout as AfterExpr with KW_OLDER; a missing argument gives an InformationCode
            // error, not a WarningCode one.
            Token t1;
            ParseNode node;
            ParseNode parseOlderExprNode = parent.CreateNode(scanner.GetToken(TokenType.OlderExpr), "OlderExpr");
            parent.Nodes.Add(parseOlderExprNode);

            t1 = scanner.Scan(TokenType.KW_OLDER);
            node = parseOlderExprNode.CreateNode(t1, t1.ToString());
            parseOlderExprNode.Token.UpdateRange(t1);
            parseOlderExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_OLDER)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_OLDER.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            t1 = scanner.LookAhead(TokenType.DATE, TokenType.RELATIVE_DATE);
            switch (t1.Type)
            {
                case TokenType.DATE:
                    t1 = scanner.Scan(TokenType.DATE);
                    node = parseOlderExprNode.CreateNode(t1, t1.ToString());
                    parseOlderExprNode.Token.UpdateRange(t1);
                    parseOlderExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.RELATIVE_DATE:
                    t1 = scanner.Scan(TokenType.RELATIVE_DATE);
                    node = parseOlderExprNode.CreateNode(t1, t1.ToString());
                    parseOlderExprNode.Token.UpdateRange(t1);
                    parseOlderExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.RELATIVE_DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.RELATIVE_DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            parent.Token.UpdateRange(parseOlderExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <CreateTimeExpr> ::= KW_CREATETIME (DATERANGE | DATE);
        private void ParseCreateTimeExpr(ParseNode parent)
        {
            // Like the date rules, except that the argument is DATERANGE or DATE; RELATIVE_DATE is
            // not in the lookahead set, so KW_CREATETIME followed by RELATIVE_DATE records an
            // error.
            Token t1;
            ParseNode node;
            ParseNode parseCreateTimeExprNode = parent.CreateNode(scanner.GetToken(TokenType.CreateTimeExpr), "CreateTimeExpr");
            parent.Nodes.Add(parseCreateTimeExprNode);

            t1 = scanner.Scan(TokenType.KW_CREATETIME);
            node = parseCreateTimeExprNode.CreateNode(t1, t1.ToString());
            parseCreateTimeExprNode.Token.UpdateRange(t1);
            parseCreateTimeExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_CREATETIME)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_CREATETIME.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // DATERANGE and DATE each have their own case, and whichever type is scanned becomes
            // the CreateTimeExpr node's second child.
            t1 = scanner.LookAhead(TokenType.DATERANGE, TokenType.DATE);
            switch (t1.Type)
            {
                case TokenType.DATERANGE:
                    t1 = scanner.Scan(TokenType.DATERANGE);
                    node = parseCreateTimeExprNode.CreateNode(t1, t1.ToString());
                    parseCreateTimeExprNode.Token.UpdateRange(t1);
                    parseCreateTimeExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.DATERANGE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.DATERANGE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                case TokenType.DATE:
                    t1 = scanner.Scan(TokenType.DATE);
                    node = parseCreateTimeExprNode.CreateNode(t1, t1.ToString());
                    parseCreateTimeExprNode.Token.UpdateRange(t1);
                    parseCreateTimeExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.DATE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.DATE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            parent.Token.UpdateRange(parseCreateTimeExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <ActualWorkExpr> ::= KW_ACTUAL_WORK BROPEN DIGITS BRCLOSE;
        private void ParseActualWorkExpr(ParseNode parent)
        {
            // A fixed sequence of four tokens with no alternatives. Every token is scanned and
            // checked in turn, and the rule stops at the first mismatch, so KW_ACTUAL_WORK BROPEN
            // WORD gives a node with three token children and a WarningCode error naming DIGITS.
            Token t1;
            ParseNode node;
            ParseNode parseActualWorkExprNode = parent.CreateNode(scanner.GetToken(TokenType.ActualWorkExpr), "ActualWorkExpr");
            parent.Nodes.Add(parseActualWorkExprNode);

            t1 = scanner.Scan(TokenType.KW_ACTUAL_WORK);
            node = parseActualWorkExprNode.CreateNode(t1, t1.ToString());
            parseActualWorkExprNode.Token.UpdateRange(t1);
            parseActualWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_ACTUAL_WORK)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_ACTUAL_WORK.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // Unlike Expr's bracket group, this BROPEN is scanned without a lookahead, so any
            // other token here is reported as a WarningCode mismatch.
            t1 = scanner.Scan(TokenType.BROPEN);
            node = parseActualWorkExprNode.CreateNode(t1, t1.ToString());
            parseActualWorkExprNode.Token.UpdateRange(t1);
            parseActualWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.BROPEN)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.BROPEN.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // Exactly one DIGITS token is allowed between the brackets; operators or further words
            // are not parsed here.
            t1 = scanner.Scan(TokenType.DIGITS);
            node = parseActualWorkExprNode.CreateNode(t1, t1.ToString());
            parseActualWorkExprNode.Token.UpdateRange(t1);
            parseActualWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.DIGITS)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.DIGITS.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // The closing bracket completes the four children, KW_ACTUAL_WORK BROPEN DIGITS
            // BRCLOSE, and only then is the range passed up to the parent.
            t1 = scanner.Scan(TokenType.BRCLOSE);
            node = parseActualWorkExprNode.CreateNode(t1, t1.ToString());
            parseActualWorkExprNode.Token.UpdateRange(t1);
            parseActualWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.BRCLOSE)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.BRCLOSE.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            parent.Token.UpdateRange(parseActualWorkExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <TotalWorkExpr> ::= KW_TOTAL_WORK BROPEN DIGITS BRCLOSE;
        private void ParseTotalWorkExpr(ParseNode parent)
        {
            // Same four-token sequence as ActualWorkExpr, with KW_TOTAL_WORK in place of
            // KW_ACTUAL_WORK; each step's error names the type that was expected.
            Token t1;
            ParseNode node;
            ParseNode parseTotalWorkExprNode = parent.CreateNode(scanner.GetToken(TokenType.TotalWorkExpr), "TotalWorkExpr");
            parent.Nodes.Add(parseTotalWorkExprNode);

            t1 = scanner.Scan(TokenType.KW_TOTAL_WORK);
            node = parseTotalWorkExprNode.CreateNode(t1, t1.ToString());
            parseTotalWorkExprNode.Token.UpdateRange(t1);
            parseTotalWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_TOTAL_WORK)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_TOTAL_WORK.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // The bracket is required at once after the keyword; there is no form without the
            // brackets.
            t1 = scanner.Scan(TokenType.BROPEN);
            node = parseTotalWorkExprNode.CreateNode(t1, t1.ToString());
            parseTotalWorkExprNode.Token.UpdateRange(t1);
            parseTotalWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.BROPEN)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.BROPEN.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // A single DIGITS token is the only argument; its text is placed in the tree as it
            // stands and not converted here.
            t1 = scanner.Scan(TokenType.DIGITS);
            node = parseTotalWorkExprNode.CreateNode(t1, t1.ToString());
            parseTotalWorkExprNode.Token.UpdateRange(t1);
            parseTotalWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.DIGITS)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.DIGITS.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // A mismatch here leaves a TotalWorkExpr with four children, the last being the wrong
            // token, and skips the parent range update.
            t1 = scanner.Scan(TokenType.BRCLOSE);
            node = parseTotalWorkExprNode.CreateNode(t1, t1.ToString());
            parseTotalWorkExprNode.Token.UpdateRange(t1);
            parseTotalWorkExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.BRCLOSE)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.BRCLOSE.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }

            parent.Token.UpdateRange(parseTotalWorkExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <ExcludeExpr> ::= KW_EXCLUDE (<Item> | BROPEN (<Item> | WORD ((OROPERATOR | ANDOPERATOR) WORD)*) BRCLOSE);
        // <Item> ::= <FromExpr> | <ToExpr> | <SubjExpr> | <BodyExpr> | <AttNameExpr> | KW_ATTACH | WORD | <UnknownExpr> | KW_SIZE
        //          | KW_LARGER | KW_SMALLER | <AfterExpr> | <BeforeExpr> | <NewerExpr> | <OlderExpr> | <CreateTimeExpr>;
        private void ParseExcludeExpr(ParseNode parent)
        {
            // After KW_EXCLUDE comes either one item, added directly under ExcludeExpr, or a
            // bracket group. The group holds one item, or a WORD chain joined by operators. Items
            // are not wrapped in Expr nodes, and KW_IN, KW_EXCLUDE, KW_ACTUAL_WORK and
            // KW_TOTAL_WORK are not accepted as items.
            Token t1;
            ParseNode node;
            ParseNode parseExcludeExprNode = parent.CreateNode(scanner.GetToken(TokenType.ExcludeExpr), "ExcludeExpr");
            parent.Nodes.Add(parseExcludeExprNode);

            t1 = scanner.Scan(TokenType.KW_EXCLUDE);
            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
            parseExcludeExprNode.Token.UpdateRange(t1);
            parseExcludeExprNode.Nodes.Add(node); // AST
            if (t1.Type != TokenType.KW_EXCLUDE)
            {
                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                    TokenType.KW_EXCLUDE.ToString(), WarningCode, 0,
                    t1.StartPos, t1.StartPos, t1.Length));
                return;
            }
            // This set is the item tokens plus BROPEN, so the outer switch only chooses between a
            // bare item and a bracket group.
            t1 = scanner.LookAhead(TokenType.KW_FROM, TokenType.KW_TO, TokenType.KW_SUBJECT, TokenType.KW_BODY,
                TokenType.KW_ATTNAME, TokenType.KW_ATTACH, TokenType.WORD, TokenType.KW_UNKNOWN, TokenType.KW_SIZE, TokenType.KW_LARGER,
                TokenType.KW_SMALLER, TokenType.KW_AFTER, TokenType.KW_BEFORE, TokenType.KW_NEWER, TokenType.KW_OLDER,
                TokenType.KW_CREATETIME, TokenType.BROPEN);
            switch (t1.Type)
            {
                case TokenType.KW_FROM:
                case TokenType.KW_TO:
                case TokenType.KW_SUBJECT:
                case TokenType.KW_ATTNAME:
                case TokenType.KW_AFTER:
                case TokenType.KW_BEFORE:
                case TokenType.KW_NEWER:
                case TokenType.KW_OLDER:
                case TokenType.KW_CREATETIME:
                case TokenType.KW_BODY:
                case TokenType.KW_ATTACH:
                case TokenType.KW_SIZE:
                case TokenType.KW_LARGER:
                case TokenType.KW_SMALLER:
                case TokenType.KW_UNKNOWN:
                case TokenType.WORD:
                    // Same set minus BROPEN; the following switch has one case for each item type.
                    t1 = scanner.LookAhead(TokenType.KW_FROM, TokenType.KW_TO, TokenType.KW_SUBJECT, TokenType.KW_BODY,
                        TokenType.KW_ATTNAME, TokenType.KW_ATTACH, TokenType.WORD, TokenType.KW_UNKNOWN,
                        TokenType.KW_SIZE, TokenType.KW_LARGER, TokenType.KW_SMALLER, TokenType.KW_AFTER,
                        TokenType.KW_BEFORE, TokenType.KW_NEWER, TokenType.KW_OLDER, TokenType.KW_CREATETIME);
                    switch (t1.Type)
                    {
                        case TokenType.KW_FROM:
                            ParseFromExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_TO:
                            ParseToExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_SUBJECT:
                            ParseSubjExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_BODY:
                            ParseBodyExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_ATTNAME:
                            ParseAttNameExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_ATTACH:
                            t1 = scanner.Scan(TokenType.KW_ATTACH);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_ATTACH)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_ATTACH.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.WORD:
                            t1 = scanner.Scan(TokenType.WORD);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.WORD)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.WORD.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_UNKNOWN:
                            ParseUnknownExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_SIZE:
                            t1 = scanner.Scan(TokenType.KW_SIZE);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_SIZE)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_SIZE.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_LARGER:
                            t1 = scanner.Scan(TokenType.KW_LARGER);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_LARGER)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_LARGER.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_SMALLER:
                            t1 = scanner.Scan(TokenType.KW_SMALLER);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_SMALLER)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_SMALLER.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_AFTER:
                            ParseAfterExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_BEFORE:
                            ParseBeforeExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_NEWER:
                            ParseNewerExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_OLDER:
                            ParseOlderExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_CREATETIME:
                            ParseCreateTimeExpr(parseExcludeExprNode); // AST
                            break;
                        default:
                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                                t1.StartPos, t1.StartPos, t1.Length));
                            break;
                    }
                    break;
                // The bracket group: KW_EXCLUDE BROPEN KW_FROM WORD BRCLOSE gives
                // ExcludeExpr(KW_EXCLUDE, BROPEN, FromExpr, BRCLOSE). A non-WORD item is followed
                // directly by BRCLOSE, so operators may only join words.
                case TokenType.BROPEN:
                    t1 = scanner.Scan(TokenType.BROPEN);
                    node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                    parseExcludeExprNode.Token.UpdateRange(t1);
                    parseExcludeExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.BROPEN)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.BROPEN.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    // No BROPEN in this set, so a nested bracket after the opening one matches no
                    // case and reaches the default branch.
                    t1 = scanner.LookAhead(TokenType.KW_FROM, TokenType.KW_TO, TokenType.KW_SUBJECT, TokenType.KW_BODY,
                        TokenType.KW_ATTNAME, TokenType.KW_ATTACH, TokenType.KW_SIZE, TokenType.KW_LARGER, TokenType.KW_SMALLER,
                        TokenType.KW_UNKNOWN, TokenType.KW_AFTER, TokenType.KW_BEFORE, TokenType.KW_NEWER, TokenType.KW_OLDER,
                        TokenType.KW_CREATETIME, TokenType.WORD);
                    switch (t1.Type)
                    {
                        case TokenType.KW_FROM:
                            ParseFromExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_TO:
                            ParseToExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_SUBJECT:
                            ParseSubjExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_BODY:
                            ParseBodyExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_ATTNAME:
                            ParseAttNameExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_ATTACH:
                            t1 = scanner.Scan(TokenType.KW_ATTACH);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_ATTACH)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_ATTACH.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_SIZE:
                            t1 = scanner.Scan(TokenType.KW_SIZE);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_SIZE)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_SIZE.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_LARGER:
                            t1 = scanner.Scan(TokenType.KW_LARGER);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_LARGER)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_LARGER.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_SMALLER:
                            t1 = scanner.Scan(TokenType.KW_SMALLER);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.KW_SMALLER)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.KW_SMALLER.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            break;
                        case TokenType.KW_UNKNOWN:
                            ParseUnknownExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_AFTER:
                            ParseAfterExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_BEFORE:
                            ParseBeforeExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_NEWER:
                            ParseNewerExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_OLDER:
                            ParseOlderExpr(parseExcludeExprNode); // AST
                            break;
                        case TokenType.KW_CREATETIME:
                            ParseCreateTimeExpr(parseExcludeExprNode); // AST
                            break;
                        // Only a WORD inside the brackets may start an operator chain. BROPEN WORD
                        // OROPERATOR WORD BRCLOSE gives five token children directly under
                        // ExcludeExpr, with no SimpleExpr node between them.
                        case TokenType.WORD:
                            t1 = scanner.Scan(TokenType.WORD);
                            node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                            parseExcludeExprNode.Token.UpdateRange(t1);
                            parseExcludeExprNode.Nodes.Add(node); // AST
                            if (t1.Type != TokenType.WORD)
                            {
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                    TokenType.WORD.ToString(), WarningCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                return;
                            }
                            // The chain repeats while an operator follows. Each pass takes one
                            // operator and one WORD, so the words and operators alternate.
                            t1 = scanner.LookAhead(TokenType.OROPERATOR, TokenType.ANDOPERATOR);
                            while ((t1.Type == TokenType.OROPERATOR) || (t1.Type == TokenType.ANDOPERATOR))
                            {
                                t1 = scanner.LookAhead(TokenType.OROPERATOR, TokenType.ANDOPERATOR);
                                switch (t1.Type)
                                {
                                    case TokenType.OROPERATOR:
                                        t1 = scanner.Scan(TokenType.OROPERATOR);
                                        node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                                        parseExcludeExprNode.Token.UpdateRange(t1);
                                        parseExcludeExprNode.Nodes.Add(node); // AST
                                        if (t1.Type != TokenType.OROPERATOR)
                                        {
                                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                                TokenType.OROPERATOR.ToString(), WarningCode, 0,
                                                t1.StartPos, t1.StartPos, t1.Length));
                                            return;
                                        }
                                        break;
                                    case TokenType.ANDOPERATOR:
                                        t1 = scanner.Scan(TokenType.ANDOPERATOR);
                                        node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                                        parseExcludeExprNode.Token.UpdateRange(t1);
                                        parseExcludeExprNode.Nodes.Add(node); // AST
                                        if (t1.Type != TokenType.ANDOPERATOR)
                                        {
                                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                                TokenType.ANDOPERATOR.ToString(), WarningCode, 0,
                                                t1.StartPos, t1.StartPos, t1.Length));
                                            return;
                                        }
                                        break;
                                    default:
                                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                                            t1.StartPos, t1.StartPos, t1.Length));
                                        break;
                                }
                                // After an operator, only a WORD is allowed. A keyword such as
                                // KW_FROM here gives a WarningCode error and ends the whole
                                // ExcludeExpr, including the closing bracket check.
                                t1 = scanner.Scan(TokenType.WORD);
                                node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                                parseExcludeExprNode.Token.UpdateRange(t1);
                                parseExcludeExprNode.Nodes.Add(node); // AST
                                if (t1.Type != TokenType.WORD)
                                {
                                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                        TokenType.WORD.ToString(), WarningCode, 0,
                                        t1.StartPos, t1.StartPos, t1.Length));
                                    return;
                                }
                                t1 = scanner.LookAhead(TokenType.OROPERATOR, TokenType.ANDOPERATOR);
                            }
                            break;
                        default:
                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                                t1.StartPos, t1.StartPos, t1.Length));
                            break;
                    }
                    // Every bracket branch ends here, including the default branch, so even an
                    // empty group is checked for its closing bracket.
                    t1 = scanner.Scan(TokenType.BRCLOSE);
                    node = parseExcludeExprNode.CreateNode(t1, t1.ToString());
                    parseExcludeExprNode.Token.UpdateRange(t1);
                    parseExcludeExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.BRCLOSE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.BRCLOSE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                // Reached when KW_EXCLUDE is followed by nothing it accepts, such as EOF. The
                // ExcludeExpr then holds only the keyword.
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            // Like every rule, this update is skipped by the early returns above, so after an
            // error the parent's range covers only what came before this rule.
            parent.Token.UpdateRange(parseExcludeExprNode.Token);
        }

        // Parses grammer definition of current node and its children.
        // <SimpleExpr> ::= BROPEN WORD ((OROPERATOR | ANDOPERATOR) WORD)* BRCLOSE | WORD;
        private void ParseSimpleExpr(ParseNode parent)
        {
            // The argument of the seven text rules, either one WORD or a bracketed chain of words
            // joined by OROPERATOR or ANDOPERATOR. BROPEN WORD OROPERATOR WORD ANDOPERATOR WORD
            // BRCLOSE gives a SimpleExpr with seven token children in input order, with no
            // grouping by operator.
            Token t1;
            ParseNode node;
            ParseNode parseSimpleExprNode = parent.CreateNode(scanner.GetToken(TokenType.SimpleExpr), "SimpleExpr");
            parent.Nodes.Add(parseSimpleExprNode);

            // Only BROPEN and WORD can start a SimpleExpr; a keyword such as KW_FROM right after
            // KW_TO reaches the default branch.
            t1 = scanner.LookAhead(TokenType.BROPEN, TokenType.WORD);
            switch (t1.Type)
            {
                case TokenType.BROPEN:
                    t1 = scanner.Scan(TokenType.BROPEN);
                    node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                    parseSimpleExprNode.Token.UpdateRange(t1);
                    parseSimpleExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.BROPEN)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.BROPEN.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    // The first element inside the brackets has to be a WORD; an empty pair,
                    // BROPEN BRCLOSE, fails here with a WarningCode error naming WORD.
                    t1 = scanner.Scan(TokenType.WORD);
                    node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                    parseSimpleExprNode.Token.UpdateRange(t1);
                    parseSimpleExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.WORD)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.WORD.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    // Zero operators is allowed, so BROPEN WORD BRCLOSE is a valid bracketed form
                    // equal in content to a bare WORD.
                    t1 = scanner.LookAhead(TokenType.OROPERATOR, TokenType.ANDOPERATOR);
                    while ((t1.Type == TokenType.OROPERATOR) || (t1.Type == TokenType.ANDOPERATOR))
                    {
                        t1 = scanner.LookAhead(TokenType.OROPERATOR, TokenType.ANDOPERATOR);
                        switch (t1.Type)
                        {
                            case TokenType.OROPERATOR:
                                t1 = scanner.Scan(TokenType.OROPERATOR);
                                node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                                parseSimpleExprNode.Token.UpdateRange(t1);
                                parseSimpleExprNode.Nodes.Add(node); // AST
                                if (t1.Type != TokenType.OROPERATOR)
                                {
                                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                        TokenType.OROPERATOR.ToString(), WarningCode, 0,
                                        t1.StartPos, t1.StartPos, t1.Length));
                                    return;
                                }
                                break;
                            case TokenType.ANDOPERATOR:
                                t1 = scanner.Scan(TokenType.ANDOPERATOR);
                                node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                                parseSimpleExprNode.Token.UpdateRange(t1);
                                parseSimpleExprNode.Nodes.Add(node); // AST
                                if (t1.Type != TokenType.ANDOPERATOR)
                                {
                                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                        TokenType.ANDOPERATOR.ToString(), WarningCode, 0,
                                        t1.StartPos, t1.StartPos, t1.Length));
                                    return;
                                }
                                break;
                            default:
                                tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                                    t1.StartPos, t1.StartPos, t1.Length));
                                break;
                        }
                        // Each operator must be followed by a WORD. A trailing operator, as in
                        // BROPEN WORD OROPERATOR BRCLOSE, gives a WarningCode error here, and the
                        // closing bracket check is skipped.
                        t1 = scanner.Scan(TokenType.WORD);
                        node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                        parseSimpleExprNode.Token.UpdateRange(t1);
                        parseSimpleExprNode.Nodes.Add(node); // AST
                        if (t1.Type != TokenType.WORD)
                        {
                            tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                                TokenType.WORD.ToString(), WarningCode, 0,
                                t1.StartPos, t1.StartPos, t1.Length));
                            return;
                        }
                        t1 = scanner.LookAhead(TokenType.OROPERATOR, TokenType.ANDOPERATOR);
                    }
                    // Checked once the lookahead no longer shows an operator; a WORD directly
                    // after another WORD inside brackets is reported here as not being BRCLOSE.
                    t1 = scanner.Scan(TokenType.BRCLOSE);
                    node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                    parseSimpleExprNode.Token.UpdateRange(t1);
                    parseSimpleExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.BRCLOSE)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.BRCLOSE.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                // The unbracketed form takes exactly one WORD, so an operator after it is left for
                // the enclosing LogicExpr loop rather than joined into this SimpleExpr.
                case TokenType.WORD:
                    t1 = scanner.Scan(TokenType.WORD);
                    node = parseSimpleExprNode.CreateNode(t1, t1.ToString());
                    parseSimpleExprNode.Token.UpdateRange(t1);
                    parseSimpleExprNode.Nodes.Add(node); // AST
                    if (t1.Type != TokenType.WORD)
                    {
                        tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found. Expected " +
                            TokenType.WORD.ToString(), WarningCode, 0,
                            t1.StartPos, t1.StartPos, t1.Length));
                        return;
                    }
                    break;
                // Leaves an empty SimpleExpr under the keyword rule and records an InformationCode
                // error. The keyword rule then passes its range up as usual, because its own
                // parsing did not fail.
                default:
                    tree.Errors.Add(new ParseError("Unexpected token '" + t1.Text.Replace("\n", "") + "' found.", InformationCode, 0,
                        t1.StartPos, t1.StartPos, t1.Length));
                    break;
            }

            // The parent is always one of the seven keyword rule nodes, since they are the only
            // callers of this method.
            parent.Token.UpdateRange(parseSimpleExprNode.Token);
        }
    }
}
