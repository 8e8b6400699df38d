// Part of the host stand-in: the folder where the Essentials stand-ins keep the app's data, named by
// BUZZ_DATA_DIR (default: a Buzz folder in the user's local data folder), and the JSON files in it.
using System.Text.Json;

namespace Buzz.HostStandIn;

internal static class DataFolder
{
    public static string PathOf(string name)
    {
        var folder = Environment.GetEnvironmentVariable("BUZZ_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Buzz");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }
}

/// <summary>String values by key in one JSON file of the data folder, written on every change.</summary>
internal sealed class JsonFileStore(string fileName)
{
    private Dictionary<string, string>? values;

    public string? Get(string key)
    {
        lock (this) return Load().GetValueOrDefault(key);
    }

    public void Set(string key, string value)
    {
        lock (this)
        {
            Load()[key] = value;
            Save();
        }
    }

    public bool Remove(string key)
    {
        lock (this)
        {
            if (!Load().Remove(key)) return false;
            Save();
            return true;
        }
    }

    private Dictionary<string, string> Load() => values ??= File.Exists(DataFolder.PathOf(fileName))
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DataFolder.PathOf(fileName)))!
        : [];

    private void Save() => File.WriteAllText(DataFolder.PathOf(fileName), JsonSerializer.Serialize(values));
}
