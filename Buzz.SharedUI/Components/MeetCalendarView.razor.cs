/*
 * Builds the data behind a meetings calendar by merging conversations whose titles start with
 * "BuzzMeets" with events fetched once at startup, filtering both by the same text and ordering
 * them by local start time. One anchor date and a mode (month, week or day) decide the visible
 * range. Previous and next move the anchor by one unit of the mode, and selecting a day switches
 * to day mode. Starting a meet hands the item's conversation id to the parent through the
 * callback.
 */
using Buzz.Contracts;
using Buzz.SharedUI.Services;
using Microsoft.AspNetCore.Components;

namespace Buzz.SharedUI.Components;

public partial class MeetCalendarView
{
	[Parameter] public EventCallback<Guid> OnStartMeet { get; set; }
	[Inject] private IPlatformNotifications Notifications { get; set; } = default!;
	[Inject] private BuzzClient Client { get; set; } = default!;

	private string filter = "";
	private IReadOnlyList<EventDto> events = Array.Empty<EventDto>();
	private DateTime calendarAnchor = DateTime.Today;
	private CalendarMode calendarMode = CalendarMode.Month;

	protected override async Task OnInitializedAsync()
	{
		// Every platform other than "web", compared case-insensitively, opens in day view.
		if (!string.Equals(Notifications.Platform, "web", StringComparison.OrdinalIgnoreCase))
		{
			calendarMode = CalendarMode.Day;
		}

		// Events load only here, while conversations are re-read from the client on each access to
		// CalendarItems.
		events = await Client.GetEventsAsync();
	}

	/// <summary>
	/// A conversation with no last activity falls on today and has no end time. An empty or
	/// whitespace filter keeps everything.
	/// </summary>
	private IEnumerable<CalendarMeetItem> CalendarItems => Client.VisibleConversations(includeInternal: false)
		.Where(IsBuzzMeetsConversation)
		.Where(x => string.IsNullOrWhiteSpace(filter) || x.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
		.Select(x => new CalendarMeetItem(x.Title, x.LastActivityUtc?.LocalDateTime ?? DateTime.Today, null, x.Id, false))
		.Concat(events
			.Where(x => string.IsNullOrWhiteSpace(filter) || x.Title.Contains(filter, StringComparison.OrdinalIgnoreCase))
			.Select(x => new CalendarMeetItem(x.Title, x.StartsUtc.LocalDateTime, x.EndsUtc?.LocalDateTime, x.ConversationId, true)))
		.OrderBy(x => x.StartsLocal);

	/// <summary>
	/// The week title spans Monday to Sunday of the anchor's week.
	/// </summary>
	private string CalendarTitle => calendarMode switch
	{
		CalendarMode.Month => calendarAnchor.ToString("MMMM yyyy"),
		CalendarMode.Week => $"{StartOfWeek(calendarAnchor):dd.MM.} - {StartOfWeek(calendarAnchor).AddDays(6):dd.MM.yyyy}",
		CalendarMode.Day => calendarAnchor.ToString("dddd, dd.MM.yyyy"),
		_ => ""
	};

	private IEnumerable<DateTime> MonthDays
	{
		get
		{
			var first = new DateTime(calendarAnchor.Year, calendarAnchor.Month, 1);
			var start = StartOfWeek(first);
			// Six weeks from the Monday on or before the 1st always cover the month. The worst
			// case is a 31-day month starting on Sunday, which needs 6 + 31 = 37 cells.
			for (var i = 0; i < 42; i++) yield return start.AddDays(i);
		}
	}

	/// <summary>
	/// Every mode except Week, Month included, yields just the anchor date.
	/// </summary>
	private IEnumerable<DateTime> VisibleCalendarDays => calendarMode == CalendarMode.Week
		? Enumerable.Range(0, 7).Select(x => StartOfWeek(calendarAnchor).AddDays(x))
		: new[] { calendarAnchor.Date };

	/// <summary>
	/// Items match only on their start date, so an event running past midnight shows on its first
	/// day alone.
	/// </summary>
	private IEnumerable<CalendarMeetItem> CalendarItemsForDay(DateTime day) => CalendarItems.Where(x => x.StartsLocal.Date == day.Date);

	private void SelectCalendarDay(DateTime day)
	{
		calendarAnchor = day.Date;
		calendarMode = CalendarMode.Day;
	}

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

	private Task StartCalendarMeet(CalendarMeetItem item)
	{
		// Items with no conversation id do nothing.
		if (item.ConversationId is null) return Task.CompletedTask;
		return OnStartMeet.InvokeAsync(item.ConversationId.Value);
	}

	private static DateTime StartOfWeek(DateTime value)
	{
		// Maps DayOfWeek (Sunday = 0) to a Monday-based offset: Monday gives 0 and Sunday gives 6,
		// so weeks always start on Monday. Example: a Wednesday gives (3 + 6) % 7 = 2 days back.
		var offset = ((int)value.DayOfWeek + 6) % 7;
		return value.Date.AddDays(-offset);
	}

	private static bool IsBuzzMeetsConversation(ConversationDto conversation)
		=> conversation.Title.StartsWith("BuzzMeets", StringComparison.OrdinalIgnoreCase);

	private enum CalendarMode
	{
		Month,
		Week,
		Day
	}

	private sealed record CalendarMeetItem(string Title, DateTime StartsLocal, DateTime? EndsLocal, Guid? ConversationId, bool FromEvent);
}
