// TEMPORARY until the host lands: not to be committed.
using Buzz.SharedUI.Services;
namespace Buzz.Tests.Support;
public sealed class TempCapture : IMediaCaptureService
{
    public bool SupportsNativeCapture => false;
    public bool IsVoiceRecording => false;
    public Task<CapturedMedia?> CapturePhotoAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<CapturedMedia?> PickPhotoAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<CapturedMedia>> PickPhotosAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<CapturedMedia?> CaptureVideoAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<CapturedMedia?> PickVideoAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<CapturedMedia>> PickVideosAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<IReadOnlyList<CapturedMedia>> PickFilesAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task StartVoiceRecordingAsync(CancellationToken ct = default) => throw new NotImplementedException();
    public Task<CapturedMedia?> StopVoiceRecordingAsync(CancellationToken ct = default) => throw new NotImplementedException();
}
public sealed class TempViewer : IMediaViewer { public Task OpenAsync(string f, string m, Stream c, CancellationToken ct = default) => Task.CompletedTask; }
public sealed class TempRtc : IWebRtcService
{
    public event Func<string, string, Task>? LocalSignal;
    public event Func<string?, Task>? SpeakingHostChanged;
    public Task StartLocalMediaAsync(bool video) => Task.CompletedTask;
    public Task CreateOfferAsync() => Task.CompletedTask;
    public Task HandleSignalAsync(string type, string payload) => Task.CompletedTask;
    public Task SetMicrophoneEnabledAsync(bool enabled) => Task.CompletedTask;
    public Task SetCameraEnabledAsync(bool enabled) => Task.CompletedTask;
    public Task UpgradeToVideoAsync() => Task.CompletedTask;
    public Task SetSpeakerphoneEnabledAsync(bool enabled) => Task.CompletedTask;
    public Task ResetAudioRouteAsync() => Task.CompletedTask;
    public Task StartRecordingAsync() => Task.CompletedTask;
    public Task<CapturedMedia?> StopRecordingAsync() => Task.FromResult<CapturedMedia?>(null);
    public Task StartTranscriptAsync() => Task.CompletedTask;
    public Task<string?> StopTranscriptAsync() => Task.FromResult<string?>(null);
    public Task StartScreenShareAsync() => Task.CompletedTask;
    public Task StopScreenShareAsync() => Task.CompletedTask;
    public Task EndAsync() => Task.CompletedTask;
}
