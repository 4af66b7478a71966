using System.Collections.Generic;

namespace RenveTec.Manager.Markdown;

/// <summary>
/// Intermediate block model produced by the Markdown parser.
/// </summary>
public abstract record MdBlock;

/// <summary>
/// Level is the heading depth taken from the Markdown source.
/// </summary>
public sealed record MdHeading(int Level, IReadOnlyList<MdInline> Content) : MdBlock;
public sealed record MdParagraph(IReadOnlyList<MdInline> Content) : MdBlock;
public sealed record MdCodeBlock(string Text, string? Language) : MdBlock;
/// <summary>
/// Quotes hold blocks rather than inlines, so they may contain lists, code or further quotes.
/// </summary>
public sealed record MdQuote(IReadOnlyList<MdBlock> Content) : MdBlock;
public sealed record MdThematicBreak : MdBlock;
public sealed record MdList(bool Ordered, IReadOnlyList<MdListItem> Items) : MdBlock;
/// <summary>
/// A list item holds blocks, which allows nested lists and multiple paragraphs per item.
/// </summary>
public sealed record MdListItem(IReadOnlyList<MdBlock> Content);
public sealed record MdTableCell(IReadOnlyList<MdInline> Content);

/// <summary>
/// Pipe table. Rows may hold fewer or more cells than the header; Alignments gives the column count.
/// </summary>
public sealed record MdTable(
    IReadOnlyList<MdTableCell> Header,
    IReadOnlyList<IReadOnlyList<MdTableCell>> Rows,
    IReadOnlyList<ColumnAlignment> Alignments) : MdBlock;

public enum ColumnAlignment { Left, Center, Right }

/// <summary>
/// Inline model: plain text and code carry text, the other spans carry nested inlines.
/// </summary>
public abstract record MdInline;
public sealed record MdText(string Text) : MdInline;
public sealed record MdStrong(IReadOnlyList<MdInline> Content) : MdInline;
public sealed record MdEmphasis(IReadOnlyList<MdInline> Content) : MdInline;
public sealed record MdStrikethrough(IReadOnlyList<MdInline> Content) : MdInline;
public sealed record MdCode(string Text) : MdInline;
public sealed record MdLink(string Url, IReadOnlyList<MdInline> Content) : MdInline;
