/*
 * Runs the app shell's lifecycle and navigation. On startup it subscribes to client, theme and
 * back-navigation events, loads the theme, client state, avatars, news and side events, and starts
 * a background loop that polls the pairing-approval count. Page changes work by setting the shared
 * `page` field together with selection fields such as selectedConversation,
 * selectedMeetConversation and createMenuOpen, which the rendering code reads. Call offers pass
 * from OnGlobalCallSignal into incomingCall, which AcceptIncomingCall or DeclineIncomingCall then
 * consume. Pairing and email-recovery handlers report progress through pairingMessage, and
 * NewsView builds the news page directly with a RenderTreeBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : IDisposable
{
    /// <summary>
    /// Reads a conversation id from a base-relative route of the form
    /// "guest-buzzmeets/&lt;guid&gt;", matching the prefix case-insensitively after trimming
    /// slashes. For example, "/guest-buzzmeets/&lt;guid&gt;/" trims to
    /// "guest-buzzmeets/&lt;guid&gt;" and the rest is parsed. A wrong prefix or any remainder that
    /// is not a single Guid, such as extra path segments, gives null.
    /// </summary>
    private Guid? GuestBuzzMeetsConversationId =>
        Nav.ToBaseRelativePath(Nav.Uri).Trim('/').StartsWith("guest-buzzmeets/", StringComparison.OrdinalIgnoreCase)
        && Guid.TryParse(Nav.ToBaseRelativePath(Nav.Uri).Trim('/')["guest-buzzmeets/".Length..], out var id) ? id : null;

    /// <summary>
    /// Uses the same prefix-and-parse pattern for "join-conversation/&lt;guid&gt;", giving null
    /// when the prefix is wrong or the remainder is not a Guid.
    /// </summary>
    private Guid? JoinConversationRouteId =>
        Nav.ToBaseRelativePath(Nav.Uri).Trim('/').StartsWith("join-conversation/", StringComparison.OrdinalIgnoreCase)
        && Guid.TryParse(Nav.ToBaseRelativePath(Nav.Uri).Trim('/')["join-conversation/".Length..], out var id) ? id : null;

    /// <summary>
    /// Uses the same prefix-and-parse pattern for "join-community/&lt;guid&gt;".
    /// </summary>
    private Guid? JoinCommunityRouteId =>
        Nav.ToBaseRelativePath(Nav.Uri).Trim('/').StartsWith("join-community/", StringComparison.OrdinalIgnoreCase)
        && Guid.TryParse(Nav.ToBaseRelativePath(Nav.Uri).Trim('/')["join-community/".Length..], out var id) ? id : null;

    protected override async Task OnInitializedAsync()
    {
        // Routes platform back requests to NavigateBackAsync, which returns false when it handled
        // nothing.
        BackNavigation.Handler = NavigateBackAsync;
        Theme.Changed += StateHasChanged;
        // The subscriptions are made before InitializeAppAsync, so changes and signals raised
        // during initialization already reach these handlers.
        Client.Changed += OnClientChanged;
        Client.MessageAvailable += OnMessageAvailable;
        Client.CallSignalReceived += OnGlobalCallSignal;
        await InitializeAppAsync();
    }

    private void OnClientChanged()
    {
        // Collects avatar media ids from both communities and conversations, nulls included, and
        // passes them unfiltered to LoadCommunityAvatarsAsync.
        List<Guid?> imageIds = [.. Client.Communities.Select(community => community.AvatarMediaId), .. Client.Conversations.Select(conversation => conversation.AvatarMediaId)];
        // Both calls are fire-and-forget so the event returns at once. The re-render goes through
        // InvokeAsync because the event can be raised outside the renderer's context.
        _ = LoadCommunityAvatarsAsync(imageIds);
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task InitializeAppAsync()
    {
        // Clearing any earlier error here means a repeated initialization starts from a clean
        // state.
        initializing = true;
        initializationError = null;
        try
        {
            await Theme.LoadAsync();
            await Client.InitializeAsync();
            // The post-login steps run only when InitializeAsync leaves an auth session. Without
            // one, only the theme and client initialization have happened.
            if (Client.Auth is not null)
            {
                // Runs first so a call accepted from a notification is answered before avatars and
                // news are loaded.
                await ResumeNotificationCallAsync();
                List<Guid?> imageIds = [.. Client.Communities.Select(community => community.AvatarMediaId), .. Client.Conversations.Select(conversation => conversation.AvatarMediaId)];
                await LoadCommunityAvatarsAsync(imageIds);
                await Client.SyncBuzzNewsAsync(true);
                await RefreshSideEvents();
                StartPairingBadgePolling();
            }
        }
        catch (OperationCanceledException)
        {
            initializationError = "Die Verbindung zum Buzz-Server hat zu lange gedauert. Bitte Netzwerk und Serververbindung prüfen.";
        }
        catch (Exception)
        {
            initializationError = "Die Verbindung zum Buzz-Server konnte nicht hergestellt werden. Bitte erneut versuchen.";
        }
        finally
        {
            initializing = false;
        }
    }

    private void StartPairingBadgePolling()
    {
        // This guard allows only one polling loop, because the token source is created once here
        // and never replaced.
        if (pairingBadgePolling is not null)
        {
            return;
        }
        pairingBadgePolling = new CancellationTokenSource();
        _ = PollPairingBadgeAsync(pairingBadgePolling.Token);
    }

    private async Task PollPairingBadgeAsync(CancellationToken cancellationToken)
    {
        // Refreshes the count every 8 seconds. Cancellation lands in the empty catch and the loop
        // condition then ends the loop. Any other failure waits 20 seconds before the next
        // attempt, still honoring the token.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Client.RefreshPendingPairingApprovalCountAsync();
                await Task.Delay(TimeSpan.FromSeconds(8), cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(20), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    private async Task CheckPairingApproval()
    {
        try
        {
            // A true result from CompletePairingAsync gives the success text, false asks the user
            // to confirm on an existing device, and an exception gives the retry text.
            pairingMessage = await Client.CompletePairingAsync()
                ? "Gerät freigegeben. Buzz wird gestartet." : "Noch nicht freigegeben. Bitte bestätige den QR-Code auf einem vorhandenen Gerät.";
        }
        catch
        {
            pairingMessage = "Der Freigabestatus konnte nicht geprüft werden. Bitte erneut versuchen.";
        }
    }

    private async Task CopyPairingPayload()
    {
        if (Client.PairingPayload is null) return;
        // Passes the payload to the JS helper as a JSON string. The confirmation text is set only
        // after that call returns, so a JS failure leaves pairingMessage unchanged.
        await Js.InvokeAsync<object?>("buzzClipboard.copy", JsonSerializer.Serialize(Client.PairingPayload));
        pairingMessage = "Freigabe-Payload wurde in die Zwischenablage kopiert.";
    }

    private async Task RequestEmailRecovery()
    {
        // recoveryBusy drops repeated clicks while a request is running and is reset in finally
        // even when the request fails.
        if (recoveryBusy) return;
        recoveryBusy = true;
        pairingMessage = "Freigabecode wird per E-Mail angefordert …";
        try
        {
            // recoveryEmail is assumed to be non-null at this point and is trimmed before sending.
            await Client.RequestDeviceRecoveryAsync(recoveryEmail!.Trim());
            recoveryCodeRequested = true;
            pairingMessage = "Der Freigabecode wurde an die verifizierte E-Mail-Adresse gesendet.";
        }
        catch (Exception exception)
        {
            pairingMessage = "Der Code konnte nicht angefordert werden: " + PairingError(exception);
        }
        finally { recoveryBusy = false; }
    }

    private async Task ConfirmEmailRecovery()
    {
        // Also rejects an empty or whitespace code before any server call is made.
        if (recoveryBusy || string.IsNullOrWhiteSpace(recoveryCode)) return;
        recoveryBusy = true;
        pairingMessage = "Freigabecode wird überprüft …";
        try
        {
            await Client.ConfirmDeviceRecoveryAsync(recoveryEmail!.Trim(), recoveryCode!.Trim());
            // On success the recovery form and message are cleared. On failure they stay, so the
            // user can correct them and retry.
            recoveryCode = string.Empty;
            recoveryEmail = string.Empty;
            recoveryCodeRequested = false;
            pairingMessage = string.Empty;
        }
        catch (Exception exception)
        {
            pairingMessage = "Die Freigabe wurde nicht abgeschlossen: " + PairingError(exception);
        }
        finally { recoveryBusy = false; }
    }

    /// <summary>
    /// Trims whitespace and then surrounding quotes, and falls back to a generic text when nothing
    /// is left. Messages longer than 240 characters are cut, so a 300-character message becomes its
    /// first 240 characters plus "…".
    /// </summary>
    private static string PairingError(Exception exception)
    {
        var message = exception.Message.Trim().Trim('"');
        return string.IsNullOrWhiteSpace(message)
            ? "Unbekannter Fehler. Bitte erneut versuchen."
            : message.Length > 240 ? message[..240] + "…" : message;
    }

    /// <summary>
    /// Closes the create menu, drops any accepted call and clears the unread highlight. The page
    /// switches only after mark-read completes, so if that call throws the page stays where it was.
    /// </summary>
    private async Task OpenChat(Guid id)
    {
        createMenuOpen = false;
        acceptedIncomingCall = null;
        selectedConversation = id;
        highlightedConversationIds.Remove(id);
        await Client.MarkConversationReadAsync(id);
        page = Page.Chat;
    }

    private async Task AddCommunityMemberAsContact(Guid userId)
    {
        // Refreshes after creating the conversation so the client lists contain it before OpenChat
        // selects it.
        var id = await Client.CreateConversationAsync(userId);
        await Client.RefreshAsync();
        await OpenChat(id);
    }

    private async Task OpenMeet(Guid id)
    {
        createMenuOpen = false;
        acceptedIncomingCall = null;
        // Marks the room as started by the user. IsActiveMeetOffer uses this flag to let incoming
        // offers go to the room.
        autoStartMeetRoom = true;
        // May create a new meet group. The highlight removed below is the source id's, not the new
        // group's.
        selectedMeetConversation = await EnsureBuzzMeetsConversation(id);
        highlightedConversationIds.Remove(id);
        page = Page.MeetRoom;
    }

    private Task OpenMeetChat(Guid id)
    {
        createMenuOpen = false;
        acceptedIncomingCall = null;
        meetParticipantsOpen = false;
        selectedMeetConversation = id;
        highlightedConversationIds.Remove(id);
        page = Page.MeetChat;
        return Task.CompletedTask;
    }

    private Task OpenMeetParticipants(Guid id)
    {
        createMenuOpen = false;
        acceptedIncomingCall = null;
        meetParticipantsOpen = true;
        // The counter changes on every request, so a repeated request is still distinguishable
        // even when meetParticipantsOpen is already true.
        meetParticipantsOpenRequestId++;
        selectedMeetConversation = id;
        highlightedConversationIds.Remove(id);
        page = Page.MeetChat;
        return Task.CompletedTask;
    }

    private Task CloseMeetWorkspace()
    {
        meetParticipantsOpen = false;
        page = Page.Meet;
        return Task.CompletedTask;
    }

    private void ToggleCreateMenu() => createMenuOpen = !createMenuOpen;

    private void OpenCreateChat()
    {
        createMenuOpen = false;
        page = Page.NewChat;
    }

    private void OpenCreateGroup()
    {
        createMenuOpen = false;
        page = Page.NewGroup;
    }

    private void OpenCreateCommunity()
    {
        createMenuOpen = false;
        page = Page.NewCommunity;
    }

    private void OpenCommunities()
    {
        createMenuOpen = false;
        // Closes any open community first so the overview, not a single community, is shown.
        CloseCommunity();
        page = Page.Communities;
    }
    private void OpenCreateEvent()
    {
        createMenuOpen = false;
        eventCommunityId = null;
        selectedEventId = null;
        // Clears the community and event selection and bumps the request counter so the events
        // page sees a fresh create request each time.
        eventCreateRequestId++;
        page = Page.Events;
    }

    private void OpenCreateMeet()
    {
        createMenuOpen = false;
        meetCreateRequestId++;
        page = Page.Meet;
    }

    private async Task OpenDownloads()
    {
        createMenuOpen = false;
        // The explicit object array becomes the argument list, so JS receives one argument: an
        // array holding the download URL.
        await Js.InvokeAsync<object?>("buzzNavigation.open", new object?[] { new[] { Client.DownloadPageUrl } });
    }


    private async Task<Guid> EnsureBuzzMeetsConversation(Guid sourceConversationId)
    {
        // Reuses the source when it is already a meet conversation, judged by its title. Otherwise
        // it fetches the members, drops the current user, removes duplicates and creates a
        // BuzzMeet group whose title adds a day.month hour:minute local timestamp. An unknown
        // source still has its members fetched, and the title falls back to "BuzzMeets".
        var source = Client.Conversations.FirstOrDefault(x => x.Id == sourceConversationId);
        if (source is not null && IsBuzzMeetsTitle(source.Title))
        {
            return sourceConversationId;
        }

        var members = await Client.GetGroupMembersAsync(sourceConversationId);
        var ids = members.Where(x => x.UserId != Client.Auth?.UserId).Select(x => x.UserId).Distinct().ToList();
        var sourceTitle = source?.Title ?? "BuzzMeets";
        var title = $"BuzzMeets: {sourceTitle} {DateTime.Now:dd.MM. HH:mm}";
        return await Client.CreateGroupConversationAsync(title, ids, "Sofort gestartetes BuzzMeet", kind: ConversationKind.BuzzMeet);
    }

    /// <summary>
    /// Case-insensitive prefix test. In this code, meet conversations are recognized by title
    /// rather than by ConversationKind.
    /// </summary>
    private static bool IsBuzzMeetsTitle(string title) => title.StartsWith("BuzzMeets", StringComparison.OrdinalIgnoreCase);

    private async Task OnMessageAvailable(Guid conversationId)
    {
        // A message counts as seen when its conversation is open in the chat page, or in the meet
        // room or meet chat. Only then is it marked read; otherwise it is highlighted.
        var openConversation = page == Page.Chat && selectedConversation == conversationId;
        var openMeetConversation = page is Page.MeetRoom or Page.MeetChat && selectedMeetConversation == conversationId;
        if (!openConversation && !openMeetConversation)
        {
            highlightedConversationIds.Add(conversationId);
        }
        else
        {
            highlightedConversationIds.Remove(conversationId);
            await Client.MarkConversationReadAsync(conversationId);
        }
        await InvokeAsync(StateHasChanged);
    }

    private async Task OnGlobalCallSignal(CallSignalEvent signal)
    {
        // Ignores the user's own signals. A hangup clears the prompt and ringing only when it
        // belongs to the conversation currently ringing.
        if (signal.FromUserId == Client.Auth?.UserId) return;
        if (signal.Type.Equals("hangup", StringComparison.OrdinalIgnoreCase))
        {
            if (incomingCall?.Signal.ConversationId == signal.ConversationId)
            {
                incomingCall = null;
                await StopRing();
                await InvokeAsync(StateHasChanged);
            }
            return;
        }
        // Only offers continue, and only while no prompt is shown, so a second offer during
        // ringing is dropped.
        if (!signal.Type.Equals("offer", StringComparison.OrdinalIgnoreCase) || incomingCall is not null) return;
        // Offers for the meet room already open, and new offers of the call running in the open chat
        // (video switched on, a shared screen), are left to that view instead of showing a ringing
        // prompt.
        if (IsActiveMeetOffer(signal) || page is Page.Chat or Page.CommunityChat && selectedConversation == signal.ConversationId && await Js.InvokeAsync<bool>("buzzRtc.inCall")) return;
        // A conversation missing from the client list gets the title "Buzz".
        var title = Client.Conversations.FirstOrDefault(x => x.Id == signal.ConversationId)?.Title ?? "Buzz";
        // Detects video by looking for an "m=video" media line in the SDP payload. A meet title
        // takes precedence over video when choosing the kind label.
        var video = signal.Payload.Contains("m=video", StringComparison.OrdinalIgnoreCase);
        var isMeet = IsBuzzMeetsTitle(title);
        incomingCall = new IncomingCall(signal, title, isMeet ? "BuzzMeets" : video ? "Videoanruf" : "Sprachanruf", CallerName(signal));
        // If the user already accepted this conversation from a notification, the offer is
        // accepted without ringing. The marker is cleared so it applies only once.
        if (notificationAcceptedConversation == signal.ConversationId)
        {
            notificationAcceptedConversation = null;
            await AcceptIncomingCall();
            await InvokeAsync(StateHasChanged);
            return;
        }
        await Js.InvokeAsync<object?>("buzzAudio.ringStart");
        await InvokeAsync(StateHasChanged);
    }

    private async Task ResumeNotificationCallAsync()
    {
        // All three pending keys are removed before the checks, so a stored action is consumed
        // even when it is invalid. The video key is removed without being read.
        var action = await Store.GetAsync("buzz_pending_call_action");
        var conversationText = await Store.GetAsync("buzz_pending_call_conversation");
        await Store.RemoveAsync("buzz_pending_call_action");
        await Store.RemoveAsync("buzz_pending_call_conversation");
        await Store.RemoveAsync("buzz_pending_call_video");

        if (!string.Equals(action, "accept", StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParse(conversationText, out var conversationId)
            || Client.Auth is null)
        {
            return;
        }

        notificationAcceptedConversation = conversationId;
        // Sends "accept" with an empty payload and remembers the conversation, so the next offer
        // for it is auto-accepted in OnGlobalCallSignal.
        await Client.SendCallSignalAsync(new CallSignalEvent(conversationId, Client.Auth.UserId, "accept", string.Empty));
    }

    /// <summary>
    /// Leaves an offer to the meet room when the room shows this conversation and was either
    /// started by the user or joined through an accepted call.
    /// </summary>
    private bool IsActiveMeetOffer(CallSignalEvent signal) =>
        signal.Type.Equals("offer", StringComparison.OrdinalIgnoreCase)
        && page == Page.MeetRoom
        && selectedMeetConversation == signal.ConversationId
        && (autoStartMeetRoom || acceptedIncomingCall is not null);

    private async Task AcceptIncomingCall()
    {
        // Moves the prompt into acceptedIncomingCall and stops ringing. Meet titles open the room
        // with autoStartMeetRoom false, marking it as joined; anything else opens the chat.
        if (incomingCall is null) return;
        var signal = incomingCall.Signal;
        acceptedIncomingCall = signal;
        incomingCall = null;
        await StopRing();
        var conversation = Client.Conversations.FirstOrDefault(x => x.Id == signal.ConversationId);
        if (conversation is not null && IsBuzzMeetsTitle(conversation.Title))
        {
            autoStartMeetRoom = false;
            selectedMeetConversation = signal.ConversationId;
            page = Page.MeetRoom;
        }
        else
        {
            selectedConversation = signal.ConversationId;
            page = Page.Chat;
        }
    }

    private async Task DeclineIncomingCall()
    {
        if (incomingCall is null || Client.Auth is null) return;
        var call = incomingCall;
        var signal = call.Signal;
        incomingCall = null;
        await StopRing();
        // Meet invitations are answered with "decline" carrying the display name. Direct calls get
        // "hangup" with an empty payload.
        await Client.SendCallSignalAsync(new CallSignalEvent(
            signal.ConversationId,
            Client.Auth.UserId,
            call.Kind == "BuzzMeets" ? "decline" : "hangup",
            call.Kind == "BuzzMeets" ? Client.Auth.DisplayName : ""));
        var now = DateTimeOffset.UtcNow;
        // Logs the declined call as a system message whose history payload has identical start and
        // end times and a zero value. Its first flag is true for video calls and meets.
        var data = new CallHistoryPayload(call.Kind is "Videoanruf" or "BuzzMeets", now, now, 0, signal.FromUserId, call.Kind == "BuzzMeets", true);
        await Client.SendTextAsync(signal.ConversationId, JsonSerializer.Serialize(data), type: MessageType.System);
    }

    private async Task StopRing()
    {
        // Every exception from the JS call is swallowed, so a failed ring stop cannot interrupt
        // accepting or declining.
        try { await Js.InvokeAsync<object?>("buzzAudio.ringStop"); } catch { }
    }

    private string CallerName(CallSignalEvent signal) =>
        signal.FromUserId == Client.Auth?.UserId
            ? Client.Auth.DisplayName
            : Client.Conversations.FirstOrDefault(x => x.Id == signal.ConversationId)?.Title ?? "Buzz";
    private Task BackToChats()
    {
        acceptedIncomingCall = null;
        // Guid.Empty means no chat is selected, so back goes to the chat list instead.
        page = selectedConversation == Guid.Empty ? Page.Chats : Page.Chat;
        return Task.CompletedTask;
    }

    private Task BackToCommunity()
    {
        page = Page.Communities;
        return Task.CompletedTask;
    }

    private async Task<bool> NavigateBackAsync()
    {
        switch (page)
        {
            // The communities page is handled only while a community is open, and closing it stays
            // on the overview. With no community open, the default branch applies.
            case Page.Communities when activeCommunity is not null:
                CloseCommunity();
                break;
            case Page.Chat:
                page = Page.Chats;
                break;
            case Page.CommunityChat:
                page = Page.Communities;
                break;
            case Page.Contacts or Page.NewChat or Page.NewGroup or Page.NewCommunity or Page.Events
                or Page.Meet or Page.MeetChat or Page.MeetRoom or Page.Security or Page.Profile or Page.Theme or Page.News or Page.MobileSettings:
                page = Page.Chats;
                break;
            // Any other page, including the chat list itself, reports that nothing was handled.
            default:
                return false;
        }

        // Re-renders through InvokeAsync because the back handler can be called from outside the
        // renderer.
        await InvokeAsync(StateHasChanged);
        return true;
    }

    private async Task OpenNews()
    {
        // Switches the page before syncing so the news view appears before the sync finishes.
        page = Page.News;
        await Client.SyncBuzzNewsAsync();
    }
    private async Task OpenNewsItem(BuzzNewsDto item)
    {
        // Resets the detail and error and sets loading, then renders once before fetching so the
        // loading text is visible.
        selectedNews = item;
        selectedNewsDetail = null;
        newsError = null;
        loadingNewsDetail = true;
        page = Page.News;
        await InvokeAsync(StateHasChanged);
        try
        {
            selectedNewsDetail = await Client.GetBuzzNewsDetailAsync(item.Id);
            // A missing detail shows the unavailable text and is not marked read. Read marking
            // happens only after a successful load.
            if (selectedNewsDetail is null)
            {
                newsError = "Diese Mitteilung ist nicht mehr verfügbar.";
                return;
            }
            await Client.MarkBuzzNewsReadAsync(item);
        }
        catch
        {
            newsError = "Mitteilung konnte nicht geladen werden.";
        }
        finally
        {
            loadingNewsDetail = false;
        }
    }

    private async Task AcknowledgeSelectedNews()
    {
        if (selectedNews is null) return;
        await Client.AcknowledgeBuzzNewsAsync(selectedNews);
    }

    /// <summary>
    /// Prefers the first item Client.IsUnacknowledged reports. Otherwise it takes the first item
    /// whose "{Id:N}:{ContentVersion}" key, a 32-hex-digit id without hyphens plus the version, is
    /// not in AcknowledgedNewsKeys. It is null when every item is covered.
    /// </summary>
    private BuzzNewsDto? CurrentNewsAlert =>
        Client.News.FirstOrDefault(Client.IsUnacknowledged)
        ?? Client.News.FirstOrDefault(x => !Client.AcknowledgedNewsKeys.Contains($"{x.Id:N}:{x.ContentVersion}"));

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff matches frames between
    /// renders. The loop reuses 8 to 16 for every item, which is allowed inside a loop.
    /// </summary>
    private RenderFragment NewsView() => (RenderTreeBuilder builder) =>
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "content news-page");
        builder.AddMarkupContent(2, "<div class=\"page-head community-overview-head\"><span>Buzz</span>\n            <h1>Mitteilungen</h1>\n            <p>Aktuelle Betreiberhinweise und sicherheitsrelevante Informationen.</p></div>");
        if (Client.News.Count == 0)
        {
            builder.AddMarkupContent(3, "<section class=\"settings-card news-empty\"><strong>Keine aktuellen Mitteilungen</strong>\n                <p>Neue Buzz-Mitteilungen erscheinen hier nach der Synchronisierung.</p></section>");
        }
        else
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "news-layout");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "news-list");
            foreach (var item in Client.News)
            {
                // Marks the selected item active and flags items still needing acknowledgement.
                var activeClass = selectedNews?.Id == item.Id ? "active" : "";
                var acknowledgementClass = Client.IsUnacknowledged(item) ? "requires-ack" : "";
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "class", $"news-list-item {activeClass} {acknowledgementClass}");
                // Each iteration's lambda captures its own foreach variable, so every button opens
                // its own item.
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenNewsItem(item)));
                builder.OpenElement(11, "span");
                builder.AddContent(12, NewsPriorityLabel(item.Priority));
                builder.CloseElement();
                builder.OpenElement(13, "strong");
                builder.AddContent(14, item.Title);
                builder.CloseElement();
                builder.OpenElement(15, "small");
                builder.AddContent(16, item.Summary);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(17, "article");
            builder.AddAttribute(18, "class", "settings-card news-detail");
            // The detail pane shows, in priority order, the loading text, then the error, then the
            // loaded detail, then the selection prompt.
            if (loadingNewsDetail)
            {
                builder.AddMarkupContent(19, "<p>Mitteilung wird geladen...</p>");
            }
            else if (newsError is not null)
            {
                builder.OpenElement(20, "p");
                builder.AddAttribute(21, "class", "error");
                builder.AddContent(22, newsError);
                builder.CloseElement();
            }
            else if (selectedNewsDetail is { } news)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "news-priority");
                builder.AddContent(25, NewsPriorityLabel(news.Priority));
                builder.CloseElement();
                builder.OpenElement(26, "h2");
                builder.AddContent(27, news.Title);
                builder.CloseElement();
                builder.OpenElement(28, "p");
                builder.AddAttribute(29, "class", "news-summary");
                builder.AddContent(30, news.Summary);
                builder.CloseElement();
                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "news-content");
                // AddContent renders the news content as encoded text, not as markup.
                builder.AddContent(33, news.Content);
                builder.CloseElement();
                // The acknowledge button appears only when the detail requires acknowledgement and
                // the selected item is still unacknowledged. Otherwise required items show the
                // confirmed text.
                if (selectedNews is not null && news.RequiresAcknowledgement && Client.IsUnacknowledged(selectedNews))
                {
                    builder.OpenElement(34, "button");
                    builder.AddAttribute(35, "class", "primary");
                    builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcknowledgeSelectedNews));
                    builder.AddContent(37, "Bestätigen");
                    builder.CloseElement();
                }
                else if (news.RequiresAcknowledgement)
                {
                    builder.AddMarkupContent(38, "<p class=\"news-acknowledged\">Bestätigt.</p>");
                }
            }
            else
            {
                builder.AddMarkupContent(39, "<p>Wähle eine Mitteilung aus.</p>");
            }
            // Closes the article, then the layout div, and finally the outer section.
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
    };
}
