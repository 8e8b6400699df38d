// Stand-in of the Buzz server (not the real server): the state of communities, of events with their
// tasks, checklists, polls and reminders, and the news read from news.json beside the server.
using System.Text.Json;
using System.Text.Json.Serialization;
using Buzz.Contracts;

namespace Buzz.Server;

public sealed partial class ServerState
{
    public Dictionary<Guid, Community> Communities { get; } = new();
    public Dictionary<Guid, BuzzEvent> Events { get; } = new();
    public Dictionary<Guid, EventTask> EventTasks { get; } = new();
    public Dictionary<Guid, ChecklistItem> ChecklistItems { get; } = new();
    public Dictionary<Guid, EventPoll> EventPolls { get; } = new();

    /// <summary>The news catalog, read once from news.json beside the server.</summary>
    public IReadOnlyList<BuzzNewsDetailDto> News { get; } = JsonSerializer.Deserialize<List<BuzzNewsDetailDto>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "news.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } })!;

    /// <summary>Which device read or acknowledged which content version of a news item.</summary>
    public HashSet<(Guid NewsId, Guid DeviceId, int ContentVersion, bool Acknowledged)> NewsReceipts { get; } = new();

    /// <summary>A community as one member sees it: their role and the rooms they are in.</summary>
    public CommunityDto ToDto(Community community, Guid forUserId) => new(
        community.Id, community.Name, community.Description, community.AvatarMediaId, community.Members[forUserId].Role,
        community.Visibility, community.Members.Count, RoomsOf(community, forUserId).Count(), community.CreatedUtc);

    public IEnumerable<Conversation> RoomsOf(Community community, Guid userId) =>
        Conversations.Values.Where(x => x.CommunityId == community.Id && x.Members.Contains(userId));

    /// <summary>The creator, the invited and the members of the event's community see an event.</summary>
    public bool CanSee(BuzzEvent item, Guid userId) =>
        item.CreatorUserId == userId || item.Participants.ContainsKey(userId)
        || item.CommunityId is { } communityId && Communities.TryGetValue(communityId, out var community) && community.Members.ContainsKey(userId);

    public EventDto ToDto(BuzzEvent item) => new(
        item.Id, item.ConversationId, item.Title, item.Description, item.Location, item.StartsUtc, item.EndsUtc, item.Status(DateTimeOffset.UtcNow),
        item.Participants.Values.Count(x => x == EventResponseStatus.Accepted),
        item.Participants.Values.Count(x => x == EventResponseStatus.Maybe),
        item.Participants.Values.Count(x => x == EventResponseStatus.Declined));

    public EventTaskDto ToDto(EventTask task)
    {
        var items = ChecklistItems.Values.Where(x => x.TaskId == task.Id).ToList();
        var assignee = task.AssignedUserId is { } userId && Users.TryGetValue(userId, out var user) ? user.DisplayName : null;
        return new EventTaskDto(task.Id, task.EventId, task.Title, task.Description, task.AssignedUserId, assignee, task.DueUtc,
            task.Status, items.Count(x => x.Done), items.Count);
    }

    public static ChecklistItemDto ToDto(ChecklistItem item) => new(item.Id, item.TaskId, item.Text, item.Done);

    /// <summary>A poll as one user sees it: the counts and which options they voted for.</summary>
    public static EventPollDto ToDto(EventPoll poll, Guid forUserId) => new(
        poll.Id, poll.EventId, poll.Question, poll.MultipleChoice, false,
        poll.Options.Select(x => new EventPollOptionDto(x.Id, x.Text, x.Voters.Count, x.Voters.Contains(forUserId))).ToList());
}

public sealed class Community
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public string? Description { get; set; }
    public Guid? AvatarMediaId { get; set; }
    public CommunityVisibility Visibility { get; init; }
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public Dictionary<Guid, (CommunityRole Role, DateTimeOffset JoinedUtc)> Members { get; } = new();

    /// <summary>Rooms created for all members; whoever joins later enters them too.</summary>
    public HashSet<Guid> AllMemberRooms { get; } = new();
}

public sealed class BuzzEvent
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Title { get; init; }
    public string? Description { get; init; }
    public string? Location { get; init; }
    public DateTimeOffset StartsUtc { get; init; }
    public DateTimeOffset? EndsUtc { get; init; }
    public required Guid CreatorUserId { get; init; }
    public Guid? CommunityId { get; init; }
    public Guid? ConversationId { get; set; }
    public bool Archived { get; set; }

    /// <summary>Every participant's answer; the creator has accepted, the invited are pending.</summary>
    public Dictionary<Guid, EventResponseStatus> Participants { get; } = new();
    public List<EventReminderDto> Reminders { get; set; } = new();

    /// <summary>An event without an end lasts two hours, as the app counts it.</summary>
    public BuzzEventLifecycleStatus Status(DateTimeOffset now) =>
        Archived ? BuzzEventLifecycleStatus.Archived
        : now < StartsUtc ? BuzzEventLifecycleStatus.Planned
        : now <= (EndsUtc ?? StartsUtc.AddHours(2)) ? BuzzEventLifecycleStatus.Running
        : BuzzEventLifecycleStatus.Ended;
}

public sealed class EventTask
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid EventId { get; init; }
    public required string Title { get; set; }
    public string? Description { get; set; }
    public Guid? AssignedUserId { get; set; }
    public DateTimeOffset? DueUtc { get; set; }
    public EventTaskStatus Status { get; set; }
}

public sealed class ChecklistItem
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid TaskId { get; init; }
    public required string Text { get; set; }
    public bool Done { get; set; }
}

public sealed class EventPoll
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required Guid EventId { get; init; }
    public required string Question { get; init; }
    public bool MultipleChoice { get; init; }
    public List<EventPollOption> Options { get; } = new();
}

public sealed class EventPollOption
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Text { get; init; }
    public HashSet<Guid> Voters { get; } = new();
}
