/*
 * Holds the chat view's per-instance state, covering messages, reactions, media and voice
 * playback, the composer, polls, invites and a meeting call with its participants, events and
 * guest lobby. Its one method measures how far a meeting event lies from the call's start, using
 * the meeting clock when no call start is set.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;

namespace Buzz.SharedUI.Components;

public partial class ChatView
{
    /// <summary>
    /// Returns an unsigned distance in minutes, so an event before the reference time and one after
    /// it compare alike. For example, with a reference of 10:00, events at 10:30 and 9:30 both give
    /// 30. The reference is callStartedUtc, or meetClockUtc when that is null.
    /// </summary>
    private double MinutesFromCallStart(EventDto meetEvent)
    {
        return Math.Abs((meetEvent.StartsUtc - (callStartedUtc ?? meetClockUtc)).TotalMinutes);
    }
    private List<LocalMessageRecord> messages = [];
    private string title = "Chat";
    private string chatError = "";

    private sealed record ReactionGroup(string Emoji, int Count, IReadOnlyList<string> Names);

    private sealed record BuzzEmoji(string Value, string Label, string Asset, int Index);

    private sealed record MediaPreviewSource(string Source, string MimeType, string FileName);

    private readonly Dictionary<Guid, string> voiceSources = [];
    private readonly HashSet<Guid> visibleVoiceTranscripts = [];
    private readonly Dictionary<string, MediaPreviewSource> mediaSources = [];
    private readonly Dictionary<string, string> mediaLoadErrors = [];
    private readonly HashSet<Guid> loadingVoiceMessages = [];
    private readonly HashSet<Guid> loadingMediaMessages = [];
    private readonly Dictionary<string, MediaMessagePayload> mediaPayloadsBySource = [];
    private readonly Dictionary<Guid, string> participantAvatarSources = [];
    private DateTimeOffset voiceRecordingClockUtc = DateTimeOffset.UtcNow;
    private string conversationInviteMessage = "";
    private string composerText = "";
    private List<string> recentEmojis = [];
    private Dictionary<string, int> reactionUsage = [];
    private string mediaSearch = "";
    private string pollQuestion = "";
    private string pollOptionsText = "";
    private int messageTake = 30;
    private List<MediaPreviewSource> viewerSources = [];
    private List<MeetParticipant> meetParticipants = [];
    private bool microphoneEnabled = true;
    private bool cameraEnabled = true;
    private string inviteSearch = "";
    private List<PublicProfileDto> inviteContacts = [];
    private List<PublicProfileDto> selectedInviteContacts = [];
    private string callNotice = "";
    private List<CallReaction> callReactions = [];
    private string meetChatText = "";
    private IReadOnlyList<EventDto> meetEvents = [];
    /// <summary>
    /// Set once when the instance is created; it is the fallback reference time in
    /// MinutesFromCallStart until callStartedUtc has a value.
    /// </summary>
    private DateTimeOffset meetClockUtc = DateTimeOffset.UtcNow;
    private readonly HashSet<Guid> expandedTextMessages = [];
    private List<GuestBuzzMeetsKnockResponse> guestLobby = [];
    private List<ConversationMemberDto> conversationParticipants = [];
    private readonly Dictionary<Guid, string> reactionAuthorNames = [];
    private readonly HashSet<Guid> resolvingReactionAuthors = [];
}
