/*
 * Holds small nested types the chat component uses and a method that cancels an active voice
 * recording. Cancelling hides the recorder, stops capture and throws away the audio.
 */
namespace Buzz.SharedUI.Components;

public partial class ChatView : IDisposable
{
    public sealed record BrowserFile(
        string Name,
        string Type,
        string Base64,
        double? DurationSeconds = null,
        string? Transcript = null);

    private sealed record CallReaction(Guid Id, string Value);

    private sealed record MeetParticipant(
        Guid UserId,
        string Name,
        bool IsLocal,
        string? HostId,
        string? AvatarSource)
    {
        public bool HasVideoHost => HostId is not null;
    }

    private enum EmojiTab
    {
        Recent,
        Emoji,
        Gif,
        Sticker,
    }

    private async Task CancelVoiceRecordingAsync()
    {
        try
        {
            chatError = "";
            if (!MediaCapture.IsVoiceRecording)
            {
                return;
            }

            // The recorder UI is cleared and redrawn before the stop is awaited, so it disappears
            // at once.
            voiceRecordingUi = false;
            StopVoiceRecordingTicker();
            voiceRecordingStartedUtc = null;
            StateHasChanged();

            var captured = await MediaCapture.StopVoiceRecordingAsync(default);
            // The captured audio is disposed rather than sent; a null result is skipped.
            captured?.Content.Dispose();
        }
        catch (Exception ex)
        {
            // After a failure the flag follows the real recording state, so the ticker stops only
            // if recording has actually ended.
            voiceRecordingUi = MediaCapture.IsVoiceRecording;
            if (!voiceRecordingUi)
            {
                StopVoiceRecordingTicker();
                voiceRecordingStartedUtc = null;
            }

            chatError = ex.Message;
        }
    }
}
