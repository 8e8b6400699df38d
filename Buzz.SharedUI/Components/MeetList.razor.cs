/*
 * Renders a meet list with a creation form, a filterable list of meet conversations, a month, week
 * or day calendar and an invite and participant card, all built in code with the render tree
 * builder. Meet conversations are the client's visible conversations whose title starts with
 * "BuzzMeets", optionally paired with events loaded once at initialisation. Two groups of fields
 * hold separate state: the manual* fields, inviteLink and createdConversationId serve the creation
 * form, while the active* fields serve the card under the calendar. Starting a meet, opening a
 * chat and opening participants are passed to the parent through event callbacks, while copying
 * and sharing go through JavaScript interop and the navigation manager.
 */
using Buzz.Contracts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Buzz.SharedUI.Services;

namespace Buzz.SharedUI.Components;

public class MeetList : ComponentBase
{
    /// <summary>
    /// Raised with a conversation id from the list entry, its play button, the calendar entries and
    /// the creation form; the parent decides what starting means.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnStartMeet { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenChat { get; set; }
    [Parameter] public EventCallback<Guid> OnOpenParticipants { get; set; }
    /// <summary>
    /// Only compared against each entry's id to add the "selected" class; this component never sets
    /// it.
    /// </summary>
    [Parameter] public Guid? SelectedConversationId { get; set; }
    /// <summary>
    /// Acts as a request counter from the parent: each new non-zero value opens the creation form
    /// once, as handled in OnParametersSet.
    /// </summary>
    [Parameter] public int CreateRequestId { get; set; }

    [Inject] private IJSRuntime Js { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IPairingQrCodeService Qr { get; set; } = default!;
    [Inject] private IPlatformNotifications Notifications { get; set; } = default!;
    [Inject] private BuzzClient Client { get; set; } = default!;

    /// <summary>
    /// Free-text filter applied to both the meet list and the calendar; it is bound with onchange,
    /// so it takes effect when the input commits rather than on every keystroke.
    /// </summary>
    private string filter = "";
    private CalendarMode calendarMode = CalendarMode.Month;
    /// <summary>
    /// Reference date for the calendar; month view uses only its year and month, week view its
    /// Monday-based week, day view its date.
    /// </summary>
    private DateTime calendarAnchor = DateTime.Today;
    /// <summary>
    /// Toggled by the header "+" button and forced on by a new CreateRequestId; controls whether
    /// the creation form is rendered.
    /// </summary>
    private bool creatingManual;
    private string manualTitle = "";
    private string participantSearch = "";
    private string externalEmail = "";
    private string mailMessage = "";
    /// <summary>
    /// Stays empty until CreateManual creates a conversation; the invite section of the creation
    /// form, including its start button, only renders once it is set.
    /// </summary>
    private string inviteLink = "";
    private string qrSvg = "";
    private string activeTitle = "";
    private string activeInviteLink = "";
    private string activeQrSvg = "";
    private string activeExternalEmail = "";
    private string activeMessage = "";
    /// <summary>
    /// Last CreateRequestId acted on, so a re-render with the same value does not reset the form
    /// again.
    /// </summary>
    private int handledCreateRequestId;
    /// <summary>
    /// Null until the first successful create; afterwards further clicks add members to this
    /// conversation instead of creating another.
    /// </summary>
    private Guid? createdConversationId;
    private List<PublicProfileDto> participantResults = [];
    private List<PublicProfileDto> selectedParticipants = [];
    private List<ConversationMemberDto> activeMembers = [];
    /// <summary>
    /// Cache from profile image id to a data URI, filled by LoadMemberAvatarAsync and never cleared
    /// here, so avatars already loaded are reused across cards.
    /// </summary>
    private readonly Dictionary<Guid, string> memberAvatarSources = [];
    private Guid? activeConversationId;
    /// <summary>
    /// Loaded once in OnInitializedAsync and not refreshed by this component.
    /// </summary>
    private IReadOnlyList<EventDto> events = [];

    private enum CalendarMode { Month, Week, Day }
    /// <summary>
    /// Common shape for the calendar: FromEvent marks items built from events, and a null
    /// ConversationId means the item cannot be started.
    /// </summary>
    private sealed record CalendarMeetItem(
        string Title,
        DateTime StartsLocal,
        DateTime? EndsLocal,
        Guid? ConversationId,
        bool FromEvent);

    /// <summary>
    /// Week format shows Monday and Sunday of the anchor's week, using StartOfWeek plus six days.
    /// </summary>
    private string CalendarTitle => calendarMode switch
    {
        CalendarMode.Month => calendarAnchor.ToString("MMMM yyyy"),
        CalendarMode.Week => $"{StartOfWeek(calendarAnchor):dd.MM.} - {StartOfWeek(calendarAnchor).AddDays(6):dd.MM.yyyy}",
        CalendarMode.Day => calendarAnchor.ToString("dddd, dd.MM.yyyy"),
        _ => ""
    };

    /// <summary>
    /// Always yields 42 days, six full Monday-to-Sunday rows, so every month fits; for a month
    /// whose 1st is a Thursday the grid starts on the Monday three days earlier and ends with days
    /// of the following month.
    /// </summary>
    private IEnumerable<DateTime> MonthDays
    {
        get
        {
            var first = new DateTime(calendarAnchor.Year, calendarAnchor.Month, 1);
            var start = StartOfWeek(first);
            for (var i = 0; i < 42; i++)
            {
                yield return start.AddDays(i);
            }
        }
    }

    /// <summary>
    /// In any mode other than Week this yields just the anchor date, which is what day view uses;
    /// month view reads MonthDays instead.
    /// </summary>
    private IEnumerable<DateTime> VisibleCalendarDays => calendarMode == CalendarMode.Week
        ? Enumerable.Range(0, 7).Select(x => StartOfWeek(calendarAnchor).AddDays(x))
        : [calendarAnchor.Date];

    /// <summary>
    /// Meet conversations are placed at their last activity time, or at today when that is null,
    /// with no end time; events are placed at their start with their optional end. Both halves
    /// apply the same filter on their own title. As a lazy query it is rebuilt each time it is
    /// enumerated, including once per calendar day.
    /// </summary>
    private IEnumerable<CalendarMeetItem> CalendarItems => Client.VisibleConversations(false)
        .Where(IsBuzzMeetsConversation)
        .Where(x => string.IsNullOrWhiteSpace(filter) || x.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
        .Select(x => new CalendarMeetItem(x.Title, x.LastActivityUtc?.LocalDateTime ?? DateTime.Today, null, x.Id, false))
        .Concat(
            events
                .Where(x => string.IsNullOrWhiteSpace(filter) || x.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(x => new CalendarMeetItem(x.Title, x.StartsUtc.LocalDateTime, x.EndsUtc?.LocalDateTime, x.ConversationId, true)))
        .OrderBy(x => x.StartsLocal);

    /// <summary>
    /// Sequence numbers are literal constants so the renderer can diff frames between renders; the
    /// same number is reused for each iteration of a loop.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "content chat-list-panel meet-list-panel");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-head");
        builder.AddMarkupContent(4, "<div><h1>BuzzMeets</h1>\n            <p>BuzzMeets und Event-BuzzMeets</p></div>\n        ");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "hex-button");
        builder.AddAttribute(7, "title", "BuzzMeets manuell anlegen");
        // Flipping the flag re-renders the component, which shows or hides the creation form.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => creatingManual = !creatingManual));
        builder.AddContent(9, "+");
        builder.CloseElement();
        builder.CloseElement();

        if (creatingManual)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "settings-card buzzmeets-invite-card");
            builder.AddMarkupContent(12, "<h2>BuzzMeets anlegen</h2>\n            ");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "placeholder", "Titel");
            builder.AddAttribute(15, "value", BindConverter.FormatValue(manualTitle));
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => manualTitle = value, manualTitle));
            // Tells the renderer that the binder updates the value attribute, so the input stays
            // in step with manualTitle.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(17, "\n\n            ");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "buzzmeets-participant-picker");
            builder.OpenElement(20, "input");
            // keyup follows the input event whose binder has already stored the text in
            // participantSearch, so the search sees what was just typed.
            builder.AddAttribute(21, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchParticipants));
            builder.AddAttribute(22, "placeholder", "Buzz-Kontakte auswählen");
            builder.AddAttribute(23, "value", BindConverter.FormatValue(participantSearch));
            builder.AddAttribute(24, "oninput", EventCallback.Factory.CreateBinder(this, value => participantSearch = value, participantSearch));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            if (participantResults.Count > 0)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "buzzmeets-participant-results");
                // Contacts already selected are hidden from the results, so the same person cannot
                // be offered twice.
                foreach (var contact in participantResults.Where(x => selectedParticipants.All(y => y.UserId != x.UserId)))
                {
                    builder.OpenElement(27, "button");
                    builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddParticipant(contact)));
                    builder.OpenElement(29, "span");
                    builder.AddContent(30, contact.DisplayName);
                    builder.CloseElement();
                    builder.AddMarkupContent(31, "\n                                ");
                    builder.OpenElement(32, "small");
                    builder.AddContent(33, contact.StatusText ?? "Buzz-Kontakt");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            if (selectedParticipants.Count > 0)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "buzzmeets-selected-participants");
                foreach (var contact in selectedParticipants)
                {
                    builder.OpenElement(36, "button");
                    builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveParticipant(contact.UserId)));
                    builder.AddContent(38, contact.DisplayName);
                    builder.AddContent(39, " ");
                    builder.AddMarkupContent(40, "<span>×</span>");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(41, "\n\n            ");

            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "class", "primary");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateManual));
            // The label switches once a conversation exists, because CreateManual then adds
            // members instead of creating.
            builder.AddContent(45, createdConversationId is null ? "Anlegen" : "Aktualisieren");
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(inviteLink))
            {
                builder.AddMarkupContent(46, "<h2>Einladung</h2>\n                ");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "copy-row");
                builder.OpenElement(49, "input");
                builder.AddAttribute(50, "readonly");
                builder.AddAttribute(51, "value", inviteLink);
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                    ");
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "secondary");
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyInviteText(inviteLink, true)));
                builder.AddContent(56, "Link kopieren");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                ");

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "qr-share");
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "buzzmeets-qr");
                // The SVG from the QR service is inserted as raw markup rather than as escaped
                // text.
                builder.AddContent(62, (MarkupString)qrSvg);
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n                    ");
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "secondary");
                builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyQrCode(qrSvg, inviteLink)));
                builder.AddContent(67, "QR-Code kopieren");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(68, "\n                ");

                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "buzzmeets-external-mail");
                builder.OpenElement(71, "input");
                builder.AddAttribute(72, "placeholder", "Externe E-Mail-Adresse");
                builder.AddAttribute(73, "value", BindConverter.FormatValue(externalEmail));
                builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, value => externalEmail = value, externalEmail));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                    ");
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "secondary");
                // Passes the creation form's own conversation, link, title and address so
                // SendExternalMailInvite serves both cards.
                builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendExternalMailInvite(createdConversationId, inviteLink, manualTitle, externalEmail)));
                builder.AddContent(79, "Einladung per Mail");
                builder.CloseElement();
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(mailMessage))
                {
                    builder.OpenElement(80, "small");
                    builder.AddContent(81, mailMessage);
                    builder.CloseElement();
                }

                builder.OpenElement(82, "button");
                builder.AddAttribute(83, "class", "primary");
                // inviteLink is only set together with createdConversationId in CreateManual, and
                // OnParametersSet clears both, so the id has a value whenever this section is
                // rendered.
                builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStartMeet.InvokeAsync(createdConversationId!.Value)));
                builder.AddContent(85, "BuzzMeets starten");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "search");
        builder.AddMarkupContent(88, "<span>⌕</span>\n        ");
        builder.OpenElement(89, "input");
        builder.AddAttribute(90, "placeholder", "BuzzMeets oder Event suchen");
        builder.AddAttribute(91, "value", BindConverter.FormatValue(filter));
        builder.AddAttribute(92, "onchange", EventCallback.Factory.CreateBinder(this, value => filter = value, filter));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The list filter also matches on the nearest event's title, so an entry can appear under
        // a search that only the event title matches.
        foreach (var conversation in Client.VisibleConversations(false).Where(IsBuzzMeetsConversation).Where(MatchesMeetFilter))
        {
            // Looked up once per entry and reused for the hover text, title and subtitle.
            var eventInfo = EventForConversation(conversation.Id);
            builder.OpenElement(93, "article");
            builder.AddAttribute(94, "class", "chat meet-entry " + (SelectedConversationId == conversation.Id ? "selected" : ""));
            builder.AddAttribute(95, "title", EventHoverTitle(eventInfo));
            // Clicking anywhere on the entry starts the meet; the action buttons below stop
            // propagation so their clicks do not also trigger this.
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStartMeet.InvokeAsync(conversation.Id)));
            builder.AddMarkupContent(97, "<div class=\"avatar\">M</div>\n            ");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "chat-main");
            builder.OpenElement(100, "strong");
            builder.AddContent(101, MeetDisplayTitle(conversation.Title, eventInfo));
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n                ");
            builder.OpenElement(103, "span");
            builder.AddContent(104, MeetSubtitle(conversation, eventInfo));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n            ");

            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "meet-entry-actions");

            builder.OpenElement(108, "button");
            builder.AddAttribute(109, "class", "meet-entry-start");
            builder.AddAttribute(110, "title", "BuzzMeets starten");
            builder.AddAttribute(111, "aria-label", "BuzzMeets starten");
            // Without stopping propagation the enclosing article would also receive the click and
            // start the meet in addition to this action.
            builder.AddEventStopPropagationAttribute(112, "onclick", true);
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnStartMeet.InvokeAsync(conversation.Id)));
            builder.AddMarkupContent(114, "<span class=\"line-icon play\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(115, "\n            ");

            builder.OpenElement(116, "button");
            builder.AddAttribute(117, "class", "meet-entry-action");
            builder.AddAttribute(118, "title", "Chat lesen");
            builder.AddAttribute(119, "aria-label", "Chat lesen");
            builder.AddEventStopPropagationAttribute(120, "onclick", true);
            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenChat.InvokeAsync(conversation.Id)));
            builder.AddMarkupContent(122, "<span class=\"line-icon chats\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n            ");

            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "meet-entry-action");
            builder.AddAttribute(126, "title", "Einladung anzeigen");
            builder.AddAttribute(127, "aria-label", "Einladung anzeigen");
            builder.AddEventStopPropagationAttribute(128, "onclick", true);
            builder.AddAttribute(129, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowInvite(conversation)));
            builder.AddMarkupContent(130, "<span class=\"line-icon link\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(131, "\n            ");

            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "meet-entry-action");
            builder.AddAttribute(134, "title", "Teilnehmer anzeigen");
            builder.AddAttribute(135, "aria-label", "Teilnehmer anzeigen");
            builder.AddEventStopPropagationAttribute(136, "onclick", true);
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpenParticipants.InvokeAsync(conversation.Id)));
            builder.AddMarkupContent(138, "<span class=\"line-icon contacts\"></span>");
            builder.CloseElement();
            builder.AddMarkupContent(139, "\n            ");

            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "class", "meet-entry-action");
            builder.AddAttribute(142, "title", "BuzzMeets wiederholen");
            builder.AddAttribute(143, "aria-label", "BuzzMeets wiederholen");
            builder.AddEventStopPropagationAttribute(144, "onclick", true);
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RepeatMeet(conversation)));
            builder.AddMarkupContent(146, "<span class=\"line-icon repeat\"></span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(147, "section");
        builder.AddAttribute(148, "class", "buzzmeets-calendar");
        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "buzzmeets-view-tabs");
        builder.OpenElement(151, "button");
        builder.AddAttribute(152, "class", calendarMode == CalendarMode.Month ? "active" : "");
        builder.AddAttribute(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => calendarMode = CalendarMode.Month));
        builder.AddContent(154, "Monat");
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n            ");
        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "class", calendarMode == CalendarMode.Week ? "active" : "");
        builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => calendarMode = CalendarMode.Week));
        builder.AddContent(159, "Woche");
        builder.CloseElement();
        builder.AddMarkupContent(160, "\n            ");
        builder.OpenElement(161, "button");
        builder.AddAttribute(162, "class", calendarMode == CalendarMode.Day ? "active" : "");
        builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => calendarMode = CalendarMode.Day));
        builder.AddContent(164, "Tag");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n        ");

        builder.OpenElement(166, "header");
        builder.OpenElement(167, "button");
        builder.AddAttribute(168, "class", "meet-entry-action");
        builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousCalendar));
        builder.AddMarkupContent(170, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(171, "\n            ");
        builder.OpenElement(172, "strong");
        builder.AddContent(173, CalendarTitle);
        builder.CloseElement();
        builder.AddMarkupContent(174, "\n            ");
        builder.OpenElement(175, "button");
        builder.AddAttribute(176, "class", "meet-entry-action");
        builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextCalendar));
        builder.AddMarkupContent(178, "›");
        builder.CloseElement();
        builder.CloseElement();

        if (calendarMode == CalendarMode.Month)
        {
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "class", "calendar-grid month");
            foreach (var day in MonthDays)
            {
                builder.OpenElement(181, "article");
                // Days outside the anchor month get "muted" and the current date gets "today"; an
                // empty class leaves extra spaces, which are harmless in a class list.
                builder.AddAttribute(182, "class", "calendar-cell " + (day.Month == calendarAnchor.Month ? "" : "muted") + " " + (day.Date == DateTime.Today ? "today" : ""));
                builder.OpenElement(183, "button");
                builder.AddAttribute(184, "class", "calendar-day");
                // Clicking a day number jumps straight into day view for that date.
                builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectCalendarDay(day)));
                builder.AddContent(186, day.Day);
                builder.CloseElement();
                // At most three items per cell in month view; day and week views list every item.
                foreach (var item in CalendarItemsForDay(day).Take(3))
                {
                    builder.AddContent(187, CalendarItemButton(item));
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "calendar-list");
            foreach (var day in VisibleCalendarDays)
            {
                builder.OpenElement(190, "section");
                builder.AddAttribute(191, "class", "calendar-day-section");
                builder.OpenElement(192, "h3");
                builder.AddContent(193, day.ToString("dddd, dd.MM."));
                builder.CloseElement();
                // CalendarItemsForDay is enumerated twice here, once to test for items and once to
                // render them.
                if (!CalendarItemsForDay(day).Any())
                {
                    builder.AddMarkupContent(194, "<p>Keine geplanten BuzzMeets.</p>");
                }

                foreach (var item in CalendarItemsForDay(day))
                {
                    builder.AddContent(195, CalendarAgendaItem(item));
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        // The card appears once any of ShowInvite, ShowParticipants or RepeatMeet has set an
        // active conversation, and stays until a different one replaces it.
        if (activeConversationId.HasValue)
        {
            builder.OpenElement(196, "div");
            builder.AddAttribute(197, "class", "settings-card buzzmeets-invite-card");
            builder.OpenElement(198, "h2");
            builder.AddContent(199, activeTitle);
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(activeInviteLink))
            {
                builder.OpenElement(200, "div");
                builder.AddAttribute(201, "class", "copy-row");
                builder.OpenElement(202, "input");
                builder.AddAttribute(203, "readonly");
                builder.AddAttribute(204, "value", activeInviteLink);
                builder.CloseElement();
                builder.AddMarkupContent(205, "\n                    ");
                builder.OpenElement(206, "button");
                builder.AddAttribute(207, "class", "secondary");
                builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyInviteText(activeInviteLink, true)));
                builder.AddContent(209, "Link kopieren");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(210, "\n                ");

                builder.OpenElement(211, "div");
                builder.AddAttribute(212, "class", "qr-share");
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "buzzmeets-qr");
                builder.AddContent(215, (MarkupString)activeQrSvg);
                builder.CloseElement();
                builder.AddMarkupContent(216, "\n                    ");
                builder.OpenElement(217, "button");
                builder.AddAttribute(218, "class", "secondary");
                builder.AddAttribute(219, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyQrCode(activeQrSvg, activeInviteLink)));
                builder.AddContent(220, "QR-Code kopieren");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(221, "\n                ");

                builder.OpenElement(222, "div");
                builder.AddAttribute(223, "class", "buzzmeets-external-mail");
                builder.OpenElement(224, "input");
                builder.AddAttribute(225, "placeholder", "Externe E-Mail-Adresse");
                builder.AddAttribute(226, "value", BindConverter.FormatValue(activeExternalEmail));
                builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, value => activeExternalEmail = value, activeExternalEmail));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(228, "\n                    ");
                builder.OpenElement(229, "button");
                builder.AddAttribute(230, "class", "secondary");
                builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendExternalMailInvite(activeConversationId, activeInviteLink, activeTitle, activeExternalEmail)));
                builder.AddContent(232, "Einladung per Mail");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (activeMembers.Count > 0)
            {
                builder.OpenElement(233, "div");
                builder.AddAttribute(234, "class", "buzzmeets-member-list");
                foreach (var member in activeMembers)
                {
                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "class", "participant-row");
                    // Falls back to initials when the member has no profile image or its download
                    // has not succeeded yet.
                    if (member.ProfileImageId is { } imageId && memberAvatarSources.TryGetValue(imageId, out var avatarSource))
                    {
                        builder.OpenElement(237, "img");
                        builder.AddAttribute(238, "class", "avatar small avatar-image");
                        builder.AddAttribute(239, "src", avatarSource);
                        builder.AddAttribute(240, "alt", member.DisplayName);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(241, "div");
                        builder.AddAttribute(242, "class", "avatar small");
                        builder.AddContent(243, Initials(member.DisplayName));
                        builder.CloseElement();
                    }

                    builder.OpenElement(244, "div");
                    builder.OpenElement(245, "strong");
                    builder.AddContent(246, member.DisplayName);
                    builder.CloseElement();
                    if (member.IsCreator)
                    {
                        builder.AddMarkupContent(247, "<span>Veranstalter</span>");
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(activeMessage))
            {
                builder.OpenElement(248, "small");
                builder.AddContent(249, activeMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Platforms other than "web", compared case-insensitively, start in day view; the web keeps
    /// month view. Events are then fetched once for the list and calendar.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.Equals(Notifications.Platform, "web", StringComparison.OrdinalIgnoreCase))
        {
            calendarMode = CalendarMode.Day;
        }

        events = await Client.GetEventsAsync();
    }

    /// <summary>
    /// Runs after every parameter update, so the counter comparison keeps the form from being reset
    /// on each render. Example: the parent sends 1, the form opens and is cleared; a later render
    /// with 1 returns early; sending 2 opens and clears it again. Selected participants and the
    /// search text are not touched.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (CreateRequestId == 0 || CreateRequestId == handledCreateRequestId)
        {
            return;
        }

        handledCreateRequestId = CreateRequestId;
        creatingManual = true;
        // A new request starts a new meet, so the meet created by an earlier one is let go.
        createdConversationId = null;
        manualTitle = "";
        inviteLink = "";
        qrSvg = "";
    }

    /// <summary>
    /// The title is normalised so it always starts with "BuzzMeets", which IsBuzzMeetsConversation
    /// needs to show the new conversation in the list and calendar. Example: "Team" becomes
    /// "BuzzMeets: Team", "buzzmeets weekly" is kept as trimmed, and an empty title becomes
    /// "BuzzMeets: Manuell" with the current dd.MM. HH:mm. The first call creates a meet
    /// conversation with the selected contacts; later calls send the current selection to
    /// AddGroupMembersAsync for that conversation and leave the title unchanged.
    /// </summary>
    private async Task CreateManual()
    {
        var title = string.IsNullOrWhiteSpace(manualTitle)
            ? $"BuzzMeets: Manuell {DateTime.Now:dd.MM. HH:mm}"
            : manualTitle.Trim().StartsWith("BuzzMeets", StringComparison.OrdinalIgnoreCase)
                ? manualTitle.Trim()
                : "BuzzMeets: " + manualTitle.Trim();
        if (createdConversationId is null)
        {
            var id = await Client.CreateGroupConversationAsync(
                title,
                selectedParticipants.Select(x => x.UserId).Distinct().ToList(),
                kind: ConversationKind.BuzzMeet);
            createdConversationId = id;
            // Built the same way as InviteLink: the guest path is resolved against the app's base
            // URI.
            inviteLink = new Uri(new Uri(Nav.BaseUri), $"guest-buzzmeets/{id}").ToString();
            qrSvg = Qr.CreateSvg(inviteLink);
        }
        else
        {
            await Client.AddGroupMembersAsync(createdConversationId.Value, selectedParticipants.Select(x => x.UserId).Distinct().ToList());
        }
    }

    /// <summary>
    /// Searches with fewer than two non-space characters clear the results without calling the
    /// client; longer input is sent as typed, untrimmed.
    /// </summary>
    private async Task SearchParticipants()
    {
        participantResults = participantSearch.Trim().Length < 2
            ? []
            : await Client.SearchUsersAsync(participantSearch);
    }

    /// <summary>
    /// Dedupes by user id, then empties the search box and results so the picker closes after each
    /// pick.
    /// </summary>
    private void AddParticipant(PublicProfileDto contact)
    {
        if (selectedParticipants.All(x => x.UserId != contact.UserId))
        {
            selectedParticipants.Add(contact);
        }

        participantSearch = "";
        participantResults = [];
    }

    private void RemoveParticipant(Guid userId)
    {
        selectedParticipants.RemoveAll(x => x.UserId == userId);
    }

    /// <summary>
    /// Fills the active card with the link and QR code for an existing meet; members and message
    /// are cleared, so the member list from an earlier card is not shown.
    /// </summary>
    private void ShowInvite(ConversationDto conversation)
    {
        activeConversationId = conversation.Id;
        activeTitle = conversation.Title;
        activeInviteLink = InviteLink(conversation.Id);
        activeQrSvg = Qr.CreateSvg(activeInviteLink);
        activeMembers = [];
        activeMessage = "";
    }

    /// <summary>
    /// Same as ShowInvite, but also loads the member list and their avatars; the title falls back
    /// to "BuzzMeets" when the conversation is not in the client's list.
    /// </summary>
    private async Task ShowParticipants(Guid conversationId)
    {
        activeConversationId = conversationId;
        activeTitle = Client.Conversations.FirstOrDefault(x => x.Id == conversationId)?.Title ?? "BuzzMeets";
        activeInviteLink = InviteLink(conversationId);
        activeQrSvg = Qr.CreateSvg(activeInviteLink);
        activeMembers = await Client.GetGroupMembersAsync(conversationId);
        await LoadMemberAvatarsAsync();
        activeMessage = "";
    }

    /// <summary>
    /// Creates a new meet conversation with the same members as the given one, minus the current
    /// user, and shows it in the active card. Because the title keeps the old one, which already
    /// starts with "BuzzMeets", the copy also appears in the list. Members are read again from the
    /// new conversation so the card shows what was actually created.
    /// </summary>
    private async Task RepeatMeet(ConversationDto conversation)
    {
        var members = await Client.GetGroupMembersAsync(conversation.Id);
        var memberIds = members
            .Where(x => x.UserId != Client.Auth?.UserId)
            .Select(x => x.UserId)
            .Distinct()
            .ToList();
        var title = $"{conversation.Title} Wiederholung {DateTime.Now:dd.MM. HH:mm}";
        var newId = await Client.CreateGroupConversationAsync(title, memberIds, kind: ConversationKind.BuzzMeet);
        activeConversationId = newId;
        activeTitle = title;
        activeInviteLink = InviteLink(newId);
        activeQrSvg = Qr.CreateSvg(activeInviteLink);
        activeMembers = await Client.GetGroupMembersAsync(newId);
        await LoadMemberAvatarsAsync();
        activeMessage = "BuzzMeets wurde wiederholt. Teilnehmer wurden übernommen.";
    }

    /// <summary>
    /// Collects the distinct non-null image ids not yet cached and downloads them concurrently;
    /// members sharing one image id cause a single download.
    /// </summary>
    private async Task LoadMemberAvatarsAsync()
    {
        await Task.WhenAll(activeMembers
            .Select(x => x.ProfileImageId)
            .OfType<Guid>()
            .Distinct()
            .Where(x => !memberAvatarSources.ContainsKey(x))
            .Select(LoadMemberAvatarAsync));
    }

    /// <summary>
    /// Reads the whole media stream into memory and stores it as a base64 data URI that an img
    /// element can use directly.
    /// </summary>
    private async Task LoadMemberAvatarAsync(Guid mediaId)
    {
        try
        {
            var (stream, mimeType) = await Client.DownloadMediaAsync(mediaId);
            await using (stream)
            {
                using var memory = new MemoryStream();
                await stream.CopyToAsync(memory);
                memberAvatarSources[mediaId] = $"data:{mimeType};base64,{Convert.ToBase64String(memory.ToArray())}";
            }
        }
        catch
        {
            // Participant names stay usable without an avatar.
            memberAvatarSources.Remove(mediaId);
        }
    }

    /// <summary>
    /// Serves both cards, which is why it takes the conversation, link, title and address as
    /// arguments and sets both status messages. A blank address stops early with a prompt. The mail
    /// is opened through a mailto URI with every part percent-escaped, and the forced load makes
    /// the browser hand it to the mail program instead of routing it inside the app.
    /// </summary>
    private async Task SendExternalMailInvite(Guid? conversationId, string link, string title, string email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            mailMessage = "Bitte eine E-Mail-Adresse eingeben.";
            activeMessage = "Bitte eine E-Mail-Adresse eingeben.";
            return;
        }

        // Creates the meet first when the creation form has no conversation and no link yet, so
        // there is a link to send.
        if (conversationId is null && string.IsNullOrWhiteSpace(inviteLink))
        {
            await CreateManual();
        }

        // The address is the one typed in the card whose send button was clicked.
        var address = email.Trim();
        // An empty link argument falls back to the creation form's inviteLink, which a create just
        // above may have produced.
        var invite = string.IsNullOrWhiteSpace(link) ? inviteLink : link;
        if (string.IsNullOrWhiteSpace(invite))
        {
            return;
        }

        var subject = Uri.EscapeDataString(string.IsNullOrWhiteSpace(title) ? "BuzzMeets Einladung" : title);
        var body = Uri.EscapeDataString(
            "Du bist zu BuzzMeets eingeladen.\n\n" +
            $"Link: {invite}\n\n" +
            "Du kannst ohne Buzz-Anmeldung beitreten und gibst nur deinen Namen ein.");
        Nav.NavigateTo($"mailto:{Uri.EscapeDataString(address)}?subject={subject}&body={body}", true);
        mailMessage = "Mailprogramm wurde geöffnet.";
        activeMessage = "Mailprogramm wurde geöffnet.";
    }

    /// <summary>
    /// Delegates to the page's buzzClipboard.copy function; the flag only chooses the status text,
    /// and an empty value does nothing.
    /// </summary>
    private async Task CopyInviteText(string value, bool link)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        await Js.InvokeAsync<object>("buzzClipboard.copy", value);
        mailMessage = link ? "Link kopiert." : "QR-Inhalt kopiert.";
        activeMessage = link ? "Link kopiert." : "QR-Inhalt kopiert.";
    }

    /// <summary>
    /// Sends both the SVG and the encoded link to buzzClipboard.copyQr, but returns early when the
    /// link is empty even if an SVG exists.
    /// </summary>
    private async Task CopyQrCode(string svg, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        await Js.InvokeAsync<object>("buzzClipboard.copyQr", svg, value);
        mailMessage = "QR-Code kopiert.";
        activeMessage = "QR-Code kopiert.";
    }

    /// <summary>
    /// NavigationManager.BaseUri ends with a slash, so the guest path is appended below it instead
    /// of replacing its last segment; for a base ending in "/app/" the result ends in
    /// "/app/guest-buzzmeets/" followed by the id.
    /// </summary>
    private string InviteLink(Guid conversationId)
        => new Uri(new Uri(Nav.BaseUri), $"guest-buzzmeets/{conversationId}").ToString();

    /// <summary>
    /// Takes the first letter of up to two space-separated words and upper-cases them: "blue sky
    /// team" gives "BS", a single word gives one letter, and blank input gives "?".
    /// </summary>
    private static string Initials(string value)
    {
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0
            ? "?"
            : string.Concat(parts.Take(2).Select(x => x[..1])).ToUpperInvariant();
    }

    /// <summary>
    /// The only test for what counts as a meet here: a title prefix, compared case-insensitively,
    /// rather than the conversation kind.
    /// </summary>
    private static bool IsBuzzMeetsConversation(ConversationDto conversation)
        => conversation.Title.StartsWith("BuzzMeets", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the linked event whose start is closest to now, past or future. Example: one event
    /// started 2 hours ago (120 minutes) and one starts tomorrow (1440 minutes), so the past one
    /// wins. No linked event gives null.
    /// </summary>
    private EventDto? EventForConversation(Guid conversationId)
        => events
            .Where(x => x.ConversationId == conversationId)
            .OrderBy(x => Math.Abs((x.StartsUtc - DateTimeOffset.UtcNow).TotalMinutes))
            .FirstOrDefault();

    private bool MatchesMeetFilter(ConversationDto conversation)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        return conversation.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || (EventForConversation(conversation.Id)?.Title.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// An event title takes precedence over the conversation title.
    /// </summary>
    private static string MeetDisplayTitle(string conversationTitle, EventDto? eventInfo)
        => eventInfo?.Title ?? conversationTitle;

    /// <summary>
    /// Without an event the subtitle is the last activity in local time, or "Geplant" when there is
    /// none.
    /// </summary>
    private static string MeetSubtitle(ConversationDto conversation, EventDto? eventInfo)
        => eventInfo is null
            ? conversation.LastActivityUtc?.LocalDateTime.ToString("dd.MM. HH:mm") ?? "Geplant"
            : EventTimeLabel(eventInfo);

    /// <summary>
    /// Hover text joins the event title, its time range and, if present, its description with line
    /// breaks.
    /// </summary>
    private static string EventHoverTitle(EventDto? eventInfo)
        => eventInfo is null
            ? "Kein Termin verknuepft"
            : eventInfo.Title + "\n" + EventTimeLabel(eventInfo) + (string.IsNullOrWhiteSpace(eventInfo.Description) ? "" : "\n" + eventInfo.Description);

    /// <summary>
    /// Only the end time is shown for the end, so a range crossing midnight reads like "dd.MM.yyyy
    /// 23:00 - 01:00".
    /// </summary>
    private static string EventTimeLabel(EventDto eventInfo)
    {
        var start = eventInfo.StartsUtc.LocalDateTime;
        return eventInfo.EndsUtc is { } end
            ? $"{start:dd.MM.yyyy HH:mm} - {end.LocalDateTime:HH:mm}"
            : start.ToString("dd.MM.yyyy HH:mm");
    }

    /// <summary>
    /// Matches on the local calendar date, so times of day are ignored.
    /// </summary>
    private IEnumerable<CalendarMeetItem> CalendarItemsForDay(DateTime day)
        => CalendarItems.Where(x => x.StartsLocal.Date == day.Date);

    private void SelectCalendarDay(DateTime day)
    {
        calendarAnchor = day.Date;
        calendarMode = CalendarMode.Day;
    }

    /// <summary>
    /// AddMonths clamps to the last valid day, for example the 31st of a month moves to the 30th or
    /// the 28th/29th; month view only reads the month, so the grid is unaffected.
    /// </summary>
    private void PreviousCalendar()
    {
        calendarAnchor = calendarMode switch
        {
            CalendarMode.Month => calendarAnchor.AddMonths(-1),
            CalendarMode.Week => calendarAnchor.AddDays(-7),
            CalendarMode.Day => calendarAnchor.AddDays(-1),
            _ => calendarAnchor
        };
    }

    private void NextCalendar()
    {
        calendarAnchor = calendarMode switch
        {
            CalendarMode.Month => calendarAnchor.AddMonths(1),
            CalendarMode.Week => calendarAnchor.AddDays(7),
            CalendarMode.Day => calendarAnchor.AddDays(1),
            _ => calendarAnchor
        };
    }

    /// <summary>
    /// Each fragment has its own sequence scope, so numbering starts again at 0 here. Items without
    /// a conversation are disabled, and propagation is stopped so the click stays inside the
    /// calendar cell.
    /// </summary>
    private RenderFragment CalendarItemButton(CalendarMeetItem item)
        => builder =>
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "calendar-item");
            builder.AddAttribute(2, "title", item.Title);
            builder.AddAttribute(3, "disabled", !item.ConversationId.HasValue);
            builder.AddEventStopPropagationAttribute(4, "onclick", true);
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCalendarMeet(item)));
            builder.OpenElement(6, "span");
            builder.AddContent(7, item.StartsLocal.ToString("HH:mm"));
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n        ");
            builder.OpenElement(9, "strong");
            builder.AddContent(10, item.Title);
            builder.CloseElement();
            builder.CloseElement();
        };

    /// <summary>
    /// Agenda row for week and day views: the time range, an "Event-BuzzMeets" tag for event items,
    /// and a Start button only when the item has a conversation.
    /// </summary>
    private RenderFragment CalendarAgendaItem(CalendarMeetItem item)
        => builder =>
        {
            builder.OpenElement(0, "article");
            builder.AddAttribute(1, "class", "calendar-agenda-item");
            builder.OpenElement(2, "div");
            builder.OpenElement(3, "strong");
            builder.AddContent(4, item.Title);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\n            ");
            builder.OpenElement(6, "span");
            builder.AddContent(7, item.StartsLocal.ToString("HH:mm"));
            builder.AddContent(8, item.EndsLocal is null ? "" : $" - {item.EndsLocal:HH:mm}");
            builder.CloseElement();
            if (item.FromEvent)
            {
                builder.AddMarkupContent(9, "<small>Event-BuzzMeets</small>");
            }

            builder.CloseElement();
            if (item.ConversationId.HasValue)
            {
                builder.OpenElement(10, "button");
                builder.AddAttribute(11, "class", "meet-entry-start");
                builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCalendarMeet(item)));
                builder.AddContent(13, "Start");
                builder.CloseElement();
            }

            builder.CloseElement();
        };

    /// <summary>
    /// Items without a conversation complete without raising OnStartMeet.
    /// </summary>
    private Task StartCalendarMeet(CalendarMeetItem item)
        => item.ConversationId is { } id ? OnStartMeet.InvokeAsync(id) : Task.CompletedTask;

    /// <summary>
    /// Maps DayOfWeek, where Sunday is 0, onto Monday-first offsets: Monday gives 0, Wednesday (3)
    /// gives 2 and Sunday gives 6, so subtracting the offset always lands on the Monday of the same
    /// week, with the time dropped.
    /// </summary>
    private static DateTime StartOfWeek(DateTime value)
    {
        var diff = ((int)value.DayOfWeek + 6) % 7;
        return value.Date.AddDays(-diff);
    }
}
