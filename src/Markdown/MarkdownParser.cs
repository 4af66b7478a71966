/*
 * Turns a Markdown string into a list of MdBlock nodes. Paragraphs, headings, table cells and link
 * labels hold lists of MdInline nodes. Parse normalizes line endings and tabs, then ParseBlocks
 * walks the lines with one shared index, tries each block kind in a fixed order and falls back to
 * a paragraph. Quotes and list items pass their stripped lines back into ParseBlocks, so blocks
 * nest recursively. ParseInlines makes one left-to-right scan and recurses into strong, emphasis,
 * strikethrough and link labels. The scanning helpers depend only on their arguments, and the
 * class keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace RenveTec.Manager.Markdown
{
    /// <summary>
    /// Markdown parser. Blocks: fenced code, headings, quotes, thematic breaks, pipe tables,
    /// lists and paragraphs. Inlines: backtick code spans, ** and * emphasis, ~~ strikethrough,
    /// [label](url) links, unmatched markers as literal text.
    /// </summary>
    public static class MarkdownParser
    {
        /// <summary>
        /// Matches 1 to 9 digits, then '.' or ')', then whitespace. The match length is the marker
        /// length, so "12.  x" gives 5 and the item text starts at "x". Because whitespace is
        /// required, "3.5" is not a list item.
        /// </summary>
        private static readonly Regex OrderedMarker = new Regex(@"^(\d{1,9})[.)]\s+", RegexOptions.Compiled);
        /// <summary>
        /// A backslash before any character not in this set stays literal text.
        /// </summary>
        private const string Escapable = "\\`*_{}[]()#+-.!|~>";

        public static IReadOnlyList<MdBlock> Parse(string text)
        {
            // A null input then yields an empty list, because the single blank line is skipped.
            if (text == null) text = "";
            // "\r\n" is replaced before a lone "\r", so a Windows break becomes one "\n", not two.
            // Tabs become four spaces here, so every indent check below counts spaces only; this
            // also changes tabs inside code and inline text.
            var lines = text.Replace("\r\n", "\n").Replace("\r", "\n")
                            .Replace("\t", "    ").Split('\n').ToList();
            return ParseBlocks(lines);
        }

        // ------------------------------------------------------------------ blocks

        private static List<MdBlock> ParseBlocks(List<string> lines)
        {
            // Every branch must advance i by at least one line before it continues, or the loop
            // would never end. Branch order settles conflicts: "- - -" is tested as a thematic
            // break before lists, so it never becomes a list item.
            var result = new List<MdBlock>();
            int i = 0;
            while (i < lines.Count)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line)) { i++; continue; }

                // Fenced code block.
                if (IsFenceOpen(line, out char fence, out string lang))
                {
                    i++;
                    // An unclosed fence takes everything to the end of input. Body lines keep
                    // their indentation. Any line of three or more fence characters closes it,
                    // whatever the length of the opening run.
                    var body = new List<string>();
                    while (i < lines.Count && !IsFenceClose(lines[i], fence)) body.Add(lines[i++]);
                    if (i < lines.Count) i++;                      // skip closing fence
                    result.Add(new MdCodeBlock(string.Join("\n", body), lang));
                    continue;
                }

                if (TryHeading(line, out int level, out string heading))
                {
                    result.Add(new MdHeading(level, ParseInlines(heading)));
                    i++;
                    continue;
                }

                if (IsQuote(line))
                {
                    // A line without '>' ends the quote. Each line loses one '>' and one optional
                    // space and is parsed again, so ">> x" becomes a quote inside a quote.
                    var quoted = new List<string>();
                    while (i < lines.Count && IsQuote(lines[i])) quoted.Add(StripQuote(lines[i++]));
                    result.Add(new MdQuote(ParseBlocks(quoted)));
                    continue;
                }

                // Paragraphs stop at this same test, so a "---" line under text ends the paragraph
                // and becomes a break.
                if (IsThematicBreak(line)) { result.Add(new MdThematicBreak()); i++; continue; }

                // GFM pipe table: a header row followed by a delimiter row.
                if (line.Contains('|') && i + 1 < lines.Count && IsTableDelimiter(lines[i + 1]))
                {
                    var headers = ParseTableRow(line);
                    var align = ParseAlignments(lines[i + 1]);
                    i += 2;
                    // Rows run until a blank line or a line without '|'. Each row keeps its own
                    // cell count and is not padded to the header's.
                    var rows = new List<IReadOnlyList<MdTableCell>>();
                    while (i < lines.Count && !string.IsNullOrWhiteSpace(lines[i])
                                           && lines[i].Contains('|'))
                        rows.Add(ParseTableRow(lines[i++]));
                    result.Add(new MdTable(headers, rows, align));
                    continue;
                }

                if (IsListItem(line.TrimStart(), out _, out _))
                {
                    result.Add(ParseList(lines, ref i));
                    continue;
                }

                // Paragraph: gathers lines until a blank or a block-starting line.
                var para = new List<string>();
                // The first line can't pass StartsNewBlock, which repeats the tests the branches
                // above already rejected, so each paragraph takes at least one line. Lines are
                // trimmed and joined with spaces, so line breaks become spaces.
                while (i < lines.Count && !string.IsNullOrWhiteSpace(lines[i])
                       && !StartsNewBlock(lines, i))
                    para.Add(lines[i++].Trim());
                result.Add(new MdParagraph(ParseInlines(string.Join(" ", para))));
            }
            return result;
        }

        /// <summary>
        /// Collects items at exactly the starting indent and of one kind. A switch between ordered
        /// and bullet ends this list, and the next pass starts another; a switch among '-', '*' and
        /// '+' does not. On return, i is on the first line not used.
        /// </summary>
        private static MdList ParseList(List<string> lines, ref int i)
        {
            int baseIndent = LeadingSpaces(lines[i]);
            IsListItem(lines[i].TrimStart(), out bool ordered, out _);
            var items = new List<MdListItem>();
            while (i < lines.Count)
            {
                // Skips a run of blank lines and goes on only if a content line follows at or past
                // the base indent.
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    // Blank line: list continues only if the next content line belongs to it.
                    int k = i;
                    while (k < lines.Count && string.IsNullOrWhiteSpace(lines[k])) k++;
                    if (k >= lines.Count || LeadingSpaces(lines[k]) < baseIndent) break;
                    i = k;
                    continue;
                }
                int indent = LeadingSpaces(lines[i]);
                // A shallower line belongs to an enclosing block. A deeper line at this point is
                // not an item of this list.
                if (indent < baseIndent) break;
                if (indent > baseIndent) break;
                string content = lines[i].TrimStart();
                if (!IsListItem(content, out bool isOrdered, out int markerLen) || isOrdered != ordered)
                    break;

                // For "  - item", indent is 2 and markerLen is 2, so continuation lines lose up to
                // 4 leading spaces before the item body is parsed.
                var body = new List<string> { content.Substring(markerLen) };
                int contentIndent = indent + markerLen;     // continuation-line indent
                i++;
                while (i < lines.Count)
                {
                    // Blank lines stay in the body so the nested parse sees paragraph breaks. In
                    // "- a\n\n- b" the blank is taken here, "- b" ends the item, and both items
                    // stay in one list.
                    if (string.IsNullOrWhiteSpace(lines[i]))
                    {
                        body.Add("");
                        i++;
                        continue;
                    }
                    // A line indented even one space past the base continues the item. In "-
                    // a\nb", "b" ends the list and becomes a paragraph.
                    if (LeadingSpaces(lines[i]) <= baseIndent) break;
                    body.Add(DropIndent(lines[i], contentIndent));
                    i++;
                }
                TrimTrailingBlank(body);
                items.Add(new MdListItem(ParseBlocks(body)));
            }
            return new MdList(ordered, items);
        }

        // ------------------------------------------------------------------ inlines

        private static List<MdInline> ParseInlines(string text)
        {
            // Plain characters gather in buf, and Flush turns them into one MdText before each
            // structured node. Escapes are checked first, then code spans, whose content is never
            // re-parsed. Emphasis, strikethrough and links come after and parse their inner text
            // recursively.
            var result = new List<MdInline>();
            var buf = new StringBuilder();
            void Flush() { if (buf.Length > 0) { result.Add(new MdText(buf.ToString())); buf.Clear(); } }

            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];

                // Backslash escape of markdown punctuation.
                if (c == '\\' && i + 1 < text.Length && IsEscapable(text[i + 1]))
                { buf.Append(text[i + 1]); i += 2; continue; }

                // Inline code: n backticks … the same run of n.
                if (c == '`')
                {
                    // For "``a`b``" the run is 2, and FindTickRun skips the lone tick, so the code
                    // is "a`b". With no matching run, only the first tick becomes text and
                    // scanning resumes.
                    int run = CountRun(text, i, '`');
                    int end = FindTickRun(text, i + run, run);
                    if (end >= 0)
                    {
                        Flush();
                        result.Add(new MdCode(text.Substring(i + run, end - (i + run)).Trim()));
                        i = end + run;
                    }
                    else { buf.Append(c); i++; }
                    continue;
                }

                // Bold ** / __, italic * / _ (CommonMark-lite intra-word rules for _).
                if (IsDelim(text, i, c, 2))
                {
                    // "**a**" gives end 3 and strong "a". With no closer only one marker character
                    // is emitted, so "**a*" becomes text "*" then emphasis "a".
                    int end = text.IndexOf(new string(c, 2), i + 2, StringComparison.Ordinal);
                    if (end >= 0)
                    {
                        Flush();
                        result.Add(new MdStrong(ParseInlines(text.Substring(i + 2, end - (i + 2)))));
                        i = end + 2;
                        continue;
                    }
                    buf.Append(c);
                    i++;
                    continue;
                }
                if (IsDelim(text, i, c, 1))
                {
                    // FindSingle skips doubled runs, so "*a **b** c*" closes at the last star and
                    // the inner parse turns "b" into strong.
                    int end = FindSingle(text, i + 1, c);
                    if (end >= 0)
                    {
                        Flush();
                        result.Add(new MdEmphasis(ParseInlines(text.Substring(i + 1, end - (i + 1)))));
                        i = end + 1;
                        continue;
                    }
                }

                // Strikethrough ~~…~~.
                if (c == '~' && i + 1 < text.Length && text[i + 1] == '~')
                {
                    // If there is no closing "~~", both tildes fall through and become plain text
                    // one at a time.
                    int end = text.IndexOf("~~", i + 2, StringComparison.Ordinal);
                    if (end >= 0)
                    {
                        Flush();
                        result.Add(new MdStrikethrough(ParseInlines(text.Substring(i + 2, end - (i + 2)))));
                        i = end + 2;
                        continue;
                    }
                }

                // Link [label](url).
                if (c == '[')
                {
                    // FindMatching tracks nesting, so "[a [b]](u)" gets the label "a [b]" and a
                    // URL "x(1)" keeps its parentheses. The label is parsed for inlines; the URL
                    // is only trimmed and keeps any backslashes.
                    int close = FindMatching(text, i, '[', ']');
                    if (close >= 0 && close + 1 < text.Length && text[close + 1] == '(')
                    {
                        int paren = FindMatching(text, close + 1, '(', ')');
                        if (paren >= 0)
                        {
                            Flush();
                            string label = text.Substring(i + 1, close - (i + 1));
                            string url = text.Substring(close + 2, paren - (close + 2)).Trim();
                            result.Add(new MdLink(url, ParseInlines(label)));
                            i = paren + 1;
                            continue;
                        }
                    }
                }

                buf.Append(c);
                i++;
            }
            Flush();
            return result;
        }

        // ------------------------------------------------------------------ scanning helpers

        private static int LeadingSpaces(string s)
        { int n = 0; while (n < s.Length && s[n] == ' ') n++; return n; }

        /// <summary>
        /// Removes at most n leading spaces, fewer if the line is less indented, and never any
        /// other character.
        /// </summary>
        private static string DropIndent(string s, int n)
        { int k = 0; while (k < s.Length && k < n && s[k] == ' ') k++; return s.Substring(k); }

        private static void TrimTrailingBlank(List<string> lines)
        { while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[lines.Count - 1])) lines.RemoveAt(lines.Count - 1); }

        /// <summary>
        /// Leading indent is ignored. For "~~~~ py", fence is '~', run is 4 and lang is "py"; an
        /// empty info string gives a null lang.
        /// </summary>
        private static bool IsFenceOpen(string line, out char fence, out string lang)
        {
            fence = '`'; lang = null;
            string t = line.TrimStart();
            if (t.StartsWith("```")) fence = '`';
            else if (t.StartsWith("~~~")) fence = '~';
            else return false;
            int run = CountRun(t, 0, fence);
            if (run < 3) return false;
            string info = t.Substring(run).Trim();
            // A backtick fence's info string holds no backtick, so "```x``` y" is an inline code
            // span in a paragraph, not a fence.
            if (fence == '`' && info.Contains('`')) return false;
            lang = info.Length == 0 ? null : info;
            return true;
        }

        private static bool IsFenceClose(string line, char fence)
        {
            string t = line.Trim();
            return t.Length >= 3 && t.All(ch => ch == fence);
        }

        /// <summary>
        /// "## Title ##" gives level 2 and "Title". "# ###" is a heading with empty text, because
        /// the regex strips the whole run.
        /// </summary>
        private static bool TryHeading(string line, out int level, out string text)
        {
            level = 0; text = "";
            string t = line.TrimStart();
            int n = 0; while (n < t.Length && t[n] == '#') n++;
            // The marker must be followed by a space, so "#tag" and a bare "###" are not headings;
            // more than six hashes are plain text. A closing run of hashes goes only after a space,
            // so "C#" keeps its hash.
            if (n >= 1 && n <= 6 && n < t.Length && t[n] == ' ')
            { level = n; text = Regex.Replace(t.Substring(n + 1).Trim(), @"(^|\s)#+$", "").Trim(); return true; }
            return false;
        }

        private static bool IsQuote(string line) => line.TrimStart().StartsWith(">");

        /// <summary>
        /// Expects a line that passed IsQuote. Only one level is removed, so "&gt; &gt; x" becomes
        /// "&gt; x".
        /// </summary>
        private static string StripQuote(string line)
        { string t = line.TrimStart(); t = t.Substring(1); return t.StartsWith(" ") ? t.Substring(1) : t; }

        /// <summary>
        /// All whitespace is dropped first, so "- - -" and "* * *" qualify, but a mix such as "-*-"
        /// does not.
        /// </summary>
        private static bool IsThematicBreak(string line)
        {
            string t = new string(line.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return t.Length >= 3 && (t.All(ch => ch == '-') || t.All(ch => ch == '*') || t.All(ch => ch == '_'));
        }

        private static bool IsListItem(string content, out bool ordered, out int markerLen)
        {
            ordered = false; markerLen = 0;
            // A space must follow the bullet, so "-x", "**bold**" and a lone "-" are not items.
            // For "-   x", markerLen is 4.
            if (content.Length >= 2 && (content[0] == '-' || content[0] == '*' || content[0] == '+') && content[1] == ' ')
            {
                int n = 1; while (n < content.Length && content[n] == ' ') n++;
                markerLen = n; return true;
            }
            var m = OrderedMarker.Match(content);
            if (m.Success) { ordered = true; markerLen = m.Length; return true; }
            return false;
        }

        /// <summary>
        /// Used only to end paragraphs. It repeats the block tests of ParseBlocks, with the same
        /// trimming, so the two cannot disagree.
        /// </summary>
        private static bool StartsNewBlock(List<string> lines, int idx)
        {
            string l = lines[idx];
            string t = l.TrimStart();
            if (IsFenceOpen(l, out _, out _)) return true;
            if (TryHeading(l, out _, out _)) return true;
            if (IsQuote(l)) return true;
            if (IsThematicBreak(l)) return true;
            if (IsListItem(t, out _, out _)) return true;
            if (l.Contains('|') && idx + 1 < lines.Count && IsTableDelimiter(lines[idx + 1])) return true;
            return false;
        }

        // ------------------------------------------------------------------ table helpers

        private static readonly Regex TableDelimCell = new Regex(@"^\s*:?-{1,}:?\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Each cell must be dashes with optional colons on either side. "|:--|--:|" passes, and
        /// one other cell rejects the whole line. Lines without '-' are rejected before any split.
        /// </summary>
        private static bool IsTableDelimiter(string line)
        {
            if (!line.Contains('-')) return false;
            var cells = SplitTableCells(line);
            return cells.Count > 0 && cells.All(cell => TableDelimCell.IsMatch(cell));
        }

        private static List<string> SplitTableCells(string line)
        {
            // Outer pipes are optional, so "| a | b |" and "a | b" both give ["a", "b"]. An empty
            // inner cell stays "".
            string t = line.Trim();
            if (t.StartsWith("|")) t = t.Substring(1);
            if (t.EndsWith("|")) t = t.Substring(0, t.Length - 1);
            return t.Split('|').Select(s => s.Trim()).ToList();
        }

        private static List<MdTableCell> ParseTableRow(string line) =>
            SplitTableCells(line).Select(cell => new MdTableCell(ParseInlines(cell))).ToList();

        private static List<ColumnAlignment> ParseAlignments(string delimiterLine) =>
            SplitTableCells(delimiterLine).Select(cell =>
            {
                // ":---" gives Left, "---:" gives Right, ":-:" gives Center and "---" gives Left.
                bool left = cell.StartsWith(":"), right = cell.EndsWith(":");
                if (left && right) return ColumnAlignment.Center;
                return right ? ColumnAlignment.Right : ColumnAlignment.Left;
            }).ToList();

        private static bool IsEscapable(char c) => Escapable.IndexOf(c) >= 0;

        private static int CountRun(string s, int from, char ch)
        { int n = 0; while (from + n < s.Length && s[from + n] == ch) n++; return n; }

        /// <summary>First run of exactly <paramref name="n"/> backticks at or after <paramref name="from"/>.</summary>
        private static int FindTickRun(string s, int from, int n)
        {
            // Longer or shorter runs are skipped whole, so "```" never closes a single-tick span.
            int i = from;
            while (i < s.Length)
            {
                if (s[i] == '`')
                {
                    int run = CountRun(s, i, '`');
                    if (run == n) return i;
                    i += run;
                }
                else i++;
            }
            return -1;
        }

        /// <summary>Next occurrence of a single <paramref name="c"/>, skipping doubled runs.</summary>
        private static int FindSingle(string s, int from, char c)
        {
            int i = from;
            while (i < s.Length)
            {
                if (s[i] == c)
                {
                    // A doubled marker is skipped as a whole run, so the second star of a "**"
                    // opener inside the span never closes it.
                    if (i + 1 < s.Length && s[i + 1] == c) { i += CountRun(s, i, c); continue; }
                    else
                    {
                        // An underscore followed by a letter or digit is inside a word. So
                        // "_snake_case_ x" skips the middle underscore and gives emphasis
                        // "snake_case".
                        if (c == '_' && i + 1 < s.Length && char.IsLetterOrDigit(s[i + 1])) { i++; continue; }
                        return i;
                    }
                }
                i++;
            }
            return -1;
        }

        /// <summary>CommonMark-lite flanking rule: _ must not be word-embedded.</summary>
        private static bool IsDelim(string text, int i, char c, int count)
        {
            // "a_b" fails the word check, "* x" fails because a space follows, and a marker at the
            // end of the text fails as well.
            if (c != '*' && c != '_') return false;
            if (CountRun(text, i, c) < count) return false;
            if (c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1])) return false;
            int after = i + count;
            if (after >= text.Length || text[after] == ' ') return false;
            return true;
        }

        private static int FindMatching(string s, int openIdx, char open, char close)
        {
            // openIdx must hold the open character, so depth becomes 1 at once. A backslash skips
            // the next character, so "\]" never closes. Returns -1 when the brackets never
            // balance.
            int depth = 0;
            for (int i = openIdx; i < s.Length; i++)
            {
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == open) depth++;
                else if (s[i] == close) { depth--; if (depth == 0) return i; }
            }
            return -1;
        }
    }
}
