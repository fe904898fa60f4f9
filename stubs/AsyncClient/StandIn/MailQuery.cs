// Stand-in for the recovery engine's mail search: evaluates the query the program sends (the
// search language with bare words, quoted phrases, from:/to:/cc:/bcc:/subject:/body:/filename:/
// in:, after:/before:/newer:/older:/createtime:, has:attachment, size:/larger:/smaller:, -, AND,
// OR and brackets, plus the separate fields of a console search) against the messages of a
// StandInSource.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AsyncClient.DataTypes.Full;

namespace AsyncClient.StandIn
{
    /// <summary>A parsed mail query.</summary>
    public sealed class MailQuery
    {
        private const char EscapedColon = '\uE000';
        private readonly List<string> _tokens = new List<string>();
        private readonly bool _wholeWords;
        private int _position;
        private Func<SourceItem, bool> _match = m => true;

        private MailQuery(bool wholeWords)
        {
            _wholeWords = wholeWords;
        }

        /// <summary>The words searched for, with their field (null for any field); excluded words are left out.</summary>
        public List<KeyValuePair<string, string>> Terms { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>False when the file was opened without searching attachments: has:attachment and filename: match nothing.</summary>
        public bool SearchAttachments { get; set; } = true;

        /// <summary>Only messages with a greater index match.</summary>
        public ulong MinIndex { get; private set; }

        /// <summary>Builds the query of a search request; throws <see cref="FormatException"/> for a query it cannot read.</summary>
        public static MailQuery FromFindQuery(FindQuery query)
        {
            var result = new MailQuery(query.FindWholeWords);
            foreach (var field in query.FindFields.Where(f => !string.IsNullOrEmpty(f.FindString)))
            {
                var text = field.FindString;
                switch ((field.FieldName ?? "").ToLowerInvariant())
                {
                    case "havewords":
                    case "haswords":
                        result.And(result.Parse(text, null, true));
                        break;
                    case "exclude":
                    case "doesnthavewords":
                        var excluded = result.Parse(text, null, false);
                        result.And(m => !excluded(m));
                        break;
                    case "from":
                    case "to":
                    case "subject":
                        result.And(result.Parse(text, field.FieldName.ToLowerInvariant(), true));
                        break;
                    case "datefrom":
                        result.And(After(Date(text, "19000101000000")));
                        break;
                    case "dateto":
                        result.And(Before(Date(text, "21991231235959")));
                        break;
                    case "haveatt":
                    case "hasattach":
                        result.And(m => result.SearchAttachments && m.Attachments.Count > 0);
                        break;
                    case "searchbymessageindexgreatherthan":
                        result.MinIndex = ulong.Parse(text, CultureInfo.InvariantCulture);
                        break;
                }
            }
            return result;
        }

        /// <summary>True when the message matches.</summary>
        public bool Match(SourceItem message) => message.Index > MinIndex && _match(message);

        /// <summary>True when <paramref name="word"/> (a trailing * is a prefix) is in <paramref name="text"/>.</summary>
        public bool Contains(string text, string word)
        {
            var prefix = word.EndsWith("*");
            word = word.TrimEnd('*');
            if (word.Length == 0)
                return true;
            if (!_wholeWords)
                return (text ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
            return Regex.IsMatch(text ?? "", @"(?<!\w)" + Regex.Escape(word) + (prefix ? "" : @"(?!\w)"), RegexOptions.IgnoreCase);
        }

        /// <summary>The text of a message field: from, to, cc, bcc, subject, body, filename (attachment names), in (folder path).</summary>
        public static IEnumerable<string> FieldText(SourceItem message, string field)
        {
            switch (field)
            {
                case "from": return new[] { message.From };
                case "to": return new[] { message.To };
                case "cc": return new[] { message.Cc };
                case "bcc": return new[] { message.Bcc };
                case "subject": return new[] { message.Subject };
                case "body": return new[] { message.Body };
                case "filename": return message.Attachments.Select(a => a.Name);
                case "in": return new[] { message.Node.Path };
                default: return new[] { message.Subject, message.Body, message.From, message.To };
            }
        }

        private void And(Func<SourceItem, bool> next)
        {
            var previous = _match;
            _match = m => previous(m) && next(m);
        }

        #region Parser

        private Func<SourceItem, bool> Parse(string text, string field, bool collectTerms)
        {
            _tokens.Clear();
            _position = 0;
            Tokenize(text);
            if (_tokens.Count == 0)
                return m => true;
            var result = Expression(field, collectTerms);
            if (_position < _tokens.Count)
                throw new FormatException("Unexpected '" + _tokens[_position] + "' in the search query.");
            return result;
        }

        private void Tokenize(string text)
        {
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '(' || c == ')')
                {
                    _tokens.Add(c.ToString());
                    i++;
                }
                else if (c == '"' || c == '[')
                {
                    var end = text.IndexOf(c == '"' ? '"' : ']', i + 1);
                    if (end < 0)
                        throw new FormatException("Unclosed " + c + " in the search query.");
                    _tokens.Add(text.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else if (c == '-' && i + 1 < text.Length && !char.IsWhiteSpace(text[i + 1]))
                {
                    _tokens.Add("-");
                    i++;
                }
                else
                {
                    var word = new StringBuilder();
                    for (; i < text.Length && !char.IsWhiteSpace(text[i]) && "()\"".IndexOf(text[i]) < 0; i++)
                    {
                        // An escaped character is plain text; an escaped colon never ends a keyword.
                        if (text[i] == '\\' && i + 1 < text.Length)
                            word.Append(text[++i] == ':' ? EscapedColon : text[i]);
                        else
                        {
                            word.Append(text[i]);
                            // A keyword ends at its colon.
                            if (text[i] == ':' && Regex.IsMatch(word.ToString(), @"^[A-Za-z_]\w*:$"))
                            {
                                i++;
                                break;
                            }
                        }
                    }
                    _tokens.Add(word.ToString());
                }
            }
        }

        private string Peek => _position < _tokens.Count ? _tokens[_position] : null;

        private string Next()
        {
            if (_position >= _tokens.Count)
                throw new FormatException("The search query ends too early.");
            return _tokens[_position++];
        }

        private Func<SourceItem, bool> Expression(string field, bool collectTerms)
        {
            var result = Conjunction(field, collectTerms);
            while (Peek == "OR")
            {
                Next();
                var left = result;
                var right = Conjunction(field, collectTerms);
                result = m => left(m) || right(m);
            }
            return result;
        }

        private Func<SourceItem, bool> Conjunction(string field, bool collectTerms)
        {
            var result = Unary(field, collectTerms);
            while (Peek != null && Peek != ")" && Peek != "OR")
            {
                if (Peek == "AND")
                    Next();
                var left = result;
                var right = Unary(field, collectTerms);
                result = m => left(m) && right(m);
            }
            return result;
        }

        private Func<SourceItem, bool> Unary(string field, bool collectTerms)
        {
            if (Peek != "-")
                return Primary(field, collectTerms);
            Next();
            var operand = Unary(field, false);
            return m => !operand(m);
        }

        private Func<SourceItem, bool> Primary(string field, bool collectTerms)
        {
            var token = Next();
            if (token == "(")
            {
                var inner = Expression(field, collectTerms);
                if (Next() != ")")
                    throw new FormatException("Missing ) in the search query.");
                return inner;
            }
            if (token == ")" || token == "OR" || token == "AND")
                throw new FormatException("Unexpected '" + token + "' in the search query.");
            if (!token.EndsWith(":") || token.StartsWith("\""))
                return Term(field, token.Trim('"').Replace(EscapedColon, ':'), collectTerms);

            var key = token.TrimEnd(':').ToLowerInvariant();
            switch (key)
            {
                case "from":
                case "to":
                case "cc":
                case "bcc":
                case "subject":
                case "body":
                case "filename":
                case "in":
                    return Primary(key, collectTerms);
                case "after":
                case "newer":
                    return After(DateOrRelative(Next(), "19000101000000"));
                case "before":
                case "older":
                    return Before(DateOrRelative(Next(), "21991231235959"));
                case "createtime":
                    var range = Next();
                    var parts = range.Trim('[', ']').Split(' ');
                    var from = Date(parts[0], "19000101000000");
                    var to = Date(parts[parts.Length - 1], "21991231235959");
                    return m => m.Date >= from && m.Date <= to;
                case "has":
                    Next();
                    return m => SearchAttachments && m.Attachments.Count > 0;
                case "size":
                case "larger":
                case "smaller":
                    var size = Size(Next());
                    return key == "smaller" ? m => m.Size < size : m => m.Size > size;
                default:
                    // Keywords the messages have no field for (work times, unknown ones) match all.
                    Primary(field, false);
                    return m => true;
            }
        }

        private Func<SourceItem, bool> Term(string field, string word, bool collectTerms)
        {
            if (collectTerms)
                Terms.Add(new KeyValuePair<string, string>(field, word));
            return m => (field != "filename" || SearchAttachments) && FieldText(m, field).Any(text => Contains(text, word));
        }

        private static Func<SourceItem, bool> After(DateTime date) => m => m.Date >= date;

        private static Func<SourceItem, bool> Before(DateTime date) => m => m.Date <= date;

        private static DateTime DateOrRelative(string text, string filler)
        {
            var relative = Regex.Match(text, @"^(\d+)([dwmy])$", RegexOptions.IgnoreCase);
            if (!relative.Success)
                return Date(text.Trim('[', ']').Split(' ')[0], filler);
            var count = int.Parse(relative.Groups[1].Value, CultureInfo.InvariantCulture);
            var now = DateTime.UtcNow;
            switch (char.ToLowerInvariant(relative.Groups[2].Value[0]))
            {
                case 'd': return now.AddDays(-count);
                case 'w': return now.AddDays(-7 * count);
                case 'm': return now.AddMonths(-count);
                default: return now.AddYears(-count);
            }
        }

        /// <summary>A date given as yyyyMMdd[HHmmss] (or dd.MM.yyyy), the missing digits taken from <paramref name="filler"/>.</summary>
        private static DateTime Date(string text, string filler)
        {
            if (DateTime.TryParseExact(text, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dotted))
                text = dotted.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (!Regex.IsMatch(text, @"^\d{4,14}$"))
                throw new FormatException("Bad date '" + text + "' in the search query.");
            text += filler.Substring(text.Length);
            if (!DateTime.TryParseExact(text, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date))
                throw new FormatException("Bad date '" + text + "' in the search query.");
            return date;
        }

        private static long Size(string text)
        {
            var match = Regex.Match(text, @"^(\d+)([kmg]?)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new FormatException("Bad size '" + text + "' in the search query.");
            var unit = match.Groups[2].Value.ToLowerInvariant();
            return long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) << (unit == "k" ? 10 : unit == "m" ? 20 : unit == "g" ? 30 : 0);
        }

        #endregion
    }
}
