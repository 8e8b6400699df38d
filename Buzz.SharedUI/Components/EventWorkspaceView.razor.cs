/*
 * Code-behind for one event's workspace: a live countdown, tasks with per-task checklists, polls,
 * reminder choices and archiving, all backed by the injected BuzzClient. Initialization loads the
 * participants and then starts a one-second timer that refreshes `now` and triggers a re-render.
 * Dispose sets a flag and stops that timer. Each create, update or vote call is followed by
 * refetching the affected list, so the view shows what the server returns rather than a local
 * edit. Checklists and unsent checklist text are both keyed by task id.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;

namespace Buzz.SharedUI.Components;

public partial class EventWorkspaceView : ComponentBase, IDisposable
{
    [Inject] private BuzzClient Client { get; set; } = null!;
    [Parameter, EditorRequired] public EventDto Event { get; set; } = null!;
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenChat { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenMeet { get; set; }

    private Tab tab;
    private Timer? timer;
    private bool disposed;
    /// <summary>
    /// Read by the countdown methods and overwritten by the timer every second.
    /// </summary>
    private DateTimeOffset now = DateTimeOffset.Now;
    private List<EventTaskDto> tasks = new();
    private List<EventPollDto> polls = new();
    private List<EventParticipantDto> participants = new();
    private Dictionary<Guid, List<ChecklistItemDto>> checklists = new();
    /// <summary>
    /// Holds each task's own input text, so typing in one task's field does not change another's.
    /// </summary>
    private Dictionary<Guid, string> checklistDrafts = new();
    private string newTaskTitle = "";
    private string? newTaskDescription;
    private string newTaskAssignedUserIdText = "";
    private string pollQuestion = "";
    private string pollOptionsText = "";
    private bool pollMultiple;
    /// <summary>
    /// Minutes before the start: 10080 is 7 × 24 × 60 (one week) and 1440 is one day.
    /// </summary>
    private readonly int[] reminderOptions = [10080, 1440, 120, 30, 0];
    /// <summary>
    /// Default selection. SaveReminders sends this set as a list, in no guaranteed order.
    /// </summary>
    private readonly HashSet<int> selectedReminders = [1440, 120, 30];

    protected override async Task OnInitializedAsync()
    {
        participants = await Client.GetEventParticipantsAsync(Event.Id);
        // Leaving while the participants load disposes the view first; no timer is started then.
        if (disposed) return;
        // The callback runs outside the renderer's context, so StateHasChanged goes through
        // InvokeAsync. A due time of zero makes the first tick fire immediately.
        timer = new Timer(_ =>
        {
            now = DateTimeOffset.Now;
            _ = InvokeAsync(StateHasChanged);
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    private string CountdownCaption()
    {
        // An event without an end is treated as lasting two hours, so a start at 18:00 gives an
        // end of 20:00.
        var ends = Event.EndsUtc ?? Event.StartsUtc.AddHours(2);
        // Checked before the time comparisons, so a cancelled event shows as cancelled whatever
        // the clock says.
        if (Event.LifecycleStatus == BuzzEventLifecycleStatus.Cancelled) return "Abgesagt";
        if (now < Event.StartsUtc.ToLocalTime()) return "Noch";
        if (now <= ends.ToLocalTime()) return "Läuft seit";
        return "Beendet seit";
    }

    private string CountdownText()
    {
        var starts = Event.StartsUtc.ToLocalTime();
        var ends = (Event.EndsUtc ?? Event.StartsUtc.AddHours(2)).ToLocalTime();
        // Before the start this counts down to the start, while running it counts the time since
        // the start, and afterwards the time since the end. For example, with 18:00–20:00 and a
        // current time of 21:30 it gives 01:30:00.
        TimeSpan remaining = now < starts ? starts - now : now <= ends ? now - starts : now - ends;
        // Hours excludes whole days, so 1 day, 3 h, 5 min and 9 s renders as "1 Tage 03:05:09".
        if (remaining.TotalDays >= 1) return $"{(int)remaining.TotalDays} Tage {remaining.Hours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
        return $"{remaining.Hours:00}:{remaining.Minutes:00}:{remaining.Seconds:00}";
    }

    private async Task OpenTasks()
    {
        tab = Tab.Tasks;
        tasks = await Client.GetEventTasksAsync(Event.Id);
        // Issues one checklist request per task, one after another.
        foreach (var task in tasks) checklists[task.Id] = await Client.GetChecklistAsync(task.Id);
    }

    private async Task OpenPolls()
    {
        tab = Tab.Polls;
        polls = await Client.GetEventPollsAsync(Event.Id);
    }

    private async Task CreateTask()
    {
        if (string.IsNullOrWhiteSpace(newTaskTitle)) return;
        // Text that is not a valid GUID silently leaves the task unassigned.
        Guid? assignee = Guid.TryParse(newTaskAssignedUserIdText, out var parsed) ? parsed : null;
        // The new task's due time is set to the event's start.
        await Client.CreateEventTaskAsync(Event.Id, new CreateEventTaskRequest(
            newTaskTitle.Trim(),
            string.IsNullOrWhiteSpace(newTaskDescription) ? null : newTaskDescription.Trim(),
            assignee,
            Event.StartsUtc));
        newTaskTitle = "";
        newTaskDescription = null;
        newTaskAssignedUserIdText = "";
        await OpenTasks();
    }

    private async Task MarkTaskDone(EventTaskDto task)
    {
        // Resends every existing field unchanged and changes only the status to Done.
        await Client.UpdateEventTaskAsync(task.Id, new UpdateEventTaskRequest(
            task.Title,
            task.Description,
            task.AssignedUserId,
            task.DueUtc,
            EventTaskStatus.Done));
        await OpenTasks();
    }

    private string ChecklistDraft(Guid taskId) => checklistDrafts.TryGetValue(taskId, out var value) ? value : "";
    private void SetChecklistDraft(Guid taskId, string value) => checklistDrafts[taskId] = value;
    private void UpdateChecklistDraft(Guid taskId, ChangeEventArgs args) => SetChecklistDraft(taskId, args.Value?.ToString() ?? "");

    private async Task AddChecklistItem(Guid taskId)
    {
        var text = ChecklistDraft(taskId).Trim();
        if (text.Length == 0) return;
        await Client.AddChecklistItemAsync(taskId, text);
        // The draft is cleared only after the add call has completed.
        checklistDrafts.Remove(taskId);
        checklists[taskId] = await Client.GetChecklistAsync(taskId);
    }

    private async Task ToggleChecklistItem(Guid taskId, ChecklistItemDto item, bool done)
    {
        await Client.UpdateChecklistItemAsync(item.Id, item.Text, done);
        checklists[taskId] = await Client.GetChecklistAsync(taskId);
    }

    private async Task CreatePoll()
    {
        // Splits on CR and LF, trims each entry, drops empty ones and removes case-insensitive
        // duplicates. For example, "Ja\nja\n\nNein" yields two options.
        var options = pollOptionsText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // A poll needs a question and at least two distinct options.
        if (string.IsNullOrWhiteSpace(pollQuestion) || options.Count < 2) return;
        await Client.CreateEventPollAsync(Event.Id, new CreateEventPollRequest(pollQuestion.Trim(), pollMultiple, options));
        pollQuestion = "";
        pollOptionsText = "";
        polls = await Client.GetEventPollsAsync(Event.Id);
    }

    private async Task Vote(EventPollDto poll, EventPollOptionDto option)
    {
        // Sends the clicked option as a one-element list, then reloads all polls.
        await Client.VoteEventPollAsync(poll.Id, [option.Id]);
        polls = await Client.GetEventPollsAsync(Event.Id);
    }

    private void ToggleReminder(int value, bool enabled)
    {
        // Adding an already selected value has no effect because the set ignores duplicates.
        if (enabled) selectedReminders.Add(value); else selectedReminders.Remove(value);
    }

    private Task SaveReminders() => Client.SetEventRemindersAsync(Event.Id, selectedReminders.ToList());
    private Task Archive() => Client.ArchiveEventAsync(Event.Id);

    private static string ReminderLabel(int minutes)
    {
        return minutes switch
        {
            10080 => "1 Woche vorher",
            1440 => "1 Tag vorher",
            120 => "2 Stunden vorher",
            30 => "30 Minuten vorher",
            0 => "Beim Start",
            _ => $"{minutes} Minuten vorher"
        };
    }

    private static string LifecycleLabel(BuzzEventLifecycleStatus status)
    {
        return status switch
        {
            BuzzEventLifecycleStatus.Planned => "Geplant",
            BuzzEventLifecycleStatus.Upcoming => "Bevorstehend",
            BuzzEventLifecycleStatus.Running => "Läuft",
            BuzzEventLifecycleStatus.Ended => "Beendet",
            BuzzEventLifecycleStatus.Archived => "Archiviert",
            BuzzEventLifecycleStatus.Cancelled => "Abgesagt",
            _ => status.ToString()
        };
    }

    private static string TaskStatusLabel(EventTaskStatus status)
    {
        return status switch
        {
            EventTaskStatus.Open => "Offen",
            EventTaskStatus.InProgress => "In Arbeit",
            EventTaskStatus.Done => "Erledigt",
            EventTaskStatus.Cancelled => "Abgebrochen",
            _ => status.ToString()
        };
    }

    public void Dispose()
    {
        // OnInitializedAsync checks this flag after its await, so a view that is closed mid-load
        // never starts a timer.
        disposed = true;
        timer?.Dispose();
    }

    /// <summary>
    /// The default value, Overview, is the tab shown before any tab method runs.
    /// </summary>
    private enum Tab
    {
        Overview,
        Tasks,
        Polls,
        Reminders
    }
}
