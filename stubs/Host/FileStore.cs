// Host stand-in for the platform's Preferences and SecureStorage: one JSON file of keys and values
// each, so that what the app keeps outlives a run. It neither encrypts nor shares names.
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace SelsaLin.Host;

public sealed class FileStore(string path) : IPreferences, ISecureStorage
{
	readonly JsonObject values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : [];

	public bool ContainsKey(string key, string? sharedName = null) => values.ContainsKey(key);

	public void Remove(string key, string? sharedName = null) => ((ISecureStorage)this).Remove(key);

	public void Clear(string? sharedName = null)
	{
		values.Clear();
		Save();
	}

	public void Set<T>(string key, T value, string? sharedName = null)
	{
		values[key] = JsonSerializer.SerializeToNode(value);
		Save();
	}

	public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
		values[key] is { } value ? value.Deserialize<T>()! : defaultValue;

	public Task<string?> GetAsync(string key) => Task.FromResult(Get<string?>(key, null));

	public Task SetAsync(string key, string value)
	{
		Set(key, value);
		return Task.CompletedTask;
	}

	bool ISecureStorage.Remove(string key)
	{
		var removed = values.Remove(key);
		Save();
		return removed;
	}

	public void RemoveAll() => Clear();

	void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
		File.WriteAllText(path, values.ToJsonString());
	}
}
