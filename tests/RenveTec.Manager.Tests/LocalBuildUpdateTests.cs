/*
 * Drives ManagerViewModel in local-build mode through a LocalBuildWorkspace that registers an
 * installed 1.0.0 and writes a 1.1.0 build folder. One test follows a successful update from the
 * build. One checks that a different accepted licence stops first at the acceptance screen. A
 * theory checks that each refused build leaves the state, the installed files and the registered
 * version as they were.
 */
using RenveTec.Manager.ViewModels;

namespace RenveTec.Manager.Tests;

public class LocalBuildUpdateTests
{
    private const string Eula = "Licenza della build interna.";

    [Fact]
    public async Task Update_from_local_build_extracts_the_package_and_registers_the_version()
    {
        using var workspace = new LocalBuildWorkspace();
        workspace.RegisterInstall("1.0.0", Eula);
        workspace.WriteBuild("1.1.0", Eula);
        var viewModel = new ManagerViewModel(workspace.Environment);

        await viewModel.InitAsync();
        Assert.Equal(ManagerStato.AggiornamentoDisponibile, viewModel.Stato);
        // The update from the build is run only after InitAsync has found the newer version and
        // set AggiornamentoDisponibile.
        await viewModel.AggiornaDaBuildLocaleCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.Installato, viewModel.Stato);
        Assert.Equal("1.1.0", viewModel.VersioneInstallata);
        Assert.Equal("RenveTec 1.1.0", File.ReadAllText(Path.Combine(workspace.InstallPath, "RenveTec.exe")));
        // The file under Dati shows the whole package was extracted, not just the executable.
        Assert.Equal("RenveTec 1.1.0", File.ReadAllText(Path.Combine(workspace.InstallPath, "Dati", "leggimi.txt")));
        using var key = workspace.Environment.OpenInstallKey();
        Assert.Equal("1.1.0", key!.GetValue("VersionNumeric"));
    }

    [Fact]
    public async Task Changed_licence_asks_for_acceptance_before_updating()
    {
        using var workspace = new LocalBuildWorkspace();
        workspace.RegisterInstall("1.0.0", "Licenza precedente.");
        workspace.WriteBuild("1.1.0", Eula);
        var viewModel = new ManagerViewModel(workspace.Environment);
        await viewModel.InitAsync();

        await viewModel.AggiornaDaBuildLocaleCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.AccettaLicenza, viewModel.Stato);
        Assert.Equal(Eula, viewModel.LicenzaTesto);
        Assert.Equal("Accetto e aggiorno", viewModel.TestoPulsanteAccettazione);
        // The executable still holding 1.0.0 proves nothing was extracted while acceptance is
        // pending.
        Assert.Equal("RenveTec 1.0.0", File.ReadAllText(Path.Combine(workspace.InstallPath, "RenveTec.exe")));
    }

    /// <summary>
    /// Each row breaks the build in one way: an empty hash, a build declared on the stable channel,
    /// or a hash that cannot match the package.
    /// </summary>
    [Theory]
    [InlineData("internal", "", "hash SHA-256 obbligatorio")]
    [InlineData("stable", null, "non appartiene al canale internal")]
    [InlineData("internal", "00", "Verifica integrità fallita")]
    public async Task Refused_build_keeps_the_earlier_state_and_the_installed_files(
        string channel, string? sha256, string error)
    {
        using var workspace = new LocalBuildWorkspace();
        workspace.RegisterInstall("1.0.0", Eula);
        workspace.WriteBuild("1.1.0", Eula, channel, sha256);
        var viewModel = new ManagerViewModel(workspace.Environment);
        await viewModel.InitAsync();
        var earlier = viewModel.Stato;

        await viewModel.AggiornaDaBuildLocaleCommand.ExecuteAsync(null);

        // A refusal restores the state captured after InitAsync, with the reason in TestoErrore,
        // instead of leaving an error or progress screen.
        Assert.Equal(earlier, viewModel.Stato);
        Assert.Contains(error, viewModel.TestoErrore);
        // A refused build must not have been partly extracted.
        Assert.False(File.Exists(Path.Combine(workspace.InstallPath, "Dati", "leggimi.txt")));
        using var key = workspace.Environment.OpenInstallKey();
        Assert.Equal("1.0.0", key!.GetValue("VersionNumeric"));
    }
}
