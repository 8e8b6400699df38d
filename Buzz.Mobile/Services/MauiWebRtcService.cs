/*
 * Bridges the app's WebRTC call operations to JavaScript functions on the buzzRtc object through
 * the JS interop runtime. Starting media and handling signals first fetch call infrastructure from
 * BuzzClient and pass its ICE servers along with a shared DotNetObjectReference, so the script can
 * call back into Signal and Speaking, which raise LocalSignal and SpeakingHostChanged. Most other
 * operations forward straight to the script, while the speakerphone and audio-route calls complete
 * without touching it. A stopped recording comes back as base64 and is turned into CapturedMedia.
 * DisposeAsync releases the callback reference.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.JSInterop;

namespace Buzz.Mobile.Services;

public sealed class MauiWebRtcService : IWebRtcService, IAsyncDisposable
{
    private IJSRuntime js;
    private BuzzClient client;
    /// <summary>
    /// Created lazily by whichever of start or signal handling runs first, then reused so the
    /// script always receives the same reference.
    /// </summary>
    private DotNetObjectReference<MauiWebRtcService>? self;

    public MauiWebRtcService(IJSRuntime js, BuzzClient client)
    {
        this.js = js;
        this.client = client;
    }

    public event Func<string, string, Task>? LocalSignal;
    public event Func<string, Task>? SpeakingHostChanged;

    public async Task StartLocalMediaAsync(bool video)
    {
        await EnsureMediaPermissionsAsync(video);
        self ??= DotNetObjectReference.Create(this);
        CallInfrastructureDto infrastructure = await client.GetCallInfrastructureAsync();
        // Arguments go in the order the script function takes them: callback reference, video
        // flag, two host element ids, then the ICE server list.
        await js.InvokeVoidAsync("buzzRtc.init", self, video, "localVideoHost", "remoteVideoHost", ToJsIceServers(infrastructure));
    }
    public Task CreateOfferAsync() => js.InvokeVoidAsync("buzzRtc.createOffer").AsTask();

    public async Task HandleSignalAsync(string type, string payload)
    {
        self ??= DotNetObjectReference.Create(this);
        CallInfrastructureDto infrastructure = await client.GetCallInfrastructureAsync();
        // Passing the reference and ICE servers here lets the script handle a signal even if
        // StartLocalMediaAsync has not run yet.
        await js.InvokeVoidAsync("buzzRtc.handleSignal", type, payload, self, ToJsIceServers(infrastructure));
    }
    public Task EndAsync() => js.InvokeVoidAsync("buzzRtc.end").AsTask();

    public Task SetMicrophoneEnabledAsync(bool enabled) => js.InvokeVoidAsync("buzzRtc.setMicrophoneEnabled", enabled).AsTask();
    public Task SetCameraEnabledAsync(bool enabled) => js.InvokeVoidAsync("buzzRtc.setCameraEnabled", enabled).AsTask();
    public Task UpgradeToVideoAsync() => js.InvokeVoidAsync("buzzRtc.upgradeToVideo").AsTask();

    /// <summary>
    /// Both return an already-completed task and make no script call.
    /// </summary>
    public Task SetSpeakerphoneEnabledAsync(bool enabled) => Task.CompletedTask;
    public Task ResetAudioRouteAsync() => Task.CompletedTask;

    public Task StartRecordingAsync() => js.InvokeVoidAsync("buzzRtc.startRecording").AsTask();
    public async Task<CapturedMedia?> StopRecordingAsync()
    {
        // A null result from the script yields null rather than a CapturedMedia.
        RtcMediaFile? file = await js.InvokeAsync<RtcMediaFile?>("buzzRtc.stopRecording");
        return file is null ? null : ToCapturedMedia(file);
    }
    public Task StartTranscriptAsync() => js.InvokeVoidAsync("buzzRtc.startTranscript").AsTask();
    public Task<string> StopTranscriptAsync() => js.InvokeAsync<string>("buzzRtc.stopTranscript").AsTask();

    public Task StartScreenShareAsync() => js.InvokeVoidAsync("buzzRtc.startScreenShare").AsTask();
    public Task StopScreenShareAsync() => js.InvokeVoidAsync("buzzRtc.stopScreenShare").AsTask();

    /// <summary>
    /// Called from script through the passed reference; with no subscriber the signal is dropped,
    /// and with several subscribers only the last handler's task is awaited.
    /// </summary>
    [JSInvokable]
    public async Task Signal(string type, string payload) { if (LocalSignal is not null) await LocalSignal(type, payload); }
    [JSInvokable]
    public async Task Speaking(string hostId) { if (SpeakingHostChanged is not null) await SpeakingHostChanged(hostId); }

    /// <summary>
    /// Disposing the reference stops the script from calling back into this instance.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        self?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Awaits an already-completed task, so it returns at once without requesting any permission.
    /// </summary>
    private static async Task EnsureMediaPermissionsAsync(bool video)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Each server becomes an anonymous object whose lowercase urls, username and credential
    /// members serialize to the RTCIceServer shape the browser API expects.
    /// </summary>
    private static object[] ToJsIceServers(CallInfrastructureDto infrastructure)
    {
        return infrastructure.IceServers.Select(x => new
        {
            urls = x.Urls,
            username = x.Username,
            credential = x.Credential
        }).ToArray<object>();
    }

    private static CapturedMedia ToCapturedMedia(RtcMediaFile file)
    {
        // Example: a Type of "" or "  " becomes application/octet-stream, giving a data URL that
        // starts with data:application/octet-stream;base64,.
        string contentType = string.IsNullOrWhiteSpace(file.Type) ? "application/octet-stream" : file.Type;
        // The base64 text is decoded into a MemoryStream and also kept inside a data URL;
        // malformed base64 throws FormatException here.
        return new CapturedMedia(file.Name, contentType, new MemoryStream(Convert.FromBase64String(file.Base64)), file.DurationSeconds, null, "data:" + contentType + ";base64," + file.Base64);
    }

    /// <summary>
    /// Shape of the object the script returns; its JSON binds to these properties by name, and
    /// DurationSeconds may be absent.
    /// </summary>
    private sealed record RtcMediaFile(string Name, string Type, string Base64, double? DurationSeconds);
}
