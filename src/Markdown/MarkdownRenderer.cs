/*
 * Converts a parsed list of Markdown blocks into a tree of Avalonia controls. Render walks the
 * blocks in order and hands each one to RenderBlock, which picks a builder by type. Quotes and
 * list items call RenderBlock again, so nesting comes out as nested panels. Any text-bearing block
 * goes through BuildInlines and Emit, which flatten nested emphasis into styled runs. Links become
 * clickable labels whose handler passes the target to OpenUrl.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Control = Avalonia.Controls.Control;
using Orientation = Avalonia.Layout.Orientation;

namespace RenveTec.Manager.Markdown;

/// <summary>
/// Turns the Markdown model into Avalonia controls themed for the Manager's
/// dark surface. Block-level content becomes a vertical stack; inline content
/// becomes a <see cref="TextBlock"/> whose runs carry the emphasis. Links open
/// via the OS (validated to an http(s)/mailto scheme first — Markdown link
/// targets are untrusted input).
/// </summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// Eight-digit colours put the alpha pair first, so the translucent white tints shade whatever
    /// surface sits behind them instead of painting a fixed colour.
    /// </summary>
    static readonly IBrush TextBrush = Brush.Parse("#CCFFFFFF");
    static readonly IBrush HeadingBrush = Brushes.White;
    static readonly IBrush AccentBrush = Brush.Parse("#FFB347");
    static readonly IBrush CodeFg = Brush.Parse("#E6E6E6");
    static readonly IBrush CodeBg = Brush.Parse("#1AFFFFFF");
    static readonly IBrush RuleBrush = Brush.Parse("#2AFFFFFF");
    static readonly IBrush QuoteBar = Brush.Parse("#66FFB347");
    static readonly IBrush QuoteBg = Brush.Parse("#0AFFFFFF");
    static readonly IBrush TableBorder = Brush.Parse("#33FFFFFF");
    static readonly IBrush TableHeaderBg = Brush.Parse("#12FFFFFF");

    /// <summary>
    /// Each block becomes one child of the stack, in source order. An empty list gives an empty
    /// panel, not null, so callers can always host the result.
    /// </summary>
    public static Control Render(IReadOnlyList<MdBlock> blocks)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var block in blocks)
            stack.Children.Add(RenderBlock(block));
        return stack;
    }

    /// <summary>
    /// Any block type without a case renders as an empty TextBlock, so it still takes one slot in
    /// the stack and the order of the other blocks is kept.
    /// </summary>
    static Control RenderBlock(MdBlock block) => block switch
    {
        MdHeading h => RenderHeading(h),
        MdParagraph p => RenderParagraph(p),
        MdCodeBlock c => RenderCodeBlock(c),
        MdQuote q => RenderQuote(q),
        MdThematicBreak => RenderRule(),
        MdList l => RenderList(l),
        MdTable t => RenderTable(t),
        _ => new TextBlock(),
    };

    static Control RenderHeading(MdHeading h)
    {
        // Only levels 1 to 3 get their own sizes. Level 4 and anything else falls to the
        // 13/SemiBold default, which is still larger than the 12-point body text.
        var (size, weight) = h.Level switch
        {
            1 => (20, FontWeight.Bold),
            2 => (17, FontWeight.SemiBold),
            3 => (15, FontWeight.SemiBold),
            _ => (13, FontWeight.SemiBold),
        };
        var tb = new TextBlock
        {
            FontSize = size,
            FontWeight = weight,
            Foreground = HeadingBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new(0, 4, 0, 0),
            Inlines = BuildInlines(h.Content)
        };
        return tb;
    }

    static Control RenderParagraph(MdParagraph p) => new TextBlock
    {
        FontSize = 12,
        Foreground = TextBrush,
        TextWrapping = TextWrapping.Wrap,
        Inlines = BuildInlines(p.Content)
    };

    static Control RenderCodeBlock(MdCodeBlock c)
    {
        // NoWrap keeps code lines intact, so long lines scroll sideways. With the vertical bar
        // disabled, the viewer grows to the full height of the code instead of scrolling inside
        // the page.
        var code = new TextBlock
        {
            Text = c.Text,
            FontFamily = Mono,
            FontSize = 12,
            Foreground = CodeFg,
            TextWrapping = TextWrapping.NoWrap
        };
        var scroll = new ScrollViewer
        {
            Content = code,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        return new Border
        {
            Background = CodeBg,
            CornerRadius = new(4),
            Padding = new(10, 8),
            Margin = new(0, 2),
            Child = scroll
        };
    }

    static Control RenderQuote(MdQuote q)
    {
        // Quoted content is rendered through RenderBlock again, so quotes can hold lists, code or
        // further quotes. Each nested level adds its own left bar and padding.
        var inner = new StackPanel { Spacing = 6 };
        foreach (var block in q.Content)
            inner.Children.Add(RenderBlock(block));
        return new Border
        {
            BorderBrush = QuoteBar,
            BorderThickness = new Thickness(3, 0, 0, 0),
            Background = QuoteBg,
            Padding = new Thickness(10, 4),
            Margin = new(0, 2),
            Child = inner
        };
    }

    static Control RenderRule() => new Border
    {
        Height = 1,
        Background = RuleBrush,
        Margin = new(0, 6)
    };

    static Control RenderList(MdList list)
    {
        var panel = new StackPanel { Spacing = 2 };
        // Ordered markers come from the item's position, so the third item shows "3.".
        for (var i = 0; i < list.Items.Count; i++)
        {
            var marker = new TextBlock
            {
                Text = list.Ordered ? $"{i + 1}." : "•",
                Foreground = TextBrush,
                FontSize = 12,
                MinWidth = 18,
                Margin = new(0, 0, 6, 0)
            };
            Grid.SetColumn(marker, 0);

            var item = new StackPanel { Spacing = 4 };
            foreach (var block in list.Items[i].Content)
                item.Children.Add(RenderBlock(block));
            Grid.SetColumn(item, 1);

            // "Auto,*" fits the marker column to the marker and gives the rest of the width to the
            // item, whose wrapping text then wraps inside that column.
            var row = new Grid { ColumnDefinitions = new("Auto,*") };
            row.Children.Add(marker);
            row.Children.Add(item);
            panel.Children.Add(row);
        }
        return new Border { Margin = new(8, 0, 0, 0), Child = panel };
    }

    static Control RenderTable(MdTable table)
    {
        // The number of columns comes from the alignment list alone. Header or body cells past
        // that count are not drawn, and rows with fewer cells are padded by CellAt.
        var columns = table.Alignments.Count;
        var grid = new Grid();
        for (var c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new(new GridLength(1, GridUnitType.Star)));
        // One row definition for the header plus one per body row, so two body rows give three
        // Auto rows.
        for (var r = 0; r < 1 + table.Rows.Count; r++)
            grid.RowDefinitions.Add(new(GridLength.Auto));

        // Header row.
        for (var c = 0; c < columns; c++)
            grid.Children.Add(BuildCell(CellAt(table.Header, c), table.Alignments[c],
                header: true, row: 0, column: c));

        // Body rows.
        for (var r = 0; r < table.Rows.Count; r++)
            for (var c = 0; c < columns; c++)
                grid.Children.Add(BuildCell(CellAt(table.Rows[r], c), table.Alignments[c],
                    header: false, row: r + 1, column: c));

        return new Border
        {
            BorderBrush = TableBorder,
            BorderThickness = new(1),
            CornerRadius = new(4),
            Margin = new(0, 4),
            Child = grid
        };
    }

    /// <summary>
    /// A missing cell becomes an empty inline list, which renders as a blank bordered cell and
    /// keeps the grid filled.
    /// </summary>
    static IReadOnlyList<MdInline> CellAt(IReadOnlyList<MdTableCell> row, int c)
        => c < row.Count ? row[c].Content : Array.Empty<MdInline>();

    /// <summary>
    /// Each cell draws a half-width border, so neighbouring cells together form a single 1-pixel
    /// line. The outer Border from RenderTable supplies the full-width frame.
    /// </summary>
    static Control BuildCell(IReadOnlyList<MdInline> content, ColumnAlignment align,
                             bool header, int row, int column)
    {
        var text = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = header ? HeadingBrush : TextBrush,
            FontWeight = header ? FontWeight.SemiBold : FontWeight.Normal,
            TextAlignment = align switch
            {
                ColumnAlignment.Center => TextAlignment.Center,
                ColumnAlignment.Right => TextAlignment.Right,
                _ => TextAlignment.Left,
            },
            Inlines = BuildInlines(content)
        };
        var border = new Border
        {
            BorderBrush = TableBorder,
            BorderThickness = new(0.5),
            Padding = new(8, 4),
            Background = header ? TableHeaderBg : null,
            Child = text
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        return border;
    }

    /// <summary>
    /// Every call starts from a new collection with all style flags off. Emphasis therefore never
    /// carries over from one block to the next.
    /// </summary>
    static InlineCollection BuildInlines(IReadOnlyList<MdInline> inlines)
    {
        var collection = new InlineCollection();
        Emit(collection, inlines, new InlineStyle());
        return collection;
    }

    readonly record struct InlineStyle(bool Bold = false, bool Italic = false,
                                       bool Strike = false, bool Code = false);

    /// <summary>
    /// Style is passed down by value and widened with `with`, so flags add up through nesting.
    /// Strong wrapping emphasis wrapping text gives one run that is both bold and italic. Inline
    /// types with no case are dropped without output.
    /// </summary>
    static void Emit(InlineCollection target, IReadOnlyList<MdInline> inlines, InlineStyle style)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                case MdText mdt:
                    target.Add(MakeRun(mdt.Text, style));
                    break;
                case MdStrong strong:
                    Emit(target, strong.Content, style with { Bold = true });
                    break;
                case MdEmphasis emphasis:
                    Emit(target, emphasis.Content, style with { Italic = true });
                    break;
                case MdStrikethrough strike:
                    Emit(target, strike.Content, style with { Strike = true });
                    break;
                case MdCode mdc:
                    // A code span keeps the bold, italic or strike flags it inherits and adds the
                    // monospace accent look on top.
                    target.Add(MakeRun(mdc.Text, style with { Code = true }));
                    break;
                case MdLink link:
                    target.Add(BuildLink(link, style));
                    break;
            }
        }
    }

    /// <summary>
    /// Properties are set only for flags that are on. Unset ones inherit from the host TextBlock,
    /// so a plain run in a heading keeps the heading's size and weight.
    /// </summary>
    static Run MakeRun(string text, InlineStyle s)
    {
        var run = new Run(text);
        if (s.Bold) run.FontWeight = FontWeight.Bold;
        if (s.Italic) run.FontStyle = FontStyle.Italic;
        if (s.Strike) run.TextDecorations = TextDecorations.Strikethrough;
        if (s.Code)
        {
            run.FontFamily = Mono;
            run.Foreground = AccentBrush;
        }
        return run;
    }

    /// <summary>
    /// The label is a TextBlock in an InlineUIContainer, which lets it take pointer events and a
    /// hand cursor while still sitting in the line of text. Its content goes through Emit with the
    /// outer style, so emphasis inside or around a link survives.
    /// </summary>
    static Inline BuildLink(MdLink link, InlineStyle style)
    {
        var label = new TextBlock
        {
            Foreground = AccentBrush,
            TextDecorations = TextDecorations.Underline,
            Cursor = new(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        var labelInlines = new InlineCollection();
        Emit(labelInlines, link.Content, style);
        label.Inlines = labelInlines;
        // The handler fires on any button press, not on release. The URL is checked only when the
        // press happens, not when the control is built.
        label.PointerPressed += (_, _) => OpenUrl(link.Url);
        return new InlineUIContainer(label);
    }

    static void OpenUrl(string url)
    {
        // Markdown link targets are untrusted: only hand well-formed web/mail
        // URLs to the OS, never arbitrary launch schemes.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            && uri.Scheme != Uri.UriSchemeMailto)
            return;
        try
        {
            // AbsoluteUri passes the parsed, normalized form rather than the raw text.
            // UseShellExecute makes the OS open it with the default handler for its scheme.
            new Process { StartInfo = new(uri.AbsoluteUri) { UseShellExecute = true } }.Start();
        }
        catch
        {
            // Launching the browser can fail; the link staying inert is fine.
        }
    }

    /// <summary>
    /// The comma-separated list lets the font system fall back in order when the first family is
    /// not installed. Static initializers run before any method of the class, so Mono is ready even
    /// though it is declared last.
    /// </summary>
    static readonly FontFamily Mono = new("Consolas, Courier New, monospace");
}
