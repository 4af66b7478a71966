using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace RenveTec.Manager.Markdown;

/// <summary>
/// Avalonia control that parses its Markdown text and shows the
/// rendered result as its content.
/// </summary>
public class MarkdownBlock : ContentControl
{
	public static readonly StyledProperty<string?> MarkdownProperty =
		AvaloniaProperty.Register<MarkdownBlock, string?>(nameof(Markdown));

	public string? Markdown
	{
		get => GetValue(MarkdownProperty);
		set => SetValue(MarkdownProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		// The whole tree is rebuilt on every change to the text; other property changes do not
		// trigger parsing.
		if (change.Property == MarkdownProperty)
			Rebuild();
	}

	private void Rebuild()
	{
		var md = Markdown;
		// Empty or whitespace-only text clears the content instead of rendering an empty tree.
		if (string.IsNullOrWhiteSpace(md))
		{
			Content = null;
			return;
		}

		var blocks = MarkdownParser.Parse(md);
		Content = MarkdownRenderer.Render(blocks);
	}
}
