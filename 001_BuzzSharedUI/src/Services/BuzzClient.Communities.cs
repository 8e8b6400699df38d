using Buzz.Contracts;

namespace Buzz.SharedUI.Services;

// Communities, events with tasks, checklists, polls and reminders, and news.
public sealed partial class BuzzClient
{
    public Task<CommunityDetailDto?> GetCommunityAsync(Guid communityId) => throw new NotImplementedException();
    public Task<CommunityCreateResponse> CreateCommunityAsync(string name, string? description, CommunityVisibility visibility, IReadOnlyList<Guid> memberUserIds, Guid? avatarMediaId) => throw new NotImplementedException();
    public Task UpdateCommunityAsync(Guid communityId, string name, string? description, Guid? avatarMediaId) => throw new NotImplementedException();
    public Task<Guid> CreateCommunityConversationAsync(Guid communityId, string title, ConversationKind kind, string? description, Guid? avatarMediaId, IReadOnlyList<Guid>? memberUserIds) => throw new NotImplementedException();
    public Task JoinCommunityAsync(Guid communityId) => throw new NotImplementedException();

    public Task<IReadOnlyList<EventDto>> GetEventsAsync() => throw new NotImplementedException();
    public Task CreateEventAsync(CreateEventRequest request) => throw new NotImplementedException();
    public Task ArchiveEventAsync(Guid eventId) => throw new NotImplementedException();
    public Task<List<EventParticipantDto>> GetEventParticipantsAsync(Guid eventId) => throw new NotImplementedException();
    public Task<List<EventTaskDto>> GetEventTasksAsync(Guid eventId) => throw new NotImplementedException();
    public Task CreateEventTaskAsync(Guid eventId, CreateEventTaskRequest request) => throw new NotImplementedException();
    public Task UpdateEventTaskAsync(Guid taskId, UpdateEventTaskRequest request) => throw new NotImplementedException();
    public Task<List<ChecklistItemDto>> GetChecklistAsync(Guid taskId) => throw new NotImplementedException();
    public Task AddChecklistItemAsync(Guid taskId, string text) => throw new NotImplementedException();
    public Task UpdateChecklistItemAsync(Guid itemId, string text, bool done) => throw new NotImplementedException();
    public Task<List<EventPollDto>> GetEventPollsAsync(Guid eventId) => throw new NotImplementedException();
    public Task CreateEventPollAsync(Guid eventId, CreateEventPollRequest request) => throw new NotImplementedException();
    public Task VoteEventPollAsync(Guid pollId, IReadOnlyList<Guid> optionIds) => throw new NotImplementedException();
    public Task SetEventRemindersAsync(Guid eventId, IReadOnlyList<int> minutesBefore) => throw new NotImplementedException();

    public IReadOnlyList<BuzzNewsDto> News { get; private set; } = [];
    public IReadOnlySet<string> AcknowledgedNewsKeys { get; private set; } = new HashSet<string>();
    public bool IsUnacknowledged(BuzzNewsDto item) => throw new NotImplementedException();
    public Task SyncBuzzNewsAsync(bool force = false) => Task.CompletedTask;
    public Task<BuzzNewsDetailDto?> GetBuzzNewsDetailAsync(Guid newsId) => throw new NotImplementedException();
    public Task MarkBuzzNewsReadAsync(BuzzNewsDto item) => throw new NotImplementedException();
    public Task AcknowledgeBuzzNewsAsync(BuzzNewsDto item) => throw new NotImplementedException();
}
