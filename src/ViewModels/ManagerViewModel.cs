/*
 * Installs and updates a desktop application and replaces its own manager executable, all through
 * one state value, Stato, which the view reads via the Is* flags and HeaderSubtitle. InitAsync
 * clears leftover replaced executables and loads the channel. It then checks a separate feed for a
 * newer manager, reads the install registry key and silently fetches the release feed of the
 * chosen channel. Install and update commands fetch a VersionInfo and compare its license hash
 * with the accepted one. They then either ask for acceptance or go straight to download, SHA-256
 * check, zip extraction and registry writes. ManagerEnvironment supplies feed sources, the
 * registry location, test mode and local-build mode.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenveTec.Manager.Services;

namespace RenveTec.Manager.ViewModels;

public partial class ManagerViewModel : ObservableObject
{
    /// <summary>
    /// Deserialized from the channel feed with case-insensitive names. Sha256 may be absent, and
    /// then DownloadEstrai skips the integrity check. EulaSha256 and EulaTextBase64 must be both
    /// present or both absent, or RisolviLicenza throws.
    /// </summary>
    private sealed record VersionInfo(string Version, string DownloadUrl, string? Sha256 = null,
                               string? ReleaseNotes = null, string? ReleaseDate = null,
                               string? DisplayVersion = null, string? Channel = null,
                               string? EulaSha256 = null, string? EulaTextBase64 = null);
    /// <summary>
    /// Text is the UTF-8 decoding of the raw bytes, and Sha256 is the uppercase hex hash of those
    /// same bytes, as CreaLegalContent builds it. Every comparison against it ignores case.
    /// </summary>
    private sealed record LegalContent(string Text, string Sha256);
    /// <summary>
    /// Written to the registry on install, or on an update that needed acceptance. AcceptedAtUtc
    /// uses the round-trip "O" format.
    /// </summary>
    private sealed record LegalAcceptance(string Sha256, string AcceptedAtUtc, string ReleaseVersion);
    /// <summary>
    /// EsisteAggiornamentoManager drops any info with a blank Sha256, so SostituisciManager always
    /// has a hash to verify.
    /// </summary>
    private sealed record ManagerUpdateInfo(string Version, string DownloadUrl, string Sha256, string? ReleaseDate = null);

    /// <summary>
    /// Static, so every instance and every feed read or package download shares one client.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private readonly ManagerEnvironment _environment;

    /// <summary>
    /// Each property that depends on Stato must be listed here, or the view will not refresh it
    /// when the state changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvvio), nameof(IsNonInstallato),
        nameof(IsAccettaLicenza), nameof(IsDocumentoLegale), nameof(IsInCorso), nameof(IsInstallato),
        nameof(IsAggiornamentoDisponibile), nameof(IsAggiornamentoManager), nameof(IsErrore),
        nameof(MostraDisinstalla), nameof(MostraDocumentiLegali), nameof(CanUseTestScenarios),
        nameof(CanUseLocalBuildUpdate), nameof(HeaderSubtitle))]
    private ManagerStato _stato;

    /// <summary>
    /// Read only by HeaderSubtitle, to tell download from extraction while Stato is InCorso.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
    private FaseInCorso _fase;

    /// <summary>
    /// Every assignment runs OnCanaleSelezionatoChanged, which drops the cached release and
    /// persists the choice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStable), nameof(IsBeta), nameof(IsAlpha),
        nameof(IsInternal), nameof(DescrizioneCanale))]
    private CanaleBuild _canaleSelezionato;

    /// <summary>
    /// Channel read from the registry, Stable when missing or unparsable. A difference from the
    /// selected channel forces a reinstall even when the version is not newer.
    /// </summary>
    private CanaleBuild _canaleInstallato;
    /// <summary>
    /// Set by EsisteAggiornamentoManager and consumed by AggiornaManager.
    /// </summary>
    private ManagerUpdateInfo? _managerUpdateInfo;
    /// <summary>
    /// Set by RimandaAggiornamentoManager and never cleared here. Every later InitAsync in this
    /// process, from Riprova or a test scenario, skips the manager check.
    /// </summary>
    private bool _aggiornamentoManagerRimandato;
    /// <summary>
    /// Chosen in PreparaAccettazione. It tells AccettaLicenza whether to install or update, and
    /// tells RifiutaLicenza which state to return to.
    /// </summary>
    private OperazioneConLicenza _operazioneConLicenza;
    /// <summary>
    /// Last release fetched for the selected channel. Aggiorna and ApriLicenzaRenveTec reuse it,
    /// and a channel change clears it.
    /// </summary>
    private VersionInfo? _versionInfoDisponibile;
    /// <summary>
    /// Release waiting for license acceptance. It is cleared on refusal and after a successful
    /// install or update.
    /// </summary>
    private VersionInfo? _versionInfoInAttesa;

    [ObservableProperty] private string _versioneInstallata = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostraNomeVersioneDisponibile))]
    private string _versioneDisponibile = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostraNomeVersioneDisponibile))]
    private string _nomeVersioneDisponibile = "";
    /// <summary>
    /// Installed version used in comparisons. VersioneInstallata mirrors it for display.
    /// </summary>
    private string _versioneNumerica = "";
    [ObservableProperty] private string _noteRilascio = "";
    [ObservableProperty] private double _progressione;
    [ObservableProperty] private string _percorsoInstallazione = "";
    [ObservableProperty] private string _testoProgresso = "";
    [ObservableProperty] private string _testoInfo = "";
    [ObservableProperty] private string _testoErrore = "";

    /// <summary>
    /// EmbeddedEula is a static field, so it is already set when this instance initializer runs,
    /// even though it is declared further down.
    /// </summary>
    [ObservableProperty] private string _licenzaTesto = EmbeddedEula.Text;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle))]
    private string _documentoLegaleTitolo = "";
    [ObservableProperty] private string _documentoLegaleTesto = "";

    /// <summary>
    /// Each action prepares the test controller. ApplicaScenarioTest then resets the view and
    /// reruns InitAsync, so the scenario is read back as if freshly started.
    /// </summary>
    public IReadOnlyList<ScenarioTest> ScenariTest { get; } =
    [
        new("Installazione pulita", controller => controller.PrepareCleanInstall()),
        new("Update · stessa EULA", controller => controller.PrepareUpdateWithSameEula()),
        new("Update · nuova EULA", controller => controller.PrepareUpdateWithChangedEula()),
        new("Hash EULA errato", controller => controller.PrepareInvalidEulaHash())
    ];

    [ObservableProperty] private ScenarioTest? _scenarioTestSelezionato;
    [ObservableProperty] private string _versioneManagerDisponibile = "";

    /// <summary>
    /// Empty means no accepted license is known. A computed hash is always 64 hex characters, so an
    /// empty value never matches and updates ask for acceptance.
    /// </summary>
    private string _acceptedEulaSha256 = "";
    /// <summary>
    /// Hash of the license shown in the acceptance screen, checked for non-blank in AccettaLicenza
    /// before an acceptance record is built.
    /// </summary>
    private string _eulaInAttesaSha256 = "";

    // \u2500\u2500\u2500 Computed UI properties \u2500\u2500\u2500
    public bool IsAvvio => Stato == ManagerStato.Avvio;
    public bool IsNonInstallato => Stato == ManagerStato.NonInstallato;
    public bool IsAccettaLicenza => Stato == ManagerStato.AccettaLicenza;
    public bool IsDocumentoLegale => Stato == ManagerStato.DocumentoLegale;
    public bool IsInCorso => Stato == ManagerStato.InCorso;
    public bool IsInstallato => Stato == ManagerStato.Installato;
    public bool IsAggiornamentoDisponibile => Stato == ManagerStato.AggiornamentoDisponibile;
    public bool IsAggiornamentoManager => Stato == ManagerStato.AggiornamentoManager;
    public bool IsErrore => Stato == ManagerStato.Errore;
    /// <summary>
    /// The uninstall button is available only while an installation is registered and no operation
    /// is running.
    /// </summary>
    public bool MostraDisinstalla => Stato == ManagerStato.Installato || Stato == ManagerStato.AggiornamentoDisponibile;

    public bool MostraDocumentiLegali =>
        Stato == ManagerStato.NonInstallato ||
        Stato == ManagerStato.DocumentoLegale ||
        Stato == ManagerStato.Installato ||
        Stato == ManagerStato.AggiornamentoDisponibile;

    /// <summary>
    /// Shown only when DisplayVersion adds something. For example, "2.1.0" against version "2.1.0"
    /// is hidden, while "2.1.0 Preview" is shown.
    /// </summary>
    public bool MostraNomeVersioneDisponibile =>
        !string.IsNullOrWhiteSpace(NomeVersioneDisponibile) &&
        !string.Equals(NomeVersioneDisponibile, VersioneDisponibile, StringComparison.OrdinalIgnoreCase);

    public bool IsTestMode => _environment.IsTestMode;
    public bool IsLocalBuildMode => _environment.IsLocalBuildMode;
    public bool IsPublicChannelMode => !_environment.IsLocalBuildMode;
    /// <summary>
    /// Raised through Stato's notifications because it reads IsInCorso.
    /// </summary>
    public bool CanUseTestScenarios => _environment.IsTestMode && !IsInCorso;
    /// <summary>
    /// Local builds can only update an existing registration, never perform a first install.
    /// </summary>
    public bool CanUseLocalBuildUpdate =>
        _environment.IsLocalBuildMode &&
        (Stato == ManagerStato.Installato || Stato == ManagerStato.AggiornamentoDisponibile);
    public bool CanInstallApplication => !_environment.IsLocalBuildMode;
    public bool CanChangeInstallPath => !_environment.IsTestMode && !_environment.IsLocalBuildMode;
    public bool CanChangeChannel => !_environment.IsTestMode && !_environment.IsLocalBuildMode;
    public string TestModeWorkspace => _environment.TestController?.WorkspacePath ?? "";
    public string LocalBuildFeedPath => _environment.LocalBuildFeedPath ?? "";
    public string TestoPulsanteDisinstalla => _environment.IsTestMode ? "Reset test" : "Disinstalla";
    /// <summary>
    /// Base height 440, plus 80 in test mode and 76 in local-build mode. With both modes on it is
    /// 596.
    /// </summary>
    public double AltezzaFinestra =>
        440 + (IsTestMode ? 80 : 0) + (IsLocalBuildMode ? 76 : 0);
    public string VersioneManagerCorrente =>
        Assembly.GetExecutingAssembly().GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{version.Build}"
        : "";

    /// <summary>
    /// The setter ignores false, so a radio button being unchecked never changes the channel. Only
    /// the newly checked one assigns it.
    /// </summary>
    public bool IsStable
    {
        get => CanaleSelezionato == CanaleBuild.Stable;
        set { if (value) CanaleSelezionato = CanaleBuild.Stable; }
    }

    public bool IsBeta
    {
        get => CanaleSelezionato == CanaleBuild.Beta;
        set { if (value) CanaleSelezionato = CanaleBuild.Beta; }
    }

    public bool IsAlpha
    {
        get => CanaleSelezionato == CanaleBuild.Alpha;
        set { if (value) CanaleSelezionato = CanaleBuild.Alpha; }
    }

    /// <summary>
    /// Read-only because Internal is set only by CaricaCanale in local-build mode or by
    /// AggiornaDaBuildLocale.
    /// </summary>
    public bool IsInternal => CanaleSelezionato == CanaleBuild.Internal;

    public string DescrizioneCanale => CanaleSelezionato switch
    {
        CanaleBuild.Beta => "Build pre-release con le ultime funzionalità. Possibili bug minori.",
        CanaleBuild.Alpha => "Build sperimentali. Non consigliato per uso quotidiano.",
        CanaleBuild.Internal => "Build locale prodotta da CydeNex Release Manager e non pubblicata.",
        _ => "Release testate e raccomandate per tutti gli utenti."
    };

    /// <summary>
    /// Depends on a plain field rather than an observable property, so PreparaAccettazione raises
    /// its change notification by hand.
    /// </summary>
    public string TestoIntroduzioneLicenza => _operazioneConLicenza == OperazioneConLicenza.Aggiornamento
        ? "Le condizioni di licenza sono cambiate. Leggile e accettale per procedere con l'aggiornamento."
        : "Leggi e accetta il contratto di licenza per procedere con l'installazione.";

    public string TestoPulsanteAccettazione => _operazioneConLicenza == OperazioneConLicenza.Aggiornamento
        ? "Accetto e aggiorno"
        : "Accetto e installo";

    public string HeaderSubtitle => Stato switch
    {
        ManagerStato.Avvio => "Verifica in corso\u2026",
        ManagerStato.NonInstallato => "Non installato",
        ManagerStato.AccettaLicenza => "Contratto di licenza",
        ManagerStato.DocumentoLegale => DocumentoLegaleTitolo,
        ManagerStato.InCorso => Fase == FaseInCorso.Scaricamento ? "Scaricamento\u2026" : "Installazione\u2026",
        ManagerStato.Installato => "Versione " + VersioneInstallata,
        ManagerStato.AggiornamentoDisponibile => "Versione " + VersioneInstallata,
        ManagerStato.AggiornamentoManager => "Aggiornamento del Manager",
        ManagerStato.Errore => "Errore",
        _ => ""
    };

    /// <summary>
    /// Passes the lowercase channel name, for example Beta as "beta", to the environment, which
    /// returns the feed path or URL.
    /// </summary>
    private string VersionUrlCorrente => _environment.GetVersionSource(CanaleSelezionato.ToString().ToLower());

    /// <summary>
    /// Uses the production environment.
    /// </summary>
    public ManagerViewModel() : this(ManagerEnvironment.Production)
    {
    }

    public ManagerViewModel(ManagerEnvironment environment)
    {
        _environment = environment;
        // Default path. InitAsync replaces it with InstallLocation when an installation is
        // registered.
        PercorsoInstallazione = environment.DefaultInstallPath;
        ScenarioTestSelezionato = ScenariTest[0];
    }

    public async Task InitAsync()
    {
        // Runs first, while PercorsoInstallazione still holds the default path or the value from
        // an earlier run.
        PulisciEseguibiliSostituiti();
        // Assigning the channel fires OnCanaleSelezionatoChanged, which clears the cached release
        // and rewrites the channel file.
        CanaleSelezionato = CaricaCanale();

        // Se il Manager stesso è una versione vecchia, aggiorna prima di tutto
        if (await EsisteAggiornamentoManager()) return;

        // Opened writable because DisplayVersion may be corrected below. A missing key means
        // nothing is installed.
        using var key = _environment.OpenInstallKey(true);
        if (key is null) { Stato = ManagerStato.NonInstallato; return; }

        // When VersionNumeric is missing, DisplayVersion stands in for it. The two are then equal,
        // so nothing is rewritten.
        var displayVersion = key.GetValue("DisplayVersion") as string ?? "";
        _versioneNumerica = key.GetValue("VersionNumeric") as string ?? displayVersion;
        VersioneInstallata = _versioneNumerica;

        // For example, DisplayVersion "2.0 beta" with VersionNumeric "2.0.1" is rewritten to
        // "2.0.1".
        if (!string.IsNullOrWhiteSpace(_versioneNumerica) &&
            !string.Equals(displayVersion, _versioneNumerica, StringComparison.Ordinal))
        {
            key.SetValue("DisplayVersion", _versioneNumerica);
        }

        _acceptedEulaSha256 = key.GetValue("AcceptedEulaSha256") as string ?? "";
        PercorsoInstallazione = key.GetValue("InstallLocation") as string ?? PercorsoInstallazione;

        // Parsed ignoring case, so "beta" and "Beta" both give Beta.
        var canalString = key.GetValue("InstalledChannel") as string ?? "stable";
        _canaleInstallato = Enum.TryParse<CanaleBuild>(canalString, true, out var c)
            ? c : CanaleBuild.Stable;

        // Set before the silent check, so a failed feed leaves the view at Installato instead of
        // Avvio.
        Stato = ManagerStato.Installato;
        await AggiornamentoSilenzioso();
    }

    /// <summary>
    /// Legge la scelta esplicita dell'utente. Non inferisce il canale dalla
    /// versione/build installata: 1.9.12 andrebbe erroneamente su Alpha.
    /// </summary>
    private CanaleBuild CaricaCanale()
    {
        if (_environment.IsLocalBuildMode)
        {
            return CanaleBuild.Internal;
        }

        try
        {
            // A file holding " alpha\n" gives Alpha. "internal", unknown text or a missing file
            // give Stable.
            return File.ReadAllText(_environment.ChannelFilePath).Trim() switch
            {
                var v when Enum.TryParse<CanaleBuild>(v, true, out var c) &&
                           c != CanaleBuild.Internal => c,
                _ => CanaleBuild.Stable
            };
        }
        catch { return CanaleBuild.Stable; }
    }

    /// <summary>Salva il canale nel profilo utente.</summary>
    private void SalvaCanale(CanaleBuild canale)
    {
        // Internal is never persisted, so a later run outside local-build mode cannot load it.
        // CaricaCanale rejects it anyway.
        if (canale == CanaleBuild.Internal)
        {
            return;
        }

        try
        {
            // Creates the profile folder on first save. Any I/O failure below is swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(_environment.ChannelFilePath)!);
            File.WriteAllText(_environment.ChannelFilePath, canale.ToString().ToLower(), System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Every change of channel is saved, including the one made by CaricaCanale during InitAsync,
    /// which rewrites the same value. The release cached for the previous channel is dropped, so
    /// Aggiorna reads the feed of the channel now selected.
    /// </summary>
    partial void OnCanaleSelezionatoChanged(CanaleBuild value)
    {
        _versionInfoDisponibile = null;
        SalvaCanale(value);
    }

    /// <summary>
    /// Ritorna true se il canale selezionato è diverso da quello installato o offre una versione più nuova:
    /// passare a un canale diverso richiede comunque di installare il pacchetto corrispondente.
    /// </summary>
    private bool IsNecessariaInstallazione(string versioneDisponibile) =>
        CanaleSelezionato != _canaleInstallato ||
        IsVersioneNuova(versioneDisponibile, _versioneNumerica);
    [RelayCommand]
    private async Task ScaricaEInstalla()
    {
        TestoErrore = ""; TestoInfo = "";
        if (_environment.IsLocalBuildMode)
        {
            TestoErrore = "Il Manager interno può aggiornare soltanto un'installazione già registrata. " +
                          "Per la prima installazione usa RenveTec Manager.";
            return;
        }
        try
        {
            // A null from FetchVersionInfo becomes an error, so the view returns to NonInstallato
            // with the message.
            var info = await FetchVersionInfo(VersionUrlCorrente)
                       ?? throw new Exception("Server non raggiungibile.");
            ImpostaVersioneDisponibile(info);
            // Uses OperazioneConLicenza.Installazione, which on refusal leads back to
            // NonInstallato.
            PreparaAccettazione(info, OperazioneConLicenza.Installazione);
        }
        catch (Exception ex) { TestoErrore = ex.Message; Stato = ManagerStato.NonInstallato; }
    }

    [RelayCommand]
    private void RifiutaLicenza()
    {
        _versionInfoInAttesa = null;
        _eulaInAttesaSha256 = "";
        // An update refused from AggiornamentoDisponibile lands on Installato, not on its previous
        // state.
        Stato = _operazioneConLicenza == OperazioneConLicenza.Aggiornamento
            ? ManagerStato.Installato
            : ManagerStato.NonInstallato;
    }

    [RelayCommand]
    private async Task AccettaLicenza()
    {
        TestoErrore = ""; TestoInfo = "";
        try
        {
            // The pending release can be gone after a refusal or a reset, so the user is asked to
            // retry.
            var info = _versionInfoInAttesa ?? throw new Exception("Informazioni della release non più disponibili. Riprova.");
            if (string.IsNullOrWhiteSpace(_eulaInAttesaSha256))
            {
                throw new Exception("Impossibile identificare il testo di licenza.");
            }

            // Records the accepted hash, the UTC time and the release version. The registry stores
            // all three.
            var acceptance = new LegalAcceptance(
                _eulaInAttesaSha256,
                DateTimeOffset.UtcNow.ToString("O"),
                info.Version);

            // The operation chosen in PreparaAccettazione picks the path. Both paths end in
            // Installato, and any failure ends in Errore.
            if (_operazioneConLicenza == OperazioneConLicenza.Aggiornamento)
            {
                await EseguiAggiornamento(info, acceptance);
                return;
            }

            await EseguiInstallazione(info, acceptance);
        }
        catch (Exception ex) { TestoErrore = ex.Message; Stato = ManagerStato.Errore; }
    }

    [RelayCommand]
    private async Task VerificaUpdate()
    {
        TestoErrore = ""; TestoInfo = "";
        try
        {
            var info = await FetchVersionInfo(VersionUrlCorrente);
            if (info is null) { TestoErrore = "Impossibile contattare il server."; return; }
            ImpostaVersioneDisponibile(info);
            if (IsNecessariaInstallazione(info.Version)) Stato = ManagerStato.AggiornamentoDisponibile;
            else TestoInfo = "Stai già usando questa versione sul canale selezionato.";
        }
        catch (Exception ex) { TestoErrore = ex.Message; }
    }

    [RelayCommand]
    private async Task AggiornaDaBuildLocale()
    {
        if (!CanUseLocalBuildUpdate)
        {
            return;
        }

        var statoPrecedente = Stato;
        TestoErrore = ""; TestoInfo = "";
        try
        {
            var info = await FetchVersionInfo(_environment.GetVersionSource("internal"))
                       ?? throw new Exception("Build locale non disponibile. Produci prima una build internal/full con CydeNex Release Manager.");

            // The feed must declare itself internal and carry a hash, so a local package is always
            // verified before extraction.
            if (!string.Equals(info.Channel, "internal", StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("Il feed locale non appartiene al canale internal.");
            }

            if (string.IsNullOrWhiteSpace(info.Sha256))
            {
                throw new Exception("Il feed locale non contiene l'hash SHA-256 obbligatorio.");
            }

            // The URL is validated before the channel switches, so a rejected feed leaves the
            // channel unchanged.
            ValidaDownloadUrl(info.DownloadUrl);
            // Set before ImpostaVersioneDisponibile, because the channel change clears
            // _versionInfoDisponibile.
            CanaleSelezionato = CanaleBuild.Internal;
            ImpostaVersioneDisponibile(info);

            var licenza = RisolviLicenza(info);

            // A matching hash updates directly and leaves the acceptance values already in the
            // registry unchanged.
            if (!string.Equals(_acceptedEulaSha256, licenza.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                PreparaAccettazione(info, OperazioneConLicenza.Aggiornamento, licenza);
                return;
            }

            await EseguiAggiornamento(info);
        }
        catch (Exception ex)
        {
            TestoErrore = ex.Message;
            Stato = statoPrecedente;
        }
    }

    [RelayCommand]
    private async Task Aggiorna()
    {
        TestoErrore = ""; TestoInfo = "";
        try
        {
            // The cached info of the selected channel is reused when present. The feed is fetched
            // only if nothing has been cached since the channel was chosen, and a null result
            // becomes an error.
            var info = _versionInfoDisponibile ?? await FetchVersionInfo(VersionUrlCorrente)
                       ?? throw new Exception("Server non raggiungibile.");

            ImpostaVersioneDisponibile(info);
            // Throws on incomplete or mismatched license metadata, which sends the catch below to
            // Errore.
            var licenza = RisolviLicenza(info);

            // Acceptance is asked again only when the license hash differs from the one last
            // accepted.
            if (!string.Equals(_acceptedEulaSha256, licenza.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                PreparaAccettazione(info, OperazioneConLicenza.Aggiornamento, licenza);
                return;
            }

            await EseguiAggiornamento(info);
        }
        catch (Exception ex) { TestoErrore = ex.Message; Stato = ManagerStato.Errore; }
    }

    [RelayCommand]
    private void Avvia()
    {
        if (_environment.IsTestMode)
        {
            TestoInfo = "Modalità test: avvio dell'applicazione intenzionalmente disabilitato.";
            return;
        }

        // Does nothing when the executable is not in the install folder.
        var exe = Path.Combine(PercorsoInstallazione, "RenveTec.exe");
        if (File.Exists(exe))
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
    }

    [RelayCommand]
    private void Disinstalla()
    {
        // In test mode, uninstalling resets the test workspace instead of starting a new process.
        var testController = _environment.TestController;
        if (testController is not null)
        {
            testController.Reset();
            ResetViewState();
            Stato = ManagerStato.NonInstallato;
            TestoInfo = "Ambiente di test ripristinato.";
            return;
        }

        // Starts a new copy of this executable with --uninstall and exits this process at once.
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
        Process.Start(new ProcessStartInfo
        { FileName = exe, Arguments = "--uninstall", UseShellExecute = true });
        Environment.Exit(0);
    }

    [RelayCommand]
    private void Riprova()
    {
        TestoErrore = ""; TestoInfo = "";
        Stato = ManagerStato.Avvio;
        // Not awaited. Stato is set to Avvio first so the view shows the check while InitAsync
        // runs.
        _ = InitAsync();
    }

    [RelayCommand]
    private async Task Sfoglia()
    {
        if (_environment.IsTestMode)
        {
            return;
        }

        // Needs a desktop lifetime with a main window. Otherwise it returns without a picker.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } win }) return;

        var folders = await win.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = "Scegli percorso di installazione", AllowMultiple = false });

        // Only the first folder is used, and cancelling leaves the path unchanged.
        if (folders.Count > 0)
            PercorsoInstallazione = folders[0].Path.LocalPath;
    }

    [RelayCommand]
    private void ApriLicenzaRenveTec()
    {
        // Shows the license of the last fetched release when there is one. If its metadata is
        // invalid, the embedded text is shown and the error is reported.
        var licenza = EmbeddedEula;
        if (_versionInfoDisponibile is not null)
        {
            try { licenza = RisolviLicenza(_versionInfoDisponibile); }
            catch (Exception ex) { TestoErrore = ex.Message; }
        }

        ApriDocumentoLegale("Licenza RenveTec", licenza.Text);
    }

    [RelayCommand]
    private void ApriLicenzeTerzeParti()
    {
        ApriDocumentoLegale("Licenze di terze parti", ThirdPartyNoticesText);
    }

    [RelayCommand]
    private void ChiudiDocumentoLegale()
    {
        // Returns to the state saved by ApriDocumentoLegale.
        Stato = _statoRitornoDocumento;
    }

    /// <summary>
    /// Both are loaded once, from embedded resources, when the type is first used.
    /// </summary>
    private static readonly LegalContent EmbeddedEula = CaricaLicenzaIncorporata();
    private static readonly string ThirdPartyNoticesText = CaricaDocumentiTerzeParti();
    private ManagerStato _statoRitornoDocumento = ManagerStato.NonInstallato;

    [RelayCommand]
    private async Task AggiornaManager()
    {
        TestoErrore = ""; TestoInfo = "";
        try
        {
            // Fails when the update info was lost, for example after a reset.
            var mui = _managerUpdateInfo
                      ?? throw new Exception("Informazioni sull'aggiornamento non più disponibili. Riprova.");
            await SostituisciManager(mui);
        }
        catch (Exception ex) { TestoErrore = ex.Message; Stato = ManagerStato.Errore; }
    }

    [RelayCommand]
    private async Task RimandaAggiornamentoManager()
    {
        // Marks the update as postponed before rerunning InitAsync, so the manager check returns
        // false and normal startup continues.
        _aggiornamentoManagerRimandato = true;
        await InitAsync();
    }

    [RelayCommand]
    private Task CaricaScenarioTest()
    {
        var scenario = ScenarioTestSelezionato;
        // With no scenario selected, nothing happens.
        return scenario is null ? Task.CompletedTask : ApplicaScenarioTest(scenario.Prepara);
    }

    [RelayCommand]
    private async Task ResetAmbienteTest()
    {
        var controller = _environment.TestController;
        if (controller is null)
        {
            return;
        }

        // Reset clears the workspace, and the view returns to NonInstallato without rerunning
        // InitAsync.
        controller.Reset();
        ResetViewState();
        Stato = ManagerStato.NonInstallato;
        TestoInfo = "Ambiente di test vuoto.";
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns true only when it has switched Stato to AggiornamentoManager. A network error, bad
    /// JSON, blank hash or non-newer version returns false, and InitAsync goes on.
    /// </summary>
    private async Task<bool> EsisteAggiornamentoManager()
    {
        if (_aggiornamentoManagerRimandato) return false;
        var url = _environment.ManagerFeedUrl;
        if (url is null) return false;
        try
        {
            var json = await Http.GetStringAsync(url);
            var info = JsonSerializer.Deserialize<ManagerUpdateInfo>(
                json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (info is null || string.IsNullOrWhiteSpace(info.Sha256))
            {
                return false;
            }

            // For example, feed "1.5.0" against current "1.4.9" is newer. Feed "1.4" against
            // "1.4.2" is not.
            if (!IsVersioneNuova(info.Version, VersioneManagerCorrente)) return false;
            _managerUpdateInfo = info;
            VersioneManagerDisponibile = info.Version;
            Stato = ManagerStato.AggiornamentoManager;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Order: validate URL, download to a private temp folder, check hash, check the declared
    /// version, swap files, restart, shut down. The temp folder is deleted even on failure, and the
    /// restart runs only on success.
    /// </summary>
    private async Task SostituisciManager(ManagerUpdateInfo info)
    {
        ValidaDownloadUrl(info.DownloadUrl);

        var corrente = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
        var tempDir  = Path.Combine(Path.GetTempPath(), $"RenveTec-Mgr-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        var scaricato = Path.Combine(tempDir, "RenveTec-Manager.exe");

        try
        {
            Fase = FaseInCorso.Scaricamento; Stato = ManagerStato.InCorso; Progressione = 0;
            TestoProgresso = "Scaricamento del Manager\u2026";
            // FileShare.None keeps other processes off the file until it is verified. The same
            // stream is rewound for hashing.
            using (var fs = new FileStream(scaricato, FileMode.Create,
                                           FileAccess.ReadWrite, FileShare.None))
            {
                await Download(info.DownloadUrl, fs);
                await EseguiSuUiThread(() =>
                {
                    Progressione = 100;
                    TestoProgresso = "Verifica integrità\u2026";
                });

                fs.Position = 0;
                await Task.Run(() => VerificaHash(fs, info.Sha256));
            }

            // Runs after the stream is closed, because FileVersionInfo reads the file from disk.
            await Task.Run(() => VerificaVersioneAnnunciata(scaricato, info.Version));
            await EseguiSuUiThread(() => TestoProgresso = "Sostituzione in corso\u2026");
            await Task.Run(() => ApplicaNuovoManager(scaricato, corrente));
        }
        finally { try { Directory.Delete(tempDir, true); } catch { } }

        // The running path now holds the new binary, so this starts the updated manager before the
        // current one shuts down.
        Process.Start(new ProcessStartInfo(corrente) { UseShellExecute = true });
        (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    private static void VerificaVersioneAnnunciata(string percorso, string versioneAnnunciata)
    {
        if (!Version.TryParse(FileVersionInfo.GetVersionInfo(percorso).FileVersion, out var sulDisco) ||
            !Version.TryParse(versioneAnnunciata, out var annunciata))
        {
            throw new Exception("Impossibile leggere la versione dell'aggiornamento scaricato.");
        }

        if (sulDisco.Major != annunciata.Major ||
            sulDisco.Minor != annunciata.Minor ||
            sulDisco.Build != annunciata.Build)
        {
            throw new Exception(
                $"L'aggiornamento annuncia la versione {versioneAnnunciata} ma il file scaricato " +
                $"è la {sulDisco.Major}.{sulDisco.Minor}.{sulDisco.Build}. Aggiornamento annullato: " +
                $"sul server manager.json e l'eseguibile non corrispondono.");
        }
    }

    /// <summary>
    /// Replaces the extension of the replaced executable, so Manager.exe becomes Manager.old.exe.
    /// </summary>
    private const string SuffissoSostituito = ".old.exe";

    private void ApplicaNuovoManager(string nuovo, string corrente)
    {
        // A leftover renamed file is deleted first so the move cannot collide. The running
        // executable is renamed rather than overwritten.
        var rinominato = Path.ChangeExtension(corrente, null) + SuffissoSostituito;
        if (File.Exists(rinominato)) File.Delete(rinominato);
        File.Move(corrente, rinominato);

        // If the copy fails, the rename is undone and the original error is rethrown.
        try { File.Copy(nuovo, corrente, true); }
        catch
        {
            try { File.Move(rinominato, corrente); } catch { }
            throw;
        }

        // When the manager runs from a location other than the install folder, the install folder
        // copy is updated as well, so the shortcut and UninstallString point to the new version. A
        // failure here is ignored. The folder comes from the install key, since InitAsync offers
        // this update before it reads the key.
        using var key = _environment.OpenInstallKey();
        var canonico = Path.Combine(key?.GetValue("InstallLocation") as string ?? PercorsoInstallazione,
                                    "RenveTec-Manager.exe");
        if (!string.Equals(canonico, corrente, StringComparison.OrdinalIgnoreCase))
        {
            try { File.Copy(nuovo, canonico, true); } catch { }
        }
    }

    /// <summary>
    /// Removes the ".old.exe" files left by ApplicaNuovoManager: the running executable's and the
    /// install folder copy's, and no other file of those folders. This runs at the start of
    /// InitAsync, after the previous process has exited and its files are no longer locked. Both
    /// the process folder and the install folder are scanned, once each even when they are the same
    /// path.
    /// </summary>
    private void PulisciEseguibiliSostituiti()
    {
        try
        {
            var corrente = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
            // Covers both the name of the running file, which may differ, and the fixed install
            // name.
            string[] nomi = [Path.GetFileNameWithoutExtension(corrente), "RenveTec-Manager"];
            IEnumerable<string> percorsi =
            [
                Path.GetDirectoryName(corrente)!,
                PercorsoInstallazione
            ];

            // Missing folders are skipped, and the same folder spelled in another case is scanned
            // once.
            foreach (var dir in percorsi.OfType<string>()
                                        .Where(Directory.Exists)
                                        .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var nome in nomi)
                {
                    try { File.Delete(Path.Combine(dir, nome + SuffissoSostituito)); } catch { }
                }
            }
        }
        catch { }
    }

    private async Task ApplicaScenarioTest(Action<IManagerTestController> prepare)
    {
        var controller = _environment.TestController;
        if (controller is null)
        {
            return;
        }

        // The controller is prepared first. Then all cached view data is cleared, so InitAsync
        // reads the new scenario from scratch.
        TestoErrore = "";
        TestoInfo = "";
        Stato = ManagerStato.Avvio;
        prepare(controller);
        ResetViewState();
        Stato = ManagerStato.Avvio;
        await InitAsync();
    }

    private void ResetViewState()
    {
        // Leaves Stato, the selected channel and the manager update fields untouched. Callers set
        // Stato themselves.
        VersioneInstallata = "";
        VersioneDisponibile = "";
        NomeVersioneDisponibile = "";
        NoteRilascio = "";
        PercorsoInstallazione = _environment.DefaultInstallPath;
        Progressione = 0;
        TestoProgresso = "";
        TestoInfo = "";
        TestoErrore = "";
        _versioneNumerica = "";
        _acceptedEulaSha256 = "";
        _versionInfoDisponibile = null;
        _versionInfoInAttesa = null;
        _eulaInAttesaSha256 = "";
        _canaleInstallato = CanaleBuild.Stable;
    }

    private void ApriDocumentoLegale(string titolo, string testo)
    {
        // The return state is saved only when entering from another state, so switching between
        // two documents still returns to the original screen.
        if (Stato != ManagerStato.DocumentoLegale)
        {
            _statoRitornoDocumento = Stato;
        }

        DocumentoLegaleTitolo = titolo;
        DocumentoLegaleTesto = testo;
        Stato = ManagerStato.DocumentoLegale;
    }

    private void ImpostaVersioneDisponibile(VersionInfo info)
    {
        // Caches the release so Aggiorna and ApriLicenzaRenveTec can reuse it until the channel
        // changes.
        _versionInfoDisponibile = info;
        VersioneDisponibile = info.Version;
        NomeVersioneDisponibile = info.DisplayVersion ?? "";
        NoteRilascio = info.ReleaseNotes ?? "";
    }

    private void PreparaAccettazione(VersionInfo info, OperazioneConLicenza operazione, LegalContent? eula = null)
    {
        // The license is resolved before any field changes, so invalid metadata throws and leaves
        // the pending state untouched.
        eula ??= RisolviLicenza(info);
        _versionInfoInAttesa = info;
        _eulaInAttesaSha256 = eula.Sha256;
        _operazioneConLicenza = operazione;
        LicenzaTesto = eula.Text;
        OnPropertyChanged(nameof(TestoIntroduzioneLicenza));
        OnPropertyChanged(nameof(TestoPulsanteAccettazione));
        Stato = ManagerStato.AccettaLicenza;
    }

    private async Task EseguiInstallazione(VersionInfo info, LegalAcceptance acceptance)
    {
        // Files are extracted before anything is registered, so a failed download or hash leaves
        // the registry unchanged.
        await DownloadEstrai(info.DownloadUrl, info.Version, info.Sha256);

        // The manager copy and shortcuts are created only when the environment asks for system
        // integration. The registry entry is always written.
        await Task.Run(() =>
        {
            if (_environment.CreateSystemIntegration)
            {
                CopiaSelf(PercorsoInstallazione);
            }
            RegistraRegistry(PercorsoInstallazione, info.Version, CanaleSelezionato, acceptance);
            if (_environment.CreateSystemIntegration)
            {
                CreaCollegamenti(PercorsoInstallazione);
            }
        });

        // Fields are updated after the background work, so a failure keeps the previous values.
        _versioneNumerica = info.Version;
        _canaleInstallato = CanaleSelezionato;
        _acceptedEulaSha256 = acceptance.Sha256;
        VersioneInstallata = info.Version;
        _versionInfoInAttesa = null;
        Stato = ManagerStato.Installato;
    }

    private async Task EseguiAggiornamento(VersionInfo info, LegalAcceptance? acceptance = null)
    {
        await DownloadEstrai(info.DownloadUrl, info.Version, info.Sha256);
        // Needs an existing install key, otherwise it throws after the files are already
        // extracted. A null acceptance keeps the stored license values.
        await Task.Run(() => AggiornaVersioneRegistry(info.Version, CanaleSelezionato, acceptance));
        _versioneNumerica = info.Version;
        _canaleInstallato = CanaleSelezionato;
        if (acceptance is not null)
        {
            _acceptedEulaSha256 = acceptance.Sha256;
        }
        VersioneInstallata = info.Version;
        _versionInfoInAttesa = null;
        Stato = ManagerStato.Installato;
        TestoInfo = $"Installata la versione {info.Version} ({CanaleSelezionato}).";
    }

    /// <summary>
    /// Any failure is ignored, so the view stays at Installato. Only a needed install moves it to
    /// AggiornamentoDisponibile.
    /// </summary>
    private async Task AggiornamentoSilenzioso()
    {
        try
        {
            var info = await FetchVersionInfo(VersionUrlCorrente);
            if (info is null)
            {
                return;
            }

            ImpostaVersioneDisponibile(info);
            if (IsNecessariaInstallazione(info.Version))
                Stato = ManagerStato.AggiornamentoDisponibile;
        }
        catch { /* silenzioso */ }
    }

    /// <summary>
    /// A path that resolves to a local file from the environment skips the URL checks. Any other
    /// URL must be absolute HTTPS on cydenex.it or one of its subdomains; "evilcydenex.it" fails
    /// because the suffix check includes the dot.
    /// </summary>
    private void ValidaDownloadUrl(string url)
    {
        if (_environment.TryResolveLocalFile(url, out _))
        {
            return;
        }

        // Relative URLs and unparsable text are rejected before the scheme and host checks.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new Exception("URL di download non valido.");

        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new Exception("URL di download rifiutato: è richiesto HTTPS.");

        if (!uri.Host.Equals("cydenex.it", StringComparison.OrdinalIgnoreCase) &&
            !uri.Host.EndsWith(".cydenex.it", StringComparison.OrdinalIgnoreCase))
            throw new Exception($"URL di download rifiutato: host non consentito ({uri.Host}).");
    }

    /// <summary>
    /// The zip goes to a unique temp folder, which is removed afterwards even on failure.
    /// Extraction writes straight into PercorsoInstallazione.
    /// </summary>
    private async Task DownloadEstrai(string url, string versione, string? sha256 = null)
    {
        ValidaDownloadUrl(url);

        var tempDir = Path.Combine(Path.GetTempPath(), $"RenveTec-{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        var zip = Path.Combine(tempDir, "pacchetto-" + versione + ".zip");

        try
        {
            Fase = FaseInCorso.Scaricamento; Stato = ManagerStato.InCorso; Progressione = 0;

            using (var fs = new FileStream(zip, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                await Download(url, fs);

                // The hash is checked only when the feed gave one. Without it, the package is
                // extracted unverified.
                if (!string.IsNullOrEmpty(sha256))
                {
                    await EseguiSuUiThread(() =>
                    {
                        Progressione = 100;
                        TestoProgresso = "Verifica integrità\u2026";
                    });

                    fs.Position = 0;
                    await Task.Run(() => VerificaHash(fs, sha256));
                }

                // Extraction reuses the same stream, rewound, so the bytes hashed are exactly the
                // bytes extracted.
                Fase = FaseInCorso.Estrazione; Progressione = 0;
                fs.Position = 0;
                await Task.Run(() => Estrai(fs, PercorsoInstallazione));
            }
        }
        finally { try { Directory.Delete(tempDir, true); } catch { } }
    }

    private static void VerificaHash(Stream stream, string hashAtteso)
    {
        using var sha = SHA256.Create();
        // ToHexString yields uppercase, and the comparison ignores case, so lowercase hashes from
        // a feed also match.
        var hashCalcolato = Convert.ToHexString(sha.ComputeHash(stream));
        if (!string.Equals(hashCalcolato, hashAtteso, StringComparison.OrdinalIgnoreCase))
            throw new Exception("Verifica integrità fallita: il file scaricato è corrotto o manomesso.");
    }

    private async Task Download(string url, Stream dst)
    {
        // Local files from the environment are copied with their length as the total, so progress
        // is always shown for them.
        if (_environment.TryResolveLocalFile(url, out var localFile))
        {
            await using var localSource = new FileStream(
                localFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            await CopiaConProgresso(localSource, dst, localSource.Length);
            return;
        }

        // ResponseHeadersRead starts streaming before the body arrives, and non-success codes
        // throw before any byte is written.
        using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        // Without Content-Length the total is -1, and CopiaConProgresso reports no progress.
        var totalBytes = resp.Content.Headers.ContentLength ?? -1L;
        await using var src = await resp.Content.ReadAsStreamAsync();
        await CopiaConProgresso(src, dst, totalBytes);
    }

    private async Task CopiaConProgresso(Stream src, Stream dst, long totalBytes)
    {
        var buf = new byte[81920]; long letti = 0; int n;
        while ((n = await src.ReadAsync(buf)) > 0)
        {
            await dst.WriteAsync(buf.AsMemory(0, n));
            letti += n;
            if (totalBytes > 0)
            {
                // For example, 10 MB read of 50 MB gives 20 and "10.0 MB / 50.0 MB".
                var pct = (double)letti / totalBytes * 100;
                var mbL = letti / 1_048_576.0; var mbT = totalBytes / 1_048_576.0;
                await EseguiSuUiThread(() =>
                {
                    Progressione = pct;
                    TestoProgresso = $"{mbL:F1} MB / {mbT:F1} MB";
                });
            }
        }
        // Flushed so the later hash and extraction see every written byte.
        await dst.FlushAsync();
    }

    private static async Task EseguiSuUiThread(Action action)
    {
        // Fuori da una AppBuilder (ad es. nei test) non esiste alcun Dispatcher UI: l'azione
        // coinvolge solo proprietà dello stato, interrogabili dal thread corrente.
        if (Application.Current is null || Dispatcher.UIThread.CheckAccess())
        {
            action();
            return;
        }

        await Dispatcher.UIThread.InvokeAsync(action);
    }

    private void Estrai(Stream zipStream, string destDir)
    {
        Directory.CreateDirectory(destDir);
        // The root gets a trailing separator, so the prefix check cannot accept a sibling such as
        // C:\App2 for root C:\App.
        var dstRoot = Path.GetFullPath(destDir);
        if (!dstRoot.EndsWith(Path.DirectorySeparatorChar)) dstRoot += Path.DirectorySeparatorChar;

        using var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true);
        // Entries with an empty Name are folders, so only files count toward the total.
        var total = zip.Entries.Count(e => !string.IsNullOrEmpty(e.Name));
        var done = 0;

        foreach (var entry in zip.Entries)
        {
            // An entry such as ..\x.dll resolves outside the root and stops with IOException.
            // Files already extracted stay in place.
            var outPath = Path.GetFullPath(Path.Combine(dstRoot, entry.FullName));
            if (!outPath.StartsWith(dstRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Voce ZIP fuori dalla cartella di destinazione (possibile path traversal): " + entry.FullName);

            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(outPath); continue; }

            var dir = Path.GetDirectoryName(outPath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Existing files are overwritten, and files not in the package are left where they
            // are.
            entry.ExtractToFile(outPath, overwrite: true);
            done++;
            Dispatcher.UIThread.Post(() =>
            {
                Progressione = (double)done / total * 100;
                TestoProgresso = entry.FullName;
            });
        }
    }

    /// <summary>
    /// Returns null for any failure: unreachable source, unreadable file, malformed JSON or a JSON
    /// null.
    /// </summary>
    private async Task<VersionInfo?> FetchVersionInfo(string url)
    {
        try
        {
            string json;
            if (_environment.TryResolveLocalFile(url, out var localFile))
                json = await File.ReadAllTextAsync(localFile, System.Text.Encoding.UTF8);
            else
                json = await Http.GetStringAsync(url);
            return JsonSerializer.Deserialize<VersionInfo>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// False when either side is unparsable. For example, "2.0.1" against "2.0.0" is true, and
    /// "2.0" against "" is false.
    /// </summary>
    private static bool IsVersioneNuova(string nuova, string attuale) =>
        Version.TryParse(nuova, out var nv) && Version.TryParse(attuale, out var av) && nv > av;

    private static void CopiaSelf(string installPath)
    {
        try
        {
            // Copies the running manager into the install folder under a fixed name. A failure is
            // ignored.
            var self = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule!.FileName!;
            File.Copy(self, Path.Combine(installPath, "RenveTec-Manager.exe"), overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Creates or opens the uninstall entry. UninstallString points at the manager copy in the
    /// install folder with the same --uninstall argument that Disinstalla uses.
    /// </summary>
    private void RegistraRegistry(
        string installPath,
        string versioneNumerica,
        CanaleBuild canale,
        LegalAcceptance acceptance)
    {
        var exe     = Path.Combine(installPath, "RenveTec.exe");
        var managerExe = Path.Combine(installPath, "RenveTec-Manager.exe");

        using var key = _environment.CreateInstallKey();
        key.SetValue("DisplayName",          "RenveTec");
        key.SetValue("DisplayVersion",       versioneNumerica);
        key.SetValue("VersionNumeric",       versioneNumerica);
        key.SetValue("InstalledChannel",     canale.ToString().ToLower());
        key.SetValue("AcceptedEulaSha256",   acceptance.Sha256);
        key.SetValue("AcceptedEulaAtUtc",    acceptance.AcceptedAtUtc);
        key.SetValue("AcceptedEulaForVersion", acceptance.ReleaseVersion);
        key.SetValue("Publisher",            "CydeNex");
        key.SetValue("InstallLocation",      installPath);
        key.SetValue("DisplayIcon",          $"\"{exe}\",0");
        key.SetValue("UninstallString",      $"\"{managerExe}\" --uninstall");
        // NoModify and NoRepair are written as DWORD values of 1.
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    private void AggiornaVersioneRegistry(
        string versioneNumerica,
        CanaleBuild canale,
        LegalAcceptance? acceptance)
    {
        // Updates need an existing registration. Only the version, channel and, when given,
        // acceptance values are changed.
        using var key = _environment.OpenInstallKey(true)
                        ?? throw new InvalidOperationException("Installazione di RenveTec non registrata in Windows.");

        key.SetValue("DisplayVersion", versioneNumerica);
        key.SetValue("VersionNumeric", versioneNumerica);
        key.SetValue("InstalledChannel", canale.ToString().ToLower());
        if (acceptance is not null)
        {
            key.SetValue("AcceptedEulaSha256", acceptance.Sha256);
            key.SetValue("AcceptedEulaAtUtc", acceptance.AcceptedAtUtc);
            key.SetValue("AcceptedEulaForVersion", acceptance.ReleaseVersion);
        }
    }

    /// <summary>
    /// All three shortcuts point into the install folder. The first failure stops the rest
    /// silently.
    /// </summary>
    private static void CreaCollegamenti(string installPath)
    {
        try
        {
            var exe     = Path.Combine(installPath, "RenveTec.exe");
            var managerExe = Path.Combine(installPath, "RenveTec-Manager.exe");
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var programs= Environment.GetFolderPath(Environment.SpecialFolder.Programs);

            Lnk(Path.Combine(desktop,  "RenveTec.lnk"),           exe,     installPath, "RenveTec — Simulatore DCO");
            Lnk(Path.Combine(programs, "RenveTec.lnk"),           exe,     installPath, "RenveTec — Simulatore DCO");
            Lnk(Path.Combine(programs, "RenveTec Manager.lnk"),   managerExe,   installPath, "RenveTec Manager");
        }
        catch { /* silenzioso */ }
    }

    /// <summary>
    /// Runs for --uninstall: removes the folder named by InstallLocation, the shortcuts that
    /// CreaCollegamenti makes and the install key. With no install key nothing is removed.
    /// </summary>
    internal static void RimuoviInstallazione(ManagerEnvironment environment)
    {
        string? installPath;
        using (var key = environment.OpenInstallKey())
        {
            if (key is null) return;
            installPath = key.GetValue("InstallLocation") as string;
        }

        // A missing InstallLocation skips deletion, and folder errors are ignored. Shortcut and
        // registry errors propagate to the caller.
        try { if (Directory.Exists(installPath)) Directory.Delete(installPath, true); } catch { }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        File.Delete(Path.Combine(desktop, "RenveTec.lnk"));
        File.Delete(Path.Combine(programs, "RenveTec.lnk"));
        File.Delete(Path.Combine(programs, "RenveTec Manager.lnk"));
        // With false, a missing subkey does not throw.
        environment.RegistryRoot.DeleteSubKeyTree(environment.RegistryPath, false);
    }

    /// <summary>
    /// Uses the Windows Script Host shell object through late binding. The shortcut file is written
    /// on Save.
    /// </summary>
    private static void Lnk(string lnkPath, string target, string workDir, string desc)
    {
        var t = Type.GetTypeFromProgID("WScript.Shell")!;
        dynamic shell = Activator.CreateInstance(t)!;
        dynamic lnk   = shell.CreateShortcut(lnkPath);
        lnk.TargetPath       = target;
        lnk.WorkingDirectory = workDir;
        lnk.Description      = desc;
        lnk.Save();
    }

    private static LegalContent CaricaLicenzaIncorporata()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Takes the first resource whose name ends with the license suffix.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(".Assets.LICENSE.txt", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            // Without the resource, a fixed placeholder text is hashed the same way, so
            // EmbeddedEula is never null.
            return CreaLegalContent(System.Text.Encoding.UTF8.GetBytes("(Testo licenza non disponibile)"));
        }

        using var stream = assembly.GetManifestResourceStream(resourceName)!;
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        // The hash covers the raw bytes, so a feed license matches only when its bytes are
        // identical, including encoding marks and line endings.
        return CreaLegalContent(memory.ToArray());
    }

    private static LegalContent RisolviLicenza(VersionInfo info)
    {
        // Both fields absent means the embedded license applies. One present without the other
        // throws.
        var hasText = !string.IsNullOrWhiteSpace(info.EulaTextBase64);
        var hasHash = !string.IsNullOrWhiteSpace(info.EulaSha256);

        if (!hasText && !hasHash)
        {
            return EmbeddedEula;
        }

        if (!hasText || !hasHash)
        {
            throw new Exception("Metadati della licenza incompleti nel canale selezionato.");
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(info.EulaTextBase64!);
        }
        catch (FormatException)
        {
            throw new Exception("Testo della licenza non valido nel canale selezionato.");
        }

        var licenza = CreaLegalContent(bytes);
        // The decoded bytes must hash to the declared value, or the license is rejected before it
        // is shown.
        if (!string.Equals(licenza.Sha256, info.EulaSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new Exception("Verifica del testo di licenza fallita.");
        }

        return licenza;
    }

    private static LegalContent CreaLegalContent(byte[] bytes)
    {
        // Hex of SHA-256 over the bytes, uppercase, paired with their UTF-8 text.
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        return new LegalContent(System.Text.Encoding.UTF8.GetString(bytes), hash);
    }

    private static string CaricaDocumentiTerzeParti()
    {
        var asm = Assembly.GetExecutingAssembly();
        // The notices file comes first, then every other Legal resource in case-insensitive name
        // order.
        string[] names = asm.GetManifestResourceNames()
            .Where(n => n.Contains("Assets.Legal.", StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.EndsWith(".Assets.Legal.THIRD-PARTY-NOTICES.txt",
                         StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (names.Length == 0)
        {
            return "(Documenti sulle licenze di terze parti non disponibili)";
        }

        var sections = names.Select(name =>
        {
            using var stream = asm.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
            // Adding 7 skips ".Legal.", so "X.Assets.Legal.THIRD-PARTY-NOTICES.txt" is shown as
            // "THIRD-PARTY-NOTICES.txt" and underlined with as many '=' as it has characters.
            var displayName = name[(name.LastIndexOf(".Legal.", StringComparison.OrdinalIgnoreCase) + 7)..];
            return $"{displayName}\n{new string('=', displayName.Length)}\n\n{reader.ReadToEnd().Trim()}";
        });

        // Sections are separated by two blank lines.
        return string.Join("\n\n\n", sections);
    }
}
