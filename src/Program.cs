using Avalonia;
using RenveTec.Manager.Services;
using RenveTec.Manager.ViewModels;

namespace RenveTec.Manager;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Started by Disinstalla and by the registered UninstallString: removes the installation
        // without opening the window.
        if (args.Contains("--uninstall"))
        {
            ManagerViewModel.RimuoviInstallazione(ManagerEnvironment.Production);
            return 0;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
