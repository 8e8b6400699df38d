/*
 * Shows an events page that either lists the user's events with an optional creation form or, once
 * an event is selected, replaces the whole page with an EventWorkspaceView for that event. Events
 * are loaded from BuzzClient on initialization and reloaded after each creation, after which the
 * parent is told through OnEventsChanged. The parent can open the form by passing a new nonzero
 * CreateRequestId, or open an event's workspace through OpenEventId, which SelectOpenEvent applies
 * again after each reload. Contact search uses the community's members when CommunityId is set and
 * a user search otherwise, and picked invitees live in a set plus a name map that are always
 * changed together.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Buzz.SharedUI.Components;

public class EventPlannerView : ComponentBase
{
    private bool creating;
    /// <summary>
    /// Last CreateRequestId acted on, so the same value arriving in a later parameter update does
    /// not reopen a form the user has closed; its starting 0 matches the "no request" value
    /// OnParametersSet ignores.
    /// </summary>
    private int handledCreateRequestId;
    private string title = "";
    private string? description;
    private string? location;
    private string search = "";
    /// <summary>
    /// Defaults are taken when the component is constructed, in the format a datetime-local input
    /// reads and writes; at 14:20 the start shows 15:20 and the end 17:20.
    /// </summary>
    private string startsLocal = DateTime.Now.AddHours(1).ToString("yyyy-MM-ddTHH:mm");
    private string? endsLocal = DateTime.Now.AddHours(3).ToString("yyyy-MM-ddTHH:mm");
    /// <summary>
    /// Only sent when CommunityId is set; outside a community Create always sends SelectedMembers.
    /// </summary>
    private CommunityEventInviteMode inviteMode = CommunityEventInviteMode.AllMembers;
    private List<PublicProfileDto> contacts = new();
    /// <summary>
    /// The set holds the ids sent on creation and the dictionary holds names for the chips, which
    /// must outlive the current search results in contacts; ToggleContact and RemoveContact keep
    /// both keyed by the same user ids.
    /// </summary>
    private readonly HashSet<Guid> selectedContacts = new();
    private readonly Dictionary<Guid, string> selectedContactNames = new();
    /// <summary>
    /// Empty until OnInitializedAsync finishes, so the first render shows only the header.
    /// </summary>
    private IReadOnlyList<EventDto> events = Array.Empty<EventDto>();
    /// <summary>
    /// When non-null, BuildRenderTree renders only the workspace for this event.
    /// </summary>
    private EventDto? selected;

    [Inject] private BuzzClient Client { get; set; } = default!;
    [Parameter] public int CreateRequestId { get; set; }
    [Parameter] public Guid? OpenEventId { get; set; }
    [Parameter] public Guid? CommunityId { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenChat { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenMeet { get; set; }
    [Parameter] public EventCallback OnEventsChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returns early so neither the list nor the form is rendered while a workspace is open;
        // the page's state stays in the fields and reappears once CloseWorkspace clears selected.
        if (selected is not null) {
            builder.OpenComponent<EventWorkspaceView>(0);
            builder.AddComponentParameter(1, "Event", selected);
            builder.AddComponentParameter(2, "OnBack", EventCallback.Factory.Create(this, CloseWorkspace));
            // The parent's chat and meet callbacks are handed to the workspace, so those actions
            // reach the parent with the Guid the workspace supplies.
            builder.AddComponentParameter(3, "OnOpenChat", EventCallback.Factory.Create<Guid>(this, OnOpenChat));
            builder.AddComponentParameter(4, "OnOpenMeet", EventCallback.Factory.Create<Guid>(this, OnOpenMeet));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "content");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "page-head");
        builder.AddMarkupContent(9, "<div><h1>Events</h1>\n            <p>Ende zu Ende verschlüsselte Event Workspaces.</p></div>\n        ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "hex-button");
        // Because the callback's receiver is this component, it re-renders after the click and the
        // form appears.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creating = true));
        builder.AddMarkupContent(13, "＋");
        builder.CloseElement();
        builder.CloseElement();

        if (creating) {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "settings-card");
            builder.AddMarkupContent(16, "<h2>Neues Event</h2>\n            ");

            builder.OpenElement(17, "input");
            builder.AddAttribute(18, "class", "event-input");
            builder.AddAttribute(19, "placeholder", "Titel");
            builder.AddAttribute(20, "value", BindConverter.FormatValue(title));
            // Bound on change rather than input, so title updates when the field is committed;
            // SetUpdatesAttributeName marks value as the attribute this binder keeps in sync.
            builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, value => title = value!, title));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\n            ");

            builder.OpenElement(23, "textarea");
            builder.AddAttribute(24, "class", "event-input");
            builder.AddAttribute(25, "placeholder", "Beschreibung");
            builder.AddAttribute(26, "value", BindConverter.FormatValue(description));
            builder.AddAttribute(27, "onchange", EventCallback.Factory.CreateBinder(this, value => description = value, description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n            ");

            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "class", "event-input");
            builder.AddAttribute(31, "placeholder", "Ort");
            builder.AddAttribute(32, "value", BindConverter.FormatValue(location));
            builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, value => location = value, location));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n\n            ");

            builder.OpenElement(35, "label");
            builder.AddAttribute(36, "class", "event-label");
            builder.AddMarkupContent(37, "\n                Beginn\n                ");
            builder.OpenElement(38, "input");
            builder.AddAttribute(39, "type", "datetime-local");
            builder.AddAttribute(40, "value", startsLocal);
            // If the event carries no value the previous string is kept; clearing the field yields
            // an empty string, which makes Create return without creating anything.
            builder.AddAttribute(41, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => startsLocal = e.Value?.ToString() ?? startsLocal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\n\n            ");

            builder.OpenElement(43, "label");
            builder.AddAttribute(44, "class", "event-label");
            builder.AddMarkupContent(45, "\n                Ende\n                ");
            builder.OpenElement(46, "input");
            builder.AddAttribute(47, "type", "datetime-local");
            builder.AddAttribute(48, "value", endsLocal);
            // An empty or unparseable end string makes Create send no end time.
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => endsLocal = e.Value?.ToString() ?? endsLocal));
            builder.CloseElement();
            builder.CloseElement();

            // Invite-mode tabs only matter for community events, so they are shown only when
            // CommunityId is set.
            if (CommunityId.HasValue) {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "list-tabs");

                builder.OpenElement(52, "button");
                builder.AddAttribute(53, "class", inviteMode == CommunityEventInviteMode.AllMembers ? "active" : "");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => inviteMode = CommunityEventInviteMode.AllMembers));
                builder.AddContent(55, "Alle Mitglieder");
                builder.CloseElement();
                builder.AddMarkupContent(56, "\n                    ");

                builder.OpenElement(57, "button");
                builder.AddAttribute(58, "class", inviteMode == CommunityEventInviteMode.SelectedMembers ? "active" : "");
                builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => inviteMode = CommunityEventInviteMode.SelectedMembers));
                builder.AddContent(60, "Gezielte Mitglieder");
                builder.CloseElement();
                builder.AddMarkupContent(61, "\n                    ");

                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "class", inviteMode == CommunityEventInviteMode.AskAllMembers ? "active" : "");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => inviteMode = CommunityEventInviteMode.AskAllMembers));
                builder.AddContent(65, "Frage an alle");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "class", "event-input");
            // search is bound on input, so it tracks each keystroke, and SearchContacts runs on
            // every key release to refresh the list.
            builder.AddAttribute(68, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchContacts));
            builder.AddAttribute(69, "placeholder", "Buzz Kontakte suchen");
            builder.AddAttribute(70, "value", BindConverter.FormatValue(search));
            builder.AddAttribute(71, "oninput", EventCallback.Factory.CreateBinder(this, value => search = value!, search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n\n            ");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "event-contact-list");
            foreach (var contact in contacts) {
                builder.OpenElement(75, "label");
                builder.AddAttribute(76, "class", "event-contact");
                builder.OpenElement(77, "div");
                builder.AddAttribute(78, "class", "avatar small");
                // The avatar letter is the first character upper-cased; Substring(0, 1) needs a
                // non-empty DisplayName.
                builder.AddContent(79, contact.DisplayName.Substring(0, 1).ToUpperInvariant());
                builder.CloseElement();
                builder.AddMarkupContent(80, "\n                        ");
                builder.OpenElement(81, "span");
                builder.AddContent(82, contact.DisplayName);
                builder.CloseElement();
                builder.AddMarkupContent(83, "\n                        ");
                builder.OpenElement(84, "input");
                builder.AddAttribute(85, "type", "checkbox");
                // Checked state comes from selectedContacts, so a contact picked in an earlier
                // search shows as checked when it turns up again.
                builder.AddAttribute(86, "checked", selectedContacts.Contains(contact.UserId));
                builder.AddAttribute(87, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleContact(contact, (bool)e.Value!)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // Chips are listed from the name map sorted by display name; clicking one removes that
            // contact from both collections.
            if (selectedContacts.Count > 0) {
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "selected-contact-chips");
                foreach (var contact in selectedContactNames.OrderBy(x => x.Value)) {
                    builder.OpenElement(90, "button");
                    builder.AddAttribute(91, "title", "Entfernen");
                    builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveContact(contact.Key)));
                    builder.AddContent(93, contact.Value);
                    builder.AddContent(94, " ");
                    builder.AddMarkupContent(95, "<span>×</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "class", "primary");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            // Inside a community in AskAllMembers mode the button reads as sending a question
            // instead of creating the event.
            builder.AddContent(99, CommunityId.HasValue && inviteMode == CommunityEventInviteMode.AskAllMembers ? "Frage senden" : "Event verschlüsselt erstellen");
            builder.CloseElement();
            builder.AddMarkupContent(100, "\n            ");

            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "class", "secondary");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creating = false));
            builder.AddContent(104, "Abbrechen");
            builder.CloseElement();

            builder.CloseElement();
        }

        foreach (var item in events) {
            builder.OpenElement(105, "article");
            builder.AddAttribute(106, "class", "event-card");
            // Clicking a card sets selected, so the next render shows that event's workspace.
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selected = item));

            builder.OpenElement(108, "div");
            builder.AddAttribute(109, "class", "event-date");
            builder.OpenElement(110, "strong");
            // The UTC start is shown in the local time zone; "dd" and "MMM" follow the current
            // culture, so 5 March shows "05" and "MAR" under an English culture.
            builder.AddContent(111, item.StartsUtc.LocalDateTime.ToString("dd"));
            builder.CloseElement();
            builder.AddMarkupContent(112, "\n                ");
            builder.OpenElement(113, "span");
            builder.AddContent(114, item.StartsUtc.LocalDateTime.ToString("MMM").ToUpperInvariant());
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n            ");

            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "event-main");
            builder.OpenElement(118, "h3");
            builder.AddContent(119, item.Title);
            builder.CloseElement();
            builder.AddMarkupContent(120, "\n                ");
            builder.OpenElement(121, "span");
            builder.AddContent(122, item.StartsUtc.LocalDateTime.ToString("HH:mm"));
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(item.Location)) {
                builder.OpenElement(123, "small");
                builder.AddMarkupContent(124, "⌖ ");
                builder.AddContent(125, item.Location);
                builder.CloseElement();
            }
            builder.OpenElement(126, "small");
            builder.AddContent(127, LifecycleLabel(item.LifecycleStatus));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        events = await Client.GetEventsAsync();
        // Applies OpenEventId to the freshly loaded list.
        SelectOpenEvent();
    }

    protected override void OnParametersSet()
    {
        // Only a nonzero id different from the last one handled opens the form; e.g. passing 1
        // opens it, later updates still carrying 1 fall through to SelectOpenEvent, and passing 2
        // opens it again. Returning skips SelectOpenEvent, so OpenEventId does not reopen a
        // workspace in the same pass.
        if (CreateRequestId != 0 && CreateRequestId != handledCreateRequestId) {
            handledCreateRequestId = CreateRequestId;
            selected = null;
            creating = true;
            return;
        }
        // This runs on every other parameter update, so with OpenEventId set the matching event is
        // selected again even after CloseWorkspace cleared it. Before OnInitializedAsync has
        // loaded events, the lookup finds nothing and selected stays null.
        SelectOpenEvent();
    }

    async Task SearchContacts()
    {
        // Fewer than two non-space characters clears the results without calling the client; " a "
        // trims to "a" and counts as one.
        if (search.Trim().Length < 2) {
            contacts = new();
            return;
        }
        // The community is fetched again on each search, then suspended members and the signed-in
        // user are dropped and names are matched by case-insensitive substring; a null community
        // gives an empty list.
        if (CommunityId is { } communityId) {
            var group = await Client.GetCommunityAsync(communityId);
            var query = search.Trim();
            contacts = group?.Members
                .Where(x => !x.SuspendedUtc.HasValue && x.UserId != Client.Auth?.UserId && x.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(x => new PublicProfileDto(x.UserId, x.DisplayName, null, x.ProfileImageId, false))
                .ToList() ?? new();
            return;
        }
        // Outside a community the untrimmed text is passed to the user search.
        contacts = await Client.SearchUsersAsync(search);
    }

    void ToggleContact(PublicProfileDto contact, bool enabled)
    {
        if (enabled) {
            selectedContacts.Add(contact.UserId);
            // HashSet.Add ignores a duplicate id and the indexer overwrites an existing name, so
            // checking the same contact twice leaves one entry.
            selectedContactNames[contact.UserId] = contact.DisplayName;
        }
        else RemoveContact(contact.UserId);
    }

    void RemoveContact(Guid userId)
    {
        // Both removals are no-ops when the id is absent.
        selectedContacts.Remove(userId);
        selectedContactNames.Remove(userId);
    }

    async Task Create()
    {
        // An unparseable start returns silently and leaves the form open with everything entered.
        if (!DateTime.TryParse(startsLocal, out var starts)) return;
        DateTimeOffset? ends = null;
        // Strings from datetime-local parse with unspecified kind, which the DateTimeOffset
        // constructor treats as local time, so the offset sent is the machine's local one.
        if (DateTime.TryParse(endsLocal, out var parsedEnds)) ends = new DateTimeOffset(parsedEnds);
        await Client.CreateEventAsync(new(title, description, location, new DateTimeOffset(starts), ends,
            selectedContacts.ToList(), true, CommunityId, CommunityId is null ? CommunityEventInviteMode.SelectedMembers : inviteMode));
        // Reset only runs after CreateEventAsync completes; if it throws, the exception propagates
        // and the form keeps its values.
        creating = false;
        // startsLocal, endsLocal and inviteMode are not reset, so the next form starts with the
        // previous times and mode.
        title = ""; description = null; location = null;
        selectedContacts.Clear(); selectedContactNames.Clear(); contacts = new(); search = "";
        // Reloads the list so the new event appears, re-applies OpenEventId to the new list, then
        // notifies the parent last.
        events = await Client.GetEventsAsync();
        SelectOpenEvent();
        await OnEventsChanged.InvokeAsync();
    }

    /// <summary>
    /// Returns a completed Task so it fits the async EventCallback handed to the workspace as
    /// OnBack.
    /// </summary>
    Task CloseWorkspace() { selected = null; return Task.CompletedTask; }

    /// <summary>
    /// Statuses without a label fall back to the enum member's name.
    /// </summary>
    static string LifecycleLabel(BuzzEventLifecycleStatus status) => status switch
    {
        BuzzEventLifecycleStatus.Planned => "Geplant",
        BuzzEventLifecycleStatus.Upcoming => "Bevorstehend",
        BuzzEventLifecycleStatus.Running => "Läuft",
        BuzzEventLifecycleStatus.Ended => "Beendet",
        BuzzEventLifecycleStatus.Archived => "Archiviert",
        BuzzEventLifecycleStatus.Cancelled => "Abgesagt",
        _ => status.ToString()
    };

    void SelectOpenEvent()
    {
        // With OpenEventId null selected is left as is; with an id not in events, FirstOrDefault
        // returns null and the workspace closes.
        if (OpenEventId is { } id) selected = events.FirstOrDefault(x => x.Id == id);
    }
}
