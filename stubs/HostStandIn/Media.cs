// Stand-in of the MAUI Essentials media picker: it picks the first photo or video (by name) among the
// files in the pick/ folder of the data folder, or nothing when there is none.
using Microsoft.Maui.Storage;

namespace Microsoft.Maui.Media;

public class MediaPickerOptions
{
    public string? Title { get; set; }
}

public interface IMediaPicker
{
    Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null);
    Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null);
}

public static class MediaPicker
{
    public static IMediaPicker Default { get; } = new FolderMediaPicker();

    private sealed class FolderMediaPicker : IMediaPicker
    {
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult(First("image/"));

        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult(First("video/"));

        private static FileResult? First(string typePrefix) =>
            FileResult.InPickFolder().FirstOrDefault(x => x.ContentType.StartsWith(typePrefix, StringComparison.Ordinal));
    }
}
