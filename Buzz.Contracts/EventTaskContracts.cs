/*
 * Immutable request and response records for an event's tasks and their checklist items; create
 * requests leave out the status and done flags that update requests carry.
 */
namespace Buzz.Contracts;

public sealed record CreateEventTaskRequest(string Title, string Description, Guid? AssignedUserId, DateTimeOffset? DueUtc);

public sealed record UpdateEventTaskRequest(
    string Title,
    string Description,
    Guid? AssignedUserId,
    DateTimeOffset? DueUtc,
    EventTaskStatus Status);

public sealed record ChecklistItemDto(Guid Id, Guid EventTaskId, string Text, bool Done);

public sealed record CreateChecklistItemRequest(string Text);

public sealed record UpdateChecklistItemRequest(string Text, bool Done);
