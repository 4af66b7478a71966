// Stand-in for the Windows registry, compiled in only off Windows, where .NET's
// Microsoft.Win32.Registry does not work. It holds just the members the Manager calls: each key
// is a folder under the user's local application data, its values one JSON file in it, so a
// value written by one run is read by the next.
using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryValueKind { String = 1, DWord = 4 }

public static class Registry
{
	private static readonly string Root = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry");

	public static readonly RegistryKey LocalMachine = new(Path.Combine(Root, "HKEY_LOCAL_MACHINE"));
	public static readonly RegistryKey CurrentUser = new(Path.Combine(Root, "HKEY_CURRENT_USER"));
}

public sealed class RegistryKey : IDisposable
{
	private readonly string _folder;

	internal RegistryKey(string folder) => _folder = folder;

	private string ValuesFile => Path.Combine(_folder, "values.json");

	private string SubKeyFolder(string name) =>
		Path.Combine([_folder, .. name.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

	/// <summary>Null when the key was never created.</summary>
	public RegistryKey? OpenSubKey(string name, bool writable = false) =>
		Directory.Exists(SubKeyFolder(name)) ? new RegistryKey(SubKeyFolder(name)) : null;

	public RegistryKey CreateSubKey(string subkey)
	{
		Directory.CreateDirectory(SubKeyFolder(subkey));
		return new RegistryKey(SubKeyFolder(subkey));
	}

	public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
	{
		if (Directory.Exists(SubKeyFolder(subkey)))
			Directory.Delete(SubKeyFolder(subkey), true);
		else if (throwOnMissingSubKey)
			throw new ArgumentException("Subkey does not exist: " + subkey, nameof(subkey));
	}

	/// <summary>A DWord value comes back as an int, a string value as a string.</summary>
	public object? GetValue(string? name)
	{
		if (!ReadValues().TryGetValue(name ?? "", out var value)) return null;
		return value.ValueKind == JsonValueKind.Number ? value.GetInt32() : value.GetString();
	}

	public void SetValue(string? name, object value) =>
		SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);

	public void SetValue(string? name, object value, RegistryValueKind valueKind)
	{
		var values = ReadValues();
		values[name ?? ""] = valueKind == RegistryValueKind.DWord
			? JsonSerializer.SerializeToElement(Convert.ToInt32(value))
			: JsonSerializer.SerializeToElement(Convert.ToString(value));
		File.WriteAllText(ValuesFile, JsonSerializer.Serialize(values));
	}

	private Dictionary<string, JsonElement> ReadValues() => File.Exists(ValuesFile)
		? new(JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(ValuesFile))!,
			StringComparer.OrdinalIgnoreCase)
		: new(StringComparer.OrdinalIgnoreCase);

	public void Dispose()
	{
	}
}
