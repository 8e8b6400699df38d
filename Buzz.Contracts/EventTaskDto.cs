/*
 * Carries an event task as a JSON record, with camelCase keys fixed by JsonPropertyName for
 * System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace Buzz.Contracts;

/// <summary>
/// Checklist progress is sent as two counts, for example 2 done of 5 total, instead of the
/// checklist items themselves.
/// </summary>
public sealed record EventTaskDto(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("eventId")] Guid EventId,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string? Description,
    [property: JsonPropertyName("assignedUserId")] Guid? AssignedUserId,
    [property: JsonPropertyName("assignedDisplayName")] string? AssignedDisplayName,
    [property: JsonPropertyName("dueUtc")] DateTimeOffset? DueUtc,
    [property: JsonPropertyName("status")] EventTaskStatus Status,
    [property: JsonPropertyName("checklistDone")] int ChecklistDone,
    [property: JsonPropertyName("checklistTotal")] int ChecklistTotal);
