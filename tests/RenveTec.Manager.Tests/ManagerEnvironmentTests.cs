/*
 * Checks ManagerEnvironment per mode. It covers where each channel's version.json is read from,
 * which local paths resolve, how local-build creation rejects bad folders, and that
 * RimuoviInstallazione clears the registered install and can safely run again.
 */
using RenveTec.Manager.Services;
using RenveTec.Manager.ViewModels;

namespace RenveTec.Manager.Tests;

public class ManagerEnvironmentTests
{
    [Fact]
    public void Version_source_follows_the_mode()
    {
        Assert.Matches("^https://.+/beta/version.json$", ManagerEnvironment.Production.GetVersionSource("beta"));

        using var test = new TestModeWorkspace();
        Assert.Equal(Path.Combine(test.Controller.WorkspacePath, "feed", "beta", "version.json"),
            test.Environment.GetVersionSource("beta"));

        using var local = new LocalBuildWorkspace();
        // Local-build mode reads only the Internal channel from its folder. Other channels still
        // use the production feed.
        Assert.Equal(Path.Combine(local.BuildPath, "version.json"), local.Environment.GetVersionSource("Internal"));
        Assert.Equal(ManagerEnvironment.Production.GetVersionSource("stable"), local.Environment.GetVersionSource("stable"));
    }

    [Fact]
    public void Local_files_resolve_only_inside_the_root()
    {
        using var local = new LocalBuildWorkspace();
        Assert.True(local.Environment.TryResolveLocalFile("RenveTec.zip", out var inside));
        Assert.Equal(Path.Combine(local.BuildPath, "RenveTec.zip"), inside);
        // A relative path that climbs out of the build folder, and an absolute file URI outside
        // it, both throw instead of returning false.
        Assert.Throws<InvalidOperationException>(() => local.Environment.TryResolveLocalFile("../build2/x.zip", out _));
        Assert.Throws<InvalidOperationException>(() =>
            local.Environment.TryResolveLocalFile(new Uri(Path.GetTempPath()).AbsoluteUri + "x.zip", out _));

        using var test = new TestModeWorkspace();
        // Outside local-build mode the method returns false without throwing, even for a path
        // inside the test workspace.
        Assert.False(test.Environment.TryResolveLocalFile("feed/stable/version.json", out _));
        Assert.False(ManagerEnvironment.Production.TryResolveLocalFile(Path.GetTempPath(), out _));
    }

    [Fact]
    public void Local_build_refuses_a_missing_folder()
    {
        Assert.Throws<DirectoryNotFoundException>(() =>
            ManagerEnvironment.CreateLocalBuild(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        // A blank path is an ArgumentException, distinct from a folder that does not exist. App
        // catches both and exits with code 1.
        Assert.Throws<ArgumentException>(() => ManagerEnvironment.CreateLocalBuild(" "));
    }

    [Fact]
    public void Uninstall_removes_the_registered_install_and_then_finds_nothing()
    {
        using var local = new LocalBuildWorkspace();
        local.RegisterInstall("1.0.0", "Licenza.");

        ManagerViewModel.RimuoviInstallazione(local.Environment);

        Assert.False(Directory.Exists(local.InstallPath));
        Assert.Null(local.Environment.OpenInstallKey());
        // A second call on an install already removed must not throw.
        ManagerViewModel.RimuoviInstallazione(local.Environment);
    }
}
