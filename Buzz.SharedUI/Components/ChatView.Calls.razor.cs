/*
 * Drives the call side of the chat view. Hub call signals are moved onto the component's render
 * context and dispatched by type: status types update notice, owner and presenter fields, while
 * offers and other negotiation messages mark the call active and go to the WebRTC service. Local
 * toggles for microphone, camera, recording, transcript and screen share flip a field, call the
 * WebRTC service and broadcast a status signal, which other participants' HandleCallSignal turns
 * into the same field changes. Invites either start a new meet group from a plain conversation or
 * add members to the current meet, then rebuild the participant list.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

public partial class ChatView : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IPairingQrCodeService Qr { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private IMediaViewer MediaViewer { get; set; } = null!;
    [Inject] private IWebRtcService WebRtc { get; set; } = null!;
    [Inject] private IMediaCaptureService MediaCapture { get; set; } = null!;
    /// <summary>
    /// Client.Auth identifies the local user; it filters out this client's own echoed signals and
    /// stamps every outgoing signal.
    /// </summary>
    [Inject] private BuzzClient Client { get; set; } = null!;

    private Task OnCallSignal(CallSignalEvent signal) =>
        // Hub events arrive off the render thread; the handling runs inside InvokeAsync.
        InvokeAsync(() => HandleCallSignal(signal));

    /// <summary>
    /// Each branch handles one signal type and returns. A type matched by none of the status
    /// branches, such as an offer or any other negotiation message, falls through to the WebRTC
    /// handling at the end.
    /// </summary>
    private async Task HandleCallSignal(CallSignalEvent signal)
    {
        // When no one is signed in, Auth?.UserId is null and the sender check never matches, so
        // only the conversation check filters.
        if (signal.ConversationId != ConversationId || signal.FromUserId == Client.Auth?.UserId)
        {
            return;
        }

        // In meet mode a hangup removes just that sender from the participant list and the call
        // keeps running. Outside meet mode it ends the call with sendSignal: false, so no hangup
        // is sent back.
        if (signal.Type.Equals("hangup", StringComparison.OrdinalIgnoreCase))
        {
            if (MeetMode)
            {
                var leavingName = MeetParticipantName(signal.FromUserId);
                meetParticipants = meetParticipants.Where(x => x.UserId != signal.FromUserId).ToList();
                callNotice = $"{leavingName} hat BuzzMeets verlassen.";
                StateHasChanged();
                return;
            }

            await EndCallCore(sendSignal: false, stayInMeet: false);
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("decline", StringComparison.OrdinalIgnoreCase))
        {
            // The decline payload carries the decliner's display name; a blank payload falls back
            // to a generic label.
            var declinedName = string.IsNullOrWhiteSpace(signal.Payload) ? "Ein Teilnehmer" : signal.Payload;
            callNotice = $"{declinedName} hat BuzzMeets abgelehnt.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("notice", StringComparison.OrdinalIgnoreCase))
        {
            callNotice = signal.Payload;
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("recording-started", StringComparison.OrdinalIgnoreCase))
        {
            // The sender becomes the recording owner; the payload is used only as the display name
            // in the notice.
            recordingOwnerUserId = signal.FromUserId;
            callNotice = $"{signal.Payload} hat die Aufnahme gestartet.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("recording-stopped", StringComparison.OrdinalIgnoreCase))
        {
            // The owner is cleared only when the stopper is the recorded owner, so a stop from
            // anyone else leaves the current owner's claim in place.
            if (recordingOwnerUserId == signal.FromUserId)
            {
                recordingOwnerUserId = null;
            }

            callNotice = $"{signal.Payload} hat die Aufnahme beendet.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("transcript-started", StringComparison.OrdinalIgnoreCase))
        {
            transcriptOwnerUserId = signal.FromUserId;
            callNotice = $"{signal.Payload} hat das Protokoll gestartet.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("transcript-stopped", StringComparison.OrdinalIgnoreCase))
        {
            if (transcriptOwnerUserId == signal.FromUserId)
            {
                transcriptOwnerUserId = null;
            }

            callNotice = $"{signal.Payload} hat das Protokoll beendet.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("screen-share-started", StringComparison.OrdinalIgnoreCase))
        {
            // screenShareAttachPending stays true until a stop signal or a local stop clears it.
            screenSharePresenterName = signal.Payload;
            screenShareAttachPending = true;
            callNotice = $"{signal.Payload} teilt den Bildschirm.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("screen-share-stopped", StringComparison.OrdinalIgnoreCase))
        {
            // The presenter is tracked by the display name in the payload, not by user id. The
            // name is cleared only on a match, but the attach flag and the hidden JS overlay are
            // reset on every stop.
            if (screenSharePresenterName == signal.Payload)
            {
                screenSharePresenterName = null;
            }

            screenShareAttachPending = false;
            await Js.InvokeAsync<object>("buzzRtc.hideScreenShare");
            callNotice = $"{signal.Payload} hat die Bildschirmfreigabe beendet.";
            StateHasChanged();
            return;
        }

        if (signal.Type.Equals("meet-reaction", StringComparison.OrdinalIgnoreCase))
        {
            // No render here; ShowMeetReaction renders itself when adding and removing the
            // reaction.
            ShowMeetReaction(signal.Payload);
            return;
        }

        if (signal.Type.Equals("hand", StringComparison.OrdinalIgnoreCase))
        {
            callNotice = signal.Payload;
            StateHasChanged();
            return;
        }

        // An offer is ignored unless a call is already running or it is the incoming call signal
        // accepted for this view; otherwise an unanswered offer would start a call silently.
        if (signal.Type.Equals("offer", StringComparison.OrdinalIgnoreCase) && !callActive && InitialCallSignal != signal)
        {
            return;
        }

        // Everything that reaches this point marks the call active and reapplies the current
        // speakerphone setting.
        callActive = true;
        await WebRtc.SetSpeakerphoneEnabledAsync(speakerphoneEnabled);
        if (MeetMode && signal.FromUserId != Client.Auth?.UserId)
        {
            // ??= keeps the first remote sender seen in meet mode. An offer below overwrites it
            // with the offer's sender.
            knownRemoteCallUserId ??= signal.FromUserId;
        }

        if (signal.Type.Equals("offer", StringComparison.OrdinalIgnoreCase))
        {
            // Video is detected from the SDP text: an offer with an "m=video" line sets videoCall,
            // and an audio-only offer with just "m=audio" clears it.
            videoCall = signal.Payload.Contains("m=video", StringComparison.OrdinalIgnoreCase);
            knownRemoteCallUserId = signal.FromUserId;
        }

        // ??= keeps the original start time when later offers renegotiate the same call.
        callStartedUtc ??= DateTimeOffset.UtcNow;
        // The participant list is loaded only for video calls that have no remote entry yet, so
        // later signals do not rebuild it or reset meetPage.
        if (videoCall && !meetParticipants.Any(x => !x.IsLocal))
        {
            await LoadMeetParticipantsAsync(signal.FromUserId);
            StateHasChanged();
        }
        await WebRtc.HandleSignalAsync(signal.Type, signal.Payload);
        if (signal.Type.Equals("offer", StringComparison.OrdinalIgnoreCase))
        {
            // After answering an offer, this client re-announces its own screen share, recording
            // and transcript so a late joiner learns about them.
            await ReplayMeetStateForLateJoiner();
        }
        StateHasChanged();
    }

    /// <summary>
    /// Handles an offer the user has accepted. Unlike HandleCallSignal, it always loads
    /// participants and renders once before handing the offer to WebRTC. Any other signal type is
    /// ignored.
    /// </summary>
    private async Task HandleAcceptedIncomingOffer(CallSignalEvent signal)
    {
        if (!signal.Type.Equals("offer", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        callActive = true;
        await WebRtc.SetSpeakerphoneEnabledAsync(speakerphoneEnabled);
        videoCall = signal.Payload.Contains("m=video", StringComparison.OrdinalIgnoreCase);
        knownRemoteCallUserId = signal.FromUserId;
        callStartedUtc ??= DateTimeOffset.UtcNow;
        await LoadMeetParticipantsAsync(knownRemoteCallUserId);

        StateHasChanged();
        await WebRtc.HandleSignalAsync(signal.Type, signal.Payload);
        await ReplayMeetStateForLateJoiner();
        StateHasChanged();
    }

    /// <summary>
    /// Only meet mode replays state, and only for what this client owns. The signals go to the
    /// whole conversation, so existing participants receive them again and simply set the same
    /// values and notice.
    /// </summary>
    private async Task ReplayMeetStateForLateJoiner()
    {
        if (!MeetMode)
        {
            return;
        }

        if (screenSharing)
        {
            // Screen share is replayed from the local screenSharing flag, not from
            // screenSharePresenterName, which may name a remote presenter.
            await SendCallStatus("screen-share-started", CurrentUserDisplayName);
        }

        if (recordingOwnerUserId == Client.Auth?.UserId)
        {
            await SendCallStatus("recording-started", CurrentUserDisplayName);
        }

        if (transcriptOwnerUserId == Client.Auth?.UserId)
        {
            await SendCallStatus("transcript-started", CurrentUserDisplayName);
        }
    }

    private async Task ToggleMicrophone()
    {
        microphoneEnabled = !microphoneEnabled;
        await WebRtc.SetMicrophoneEnabledAsync(microphoneEnabled);
    }

    /// <summary>
    /// The speakerphone flag is also reapplied each time a call signal or accepted offer is
    /// handled, so the choice persists across renegotiation.
    /// </summary>
    private async Task ToggleSpeakerphone()
    {
        speakerphoneEnabled = !speakerphoneEnabled;
        await WebRtc.SetSpeakerphoneEnabledAsync(speakerphoneEnabled);
    }

    private async Task UpgradeToVideo()
    {
        // videoCall is set and rendered before the upgrade is awaited, so the video layout appears
        // without waiting for the service.
        videoCall = true;
        StateHasChanged();
        await WebRtc.UpgradeToVideoAsync();
    }

    private async Task ToggleCamera()
    {
        cameraEnabled = !cameraEnabled;
        await WebRtc.SetCameraEnabledAsync(cameraEnabled);
    }

    /// <summary>
    /// Does nothing when not signed in or when another participant holds the recording. Starting
    /// claims ownership only after StartRecordingAsync completes, then broadcasts it.
    /// </summary>
    private async Task ToggleCallRecording()
    {
        if (Client.Auth is null || RecordingLockedByOther)
        {
            return;
        }

        if (!recordingCall)
        {
            await WebRtc.StartRecordingAsync();
            recordingCall = true;
            recordingOwnerUserId = Client.Auth.UserId;
            await SendCallStatus("recording-started", CurrentUserDisplayName);
            callNotice = $"{CurrentUserDisplayName} hat die Aufnahme gestartet.";
            return;
        }

        // StopRecordingAsync may return null. The release is broadcast and the notice set either
        // way, but a file and an explanatory system message are posted only when media exists,
        // followed by a reload.
        var media = await WebRtc.StopRecordingAsync();
        recordingCall = false;
        recordingOwnerUserId = null;
        await SendCallStatus("recording-stopped", CurrentUserDisplayName);
        callNotice = "Aufnahme wird im BuzzMeets-Chat bereitgestellt.";
        if (media is not null)
        {
            await Client.SendMediaAsync(ConversationId, media, MessageType.File);
            await Client.SendTextAsync(ConversationId, "BuzzMeets-Aufnahme: 7 Tage downloadbar, danach wird der Download entfernt. Der Chat bleibt erhalten.", type: MessageType.System);
            await Load();
        }
    }

    /// <summary>
    /// Mirrors ToggleCallRecording for the transcript, except that stopping always posts a system
    /// message. That message holds a fallback text when the transcript is null or whitespace.
    /// </summary>
    private async Task ToggleCallTranscript()
    {
        if (Client.Auth is null || TranscriptLockedByOther)
        {
            return;
        }

        if (!transcribingCall)
        {
            await WebRtc.StartTranscriptAsync();
            transcribingCall = true;
            transcriptOwnerUserId = Client.Auth.UserId;
            await SendCallStatus("transcript-started", CurrentUserDisplayName);
            callNotice = $"{CurrentUserDisplayName} hat das Protokoll gestartet.";
            return;
        }

        var transcript = await WebRtc.StopTranscriptAsync();
        transcribingCall = false;
        transcriptOwnerUserId = null;
        await SendCallStatus("transcript-stopped", CurrentUserDisplayName);
        callNotice = "Protokoll wurde im BuzzMeets-Chat abgelegt.";
        await Client.SendTextAsync(
            ConversationId,
            string.IsNullOrWhiteSpace(transcript)
                ? "BuzzMeets-Protokoll: keine Transkription verfügbar."
                : $"BuzzMeets-Protokoll (7 Tage downloadbar, Chat bleibt erhalten):\n{transcript}",
            type: MessageType.System);
        await Load();
    }

    /// <summary>
    /// On start, the presenter and pending attach flag are rendered before capture starts and
    /// before the signal goes out. On stop, capture ends first, then the local state and overlay
    /// are cleared and the stop is broadcast.
    /// </summary>
    private async Task ToggleScreenShare()
    {
        if (!screenSharing)
        {
            screenSharing = true;
            screenSharePresenterName = CurrentUserDisplayName;
            screenShareAttachPending = true;
            StateHasChanged();
            await WebRtc.StartScreenShareAsync();
            await SendCallStatus("screen-share-started", CurrentUserDisplayName);
            callNotice = $"{CurrentUserDisplayName} teilt den Bildschirm.";
            return;
        }

        await WebRtc.StopScreenShareAsync();
        screenSharing = false;
        screenSharePresenterName = null;
        screenShareAttachPending = false;
        await Js.InvokeAsync<object>("buzzRtc.hideScreenShare");
        await SendCallStatus("screen-share-stopped", CurrentUserDisplayName);
        callNotice = $"{CurrentUserDisplayName} hat die Bildschirmfreigabe beendet.";
    }

    private async Task SearchInviteContacts()
    {
        // At least two non-space characters are required, but the untrimmed text is what gets
        // searched. For example, " a " trims to "a", length 1, so results are cleared without a
        // query.
        inviteContacts = inviteSearch.Trim().Length >= 2
            ? await Client.SearchUsersAsync(inviteSearch)
            : [];
    }

    private void AddInviteContact(PublicProfileDto contact)
    {
        // A contact already selected, matched by UserId, is not added twice. The search box and
        // results are cleared either way.
        if (selectedInviteContacts.All(x => x.UserId != contact.UserId))
        {
            selectedInviteContacts.Add(contact);
        }

        inviteSearch = "";
        inviteContacts = [];
    }

    private void RemoveInviteContact(Guid userId)
    {
        selectedInviteContacts.RemoveAll(x => x.UserId == userId);
    }

    /// <summary>
    /// An empty selection does nothing. Contacts are de-duplicated again by UserId, keeping the
    /// first entry.
    /// </summary>
    private async Task InviteSelectedContactsToMeet()
    {
        if (selectedInviteContacts.Count == 0)
        {
            return;
        }

        var contacts = selectedInviteContacts
            .GroupBy(x => x.UserId)
            .Select(x => x.First())
            .ToList();

        // From a non-meet conversation, a new meet group is created with every current member
        // except the local user plus the selected contacts. Its title uses the local time as
        // dd.MM. HH:mm. The current call is ended with a signal before the new meet is opened, and
        // the selection is not cleared in this branch.
        if (!MeetMode)
        {
            var members = await Client.GetGroupMembersAsync(ConversationId);
            var memberIds = members.Where(x => x.UserId != Client.Auth?.UserId).Select(x => x.UserId);
            var meetId = await Client.CreateGroupConversationAsync($"BuzzMeets: {title} {DateTime.Now:dd.MM. HH:mm}", memberIds.Concat(contacts.Select(x => x.UserId)).Distinct().ToList(), kind: ConversationKind.BuzzMeet);
            await EndCallCore(sendSignal: true, stayInMeet: false);
            await OnOpenMeet.InvokeAsync(meetId);
            return;
        }

        // Inside a meet, the contacts are added to this group, the invite UI is reset,
        // participants are reloaded and a notice is broadcast.
        await Client.AddGroupMembersAsync(ConversationId, contacts.Select(x => x.UserId).Distinct().ToList());
        inviteOpen = false;
        inviteSearch = "";
        inviteContacts = [];
        selectedInviteContacts = [];
        await LoadMeetParticipantsAsync();
        await SendCallNotice($"{InviteeNames(contacts)} wurde zu BuzzMeets eingeladen.");
    }

    /// <summary>
    /// One contact yields its name; several are joined with ", ", so "A" and "B" become "A, B". An
    /// empty list yields an empty string.
    /// </summary>
    private static string InviteeNames(IReadOnlyList<PublicProfileDto> contacts)
    {
        return contacts.Count == 1
            ? contacts[0].DisplayName
            : string.Join(", ", contacts.Select(x => x.DisplayName));
    }

    /// <summary>
    /// Adds the contact to the selection and then invites the whole selection, so earlier picks are
    /// invited along with it.
    /// </summary>
    private async Task InviteToMeet(PublicProfileDto contact)
    {
        AddInviteContact(contact);
        await InviteSelectedContactsToMeet();
    }

    /// <summary>
    /// Single-contact variant of the invite flow; it never reads or clears selectedInviteContacts.
    /// </summary>
    private async Task InviteToMeetLegacy(PublicProfileDto contact)
    {
        if (!MeetMode)
        {
            var members = await Client.GetGroupMembersAsync(ConversationId);
            var memberIds = members.Where(x => x.UserId != Client.Auth?.UserId).Select(x => x.UserId);
            var meetId = await Client.CreateGroupConversationAsync($"BuzzMeets: {title} {DateTime.Now:dd.MM. HH:mm}", memberIds.Append(contact.UserId).Distinct().ToList(), kind: ConversationKind.BuzzMeet);
            await EndCallCore(sendSignal: true, stayInMeet: false);
            await OnOpenMeet.InvokeAsync(meetId);
            return;
        }

        await Client.AddGroupMembersAsync(ConversationId, [contact.UserId]);
        inviteOpen = false;
        inviteSearch = "";
        inviteContacts = [];
        await LoadMeetParticipantsAsync();
        await SendCallNotice($"{contact.DisplayName} wurde zu BuzzMeets eingeladen.");
    }

    /// <summary>
    /// Any failure is swallowed, leaving the previous guestLobby value on screen.
    /// </summary>
    private async Task LoadGuestLobby()
    {
        try
        {
            guestLobby = await Client.GetBuzzMeetsGuestsAsync(ConversationId);
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // Ohne verfügbare Liste soll weder der Chat noch der letzte sichtbare Zustand verschwinden.
        }
    }

    /// <summary>
    /// Approval errors propagate, but a failed lobby reload does not stop the notice from being
    /// sent.
    /// </summary>
    private async Task ApproveGuest(GuestBuzzMeetsKnockResponse guest)
    {
        await Client.ApproveBuzzMeetsGuestAsync(ConversationId, guest.GuestId);
        await LoadGuestLobby();
        await SendCallNotice($"{guest.DisplayName} wurde in BuzzMeets eingelassen.");
    }

    private async Task ToggleHandRaised()
    {
        handRaised = !handRaised;
        // The payload is a full sentence that receivers show unchanged as their notice. Auth!
        // assumes a signed-in user.
        await Client.SendCallSignalAsync(new CallSignalEvent(ConversationId, Client.Auth!.UserId, "hand", handRaised ? $"{CurrentUserDisplayName} meldet sich." : $"{CurrentUserDisplayName} nimmt die Meldung zurück."));
        callNotice = handRaised ? "Du meldest dich." : "Meldung zurückgenommen.";
    }

    private async Task SendMeetReaction(string reaction)
    {
        ShowMeetReaction(reaction);
        await Client.SendCallSignalAsync(new CallSignalEvent(ConversationId, Client.Auth!.UserId, "meet-reaction", reaction));
    }

    private Task SendThumbsUp() => SendMeetReaction("👍");
    private Task SendClap() => SendMeetReaction("👏");
    private Task SendHeart() => SendMeetReaction("❤️");
    private Task SendSmile() => SendMeetReaction("😊");

    /// <summary>
    /// async void lets callers continue at once. Each reaction gets its own Guid, so identical
    /// emojis are removed one by one after 2200 ms. The second render goes through InvokeAsync
    /// because the code after the delay runs later, outside the original call.
    /// </summary>
    private async void ShowMeetReaction(string reaction)
    {
        var item = new CallReaction(Guid.NewGuid(), reaction);
        callReactions.Add(item);
        StateHasChanged();
        await Task.Delay(2200);
        callReactions.Remove(item);
        await InvokeAsync(StateHasChanged);
    }

    private async Task SendCallNotice(string notice)
    {
        // The notice is set locally because this client's own broadcast is filtered out when it
        // comes back.
        callNotice = notice;
        await SendCallStatus("notice", notice);
    }

    /// <summary>
    /// Every outgoing status signal passes through here, so it needs a signed-in user.
    /// </summary>
    private Task SendCallStatus(string type, string payload)
    {
        return Client.SendCallSignalAsync(new CallSignalEvent(ConversationId, Client.Auth!.UserId, type, payload));
    }

    /// <summary>
    /// Builds the list with the local user first; when no one is signed in, that entry uses
    /// Guid.Empty. Remote members keep the order they are returned in, and only the first gets the
    /// remote video host id.
    /// </summary>
    private async Task LoadMeetParticipantsAsync(Guid? remoteUserId = null)
    {
        var localUserId = Client.Auth?.UserId ?? Guid.Empty;
        var participants = new List<MeetParticipant>
        {
            new(localUserId, CurrentUserDisplayName, true, "localVideoHost", await ProfileImageSource(Client.Profile?.ProfileImageId))
        };

        try
        {
            var remoteMembers = (await Client.GetGroupMembersAsync(ConversationId))
                .Where(x => x.UserId != localUserId)
                .ToList();
            for (var index = 0; index < remoteMembers.Count; index++)
            {
                var member = remoteMembers[index];
                participants.Add(new MeetParticipant(
                    member.UserId,
                    member.DisplayName,
                    IsLocal: false,
                    HostId: index == 0 ? "remoteVideoHost" : null,
                    await ProfileImageSource(member.ProfileImageId)));
            }
        }
        catch
        {
            // Gruppenmitglieder sind die Grundlage; Anrufer-SDP ist nur ein Fallback für alte Signale.
        }

        // The explicit argument wins over knownRemoteCallUserId. The caller is added only when it
        // is neither the local user nor already listed, and it takes the remote host id only if no
        // one holds it yet.
        var callerId = remoteUserId ?? knownRemoteCallUserId;
        if (callerId is not null && callerId != localUserId && !participants.Any(x => x.UserId == callerId))
        {
            var displayName = "Teilnehmer";
            Guid? callerProfileImageId = null;
            try
            {
                var profile = await Client.GetPublicProfileAsync(callerId.Value);
                displayName = profile?.DisplayName ?? displayName;
                callerProfileImageId = profile?.ProfileImageId;
            }
            catch
            {
                // Der Anzeigename ist optional; das Video der richtigen SDP-Teilnehmer-ID reicht für die Teilnehmerliste.
            }
            participants.Add(new MeetParticipant(callerId.Value, displayName, false, participants.Any(x => x.HostId == "remoteVideoHost") ? null : "remoteVideoHost", await ProfileImageSource(callerProfileImageId)));
        }

        // Ensures the first non-local entry holds the remote host id when none does. With no
        // remote entries, FindIndex returns -1 and nothing changes.
        if (!participants.Any(x => x.HostId == "remoteVideoHost"))
        {
            var firstRemoteIndex = participants.FindIndex(x => !x.IsLocal);
            if (firstRemoteIndex >= 0)
            {
                // The entries are records, so the entry is replaced by a copy that has HostId set.
                participants[firstRemoteIndex] = participants[firstRemoteIndex] with { HostId = "remoteVideoHost" };
            }
        }

        meetParticipants = participants;
        // Every rebuild returns the participant pager to the first page.
        meetPage = 0;
    }

    private async Task OnMessage(Guid id)
    {
        if (id != ConversationId)
        {
            return;
        }

        // During an active meet, a new message either requests a meet chat scroll, if that chat is
        // open, or raises the unread count. The conversation is reloaded and scrolled in every
        // case.
        await InvokeAsync(async () =>
        {
            if (MeetMode && callActive)
            {
                if (meetChatOpen)
                {
                    meetChatScrollToBottom = true;
                }
                else
                {
                    meetChatUnreadCount++;
                }
            }
            await Load();
            scrollToBottom = true;
            StateHasChanged();
        });
    }
    /// <summary>
    /// Detaches the client and WebRTC handlers so no events reach the disposed component, and stops
    /// both tickers.
    /// </summary>
    public void Dispose()
    {
        dropInterop?.Dispose();
        StopMeetTimeTicker();
        StopVoiceRecordingTicker();
        Client.MessageAvailable -= OnMessage;
        Client.CallSignalReceived -= OnCallSignal;
        WebRtc.LocalSignal -= OnLocalSignal;
        WebRtc.SpeakingHostChanged -= OnSpeakingHostChanged;
    }
}
