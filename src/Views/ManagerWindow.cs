using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace RenveTec.Manager.Views;

public partial class ManagerWindow : Window
{
    public ManagerWindow()
    {
        InitializeComponent();
    }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.0.1.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent([global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "XamlLoader is correctly handling trimming annotations.")][global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "XamlLoader is correctly handling AOT annotations.")] bool loadXaml = true)
    {
    	if (loadXaml)
    	    global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
    }
}
