using System.Net;
using System.Net.Http.Json;
using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

// Communities, events with tasks, checklists, polls and reminders, and news.
public sealed partial class BuzzClient
{
    private string? newsETag;

    /// <summary>A community the user is not (or no longer) a member of answers null.</summary>
    public Task<CommunityDetailDto?> GetCommunityAsync(Guid communityId) => GetOrNullAsync<CommunityDetailDto>($"api/communities/{communityId}");

    /// <summary>Creates the community with its first channel; both appear after the refresh.</summary>
    public async Task<CommunityCreateResponse> CreateCommunityAsync(string name, string? description, CommunityVisibility visibility, IReadOnlyList<Guid> memberUserIds, Guid? avatarMediaId)
    {
        var created = await PostAsync<CommunityCreateResponse>("api/communities", new CreateCommunityRequest(name, description, visibility, memberUserIds, avatarMediaId));
        await RefreshAsync();
        return created;
    }

    public async Task UpdateCommunityAsync(Guid communityId, string name, string? description, Guid? avatarMediaId)
    {
        var updated = await SendAsync<CommunityDto>(HttpMethod.Put, $"api/communities/{communityId}", new UpdateCommunityRequest(name, description, avatarMediaId));
        Communities = Communities.Select(x => x.Id == updated.Id ? updated : x).ToList();
        RaiseChanged();
    }

    /// <summary>No member list opens the room to all members of the community.</summary>
    public async Task<Guid> CreateCommunityConversationAsync(Guid communityId, string title, ConversationKind kind, string? description, Guid? avatarMediaId, IReadOnlyList<Guid>? memberUserIds)
    {
        var room = await PostAsync<ConversationDto>($"api/communities/{communityId}/conversations",
            new CreateCommunityConversationRequest(title, kind, description, avatarMediaId, memberUserIds));
        Conversations = [.. Conversations, room];
        Communities = await GetAsync<List<CommunityDto>>("api/communities");
        RaiseChanged();
        return room.Id;
    }

    /// <summary>Joins through an invite link; the community's open rooms come with it.</summary>
    public async Task JoinCommunityAsync(Guid communityId)
    {
        await PostAsync($"api/communities/{communityId}/join");
        await RefreshAsync();
    }

    /// <summary>The events the user created, was invited to, or that belong to one of their communities.</summary>
    /// <remarks>A device still waiting for approval sees no events yet.</remarks>
    public async Task<IReadOnlyList<EventDto>> GetEventsAsync() => PairingRequired ? [] : await GetAsync<List<EventDto>>("api/events");

    /// <summary>Creates the event; its chat, when asked for, appears after the refresh.</summary>
    public async Task CreateEventAsync(CreateEventRequest request)
    {
        await PostAsync<EventDto>("api/events", request);
        await RefreshAsync();
    }

    public Task ArchiveEventAsync(Guid eventId) => PostAsync($"api/events/{eventId}/archive");
    public Task<List<EventParticipantDto>> GetEventParticipantsAsync(Guid eventId) => GetAsync<List<EventParticipantDto>>($"api/events/{eventId}/participants");
    public Task<List<EventTaskDto>> GetEventTasksAsync(Guid eventId) => GetAsync<List<EventTaskDto>>($"api/events/{eventId}/tasks");
    public Task CreateEventTaskAsync(Guid eventId, CreateEventTaskRequest request) => PostAsync($"api/events/{eventId}/tasks", request);
    public Task UpdateEventTaskAsync(Guid taskId, UpdateEventTaskRequest request) => SendAsync(HttpMethod.Put, $"api/events/tasks/{taskId}", request);
    public Task<List<ChecklistItemDto>> GetChecklistAsync(Guid taskId) => GetAsync<List<ChecklistItemDto>>($"api/events/tasks/{taskId}/checklist");
    public Task AddChecklistItemAsync(Guid taskId, string text) => PostAsync($"api/events/tasks/{taskId}/checklist", new CreateChecklistItemRequest(text));
    public Task UpdateChecklistItemAsync(Guid itemId, string text, bool done) => SendAsync(HttpMethod.Put, $"api/events/checklist/{itemId}", new UpdateChecklistItemRequest(text, done));
    public Task<List<EventPollDto>> GetEventPollsAsync(Guid eventId) => GetAsync<List<EventPollDto>>($"api/events/{eventId}/polls");
    public Task CreateEventPollAsync(Guid eventId, CreateEventPollRequest request) => PostAsync($"api/events/{eventId}/polls", request);
    public Task VoteEventPollAsync(Guid pollId, IReadOnlyList<Guid> optionIds) => PostAsync($"api/events/polls/{pollId}/votes", new VoteEventPollRequest(optionIds));
    public Task SetEventRemindersAsync(Guid eventId, IReadOnlyList<int> minutesBefore) => SendAsync(HttpMethod.Put, $"api/events/{eventId}/reminders", new SetEventRemindersRequest(minutesBefore));

    public IReadOnlyList<BuzzNewsDto> News { get; private set; } = [];
    public IReadOnlySet<string> AcknowledgedNewsKeys { get; private set; } = new HashSet<string>();
    public bool IsUnacknowledged(BuzzNewsDto item) => item.RequiresAcknowledgement && !AcknowledgedNewsKeys.Contains(NewsKey(item));

    /// <summary>
    /// Fetches the news for this app, platform and version. Without force an unchanged list answers 304
    /// and stays. News never stops the app: a failure keeps the list as it is.
    /// </summary>
    public async Task SyncBuzzNewsAsync(bool force = false)
    {
        if (Auth is null || PairingRequired) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get,
                $"api/news?product=Buzz&platform={Uri.EscapeDataString(platform.Platform)}&language=de&version={Uri.EscapeDataString(platform.ClientVersion)}");
            if (!force && newsETag is not null) request.Headers.TryAddWithoutValidation("If-None-Match", newsETag);
            using var response = await http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.NotModified) return;
            response.EnsureSuccessStatusCode();
            var list = (await response.Content.ReadFromJsonAsync<BuzzNewsListDto>())!;
            News = list.Items;
            newsETag = list.ETag;
            RaiseChanged();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }
    }

    public Task<BuzzNewsDetailDto?> GetBuzzNewsDetailAsync(Guid newsId) => GetOrNullAsync<BuzzNewsDetailDto>($"api/news/{newsId}");

    /// <summary>Reading counts as acknowledged only for items that do not ask for an acknowledgement.</summary>
    public async Task MarkBuzzNewsReadAsync(BuzzNewsDto item)
    {
        if (!item.RequiresAcknowledgement) await AddAcknowledgedNewsKeyAsync(item);
        await PostNewsReceiptAsync(item, "read");
    }

    public async Task AcknowledgeBuzzNewsAsync(BuzzNewsDto item)
    {
        await AddAcknowledgedNewsKeyAsync(item);
        await PostNewsReceiptAsync(item, "ack");
    }

    private static string NewsKey(BuzzNewsDto item) => $"{item.Id:N}:{item.ContentVersion}";

    private async Task AddAcknowledgedNewsKeyAsync(BuzzNewsDto item)
    {
        AcknowledgedNewsKeys = new HashSet<string>(AcknowledgedNewsKeys) { NewsKey(item) };
        await SaveSetAsync("buzz.news.acknowledged", AcknowledgedNewsKeys);
        RaiseChanged();
    }

    /// <summary>The receipt tells the server; the acknowledgement on this device stands without it.</summary>
    private async Task PostNewsReceiptAsync(BuzzNewsDto item, string kind)
    {
        if (Auth is null) return;
        try { await PostAsync($"api/news/{item.Id}/{kind}", new BuzzNewsAckRequest(Auth.DeviceId, item.ContentVersion)); }
        catch (HttpRequestException) { }
    }
}
