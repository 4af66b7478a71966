/*
 * Tests MarkdownParser.Parse on the constructs it supports: fenced code, ATX headings, quotes,
 * thematic breaks, pipe tables, nested lists and inline spans. Inlines parses text that must give
 * exactly one paragraph. Show flattens inlines into tag strings, so nested spans compare as one
 * string.
 */
using RenveTec.Manager.Markdown;

namespace RenveTec.Manager.Tests;

public class MarkdownParserTests
{
    /// <summary>
    /// Assert.Single and IsType fail unless the text yields exactly one block and it is a
    /// paragraph.
    /// </summary>
    private static string Inlines(string text) =>
        Show(Assert.IsType<MdParagraph>(Assert.Single(MarkdownParser.Parse(text))).Content);

    /// <summary>Spans as tags, so nested inlines compare by value.</summary>
    private static string Show(IEnumerable<MdInline> inlines) => string.Concat(inlines.Select(inline => inline switch
    {
        MdText text => text.Text,
        MdCode code => $"<code>{code.Text}</code>",
        MdStrong strong => $"<b>{Show(strong.Content)}</b>",
        MdEmphasis emphasis => $"<i>{Show(emphasis.Content)}</i>",
        MdStrikethrough strike => $"<s>{Show(strike.Content)}</s>",
        MdLink link => $"<a {link.Url}>{Show(link.Content)}</a>",
        _ => "?"
    }));

    [Fact]
    public void Fences_headings_quotes_and_rules()
    {
        // Several rules are exercised. The fence keeps the blank line and the '#' line as code.
        // '#tag' without a space is a paragraph. The quote holds a paragraph and a list. '- - -'
        // is a rule, not a list. A '~~~' fence left open runs to the end of input.
        var blocks = MarkdownParser.Parse(
            "```cs\nvar a = 1;\n\n# non titolo\n```\n## Titolo ##\n#tag\n> citazione\n> - voce\n- - -\n- voce\n~~~\naperto");

        // The info string after the opening fence becomes the block's language.
        Assert.Equal(new MdCodeBlock("var a = 1;\n\n# non titolo", "cs"), blocks[0]);
        var heading = Assert.IsType<MdHeading>(blocks[1]);
        Assert.Equal(2, heading.Level);
        // The closing '##' sequence is dropped from the heading text.
        Assert.Equal("Titolo", Show(heading.Content));
        Assert.Equal("#tag", Show(Assert.IsType<MdParagraph>(blocks[2]).Content));
        var quote = Assert.IsType<MdQuote>(blocks[3]);
        Assert.IsType<MdParagraph>(quote.Content[0]);
        Assert.IsType<MdList>(quote.Content[1]);
        Assert.IsType<MdThematicBreak>(blocks[4]);
        Assert.False(Assert.IsType<MdList>(blocks[5]).Ordered);
        Assert.Equal(new MdCodeBlock("aperto", null), blocks[6]);
        Assert.Equal(7, blocks.Count);
    }

    [Fact]
    public void Pipe_tables_keep_alignments_and_short_rows()
    {
        // ':--', ':-:' and '--:' give left, center and right. The one-cell row stays one cell
        // instead of being padded to three. 'fine' after the table starts a new paragraph.
        var blocks = MarkdownParser.Parse("Testo\n| a | b | c |\n|:--|:-:|--:|\n| 1 |\n| 1 | 2 | 3 |\nfine");

        Assert.IsType<MdParagraph>(blocks[0]);
        var table = Assert.IsType<MdTable>(blocks[1]);
        Assert.Equal([ColumnAlignment.Left, ColumnAlignment.Center, ColumnAlignment.Right], table.Alignments);
        Assert.Equal("c", Show(table.Header[2].Content));
        Assert.Single(table.Rows[0]);
        Assert.Equal(3, table.Rows[1].Count);
        Assert.Equal("fine", Show(Assert.IsType<MdParagraph>(blocks[2]).Content));
    }

    [Fact]
    public void Lists_nest_continue_and_close_on_a_marker_switch()
    {
        // The indented 'segue' continues the first item's paragraph, joined with a space. The
        // indented numbers nest as an ordered list. The blank line does not end the bullet list.
        // Switching to '1.' starts a second list.
        var blocks = MarkdownParser.Parse("- uno\n  segue\n  1. interno\n  2. altro\n\n- due\n1. numerato");

        var bullets = Assert.IsType<MdList>(blocks[0]);
        Assert.Equal(2, bullets.Items.Count);
        var first = bullets.Items[0].Content;
        Assert.Equal("uno segue", Show(Assert.IsType<MdParagraph>(first[0]).Content));
        var nested = Assert.IsType<MdList>(first[1]);
        Assert.True(nested.Ordered);
        Assert.Equal(2, nested.Items.Count);
        var numbered = Assert.IsType<MdList>(blocks[1]);
        Assert.True(numbered.Ordered);
        Assert.Equal(2, blocks.Count);
    }

    [Fact]
    public void Code_spans_emphasis_and_snake_case()
    {
        // Double backticks allow a single backtick inside, and the one space on each side is
        // stripped.
        Assert.Equal("a <code>x`y</code> b", Inlines("a `` x`y `` b"));
        // A line that opens and closes with backticks is read as an inline span, not a fence, and
        // the next line joins the same paragraph.
        Assert.Equal("<code>x</code> y segue", Inlines("```x``` y\nsegue"));
        Assert.Equal("<b>forte <i>corsivo</i></b>", Inlines("**forte _corsivo_**"));
        // Underscores inside a word and a star with spaces on both sides stay literal.
        Assert.Equal("nome_di_variabile e a * b", Inlines("nome_di_variabile e a * b"));
        // With two opening stars and one closing, one pair makes emphasis and the spare star stays
        // as text.
        Assert.Equal("*<i>a</i>", Inlines("**a*"));
    }

    [Fact]
    public void Strikethrough_links_and_escapes()
    {
        Assert.Equal("<s>via</s>", Inlines("~~via~~"));
        // The parentheses inside the URL are balanced, so the link ends at the outer closing one.
        Assert.Equal("vedi <a https://example.com/a_(b)><b>qui</b></a>", Inlines("vedi [**qui**](https://example.com/a_(b))"));
        // Backslash escapes drop both the marker meaning and the backslash itself.
        Assert.Equal("*non corsivo* [no](link)", Inlines(@"\*non corsivo\* \[no\](link)"));
    }
}
