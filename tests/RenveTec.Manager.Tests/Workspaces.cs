using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenveTec.Manager.Services;

// Test mode shares one install key, so the tests that use it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenveTec.Manager.Tests;

/// <summary>A test-mode environment on a fresh workspace; its Reset removes workspace and key.</summary>
internal sealed class TestModeWorkspace : IDisposable
{
    public ManagerEnvironment Environment { get; } = ManagerEnvironment.CreateTestMode(
        Path.Combine(Path.GetTempPath(), "RenveTec-Tests-" + Guid.NewGuid().ToString("N")));

    public IManagerTestController Controller => Environment.TestController!;

    public string InstallPath => Environment.DefaultInstallPath;

    public void Dispose() => Controller.Reset();
}

/// <summary>
/// A local-build environment over a build folder, an install folder and an install key of the
/// test's own, all removed on Dispose.
/// </summary>
internal sealed class LocalBuildWorkspace : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "RenveTec-Tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _registryPath = @"SOFTWARE\RenveTec\Tests\" + Guid.NewGuid().ToString("N");

    public LocalBuildWorkspace()
    {
        Directory.CreateDirectory(BuildPath);
        Environment = ManagerEnvironment.CreateLocalBuildForTest(BuildPath, _registryPath, InstallPath);
    }

    public ManagerEnvironment Environment { get; }
    public string BuildPath => Path.Combine(_root, "build");
    public string InstallPath => Path.Combine(_root, "install");

    public void RegisterInstall(string version, string acceptedEula)
    {
        Directory.CreateDirectory(InstallPath);
        File.WriteAllText(Path.Combine(InstallPath, "RenveTec.exe"), "RenveTec " + version);
        using var key = Environment.CreateInstallKey();
        key.SetValue("VersionNumeric", version);
        key.SetValue("InstalledChannel", "internal");
        key.SetValue("InstallLocation", InstallPath);
        key.SetValue("AcceptedEulaSha256", Hash(Encoding.UTF8.GetBytes(acceptedEula)));
    }

    /// <summary>Writes the build's zip and its version.json; a null sha256 is the zip's real hash.</summary>
    public void WriteBuild(string version, string eula, string channel = "internal", string? sha256 = null)
    {
        var zip = Path.Combine(BuildPath, "RenveTec.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "RenveTec.exe", "Dati/leggimi.txt" })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write("RenveTec " + version);
            }
        }

        File.WriteAllText(Path.Combine(BuildPath, "version.json"), JsonSerializer.Serialize(new
        {
            Version = version,
            Channel = channel,
            DownloadUrl = "RenveTec.zip",
            Sha256 = sha256 ?? Hash(File.ReadAllBytes(zip)),
            EulaTextBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(eula)),
            EulaSha256 = Hash(Encoding.UTF8.GetBytes(eula))
        }));
    }

    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public void Dispose()
    {
        Environment.RegistryRoot.DeleteSubKeyTree(_registryPath, false);
        Directory.Delete(_root, true);
    }
}
