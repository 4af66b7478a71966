using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using RenveTec.Manager.Services;
using RenveTec.Manager.ViewModels;
using RenveTec.Manager.Views;

namespace RenveTec.Manager;

/// <summary>
/// Composition root: picks the ManagerEnvironment from the command line, opens the window on its
/// view model and runs InitAsync once.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            ManagerEnvironment environment;
            try
            {
                environment = CreaAmbiente(desktop.Args ?? []);
            }
            catch (Exception ex) when (ex is ArgumentException or DirectoryNotFoundException)
            {
                Console.Error.WriteLine(ex.Message);
                Environment.Exit(1);
                return;
            }

            var viewModel = new ManagerViewModel(environment);
            desktop.MainWindow = new ManagerWindow { DataContext = viewModel };
            _ = viewModel.InitAsync();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// No arguments: production. "--local-build &lt;folder&gt;": local-build mode on that folder.
    /// "--test": test mode on a workspace in the temp folder.
    /// </summary>
    private static ManagerEnvironment CreaAmbiente(string[] args)
    {
        var localBuild = Array.IndexOf(args, "--local-build");
        if (localBuild >= 0)
            return ManagerEnvironment.CreateLocalBuild(localBuild + 1 < args.Length ? args[localBuild + 1] : "");
        if (args.Contains("--test"))
            return ManagerEnvironment.CreateTestMode(Path.Combine(Path.GetTempPath(), "RenveTec-Test"));
        return ManagerEnvironment.Production;
    }
}
