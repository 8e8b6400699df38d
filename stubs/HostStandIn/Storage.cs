// Stand-in of the MAUI Essentials storage APIs: SecureStorage and Preferences are JSON files in the
// data folder (SecureStorage is not encrypted here), the cache is its cache/ folder, and the pickers
// pick the files found in its pick/ folder.
using System.Globalization;
using Buzz.HostStandIn;
using Microsoft.AspNetCore.StaticFiles;

namespace Microsoft.Maui.Storage;

/// <summary>
/// Unlike MAUI, where a shared name selects a separate preferences container, this stub keeps every
/// value in one file as an invariant-culture string and only prefixes the key with the shared name
/// and a slash.
/// </summary>
public interface ISecureStorage
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string value);
    bool Remove(string key);
}

public static class SecureStorage
{
    public static ISecureStorage Default { get; } = new FileSecureStorage();

    private sealed class FileSecureStorage : ISecureStorage
    {
        private readonly JsonFileStore file = new("secure-storage.json");

        public Task<string?> GetAsync(string key) => Task.FromResult(file.Get(key));

        public Task SetAsync(string key, string value)
        {
            file.Set(key, value);
            return Task.CompletedTask;
        }

        public bool Remove(string key) => file.Remove(key);
    }
}

public interface IPreferences
{
    void Set<T>(string key, T value, string? sharedName = null);
}

public static class Preferences
{
    public static IPreferences Default { get; } = new FilePreferences();

    private sealed class FilePreferences : IPreferences
    {
        private readonly JsonFileStore file = new("preferences.json");

        public void Set<T>(string key, T value, string? sharedName = null) =>
            file.Set(sharedName is null ? key : $"{sharedName}/{key}", Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
    }
}

public static class FileSystem
{
    public static string CacheDirectory => Directory.CreateDirectory(DataFolder.PathOf("cache")).FullName;
}

public class ReadOnlyFile(string fullPath, string contentType)
{
    public string FullPath { get; } = fullPath;
    public string ContentType { get; } = contentType;
}

public class FileResult(string fullPath, string contentType)
{
    public string FullPath { get; } = fullPath;
    public string ContentType { get; } = contentType;
    public string FileName => Path.GetFileName(FullPath);

    public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));

    /// <summary>The files in the pick/ folder of the data folder, by name, with their content types.</summary>
    internal static IReadOnlyList<FileResult> InPickFolder()
    {
        var types = new FileExtensionContentTypeProvider();
        return Directory.CreateDirectory(DataFolder.PathOf("pick")).GetFiles().OrderBy(x => x.Name, StringComparer.Ordinal)
            .Select(x => new FileResult(x.FullName, types.TryGetContentType(x.Name, out var type) ? type : "application/octet-stream"))
            .ToArray();
    }
}

public interface IFilePicker
{
    Task<IEnumerable<FileResult?>?> PickMultipleAsync();
}

public static class FilePicker
{
    public static IFilePicker Default { get; } = new FolderFilePicker();

    private sealed class FolderFilePicker : IFilePicker
    {
        public Task<IEnumerable<FileResult?>?> PickMultipleAsync() => Task.FromResult<IEnumerable<FileResult?>?>(FileResult.InPickFolder());
    }
}
