/*
 * Writes a media stream to a file in the app cache directory and hands it to the system launcher
 * to open with the given MIME type.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Buzz.SharedUI.Services;

namespace Buzz.Mobile.Services;

public sealed class MauiMediaViewer : IMediaViewer
{
    public async Task OpenAsync(string fileName, string mimeType, Stream content, CancellationToken ct = default)
    {
        // Replaces every character invalid in file names with an underscore, e.g. "a/b.png"
        // becomes "a_b.png". File.Create overwrites an existing cached file of the same name.
        var safeName = string.Concat(fileName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var path = Path.Combine(FileSystem.CacheDirectory, safeName);
        // The using block closes the file before the launcher opens it.
        await using (var file = File.Create(path))
            await content.CopyToAsync(file, ct);
        await Launcher.Default.OpenAsync(new OpenFileRequest("Buzz", new ReadOnlyFile(path, mimeType)));
    }
}
