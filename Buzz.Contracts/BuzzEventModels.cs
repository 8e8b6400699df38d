/*
 * Declares short-backed enums for event lifecycle, invite mode, response status, task status,
 * workspace control kinds, and news status and priority. Each member has an explicit number that
 * fixes its underlying value.
 */
namespace Buzz.Contracts;

public enum BuzzEventLifecycleStatus : short
{
    Planned = 0,
    Upcoming = 1,
    Running = 2,
    Ended = 3,
    Archived = 4,
    Cancelled = 5
}

public enum CommunityEventInviteMode : short
{
    SelectedMembers = 0,
    AllMembers = 1,
    AskAllMembers = 2
}

public enum EventResponseStatus : short
{
    Pending = 0,
    Accepted = 1,
    Maybe = 2,
    Declined = 3
}

public enum EventTaskStatus : short
{
    Open = 0,
    InProgress = 1,
    Done = 2,
    Cancelled = 3
}

/// <summary>
/// Values fall in numeric blocks with gaps: 1–6, 10–13, 20–22, 30 and 40. Casting an unlisted short
/// such as 7 gives an unnamed value rather than an error.
/// </summary>
public enum WorkspaceControlKind : short
{
    EventCreated = 1,
    EventUpdated = 2,
    EventCancelled = 3,
    EventArchived = 4,
    ParticipantResponseChanged = 5,
    EventCompleted = 6,
    TaskCreated = 10,
    TaskUpdated = 11,
    ChecklistItemCreated = 12,
    ChecklistItemUpdated = 13,
    PollCreated = 20,
    PollVoted = 21,
    PollClosed = 22,
    ReminderSettingsChanged = 30,
    AttachmentAdded = 40
}

public enum BuzzNewsStatus : short
{
    Draft = 0,
    Scheduled = 1,
    Published = 2,
    Withdrawn = 3,
    Archived = 4
}

/// <summary>
/// No member is zero, so default(BuzzNewsPriority) matches no named priority.
/// </summary>
public enum BuzzNewsPriority : short
{
    Information = 1,
    Important = 2,
    Critical = 3
}
