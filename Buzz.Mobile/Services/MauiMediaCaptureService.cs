/*
 * Provides photo, video, file and voice capture by combining MAUI pickers with JavaScript calls.
 * Picking goes through MediaPicker or FilePicker and opens a read stream on each chosen file.
 * Camera capture and voice recording call named JavaScript functions that return a Base64 payload,
 * which is decoded into a MemoryStream. Voice recording keeps a flag between calls, so
 * StartVoiceRecordingAsync must run before StopVoiceRecordingAsync returns anything. Every
 * returned CapturedMedia holds an open stream that passes to the caller.
 */
using Microsoft.JSInterop;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Buzz.SharedUI.Services;
using Plugin.Maui.Audio;
using System.Collections.Generic;

namespace Buzz.Mobile.Services;

public sealed class MauiMediaCaptureService(IAudioManager audioManager, IJSRuntime js) : IMediaCaptureService
{
    private IAudioRecorder? recorder;
    private bool browserVoiceRecording;

    public bool SupportsNativeCapture => true;
    /// <summary>
    /// True if either the native recorder reports recording or a browser-side recording was started
    /// and not yet stopped.
    /// </summary>
    public bool IsVoiceRecording => recorder?.IsRecording == true || browserVoiceRecording;

    public async Task<CapturedMedia?> CapturePhotoAsync(CancellationToken ct = default)
    {
        await EnsureCapturePermissionsAsync(requiresMicrophone: false);
        return await CaptureWithHiveViewerAsync("buzzHiveCapture.photo", ct);
    }

    public Task<CapturedMedia?> PickPhotoAsync(CancellationToken ct = default)
        => FromFileResult(MediaPicker.Default.PickPhotoAsync(new MediaPickerOptions { Title = "Bild auswählen" }), ct);

    /// <summary>
    /// Wraps the single-photo picker: an empty list when nothing was picked, otherwise a
    /// one-element list.
    /// </summary>
    public async Task<IReadOnlyList<CapturedMedia>> PickPhotosAsync(CancellationToken ct = default)
        => await PickPhotoAsync(ct) is { } media ? [media] : [];

    public async Task<CapturedMedia?> CaptureVideoAsync(CancellationToken ct = default)
    {
        await EnsureCapturePermissionsAsync(requiresMicrophone: true);
        return await CaptureWithHiveViewerAsync("buzzHiveCapture.video", ct);
    }

    public Task<CapturedMedia?> PickVideoAsync(CancellationToken ct = default)
        => FromFileResult(MediaPicker.Default.PickVideoAsync(new MediaPickerOptions { Title = "Video auswählen" }), ct);

    public async Task<IReadOnlyList<CapturedMedia>> PickVideosAsync(CancellationToken ct = default)
        => await PickVideoAsync(ct) is { } media ? [media] : [];

    public Task<IReadOnlyList<CapturedMedia>> PickFilesAsync(CancellationToken ct = default)
        => FromFileResults(FilePicker.Default.PickMultipleAsync(), ct);

    /// <summary>
    /// WaitAsync(ct) only stops waiting when cancelled; the picker operation itself is not
    /// cancelled. A null result becomes an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<CapturedMedia>> FromFileResults(Task<IEnumerable<FileResult?>?> operation, CancellationToken ct)
    {
        var results = await operation.WaitAsync(ct);
        if (results is null)
            return [];

        var media = new List<CapturedMedia>();
        foreach (var result in results)
        {
            var stream = await result.OpenReadAsync();
            // An empty or whitespace content type falls back to the generic binary MIME type.
            var mimeType = string.IsNullOrWhiteSpace(result.ContentType) ? "application/octet-stream" : result.ContentType;
            media.Add(new CapturedMedia(result.FileName, mimeType, stream));
        }

        return media;
    }

    /// <summary>
    /// Same steps as FromFileResults for a single file; a null pick yields null rather than an
    /// exception.
    /// </summary>
    private static async Task<CapturedMedia?> FromFileResult(Task<FileResult?> operation, CancellationToken ct)
    {
        var result = await operation.WaitAsync(ct);
        if (result is null)
            return null;
        var stream = await result.OpenReadAsync();
        var mimeType = string.IsNullOrWhiteSpace(result.ContentType) ? "application/octet-stream" : result.ContentType;
        return new CapturedMedia(result.FileName, mimeType, stream);
    }

    private async Task<CapturedMedia?> CaptureWithHiveViewerAsync(string method, CancellationToken ct)
    {
        var result = await js.InvokeAsync<HiveCaptureFile?>(method, ct);
        // A null result or an empty payload counts as no capture.
        if (result is null || string.IsNullOrWhiteSpace(result.Base64))
            return null;

        return new CapturedMedia(
            result.Name,
            string.IsNullOrWhiteSpace(result.Type) ? "application/octet-stream" : result.Type,
            new MemoryStream(DecodeCaptureBase64(result.Base64)),
            result.DurationSeconds
        );
    }

    /// <summary>
    /// Strips a data-URL prefix before decoding, e.g. "data:image/png;base64,QUJD" becomes "QUJD".
    /// Input without a leading "data:" is decoded as is, and Convert.FromBase64String throws
    /// FormatException on invalid text.
    /// </summary>
    private static byte[] DecodeCaptureBase64(string value)
    {
        var payload = value.Trim();
        var commaIndex = payload.IndexOf(',');
        if (payload.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && commaIndex >= 0)
            payload = payload[(commaIndex + 1)..];

        return Convert.FromBase64String(payload);
    }

    /// <summary>
    /// Shape of the object the JavaScript capture and voice functions return; DurationSeconds may
    /// be null.
    /// </summary>
    private sealed record HiveCaptureFile(string Name, string Type, string Base64, double? DurationSeconds);

    private static async Task EnsureCapturePermissionsAsync(bool requiresMicrophone)
    {
    }

    public async Task StartVoiceRecordingAsync(CancellationToken ct = default)
    {
        await js.InvokeVoidAsync("buzzVoice.start", ct);
        // The flag is set only after the JavaScript call succeeds, so a failed start leaves it
        // false.
        browserVoiceRecording = true;
    }

    public async Task<CapturedMedia?> StopVoiceRecordingAsync(CancellationToken ct = default)
    {
        // Without a prior start, JavaScript is not called at all.
        if (!browserVoiceRecording)
            return null;

        try
        {
            // The payload is decoded with Convert.FromBase64String directly, and Type is passed on
            // without a fallback.
            return await js.InvokeAsync<HiveCaptureFile?>("buzzVoice.stop", ct) is { } captured && !string.IsNullOrWhiteSpace(captured.Base64)
                ? new CapturedMedia(captured.Name, captured.Type, new MemoryStream(Convert.FromBase64String(captured.Base64)), captured.DurationSeconds)
                : null;
        }
        finally { browserVoiceRecording = false; }
    }
}
