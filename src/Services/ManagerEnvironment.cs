using System;
using System.IO;
using Microsoft.Win32;

namespace RenveTec.Manager.Services;

/// <summary>
/// Environment-specific paths and integrations selected at the Avalonia
/// composition root. Production uses live RenveTec paths; test mode uses an
/// isolated workspace.
/// </summary>
public sealed class ManagerEnvironment
{
	private const string ProductionFeedRoot = "https://www.cydenex.example/RenveTec/channels";
	private const string ProductionRegistryPath =
		@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\RenveTec";
	private const string ProductionManagerFeed =
		"https://www.cydenex.example/RenveTec/download/manager.json";
	private const string TestRegistryPath = @"SOFTWARE\RenveTec\ManagerTest";

	public static ManagerEnvironment Production { get; } = new(
		ProductionFeedRoot,
		Registry.LocalMachine,
		ProductionRegistryPath,
		Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"RenveTec",
			"channel.txt"),
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RenveTec"),
		null,
		null,
		null);

	private ManagerEnvironment(
		string feedRoot,
		RegistryKey registryRoot,
		string registryPath,
		string channelFilePath,
		string defaultInstallPath,
		string? localWorkspacePath,
		string? localBuildFeedPath,
		IManagerTestController? testController)
	{
		FeedRoot = feedRoot;
		RegistryRoot = registryRoot;
		RegistryPath = registryPath;
		ChannelFilePath = channelFilePath;
		DefaultInstallPath = defaultInstallPath;
		LocalWorkspacePath = localWorkspacePath;
		LocalBuildFeedPath = localBuildFeedPath;
		TestController = testController;
	}

	public string FeedRoot { get; }
	public RegistryKey RegistryRoot { get; }
	public string RegistryPath { get; }
	public string ChannelFilePath { get; }
	public string DefaultInstallPath { get; }
	public string? LocalWorkspacePath { get; }
	/// <summary>
	/// Local build feed directory accessed directly on disk. When set,
	/// local-build mode mirrors test mode's local-file semantics.
	/// </summary>
	public string? LocalBuildFeedPath { get; }
	/// <summary>Null in production mode.</summary>
	public IManagerTestController? TestController { get; }
	public bool IsTestMode => TestController is not null;
	public bool IsLocalBuildMode => LocalBuildFeedPath is not null;
	/// <summary>
	/// Test mode must never write registry entries or shortcuts for the real system.
	/// </summary>
	public bool CreateSystemIntegration => !IsTestMode;

	/// <summary>
	/// Returns a published-feed URL only in release mode. Test and local-build
	/// modes skip update/download network probes.
	/// </summary>
	public string? ManagerFeedUrl => IsTestMode || IsLocalBuildMode
		? null
		: ProductionManagerFeed;

	/// <summary>
	/// Returns a feed URL in release mode. Test mode resolves the same
	/// structure as a local path under the feed root.
	/// </summary>
	public string GetVersionSource(string channel)
	{
		// Only the "internal" channel is redirected to the local build folder; other channels
		// still use the online feed.
		if (IsLocalBuildMode
			&& string.Equals(channel, "internal", StringComparison.OrdinalIgnoreCase))
		{
			return Path.Combine(LocalBuildFeedPath!, "version.json");
		}

		// Test mode treats FeedRoot as a directory, so the path uses the platform separator
		// instead of URL slashes.
		if (IsTestMode)
			return Path.Combine(FeedRoot, channel, "version.json");
		return $"{FeedRoot}/{channel}/version.json";
	}

	/// <summary>
	/// Returns null when the product is not installed.
	/// </summary>
	public RegistryKey? OpenInstallKey(bool writable = false) =>
		RegistryRoot.OpenSubKey(RegistryPath, writable);

	/// <summary>
	/// CreateSubKey opens the key if it already exists, so repeated calls are harmless.
	/// </summary>
	public RegistryKey CreateInstallKey() =>
		RegistryRoot.CreateSubKey(RegistryPath)
		?? throw new InvalidOperationException("Impossibile creare la chiave di installazione.");

	/// <summary>
	/// Resolves a manifest-declared file to an actual local file in test or
	/// local-build mode. In those modes file URLs and paths are the only
	/// allowed release sources, and must remain inside the selected root.
	/// </summary>
	public bool TryResolveLocalFile(string source, out string path)
	{
		path = "";
		var localRoot = IsLocalBuildMode ? LocalBuildFeedPath : LocalWorkspacePath;
		// Production has neither root, so every source is refused here.
		if (string.IsNullOrWhiteSpace(localRoot))
			return false;

		string? candidate;
		// File URIs and fully qualified paths are accepted in both modes; relative paths are
		// joined to the root only in local-build mode, otherwise rejected.
		if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile)
			candidate = uri.LocalPath;
		else if (Path.IsPathFullyQualified(source))
			candidate = source;
		else if (IsLocalBuildMode)
			candidate = Path.Combine(localRoot, source);
		else
			return false;

		// The trailing separator keeps a sibling such as "feed2" from passing the prefix check
		// against "feed"; e.g. root "C:\b" becomes "C:\b\".
		var root = Path.GetFullPath(localRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
			+ Path.DirectorySeparatorChar;
		var full = Path.GetFullPath(candidate);
		// Case-insensitive because Windows paths are; GetFullPath has already collapsed ".."
		// segments, so "..\x" cannot slip past this check.
		if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException(
				"La modalit\u00E0 test ha rifiutato un file esterno al workspace isolato.");
		path = full;
		return true;
	}

	internal static ManagerEnvironment CreateLocalBuild(string feedPath)
	{
		return CreateLocalBuild(
			feedPath,
			Registry.LocalMachine,
			ProductionRegistryPath,
			Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				"RenveTec"));
	}

	/// <summary>
	/// Test mode over an isolated workspace: the feed, the install folder and the channel file
	/// live inside it, and the install key is a current-user key of its own.
	/// </summary>
	internal static ManagerEnvironment CreateTestMode(string workspacePath)
	{
		var full = Path.GetFullPath(workspacePath);
		var installPath = Path.Combine(full, "install");
		return new ManagerEnvironment(
			Path.Combine(full, "feed"),
			Registry.CurrentUser,
			TestRegistryPath,
			Path.Combine(full, "channel.txt"),
			installPath,
			full,
			null,
			new ManagerTestController(full, installPath, Registry.CurrentUser, TestRegistryPath));
	}

	internal static ManagerEnvironment CreateLocalBuildForTest(
		string feedPath,
		string registryPath,
		string installPath)
	{
		// Uses the current-user hive so tests need no administrator rights and leave the
		// machine-wide install key untouched.
		return CreateLocalBuild(
			feedPath,
			Registry.CurrentUser,
			registryPath,
			installPath);
	}

	private static ManagerEnvironment CreateLocalBuild(
		string feedPath,
		RegistryKey registryRoot,
		string registryPath,
		string installPath)
	{
		if (string.IsNullOrWhiteSpace(feedPath))
			throw new ArgumentException(
				"La cartella della build locale non è valida.",
				nameof(feedPath));

		// The resolved absolute path is stored so later containment checks compare against a
		// stable root.
		var full = Path.GetFullPath(feedPath);
		if (!Directory.Exists(full))
			throw new DirectoryNotFoundException(
				"Cartella della build locale non trovata: " + full);

		// Keeps the production feed root so non-internal channels still resolve online;
		// LocalWorkspacePath stays null because the build folder is the local root.
		return new ManagerEnvironment(
			ProductionFeedRoot,
			registryRoot,
			registryPath,
			Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"RenveTec",
				"channel.txt"),
			Path.GetFullPath(installPath),
			null,
			full,
			null);
	}
}
