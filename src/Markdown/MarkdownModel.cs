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
