/*
 * Builds the isolated test-mode workspace on disk and in the registry for each scenario. Every
 * Prepare method first calls Reset, which deletes the workspace folder and the install key. It
 * then publishes release 2.0.0 to a local stable feed through PubblicaRelease. For the update
 * scenarios it also writes an installed 1.0.0 through InstallaRelease. The scenarios differ only
 * in the licence text the installed release accepted and in whether the feed's EulaSha256 matches
 * the published text.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace RenveTec.Manager.Services;

/// <summary>
/// Prepares the test-mode workspace: a local stable feed with a real package, and for the update
/// scenarios an older release installed and registered under the test key.
/// </summary>
public sealed class ManagerTestController : IManagerTestController
{
	/// <summary>
	/// Eula is the text every published release carries. EulaPrecedente is the text accepted by the
	/// installed release in the changed-licence scenario, and its hash is the wrong one in the
	/// invalid-hash scenario.
	/// </summary>
	private const string Eula = "Contratto di licenza di prova di RenveTec, revisione 2.";
	private const string EulaPrecedente = "Contratto di licenza di prova di RenveTec, revisione 1.";

	private readonly string _installPath;
	private readonly RegistryKey _registryRoot;
	private readonly string _registryPath;

	public ManagerTestController(string workspacePath, string installPath, RegistryKey registryRoot, string registryPath)
	{
		WorkspacePath = workspacePath;
		_installPath = installPath;
		_registryRoot = registryRoot;
		_registryPath = registryPath;
	}

	public string WorkspacePath { get; }

	public void Reset()
	{
		if (Directory.Exists(WorkspacePath))
			Directory.Delete(WorkspacePath, true);
		// throwOnMissingSubKey is false so Reset also runs when the key was never written, as on a
		// first run.
		_registryRoot.DeleteSubKeyTree(_registryPath, false);
	}

	public void PrepareCleanInstall()
	{
		Reset();
		PubblicaRelease("2.0.0", Eula);
	}

	public void PrepareUpdateWithSameEula()
	{
		Reset();
		InstallaRelease("1.0.0", Eula);
		PubblicaRelease("2.0.0", Eula);
	}

	public void PrepareUpdateWithChangedEula()
	{
		Reset();
		InstallaRelease("1.0.0", EulaPrecedente);
		PubblicaRelease("2.0.0", Eula);
	}

	public void PrepareInvalidEulaHash()
	{
		Reset();
		// The feed carries the revision-2 text but the hash of revision 1, so the published hash
		// and text disagree.
		PubblicaRelease("2.0.0", Eula, Hash(EulaPrecedente));
	}

	/// <summary>
	/// Writes the stable feed: a zip package and the version.json that points at it.
	/// </summary>
	private void PubblicaRelease(string versione, string eula, string? eulaSha256 = null)
	{
		var feed = Path.Combine(WorkspacePath, "feed", "stable");
		Directory.CreateDirectory(feed);
		var pacchetto = Path.Combine(feed, $"RenveTec-{versione}.zip");
		// The using block disposes the archive, which writes it out completely before the next
		// step reads the file back to hash it.
		using (var zip = ZipFile.Open(pacchetto, ZipArchiveMode.Create))
		{
			using var writer = new StreamWriter(zip.CreateEntry("RenveTec.exe").Open());
			writer.Write("RenveTec " + versione);
		}

		// DownloadUrl is a plain local path. Sha256 is upper-case hex, as Convert.ToHexString
		// returns it.
		File.WriteAllText(Path.Combine(feed, "version.json"), JsonSerializer.Serialize(new
		{
			Version = versione,
			DisplayVersion = versione + " (test)",
			ReleaseNotes = $"## RenveTec {versione}\n\n- Pacchetto di prova dell'ambiente di test\n- **Nessuna** modifica reale",
			DownloadUrl = pacchetto,
			Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(pacchetto))),
			EulaTextBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(eula)),
			EulaSha256 = eulaSha256 ?? Hash(eula)
		}));
	}

	/// <summary>
	/// Puts an installed release in the install folder and registers it as the Manager does.
	/// </summary>
	private void InstallaRelease(string versione, string eulaAccettata)
	{
		Directory.CreateDirectory(_installPath);
		File.WriteAllText(Path.Combine(_installPath, "RenveTec.exe"), "RenveTec " + versione);

		// VersionNumeric and DisplayVersion get the same string here. AcceptedEulaSha256 holds the
		// hash of the accepted text, which is all that separates the same-licence and
		// changed-licence scenarios.
		using var key = _registryRoot.CreateSubKey(_registryPath);
		key.SetValue("DisplayVersion", versione);
		key.SetValue("VersionNumeric", versione);
		key.SetValue("InstalledChannel", "stable");
		key.SetValue("InstallLocation", _installPath);
		key.SetValue("AcceptedEulaSha256", Hash(eulaAccettata));
	}

	/// <summary>
	/// Hex of the SHA-256 of the UTF-8 bytes. The feed and the registry use this same form, so the
	/// same text always yields equal strings.
	/// </summary>
	private static string Hash(string testo) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(testo)));
}
