/*
 * Renders ManagerWindow and MarkdownBlock on Avalonia's headless platform with the program's App,
 * so its XAML resources and templates apply. Each test runs on the session's dispatcher through
 * Session.Dispatch. VisibleTexts collects only the TextBlocks that are effectively visible, which
 * is how the tests tell which state panel is on screen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.VisualTree;
using RenveTec.Manager.Markdown;
using RenveTec.Manager.ViewModels;
using RenveTec.Manager.Views;

namespace RenveTec.Manager.Tests;

/// <summary>The window and MarkdownBlock on the headless platform, with the program's App.</summary>
public class ViewTests
{
    /// <summary>
    /// One session serves the whole class. It is started from this type, so the headless platform
    /// builds the app through the BuildAvaloniaApp method below.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(ViewTests));

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static List<string?> VisibleTexts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible)
            .Select(text => text.Text).ToList();

    [Fact]
    public Task Window_shows_the_panel_of_its_state() => Session.Dispatch(async () =>
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = new ManagerViewModel(workspace.Environment);
        await viewModel.InitAsync();
        var window = new ManagerWindow { DataContext = viewModel };
        window.Show();

        Assert.Equal("RenveTec Manager", window.Title);
        // The window height follows the view model's AltezzaFinestra.
        Assert.Equal(viewModel.AltezzaFinestra, window.Height);
        var texts = VisibleTexts(window);
        Assert.Contains("Non installato", texts);
        Assert.Contains("Scarica e installa", texts);
        Assert.Contains("Installazione pulita", texts);
        Assert.DoesNotContain("Rifiuta", texts);

        viewModel.ApriLicenzeTerzePartiCommand.Execute(null);
        // UpdateLayout applies the state change before visibility is read again.
        window.UpdateLayout();
        texts = VisibleTexts(window);
        Assert.Contains(viewModel.DocumentoLegaleTesto, texts);
        Assert.Contains("Chiudi", texts);
        Assert.DoesNotContain("Scarica e installa", texts);
        window.Close();
    }, CancellationToken.None);

    [Fact]
    public Task Markdown_block_renders_heading_list_and_table_and_clears_on_blank_text() => Session.Dispatch(() =>
    {
        // Setting Markdown builds Content at once: a StackPanel holding the heading, a bordered
        // list and a bordered table grid.
        var block = new MarkdownBlock { Markdown = "# Novità\n\n- **uno**\n- due\n\n| a | b |\n|---|--:|\n| 1 | 2 |" };

        var stack = Assert.IsType<StackPanel>(block.Content);
        var heading = Assert.IsType<TextBlock>(stack.Children[0]);
        Assert.Equal(20, heading.FontSize);
        Assert.Equal("Novità", Assert.IsType<Run>(Assert.Single(heading.Inlines!)).Text);
        var items = Assert.IsType<StackPanel>(Assert.IsType<Border>(stack.Children[1]).Child).Children;
        Assert.Equal(2, items.Count);
        // Each list item is a Grid whose second child stacks the item's blocks. The first run of
        // its paragraph carries the bold from '**uno**'.
        var run = Assert.IsType<Run>(((TextBlock)((StackPanel)((Grid)items[0]).Children[1]).Children[0]).Inlines![0]);
        Assert.Equal(FontWeight.Bold, run.FontWeight);
        var grid = Assert.IsType<Grid>(Assert.IsType<Border>(stack.Children[2]).Child);
        Assert.Equal(2, grid.ColumnDefinitions.Count);
        // There are two rows, the header and the single body row, because the separator line makes
        // no row.
        Assert.Equal(2, grid.RowDefinitions.Count);
        // Cells are added row by row, so index 3 is the body row's second cell, in the
        // right-aligned '--:' column.
        Assert.Equal(TextAlignment.Right, ((TextBlock)((Border)grid.Children[3]).Child!).TextAlignment);

        // Whitespace-only text sets Content to null instead of an empty panel.
        block.Markdown = "  \n";
        Assert.Null(block.Content);
    }, CancellationToken.None);
}
