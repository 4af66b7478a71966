/*
 * Runs ManagerViewModel against a TestModeWorkspace, loading scenarios by index from ScenariTest
 * through CaricaScenario. These tests use index 0 for a clean install, 1 for an update with the
 * same licence, 2 for an update with a changed licence and 3 for a licence whose hash does not
 * match. Registry checks go through ValoreChiave, which opens the install key afresh each time, so
 * each one sees the latest write.
 */
using RenveTec.Manager.ViewModels;

namespace RenveTec.Manager.Tests;

/// <summary>The jobs run through ManagerViewModel on the test-mode environment and its scenarios.</summary>
public class TestModeTests
{
    /// <summary>
    /// Selecting the scenario and running the load command prepares the workspace and sets the
    /// starting state. The callers make no separate InitAsync call.
    /// </summary>
    private static async Task<ManagerViewModel> CaricaScenario(TestModeWorkspace workspace, int scenario)
    {
        var viewModel = new ManagerViewModel(workspace.Environment);
        viewModel.ScenarioTestSelezionato = viewModel.ScenariTest[scenario];
        await viewModel.CaricaScenarioTestCommand.ExecuteAsync(null);
        return viewModel;
    }

    /// <summary>
    /// Returns null when the key is missing or the value is not a string, because of the as-cast.
    /// </summary>
    private static string? ValoreChiave(TestModeWorkspace workspace, string name)
    {
        using var key = workspace.Environment.OpenInstallKey();
        return key?.GetValue(name) as string;
    }

    [Fact]
    public async Task Start_removes_replaced_executables_and_shows_not_installed()
    {
        using var workspace = new TestModeWorkspace();
        // A leftover file named like a replaced Manager executable is planted before start, so the
        // cleanup done by InitAsync can be observed.
        Directory.CreateDirectory(workspace.InstallPath);
        var replaced = Path.Combine(workspace.InstallPath, "RenveTec-Manager.old.exe");
        File.WriteAllText(replaced, "");
        var viewModel = new ManagerViewModel(workspace.Environment);
        // Before InitAsync runs, the Avvio state already shows its checking subtitle.
        Assert.Equal("Verifica in corso\u2026", viewModel.HeaderSubtitle);

        await viewModel.InitAsync();

        Assert.False(File.Exists(replaced));
        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
        Assert.Equal("Non installato", viewModel.HeaderSubtitle);
    }

    [Fact]
    public async Task Clean_install_accepts_the_licence_then_extracts_and_registers()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 0);
        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);

        await viewModel.ScaricaEInstallaCommand.ExecuteAsync(null);
        Assert.Equal(ManagerStato.AccettaLicenza, viewModel.Stato);
        Assert.Equal("Accetto e installo", viewModel.TestoPulsanteAccettazione);
        // Acceptance, not the first command, performs the download, the extraction and the
        // registration.
        await viewModel.AccettaLicenzaCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.Installato, viewModel.Stato);
        Assert.Equal("Versione 2.0.0", viewModel.HeaderSubtitle);
        Assert.Equal("RenveTec 2.0.0", File.ReadAllText(Path.Combine(workspace.InstallPath, "RenveTec.exe")));
        Assert.Equal("2.0.0", ValoreChiave(workspace, "VersionNumeric"));
        Assert.Equal("stable", ValoreChiave(workspace, "InstalledChannel"));
        Assert.Equal(workspace.InstallPath, ValoreChiave(workspace, "InstallLocation"));
        // The stored hash must equal the SHA-256 of exactly the licence text that was shown.
        Assert.Equal(
            LocalBuildWorkspace.Hash(System.Text.Encoding.UTF8.GetBytes(viewModel.LicenzaTesto)),
            ValoreChiave(workspace, "AcceptedEulaSha256"));
    }

    [Fact]
    public async Task Declined_licence_goes_back_and_installs_nothing()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 0);
        await viewModel.ScaricaEInstallaCommand.ExecuteAsync(null);

        // Declining returns to NonInstallato without creating either the install folder or the
        // key.
        viewModel.RifiutaLicenzaCommand.Execute(null);

        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
        Assert.False(Directory.Exists(workspace.InstallPath));
        Assert.Null(workspace.Environment.OpenInstallKey());
    }

    [Fact]
    public async Task Same_licence_is_offered_at_start_and_updates_straight_away()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 1);

        Assert.Equal(ManagerStato.AggiornamentoDisponibile, viewModel.Stato);
        Assert.Equal("2.0.0", viewModel.VersioneDisponibile);
        Assert.True(viewModel.MostraNomeVersioneDisponibile);
        Assert.Contains("## RenveTec 2.0.0", viewModel.NoteRilascio);
        // The accepted hash matches the feed, so the update runs straight away without the licence
        // screen.
        await viewModel.AggiornaCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.Installato, viewModel.Stato);
        Assert.Equal("RenveTec 2.0.0", File.ReadAllText(Path.Combine(workspace.InstallPath, "RenveTec.exe")));
        Assert.Equal("2.0.0", ValoreChiave(workspace, "VersionNumeric"));

        // A second check against the same feed stays on Installato and explains through TestoInfo
        // instead of offering an update.
        await viewModel.VerificaUpdateCommand.ExecuteAsync(null);
        Assert.Equal(ManagerStato.Installato, viewModel.Stato);
        Assert.Equal("Stai già usando questa versione sul canale selezionato.", viewModel.TestoInfo);
    }

    [Fact]
    public async Task Update_after_a_channel_change_reads_the_new_channel_feed()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 1);
        // Switching to beta after the start check must make the update re-read the beta feed,
        // which this scenario never publishes.
        viewModel.IsBeta = true;

        // No beta feed is published: the stable release found at start must not be installed as beta.
        await viewModel.AggiornaCommand.ExecuteAsync(null);

        Assert.Equal("Server non raggiungibile.", viewModel.TestoErrore);
        // The key keeps the version and channel of the 1.0.0 install on stable.
        Assert.Equal("1.0.0", ValoreChiave(workspace, "VersionNumeric"));
        Assert.Equal("stable", ValoreChiave(workspace, "InstalledChannel"));
    }

    [Fact]
    public async Task Changed_licence_is_accepted_again_before_the_update()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 2);
        // The hash accepted for the earlier licence is kept, so the assertion below can show that
        // acceptance replaces it.
        var accepted = ValoreChiave(workspace, "AcceptedEulaSha256");

        await viewModel.AggiornaCommand.ExecuteAsync(null);
        Assert.Equal(ManagerStato.AccettaLicenza, viewModel.Stato);
        Assert.Equal("Accetto e aggiorno", viewModel.TestoPulsanteAccettazione);
        // Nothing is installed while acceptance is pending.
        Assert.Equal("1.0.0", ValoreChiave(workspace, "VersionNumeric"));
        await viewModel.AccettaLicenzaCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.Installato, viewModel.Stato);
        Assert.Equal("2.0.0", ValoreChiave(workspace, "VersionNumeric"));
        Assert.NotEqual(accepted, ValoreChiave(workspace, "AcceptedEulaSha256"));
    }

    [Fact]
    public async Task Licence_with_a_wrong_hash_stops_the_install()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 3);

        await viewModel.ScaricaEInstallaCommand.ExecuteAsync(null);

        // The mismatch stops before the licence screen and returns to NonInstallato with the error
        // set.
        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
        Assert.Equal("Verifica del testo di licenza fallita.", viewModel.TestoErrore);
    }

    [Fact]
    public async Task Reset_and_uninstall_empty_the_test_environment()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 1);
        // The reset deletes the whole workspace and the key, then returns to NonInstallato.
        await viewModel.ResetAmbienteTestCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
        Assert.False(Directory.Exists(workspace.Controller.WorkspacePath));
        Assert.Null(workspace.Environment.OpenInstallKey());

        viewModel = await CaricaScenario(workspace, 1);
        // In test mode the uninstall button carries the reset label and clears the same way.
        Assert.Equal("Reset test", viewModel.TestoPulsanteDisinstalla);
        viewModel.DisinstallaCommand.Execute(null);

        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
        Assert.False(Directory.Exists(workspace.Controller.WorkspacePath));
        Assert.Null(workspace.Environment.OpenInstallKey());
    }

    [Fact]
    public async Task Launch_in_test_mode_answers_with_a_message()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 1);

        viewModel.AvviaCommand.Execute(null);

        Assert.StartsWith("Modalità test", viewModel.TestoInfo);
    }

    [Fact]
    public async Task Channel_choice_is_saved_and_loaded_at_the_next_start()
    {
        using var workspace = new TestModeWorkspace();
        // The workspace folder is created first so the channel file can be written when IsBeta is
        // set.
        Directory.CreateDirectory(workspace.Controller.WorkspacePath);
        // Setting IsBeta alone writes the lower-case channel name, without any command being run.
        new ManagerViewModel(workspace.Environment).IsBeta = true;
        Assert.Equal("beta", File.ReadAllText(workspace.Environment.ChannelFilePath));

        var viewModel = new ManagerViewModel(workspace.Environment);
        await viewModel.InitAsync();
        Assert.True(viewModel.IsBeta);

        // Internal comes only from local-build mode: written by hand it means Stable.
        File.WriteAllText(workspace.Environment.ChannelFilePath, "internal");
        // InitAsync runs a second time on the same view model and reads the file again.
        await viewModel.InitAsync();
        Assert.True(viewModel.IsStable);
    }

    [Fact]
    public async Task Legal_documents_open_on_top_of_each_other_and_close_to_the_earlier_state()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = new ManagerViewModel(workspace.Environment);
        await viewModel.InitAsync();

        viewModel.ApriLicenzaRenveTecCommand.Execute(null);
        Assert.Equal(ManagerStato.DocumentoLegale, viewModel.Stato);
        Assert.Equal("Licenza RenveTec", viewModel.HeaderSubtitle);
        Assert.StartsWith("CONTRATTO DI LICENZA", viewModel.DocumentoLegaleTesto);

        // The second document replaces the text shown instead of opening a separate screen.
        viewModel.ApriLicenzeTerzePartiCommand.Execute(null);
        Assert.StartsWith("THIRD-PARTY-NOTICES.txt\n=======", viewModel.DocumentoLegaleTesto);
        Assert.Contains("Avalonia", viewModel.DocumentoLegaleTesto);

        // Closing returns to the state before the first document, not to the first document.
        viewModel.ChiudiDocumentoLegaleCommand.Execute(null);
        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
    }

    [Fact]
    public async Task Retry_after_an_error_starts_again()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 0);
        await viewModel.ScaricaEInstallaCommand.ExecuteAsync(null);
        // Deleting every package while the licence screen is open makes the download after
        // acceptance fail, so the state reaches Errore with no key written.
        foreach (var package in Directory.GetFiles(workspace.Controller.WorkspacePath, "*.zip", SearchOption.AllDirectories))
            File.Delete(package);
        await viewModel.AccettaLicenzaCommand.ExecuteAsync(null);
        Assert.Equal(ManagerStato.Errore, viewModel.Stato);
        Assert.Null(workspace.Environment.OpenInstallKey());

        // Retry clears TestoErrore and returns to NonInstallato, not to the licence screen that
        // preceded the failure.
        viewModel.RiprovaCommand.Execute(null);

        Assert.Equal(ManagerStato.NonInstallato, viewModel.Stato);
        Assert.Equal("", viewModel.TestoErrore);
    }

    [Fact]
    public async Task Postponed_manager_update_goes_on_to_the_install_check()
    {
        using var workspace = new TestModeWorkspace();
        var viewModel = await CaricaScenario(workspace, 1);
        await viewModel.AggiornaCommand.ExecuteAsync(null);

        // Postponing the Manager update continues to the install check, which finds the 2.0.0 just
        // installed.
        await viewModel.RimandaAggiornamentoManagerCommand.ExecuteAsync(null);

        Assert.Equal(ManagerStato.Installato, viewModel.Stato);
        Assert.Equal("2.0.0", viewModel.VersioneInstallata);
    }
}
