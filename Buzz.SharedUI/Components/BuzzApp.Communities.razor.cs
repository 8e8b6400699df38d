/*
 * Handles the community screens of the app: creating a community with chosen members and an
 * avatar, editing its settings, adding rooms to it, and showing invite links with QR codes. Avatar
 * images go from MediaCapture through CropProfileImage (a JavaScript editor) to
 * Client.UploadMediaAsync, and LoadCommunityAvatar then downloads the stored media again and hands
 * a data URI to a callback that stores it in a field. Both ShowCommunityInvite overloads and
 * CreateCommunity set the invite fields together, and InviteShareCard and the copy handlers read
 * them. Chosen members are held as an id set plus a name dictionary, and the two are always
 * changed together.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Buzz.SharedUI.Components;

public partial class BuzzApp : ComponentBase, IDisposable
{
    private bool autoStartMeetRoom = true;
    private bool initializing = true;
    private IReadOnlyList<EventDto> sideEvents = [];
    private readonly HashSet<Guid> highlightedConversationIds = [];
    private string activeCommunityInviteTitle = "";
    private string activeCommunityInviteLink = "";
    private string activeCommunityQrSvg = "";
    private string communityInviteMessage = "";
    private string newCommunityTitle = "";
    private CommunityVisibility newCommunityVisibility = CommunityVisibility.Private;
    private string communityContactSearch = "";
    private List<PublicProfileDto> communityContactResults = [];
    /// <summary>
    /// Ids chosen for a new community. The dictionary below keeps their display names, so they
    /// remain available after a new search replaces communityContactResults.
    /// </summary>
    private HashSet<Guid> selectedCommunityMembers = [];
    private Dictionary<Guid, string> selectedCommunityMemberNames = [];
    private string communityEditName = "";
    /// <summary>
    /// Cache from media id to data URI for avatars in search results. Only successful loads are
    /// stored, so an id that failed is tried again on the next search.
    /// </summary>
    private readonly Dictionary<Guid, string> communityAvatarSources = new();
    private string communityEditMessage = "";
    private string newCommunityRoomTitle = "";
    private ConversationKind newCommunityRoomKind = ConversationKind.CommunityChannel;
    private HashSet<Guid> selectedCommunityRoomMembers = [];
    private Dictionary<Guid, string> selectedCommunityRoomMemberNames = [];
    private string communityMessage = "";
    private string pairingMessage = "";
    private string recoveryEmail = "";
    private string recoveryCode = "";
    [Inject] private ILocalStore Store { get; set; } = default!;
    [Inject] private AppBackNavigation BackNavigation { get; set; } = default!;
    [Inject] private IMediaCaptureService MediaCapture { get; set; } = default!;
    [Inject] private IPairingQrCodeService Qr { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private BuzzClient Client { get; set; } = default!;
    [Inject] private ThemeService Theme { get; set; } = default!;
    // Created with the app, so that it records this device's actions and answers the syncs of the
    // account's other devices from the start of the session.
    [Inject] private ISyncCoordinator SyncCoordinator { get; set; } = default!;

    private sealed record IncomingCall(CallSignalEvent Signal, string Title, string Kind, string CallerName);

    /// <summary>
    /// Builds the share card directly with the render tree builder. Each sequence number is a fixed
    /// constant tied to its position, which Blazor's diffing relies on. The optional message keeps
    /// its own numbers (29, 30), so whether it appears does not shift the others.
    /// </summary>
    private RenderFragment InviteShareCard(string title, string link, string qrSvg, string message) => builder =>
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "settings-card invite-share-card");
        builder.OpenElement(2, "div");
        builder.OpenElement(3, "h2");
        builder.AddContent(4, title);
        builder.CloseElement();
        builder.AddMarkupContent(5, "\n");
        builder.AddMarkupContent(6, "<p>Einladungslink und QR-Code zum Beitreten.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "copy-row");
        builder.OpenElement(10, "input");
        builder.AddAttribute(11, "readonly");
        builder.AddAttribute(12, "value", link);
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "secondary");
        // The lambda captures the link parameter, so the button copies the link this card was
        // rendered with.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyInviteText(link, true)));
        builder.AddContent(17, "Link kopieren");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "qr-share");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "buzzmeets-qr");
        // The cast to MarkupString inserts the SVG text as raw markup instead of escaping it, so
        // the QR code renders as an image.
        builder.AddContent(23, (MarkupString)qrSvg);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "secondary");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyCommunityQrCode));
        builder.AddContent(28, "QR-Code kopieren");
        builder.CloseElement();
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.OpenElement(29, "small");
            builder.AddContent(30, message);
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Trims before taking the first character, so "  buzz" gives "B" rather than a space. A null
    /// or blank title gives "#".
    /// </summary>
    private static string CommunityInitial(string title) => string.IsNullOrWhiteSpace(title) ? "#" : title.Trim()[..1].ToUpperInvariant();

    private async Task SearchCommunityContacts()
    {
        // Fewer than two non-space characters clears the results without a server call. For
        // example, " a " trims to length 1 and gives an empty list. The untrimmed text is what
        // gets sent.
        communityContactResults = communityContactSearch.Trim().Length < 2
            ? []
            : await Client.SearchUsersAsync(communityContactSearch);
        await LoadCommunityAvatarsAsync(communityContactResults.Select(x => x.ProfileImageId));
    }

    /// <summary>
    /// Uses the indexer rather than Add on the name dictionary, so selecting an already selected
    /// contact again just overwrites the name instead of throwing.
    /// </summary>
    private void ToggleCommunityMember(PublicProfileDto contact, bool enabled)
    {
        if (enabled)
        {
            selectedCommunityMembers.Add(contact.UserId);
            selectedCommunityMemberNames[contact.UserId] = contact.DisplayName;
        }
        else
        {
            RemoveCommunityMember(contact.UserId);
        }
    }

    private void RemoveCommunityMember(Guid userId)
    {
        selectedCommunityMembers.Remove(userId);
        selectedCommunityMemberNames.Remove(userId);
    }

    /// <summary>
    /// Each pick or capture handler runs the photo through the crop editor first. A cancelled
    /// picker or a cancelled editor yields null, and the Set method then does nothing.
    /// </summary>
    private async Task PickNewCommunityAvatar()
    {
        var media = await CropProfileImage(await MediaCapture.PickPhotoAsync());
        await SetNewCommunityAvatar(media);
    }

    private async Task CaptureNewCommunityAvatar()
    {
        var media = await CropProfileImage(await MediaCapture.CapturePhotoAsync());
        await SetNewCommunityAvatar(media);
    }

    private async Task PickCommunityAvatar()
    {
        var media = await CropProfileImage(await MediaCapture.PickPhotoAsync());
        await SetCommunityAvatar(media);
    }

    private async Task CaptureCommunityAvatar()
    {
        var media = await CropProfileImage(await MediaCapture.CapturePhotoAsync());
        await SetCommunityAvatar(media);
    }

    private async Task PickNewCommunityRoomAvatar()
    {
        var media = await CropProfileImage(await MediaCapture.PickPhotoAsync());
        await SetNewCommunityRoomAvatar(media);
    }

    private async Task CaptureNewCommunityRoomAvatar()
    {
        var media = await CropProfileImage(await MediaCapture.CapturePhotoAsync());
        await SetNewCommunityRoomAvatar(media);
    }

    /// <summary>
    /// Uploads first, then loads the preview by downloading the uploaded id. The preview therefore
    /// reflects what the server stored.
    /// </summary>
    private async Task SetNewCommunityAvatar(CapturedMedia? media)
    {
        if (media is null)
        {
            return;
        }

        newCommunityAvatarMediaId = await Client.UploadMediaAsync(media);
        await LoadCommunityAvatar(newCommunityAvatarMediaId, source => newCommunityAvatarSource = source);
    }

    private async Task SetCommunityAvatar(CapturedMedia? media)
    {
        if (media is null)
        {
            return;
        }

        // Clears the previous save or error message, so it does not stay next to an avatar that
        // has not been saved yet.
        communityEditMessage = "";
        communityEditAvatarMediaId = await Client.UploadMediaAsync(media);
        await LoadCommunityAvatar(communityEditAvatarMediaId, source => communityEditAvatarSource = source);
    }

    private async Task SetNewCommunityRoomAvatar(CapturedMedia? media)
    {
        if (media is null)
        {
            return;
        }

        newCommunityRoomAvatarMediaId = await Client.UploadMediaAsync(media);
        await LoadCommunityAvatar(newCommunityRoomAvatarMediaId, source => newCommunityRoomAvatarSource = source);
    }

    private async Task CreateCommunity()
    {
        // A blank title returns without a message.
        if (string.IsNullOrWhiteSpace(newCommunityTitle))
        {
            return;
        }
        var title = newCommunityTitle.Trim();
        // The member set is copied with ToList before the sets are cleared further down. If this
        // call throws, nothing after it runs and the form keeps its entries.
        var created = await Client.CreateCommunityAsync(title, newCommunityDescription, newCommunityVisibility, selectedCommunityMembers.ToList(), newCommunityAvatarMediaId);
        createdCommunityId = created.CommunityId;
        // Fills the invite fields for the new community, so the share card can show its link and
        // QR code straight away.
        activeCommunityInviteId = created.CommunityId;
        activeCommunityInviteTitle = title;
        activeCommunityInviteLink = CommunityInviteLink(created.CommunityId);
        activeCommunityQrSvg = Qr.CreateSvg(activeCommunityInviteLink);
        communityInviteMessage = "Community erstellt.";
        newCommunityTitle = "";
        newCommunityDescription = null;
        newCommunityAvatarMediaId = null;
        newCommunityAvatarSource = null;
        communityContactSearch = "";
        communityContactResults = [];
        selectedCommunityMembers.Clear();
        selectedCommunityMemberNames.Clear();
        // Runs after the form reset, so the new community opens with an empty creation form.
        await OpenCommunity(created.CommunityId);
    }

    private void ShowCommunityInvite(CommunityDto community)
    {
        communityMenuOpen = false;
        activeCommunityInviteId = community.Id;
        activeCommunityInviteTitle = community.Name;
        activeCommunityInviteLink = CommunityInviteLink(community.Id);
        activeCommunityQrSvg = Qr.CreateSvg(activeCommunityInviteLink);
        communityInviteMessage = "";
    }

    /// <summary>
    /// Channels sort before every other kind, and ties are broken by title. With a group "Alpha"
    /// and a channel "Zeta", "Zeta" is returned. The result is null when no community is active or
    /// it has no conversations.
    /// </summary>
    private ConversationDto? DefaultCommunityConversation()
        => activeCommunity?.Conversations
            .OrderBy(x => x.Kind == ConversationKind.CommunityChannel ? 0 : 1)
            .ThenBy(x => x.Title)
            .FirstOrDefault();

    /// <summary>
    /// activeCommunity must be null before HydrateCommunityEditor runs, because that call then
    /// takes its reset branch and empties the editor fields.
    /// </summary>
    private void CloseCommunity()
    {
        selectedCommunityId = null;
        activeCommunity = null;
        activeCommunityInviteId = null;
        communityMenuOpen = false;
        communitySettingsOpen = false;
        communityRoomCreatorOpen = false;
        scrollWorkspaceToTop = true;
        HydrateCommunityEditor();
    }

    private void ToggleCommunityMenu() => communityMenuOpen = !communityMenuOpen;

    private void OpenCommunitySettings()
    {
        communityMenuOpen = false;
        communitySettingsOpen = true;
        communityRoomCreatorOpen = false;
    }

    private void CloseCommunitySettings()
    {
        communitySettingsOpen = false;
        communityEditMessage = "";
    }

    /// <summary>
    /// Closes the menu and settings first, so only the room creator panel is open.
    /// </summary>
    private void OpenCommunityRoomCreator()
    {
        communityMenuOpen = false;
        communitySettingsOpen = false;
        communityRoomCreatorOpen = true;
        page = Page.Communities;
    }

    private void CloseCommunityRoomCreator()
    {
        communityRoomCreatorOpen = false;
        newCommunityRoomTitle = "";
        newCommunityRoomAvatarMediaId = null;
        newCommunityRoomAvatarSource = null;
        communityMessage = "";
        selectedCommunityRoomMembers.Clear();
        selectedCommunityRoomMemberNames.Clear();
    }

    private void ToggleCommunityRoomMember(CommunityMemberDto member, bool enabled)
    {
        if (enabled)
        {
            selectedCommunityRoomMembers.Add(member.UserId);
            selectedCommunityRoomMemberNames[member.UserId] = member.DisplayName;
        }
        else
        {
            RemoveCommunityRoomMember(member.UserId);
        }
    }

    private void RemoveCommunityRoomMember(Guid userId)
    {
        selectedCommunityRoomMembers.Remove(userId);
        selectedCommunityRoomMemberNames.Remove(userId);
    }

    /// <summary>
    /// Copies the active community's values into the edit fields. The avatar preview loads without
    /// being awaited, and its callback requests a render through InvokeAsync because it finishes
    /// after this method has returned.
    /// </summary>
    private void HydrateCommunityEditor()
    {
        if (activeCommunity is null)
        {
            communityEditName = "";
            communityEditDescription = null;
            communityEditAvatarMediaId = null;
            communityEditAvatarSource = null;
            communityEditMessage = "";
            return;
        }

        communityEditName = activeCommunity.Community.Name;
        communityEditDescription = activeCommunity.Community.Description;
        communityEditAvatarMediaId = activeCommunity.Community.AvatarMediaId;
        communityEditAvatarSource = null;
        communityEditMessage = "";
        _ = LoadCommunityAvatar(communityEditAvatarMediaId, source =>
        {
            communityEditAvatarSource = source;
            _ = InvokeAsync(StateHasChanged);
        });
    }

    private async Task SaveCommunitySettings()
    {
        // Requires an active community, a selected id and a nonblank name. Otherwise it returns
        // without any message.
        if (activeCommunity is null || selectedCommunityId is null || string.IsNullOrWhiteSpace(communityEditName))
        {
            return;
        }

        try
        {
            communityEditMessage = "";
            await Client.UpdateCommunityAsync(selectedCommunityId.Value, communityEditName.Trim(), communityEditDescription, communityEditAvatarMediaId);
            // Fetches the community again after the update, so the editor shows the server's
            // values. HydrateCommunityEditor clears the message, so the success text is set after
            // it.
            activeCommunity = await Client.GetCommunityAsync(selectedCommunityId.Value);
            HydrateCommunityEditor();
            communityEditMessage = "Community gespeichert.";
        }
        catch (Exception ex)
        {
            // Any failure from the update or the fetch is shown as the exception's message in the
            // settings form.
            communityEditMessage = ex.Message;
        }
    }

    private async Task CreateCommunityRoom()
    {
        // The community id is read once before the awaits, so later changes to selectedCommunityId
        // during the calls do not affect this room.
        if (selectedCommunityId is null || string.IsNullOrWhiteSpace(newCommunityRoomTitle))
        {
            return;
        }

        var communityId = selectedCommunityId.Value;
        // An empty member selection is sent as null instead of an empty list.
        var conversationId = await Client.CreateCommunityConversationAsync(communityId, newCommunityRoomTitle.Trim(), newCommunityRoomKind, null, newCommunityRoomAvatarMediaId, selectedCommunityRoomMembers.Count == 0 ? null : selectedCommunityRoomMembers.ToList());
        communityMessage = "Raum erstellt.";
        newCommunityRoomTitle = "";
        newCommunityRoomAvatarMediaId = null;
        newCommunityRoomAvatarSource = null;
        selectedCommunityRoomMembers.Clear();
        selectedCommunityRoomMemberNames.Clear();
        communityRoomCreatorOpen = false;
        await OpenCommunity(communityId);
        // These are assigned after OpenCommunity returns, so the new room is the selected
        // conversation and the chat page is shown.
        selectedConversation = conversationId;
        page = Page.CommunityChat;
    }

    private void StartCommunityEvent(Guid communityId)
    {
        communityMenuOpen = false;
        eventCommunityId = communityId;
        selectedEventId = null;
        // Changes to a new value on each call, even when the same community is chosen twice in a
        // row.
        eventCreateRequestId++;
        page = Page.Events;
    }

    private async Task RefreshSideEvents()
    {
        sideEvents = await Client.GetEventsAsync();
    }

    private async Task OpenEvent(Guid eventId)
    {
        createMenuOpen = false;
        eventCommunityId = null;
        selectedEventId = eventId;
        page = Page.Events;
        // Completes synchronously, so the method only keeps the async Task signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Owner, Admin and Moderator return true. Every other role returns false.
    /// </summary>
    private static bool CanManageCommunity(CommunityRole role) => role is CommunityRole.Owner or CommunityRole.Admin or CommunityRole.Moderator;
    private static string CommunityRoleLabel(CommunityRole role) => role switch
    {
        CommunityRole.Owner => "Owner",
        CommunityRole.Admin => "Admin",
        CommunityRole.Moderator => "Moderation",
        _ => "Mitglied"
    };

    private static string ConversationKindLabel(ConversationKind kind) => kind switch
    {
        ConversationKind.CommunityChannel => "Channel",
        ConversationKind.CommunityGroup => "Interne Gruppe",
        ConversationKind.BuzzMeet => "BuzzMeet",
        ConversationKind.Group => "Gruppe",
        _ => "Chat"
    };

    /// <summary>
    /// Unlisted statuses fall back to the enum member's name.
    /// </summary>
    private static string LifecycleLabel(BuzzEventLifecycleStatus status) => status switch
    {
        BuzzEventLifecycleStatus.Planned => "Geplant",
        BuzzEventLifecycleStatus.Upcoming => "Bevorstehend",
        BuzzEventLifecycleStatus.Running => "Läuft",
        BuzzEventLifecycleStatus.Ended => "Beendet",
        BuzzEventLifecycleStatus.Archived => "Archiviert",
        BuzzEventLifecycleStatus.Cancelled => "Abgesagt",
        _ => status.ToString()
    };

    /// <summary>
    /// Uses the same invite fields as the community overload, but the id is a conversation id and
    /// the link uses the join-conversation path.
    /// </summary>
    private void ShowCommunityInvite(ConversationDto conversation)
    {
        communityMenuOpen = false;
        activeCommunityInviteId = conversation.Id;
        activeCommunityInviteTitle = conversation.Title;
        activeCommunityInviteLink = ConversationInviteLink(conversation.Id);
        activeCommunityQrSvg = Qr.CreateSvg(activeCommunityInviteLink);
        communityInviteMessage = "";
    }

    private async Task CopyInviteText(string value, bool link)
    {
        // The confirmation message is set only after the JavaScript call completes. If the call
        // throws, no message appears.
        await Js.InvokeAsync<object>("buzzClipboard.copy", value);
        communityInviteMessage = link ? "Link kopiert." : "QR-Inhalt kopiert.";
    }

    private async Task CopyCommunityQrCode()
    {
        await Js.InvokeAsync<object>("buzzClipboard.copyQr", activeCommunityQrSvg, activeCommunityInviteLink);
        communityInviteMessage = "QR-Code kopiert.";
    }

    /// <summary>
    /// The relative path is resolved against Nav.BaseUri, so the link keeps any base path the app
    /// runs under and appends join-conversation or join-community and the id.
    /// </summary>
    private string ConversationInviteLink(Guid conversationId) => new Uri(new Uri(Nav.BaseUri), $"join-conversation/{conversationId}").ToString();
    private string CommunityInviteLink(Guid communityId) => new Uri(new Uri(Nav.BaseUri), $"join-community/{communityId}").ToString();

    /// <summary>
    /// Null input, media without a preview source, and non-image MIME types are returned unchanged.
    /// If the editor returns null, the result is null, which callers treat as cancelled. Otherwise
    /// the base64 result becomes a new in-memory CapturedMedia with a matching data URI preview.
    /// </summary>
    private async Task<CapturedMedia?> CropProfileImage(CapturedMedia? media)
    {
        if (media?.PreviewSource is null || !media.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            return media;
        }
        try
        {
            var result = await Js.InvokeAsync<CroppedImage?>("buzzProfileImageEditor.edit", media.PreviewSource, media.FileName);
            // Once the editor has answered, the original content stream is disposed, because
            // either the cropped copy replaces it or the image is dropped.
            await media.Content.DisposeAsync();
            if (result is null)
            {
                return null;
            }
            var bytes = Convert.FromBase64String(result.Base64);
            var preview = $"data:{result.Type};base64,{result.Base64}";
            return new CapturedMedia(result.Name, result.Type, new MemoryStream(bytes), null, null, preview);
        }
        catch
        {
            // Any exception from the editor call or the decoding returns the media that was passed
            // in.
            return media;
        }
    }

    private async Task LoadCommunityAvatar(Guid? mediaId, Action<string?> apply)
    {
        // Clears the target first, so an old preview disappears while the new one loads. A null id
        // ends here with the target left null.
        apply(null);
        if (mediaId is null)
        {
            return;
        }
        try
        {
            // The downloaded stream is disposed by the await using, and its bytes are copied into
            // memory. An image/png download becomes "data:image/png;base64," followed by the
            // encoded bytes.
            var (stream, mimeType) = await Client.DownloadMediaAsync(mediaId.Value);
            await using var _ = stream;
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            apply($"data:{mimeType};base64,{Convert.ToBase64String(ms.ToArray())}");
        }
        catch
        {
            // Any download or read failure leaves the target null.
            apply(null);
        }
    }

    private async Task LoadCommunityAvatarsAsync(IEnumerable<Guid?> mediaIds)
    {
        // OfType drops null ids, and Distinct removes repeats. Ids already cached are skipped, so
        // each missing avatar is downloaded once per call, one after another.
        foreach (var mediaId in mediaIds.OfType<Guid>().Distinct().Where(id => !communityAvatarSources.ContainsKey(id)))
        {
            await LoadCommunityAvatar(mediaId, source =>
            {
                // Blank or null sources are not cached, so a failed download does not block a
                // later retry.
                if (!string.IsNullOrWhiteSpace(source))
                {
                    communityAvatarSources[mediaId] = source;
                }
            });
        }
    }

    /// <summary>
    /// Only NewCommunity adds "no-list". Every page named here gets "show-workspace", and any other
    /// page gets "show-list".
    /// </summary>
    private string ShellPageClass => page switch
    {
        Page.Chat => "show-workspace",
        Page.CommunityChat => "show-workspace",
        Page.Communities => "show-workspace",
        Page.Events => "show-workspace",
        Page.NewCommunity => "show-workspace no-list",
        Page.Contacts or Page.Meet or Page.MeetRoom or Page.Security or Page.Profile or Page.Theme or Page.News or Page.MobileSettings => "show-workspace",
        _ => "show-list",
    };

    public void Dispose()
    {
        // Detaches the component's handlers from Theme and Client, so those services stop calling
        // into this component after it is gone.
        Theme.Changed -= StateHasChanged;
        Client.Changed -= OnClientChanged;
        Client.MessageAvailable -= OnMessageAvailable;
        Client.CallSignalReceived -= OnGlobalCallSignal;
        BackNavigation.Handler = null;
        // Polling is cancelled before its token source is disposed. Both calls are skipped when no
        // polling was started.
        pairingBadgePolling?.Cancel();
        pairingBadgePolling?.Dispose();
    }
}
