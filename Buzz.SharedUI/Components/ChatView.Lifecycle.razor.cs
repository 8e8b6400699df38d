/*
 * Backs a Blazor chat view that can also act as a video meeting, deriving its header, invite link,
 * sticker and emoji sprite styles and meeting layout from the client's cached conversations and
 * communities. When the conversation or its avatar changes, OnParametersSetAsync resets
 * per-conversation state, increments loadVersion and starts Load without awaiting it. Any load
 * that finishes after a newer one has started is discarded by comparing that version. Loads and
 * other actions set flags such as scrollToBottom, focusComposer and queuePreviewLoad.
 * OnAfterRenderAsync consumes those flags after the next render through JavaScript interop. While
 * a call is active, a one-second ticker refreshes meetClockUtc, which drives the call duration,
 * the active meeting event and the end-of-meeting notice.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

public partial class ChatView : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public Guid ConversationId { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenMeet { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenCommunity { get; set; }
    [Parameter] public bool MeetMode { get; set; }
    [Parameter] public bool AutoStartMeet { get; set; }
    [Parameter] public bool InitialParticipantsOpen { get; set; }
    [Parameter] public int ParticipantsOpenRequestId { get; set; }
    [Parameter] public CallSignalEvent? InitialCallSignal { get; set; }
    /// <summary>
    /// Looked up on every access, so this is null whenever the conversation is missing from the
    /// client's list.
    /// </summary>
    private ConversationDto? CurrentConversation =>
        Client.Conversations.FirstOrDefault(x => x.Id == ConversationId);
    /// <summary>
    /// Only free group chats (groups with no community) get an invite link.
    /// </summary>
    private bool CanShareConversationInvite =>
        CurrentConversation is { IsGroup: true, CommunityId: null };
    /// <summary>
    /// NavigationManager.BaseUri ends with a slash, so the relative path is appended below the
    /// app's base path instead of replacing its last segment.
    /// </summary>
    private string ConversationInviteLink =>
        new Uri(new Uri(Nav.BaseUri), $"join-conversation/{ConversationId}").ToString();
    private string ConversationInviteQr => Qr.CreateSvg(ConversationInviteLink);
    /// <summary>
    /// Community conversations show the community's name; all others show the title captured in
    /// OnParametersSetAsync.
    /// </summary>
    private string HeaderTitle => CurrentConversation?.CommunityId is { } communityId
        ? CommunityName(communityId) : title;
    private string HeaderInitial => string.IsNullOrWhiteSpace(HeaderTitle) ? "?" : HeaderTitle[..1].ToUpperInvariant();
    private string ConversationSubtitle => CurrentConversation?.Kind switch
    {
        ConversationKind.CommunityChannel => $"{CommunityName(CurrentConversation.CommunityId)} - Channel - Ende zu Ende verschlüsselt",
        ConversationKind.CommunityGroup => $"{CommunityName(CurrentConversation.CommunityId)} - Interne Gruppe - Ende zu Ende verschlüsselt",
        ConversationKind.Group => "Freier Gruppenchat - Ende zu Ende verschlüsselt",
        _ => "Ende zu Ende verschlüsselt"
    };
    /// <summary>
    /// Falls back to "Community" both when no id is given and when the id matches no loaded
    /// community.
    /// </summary>
    private string CommunityName(Guid? communityId) => communityId is { } id
        ? Client.Communities.FirstOrDefault(x => x.Id == id)?.Name ?? "Community" : "Community";
    /// <summary>
    /// A null owner means nothing is running. When Auth is null, any non-null owner counts as
    /// another user.
    /// </summary>
    private bool RecordingLockedByOther => recordingOwnerUserId != null && recordingOwnerUserId != Client.Auth?.UserId;
    private bool TranscriptLockedByOther => transcriptOwnerUserId != null && transcriptOwnerUserId != Client.Auth?.UserId;
    private string RecordingTitle => RecordingLockedByOther ? "Aufnahme läuft bereits" : "Aufnahme";
    private string TranscriptTitle => TranscriptLockedByOther ? "Protokoll läuft bereits" : "Protokoll";
    /// <summary>
    /// Pack 3, index 7 gives the value "buzz-03-07" and the asset "buzz-pack-03";
    /// StickerSpriteStyle depends on this fixed-width format.
    /// </summary>
    private static StickerPayload PhraseSticker(int pack, int index, string caption) =>
        new($"buzz-{pack:D2}-{index:D2}", caption, $"buzz-pack-{pack:D2}", caption);
    /// <summary>
    /// An empty search shows every GIF. Otherwise the title or the search terms must contain the
    /// text, and null SearchTerms count as no match.
    /// </summary>
    private IEnumerable<GifPayload> FilteredGifs => BuiltInGifs.Where(gif =>
        string.IsNullOrWhiteSpace(mediaSearch) ||
        gif.Title.Contains(mediaSearch, StringComparison.OrdinalIgnoreCase) ||
        (gif.SearchTerms?.Contains(mediaSearch, StringComparison.OrdinalIgnoreCase) ?? false));
    private IEnumerable<StickerPayload> FilteredStickers => BuiltInStickers.Where(sticker =>
        string.IsNullOrWhiteSpace(mediaSearch) ||
        sticker.Label.Contains(mediaSearch, StringComparison.OrdinalIgnoreCase));
    private static string? StickerSpriteStyle(StickerPayload sticker)
    {
        // Characters from position 8 of "buzz-03-07" are "07", so the slot is 7. A missing asset,
        // a different prefix, or a number outside 1 to 16 gives slot 0, which means no sprite.
        var slot = sticker.Asset is not null &&
            sticker.Value.StartsWith("buzz-", StringComparison.Ordinal) &&
            int.TryParse(sticker.Value.AsSpan(8), out var n) &&
            n is >= 1 and <= 16
                ? n
                : 0;
        if (slot == 0)
        {
            return null;
        }
        // Slots map row by row onto a 4x4 sheet, with background offsets in thirds. Slot 7 gives
        // index 6, column 2 and row 1, so x is 66.6667% and y is 33.3333%.
        var index = slot - 1;
        var column = index % 4;
        var row = index / 4;
        return FormattableString.Invariant(
            $"--sticker-sheet:url('stickers/{sticker.Asset}.png');--sticker-x:{column * 100d / 3:0.####}%;--sticker-y:{row * 100d / 3:0.####}%");
    }
    private static string ReactionTooltip(ReactionGroup reaction) =>
        reaction.Names.Count == 0 ? "Keine Reaktionen" : string.Join(", ", reaction.Names);

    /// <summary>
    /// Uses the same 4-column layout as stickers, with Index 1 as the top-left cell.
    /// </summary>
    private static string BuzzEmojiSpriteStyle(BuzzEmoji emoji)
    {
        var index = emoji.Index - 1;
        var column = index % 4;
        var row = index / 4;
        return FormattableString.Invariant(
            $"--buzz-emoji-sheet:url('emoji/{emoji.Asset}.png');--buzz-emoji-x:{column * 100d / 3:0.####}%;--buzz-emoji-y:{row * 100d / 3:0.####}%");
    }

    private static BuzzEmoji? FindBuzzEmoji(string value) => BuzzEmojis.FirstOrDefault(emoji => emoji.Value == value);
    private static BuzzEmoji? FindSingleBuzzEmoji(string value) => FindBuzzEmoji(value.Trim());
    private static string BuzzEmojiAnimationClass(BuzzEmoji emoji)
    {
        // The checks run in order. "Brennendes Herz" is excluded from the heart rule so that it
        // reaches the fire rule. An empty string means no animation.
        if (emoji.Label.Contains("Kuss", StringComparison.OrdinalIgnoreCase) || emoji.Label == "Lippen")
        {
            return "emoji-kiss-arrive";
        }
        if (emoji.Label.Contains("Herz", StringComparison.OrdinalIgnoreCase) && emoji.Label != "Brennendes Herz")
        {
            return "emoji-heart-pulse";
        }
        if (emoji.Label == "Feuer" || emoji.Label == "Brennendes Herz")
        {
            return "emoji-fire-flicker";
        }
        return "";
    }

    /// <summary>
    /// Clamping on both read and write keeps the page valid when participants leave and the page
    /// count shrinks.
    /// </summary>
    private int MeetPage { get => Math.Clamp(meetPage, 0, Math.Max(0, MeetPageCount - 1)); set => meetPage = Math.Clamp(value, 0, Math.Max(0, MeetPageCount - 1)); }
    private IReadOnlyList<MeetParticipant> RemoteMeetParticipants => meetParticipants.Where(x => !x.IsLocal).ToList();
    /// <summary>
    /// There is always at least one page. For example, with a MeetPageSize of 4, 5 remote
    /// participants give Ceiling(5 / 4) = 2 pages.
    /// </summary>
    private int MeetPageCount => Math.Max(1, (int)Math.Ceiling(Math.Max(1, RemoteMeetParticipants.Count) / (double)MeetPageSize));
    /// <summary>
    /// The count here includes the local participant, so a plain video call with three or more
    /// people switches to the meeting layout.
    /// </summary>
    private bool IsMeetCall => videoCall && (MeetMode || meetParticipants.Count > 2);
    private IReadOnlyList<MeetParticipant> VisibleMeetParticipants
    {
        get
        {
            var participants = RemoteMeetParticipants;
            var visible = participants.Skip(MeetPage * MeetPageSize).Take(MeetPageSize).ToList();
            // The page is returned unchanged when nobody is speaking or the speaker is already on
            // it.
            if (string.IsNullOrWhiteSpace(speakingHostId) || visible.Any(x => x.HostId == speakingHostId))
            {
                return visible;
            }
            var speaker = participants.FirstOrDefault(x => x.HostId == speakingHostId);
            if (speaker == null)
            {
                return visible;
            }
            // An off-page speaker takes the last tile of a full page, or is appended to a partial
            // one.
            if (visible.Count >= MeetPageSize)
            {
                visible[^1] = speaker;
            }
            else
            {
                visible.Add(speaker);
            }
            // Removes duplicates by HostId, or by UserId when HostId is null, so the speaker
            // cannot appear twice.
            return visible.GroupBy(x => x.HostId ?? x.UserId.ToString()).Select(x => x.First()).ToList();
        }
    }
    /// <summary>
    /// The meeting chat shows the last 40 non-system messages.
    /// </summary>
    private IReadOnlyList<LocalMessageRecord> MeetChatMessages =>
        messages.Where(x => x.Type != MessageType.System).TakeLast(40).ToList();
    /// <summary>
    /// Five or more tiles get the default grid class, an empty string.
    /// </summary>
    private string MeetGridClass => VisibleMeetParticipants.Count switch
    {
        <= 1 => "single",
        2 => "pair",
        <= 4 => "few",
        _ => ""
    };
    /// <summary>
    /// Matches events that start at most one minute from now and have not ended; an event with no
    /// end counts as one hour long. When several match, the one starting closest to now wins.
    /// </summary>
    private EventDto? ActiveMeetEvent => meetEvents
        .Where(x => x.StartsUtc <= meetClockUtc.AddMinutes(1) && (x.EndsUtc ?? x.StartsUtc.AddHours(1)) >= meetClockUtc)
        .OrderBy(x => Math.Abs((x.StartsUtc - meetClockUtc).TotalMinutes))
        .FirstOrDefault();
    private string MeetTimeNotice
    {
        get
        {
            // Shown only in meet mode during an active call, for an event with an explicit end
            // time.
            if (!MeetMode || !callActive || ActiveMeetEvent?.EndsUtc is not { } endsUtc)
            {
                return "";
            }
            var remaining = endsUtc - meetClockUtc;
            if (remaining <= TimeSpan.Zero)
            {
                return "Die geplante Meetingzeit ist abgelaufen.";
            }
            // Minutes are rounded up, with a minimum of 1: 4m10s left reads as 5 minutes, and 20s
            // reads as 1.
            return remaining <= TimeSpan.FromMinutes(5)
                ? $"Noch {Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes))} Minuten geplant."
                : "";
        }
    }

    private string CallDuration
    {
        get
        {
            // Depends on meetClockUtc, which the ticker advances. A clock earlier than the start
            // time is clamped to zero seconds.
            var elapsed = callActive && callStartedUtc is { } startedUtc
                ? meetClockUtc - startedUtc
                : TimeSpan.Zero;
            return FormatCallDuration((int)Math.Max(0, elapsed.TotalSeconds));
        }
    }

    private string VoiceRecordingDuration
    {
        get
        {
            // Shows zero while no voice recording has a start time.
            var elapsed = voiceRecordingStartedUtc is { } startedUtc
                ? voiceRecordingClockUtc - startedUtc
                : TimeSpan.Zero;
            return FormatCallDuration((int)Math.Max(0, elapsed.TotalSeconds));
        }
    }

    /// <summary>
    /// The MeetPage setter clamps the value, so stepping past either end stays on the first or last
    /// page.
    /// </summary>
    private void PreviousMeetPage() => MeetPage--;
    private void NextMeetPage() => MeetPage++;
    private string CurrentUserDisplayName => Client.Profile?.DisplayName ?? Client.Auth?.DisplayName ?? "Du";
    private string MeetParticipantName(Guid userId) =>
        userId == Client.Auth?.UserId
            ? CurrentUserDisplayName
            : meetParticipants.FirstOrDefault(x => x.UserId == userId)?.Name ?? "Ein Teilnehmer";

    private string? LocalProfileImageSource =>
        meetParticipants.FirstOrDefault(x => x.IsLocal)?.AvatarSource;

    /// <summary>
    /// Takes the first letter of up to two words, so "blue sky team" gives "BS". Blank input gives
    /// "?".
    /// </summary>
    private static string Initials(string value)
    {
        var letters = string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2)
            .Select(x => x[0].ToString().ToUpperInvariant()));
        return string.IsNullOrWhiteSpace(letters) ? "?" : letters;
    }

    /// <summary>
    /// The client and WebRtc events are subscribed once per component instance; this method does no
    /// asynchronous work.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        Client.MessageAvailable += OnMessage;
        Client.CallSignalReceived += OnCallSignal;
        WebRtc.LocalSignal += OnLocalSignal;
        WebRtc.SpeakingHostChanged += OnSpeakingHostChanged;
        return Task.CompletedTask;
    }

    protected override Task OnParametersSetAsync()
    {
        var conversation = Client.Conversations.FirstOrDefault(x => x.Id == ConversationId);
        title = conversation?.Title ?? "Chat";
        var communityAvatar = conversation?.CommunityId is { } communityId
            ? Client.Communities.FirstOrDefault(x => x.Id == communityId)?.AvatarMediaId
            : null;
        var nextAvatarMediaId = conversation?.AvatarMediaId ?? communityAvatar;
        // An avatar-only change reloads the header and messages but keeps the cached message and
        // media state.
        if (loadedConversationId != ConversationId || avatarMediaId != nextAvatarMediaId)
        {
            if (loadedConversationId != ConversationId)
            {
                // A newly opened conversation starts again from the first page of 30 messages.
                messageTake = 30;
                messages = [];
                voiceSources.Clear();
                mediaSources.Clear();
                mediaLoadErrors.Clear();
                mediaPayloadsBySource.Clear();
                conversationParticipants = [];
                participantAvatarSources.Clear();
            }
            loadedConversationId = ConversationId;
            avatarMediaId = nextAvatarMediaId;
            peerAvatarSource = null;
            // The new version lets Load and the header avatar loader discard results from earlier
            // loads.
            var nextVersion = ++loadVersion;
            LoadHeaderAvatarForVersion(nextVersion, conversation, nextAvatarMediaId);
            // Not awaited, so parameter setting returns at once; Load reports its own errors and
            // loading state.
            _ = Load(nextVersion);
            if (conversation?.IsGroup == true)
            {
                LoadParticipants();
            }
        }
        // In meet mode, events are fetched again on every parameter set.
        if (MeetMode && ConversationId != Guid.Empty)
        {
            _ = LoadMeetEvents();
        }
        // Participants reopen only for a new conversation or a new request id. This keeps the same
        // request from reopening the panel after the user closes it, while a new id can still
        // reopen it for the same conversation.
        if (InitialParticipantsOpen &&
            ConversationId != Guid.Empty &&
            (participantsOpenedForConversationId != ConversationId ||
                ParticipantsOpenRequestId != handledParticipantsOpenRequestId))
        {
            participantsOpenedForConversationId = ConversationId;
            handledParticipantsOpenRequestId = ParticipantsOpenRequestId;
            showParticipants = true;
            LoadParticipants();
        }
        return Task.CompletedTask;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created once, on the first render, so the drop handler in JavaScript can call back
            // into this instance.
            dropInterop = DotNetObjectReference.Create(this);
            await Js.InvokeAsync<object>("buzzMediaDrop.attach", chatPageRef, dropInterop);
            await LoadReactionUsage();
        }
        if (firstRender || resizeComposer)
        {
            // Each flag is cleared before its JavaScript call, so one request triggers one call
            // even if rendering happens again.
            resizeComposer = false;
            await Js.InvokeAsync<object>("buzzComposer.resize", composerTextRef);
        }
        if (firstRender || focusComposer)
        {
            // On Android the composer is not focused and focusComposer stays set.
            if (!Client.IsAndroidClient)
            {
                focusComposer = false;
                await Js.InvokeAsync<object>("buzzComposer.focus", composerTextRef);
            }
        }
        if (scrollToBottom)
        {
            scrollToBottom = false;
            await Js.InvokeAsync<object>("buzzScroll.bottom", timelineRef);
        }
        if (meetChatScrollToBottom)
        {
            meetChatScrollToBottom = false;
            await Js.InvokeAsync<object>("buzzScroll.bottom", meetChatMessagesRef);
        }
        if (queuePreviewLoad)
        {
            queuePreviewLoad = false;
            // After LoadOlder, keepScrollPositionAfterPreview is true, so the argument is false.
            LoadRecentInlineMediaInBackground(!keepScrollPositionAfterPreview);
            keepScrollPositionAfterPreview = false;
        }
        if (callActive)
        {
            EnsureMeetTimeTicker();
            if (videoCall)
            {
                try
                {
                    // Errors from the drag setup are ignored so the rest of the render work still
                    // runs.
                    await Js.InvokeAsync<object>("buzzCall.makeLocalVideoDraggable", "localVideoHost");
                }
                catch
                {
                }
            }
        }
        // Guest lobby polling only happens on renders and runs at most every 3 seconds; the
        // ticker's one-second renders keep it going.
        if (MeetMode && callActive && DateTimeOffset.UtcNow - lastGuestLobbyLoad > TimeSpan.FromSeconds(3))
        {
            lastGuestLobbyLoad = DateTimeOffset.UtcNow;
            LoadGuestLobby();
        }
        if (MeetMode && AutoStartMeet && !autoStartedMeet && !callActive && ConversationId != Guid.Empty)
        {
            // Set before awaiting StartCall so that a render during the start cannot start a
            // second call.
            autoStartedMeet = true;
            await StartCall(true);
        }
        if (InitialCallSignal is not null &&
            handledInitialCallSignal != InitialCallSignal &&
            InitialCallSignal.ConversationId == ConversationId)
        {
            // Marked handled first so each accepted offer is accepted only once even if renders
            // overlap.
            handledInitialCallSignal = InitialCallSignal;
            await HandleAcceptedIncomingOffer(InitialCallSignal);
        }
        // Attaching the screen share waits until a presenter name is known.
        if (screenShareAttachPending && !string.IsNullOrWhiteSpace(screenSharePresenterName))
        {
            screenShareAttachPending = false;
            await Js.InvokeAsync<object>("buzzRtc.showScreenShare", screenSharing);
        }
    }

    /// <summary>
    /// With a version, this runs fire-and-forget: stale results are dropped and errors are shown in
    /// chatError. Without one, errors reach the caller. The conversationId and take arguments
    /// override the current values.
    /// </summary>
    private async Task Load(int? expectedVersion = null, Guid? conversationId = null, int? take = null)
    {
        try
        {
            chatLoading = true;
            StateHasChanged();
            var nextMessages = await Client.LoadMessagesAsync(conversationId ?? ConversationId, take ?? messageTake);
            // A newer load has started, so this result belongs to a conversation that is no longer
            // shown.
            if (expectedVersion is not null && expectedVersion.Value != loadVersion)
            {
                return;
            }
            messages = nextMessages;
            // Reaction authors are resolved before the flags are set, so the render they cause
            // already has the names.
            await ResolveReactionAuthorsAsync(nextMessages);
            queuePreviewLoad = true;
            scrollToBottom = true;
            focusComposer = true;
        }
        catch (Exception ex) when (expectedVersion is not null)
        {
            // The versioned load runs unawaited when a conversation opens, so its failure is shown
            // here; an unversioned load leaves the error to its caller.
            if (expectedVersion.Value == loadVersion) chatError = ex.Message;
        }
        finally
        {
            // A stale load leaves the loading indicator to the newer load.
            if (expectedVersion is null || expectedVersion.Value == loadVersion)
            {
                chatLoading = false;
                StateHasChanged();
            }
        }
    }

    private async Task LoadMeetEvents()
    {
        try
        {
            // On failure the list is cleared.
            meetEvents = await Client.GetEventsAsync();
            StateHasChanged();
        }
        catch
        {
            meetEvents = [];
        }
    }

    private void EnsureMeetTimeTicker()
    {
        // Calling this again has no effect while a ticker is running. The clock is set at once so
        // the first render does not use an old time.
        if (!callActive || meetTimeTickerCts != null)
        {
            return;
        }
        meetClockUtc = DateTimeOffset.UtcNow;
        meetTimeTickerCts = new CancellationTokenSource();
        _ = RunMeetTimeTicker(meetTimeTickerCts.Token);
    }

    private async Task RunMeetTimeTicker(CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            // Cancellation ends the wait with OperationCanceledException, which stops the loop
            // without an error.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                meetClockUtc = DateTimeOffset.UtcNow;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void StopMeetTimeTicker()
    {
        // Clearing the source lets EnsureMeetTimeTicker start a fresh ticker for the next call.
        meetTimeTickerCts?.Cancel();
        meetTimeTickerCts?.Dispose();
        meetTimeTickerCts = null;
    }

    private async Task LoadOlder()
    {
        // A result that arrives after another conversation was opened is dropped, as in Load.
        var version = loadVersion;
        try
        {
            chatLoading = true;
            StateHasChanged();
            // The whole larger window is fetched again: 30 becomes 60, then 90. There is no catch
            // here, so errors reach the caller.
            messageTake += 30;
            var olderMessages = await Client.LoadMessagesAsync(ConversationId, messageTake);
            if (version != loadVersion) return;
            messages = olderMessages;
            queuePreviewLoad = true;
            keepScrollPositionAfterPreview = true;
        }
        finally
        {
            if (version == loadVersion)
            {
                chatLoading = false;
                StateHasChanged();
            }
        }
    }

    private async Task Send()
    {
        // Blocked conversations show an error and keep the typed text.
        if (Client.IsConversationBlocked(ConversationId))
        {
            chatError = "Dieser Kontakt ist blockiert.";
            return;
        }
        var text = composerText.Trim();
        // Whitespace-only input is ignored.
        if (text.Length == 0) return;
        try
        {
            sending = true;
            chatError = "";
            resizeComposer = true;
            focusComposer = true;
            composerText = "";
            await Client.SendTextAsync(ConversationId, text);
            // The unversioned Load passes its errors to the catch below, where they become
            // chatError.
            await Load();
        }
        catch (Exception ex)
        {
            chatError = ex.Message;
        }
        finally
        {
            sending = false;
        }
    }

    private void CloseFloatingPanels()
    {
        // Also closes the chat menu and any open reaction picker.
        attachmentOpen = false;
        composerEmojiOpen = false;
        pollComposerOpen = false;
        chatMenuOpen = false;
        reactionPickerMessageId = null;
    }

    private void ToggleAttachmentSheet()
    {
        // Opening one composer panel closes the other two; the chat menu is left as it is.
        attachmentOpen = !attachmentOpen;
        composerEmojiOpen = false;
        pollComposerOpen = false;
    }

    private async Task ToggleEmojiPanel()
    {
        composerEmojiOpen = !composerEmojiOpen;
        attachmentOpen = false;
        pollComposerOpen = false;
        if (composerEmojiOpen)
        {
            // Every open returns to the recent tab and loads the recent emojis again.
            emojiTab = EmojiTab.Recent;
            await LoadRecentEmojis();
        }
    }

    private void OpenPollComposer()
    {
        attachmentOpen = false;
        composerEmojiOpen = false;
        pollComposerOpen = true;
        pollQuestion = "";
        pollOptionsText = "";
        pollMultiple = false;
    }

    private void ClosePollComposer()
    {
        pollComposerOpen = false;
        pollQuestion = "";
        pollOptionsText = "";
        pollMultiple = false;
    }
}
