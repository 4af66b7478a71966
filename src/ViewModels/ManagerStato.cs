namespace RenveTec.Manager.ViewModels;

/// <summary>
/// The screen the Manager shows. Avvio is the state before InitAsync has run.
/// </summary>
public enum ManagerStato
{
    Avvio,
    NonInstallato,
    AccettaLicenza,
    DocumentoLegale,
    InCorso,
    Installato,
    AggiornamentoDisponibile,
    AggiornamentoManager,
    Errore
}

/// <summary>The step shown while an operation is in progress.</summary>
public enum FaseInCorso { Scaricamento, Estrazione }

/// <summary>
/// Release channel; its lower-case name is the feed folder. Internal comes only from local-build mode.
/// </summary>
public enum CanaleBuild { Stable, Beta, Alpha, Internal }

/// <summary>The operation that waits for the licence to be accepted.</summary>
public enum OperazioneConLicenza { Installazione, Aggiornamento }
