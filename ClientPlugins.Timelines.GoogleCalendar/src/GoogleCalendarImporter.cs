/*
 * Turns Google Calendar events into ManicTime activities. GetEvents waits for the service's
 * events, builds one group per returned calendar and one activity per kept event, and flattens
 * them into a single array with each event's times clipped to the requested range.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
	private readonly GoogleCalendarService _googleCalendarService;
	private readonly GlobalAppSettings _globalAppSettings;

	public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
	{
		_googleCalendarService = googleCalendarService;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// Reading .Result blocks the caller until the service returns; the day view loader calls this
	/// from a queued work item.
	/// </summary>
	public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
		=> _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
				.Result.SelectMany(calendarGroup =>
				{
					// The day start shift is read from a settings snapshot once per calendar group
					// and sets the AsStartDate bounds in the filter below.
					var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
					var group = createGroup();
					group.SourceId = calendarGroup.Id;
					group.DisplayName = group.DisplayKey = calendarGroup.Title;
					group.Color = calendarGroup.Color;
					// All-day events are always kept; timed events are kept only if they start on
					// or before the shifted start of to and end on or after the shifted start of
					// from, so every event that overlaps the range.
					return calendarGroup.CalendarEvents
						.Where(e => e.IsAllDay || (e.StartTime.FromUnshiftedDateTime() <= to.AsStartDate(dayStartShift) && e.EndTime.FromUnshiftedDateTime() >= from.AsStartDate(dayStartShift)))
							.Select(e =>
							{
								var activity = createActivity();
								activity.SourceId = e.Id;
								// Example: summary "Standup" with location "Room 2" gives "Standup
								// (Room 2)", while a null or empty location leaves only the
								// summary.
								activity.DisplayName = $"{e.Summary}{(string.IsNullOrEmpty(e.Location) ? "" : $" ({e.Location})")}";
								activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(e.Description);
								activity.Group = group;
								activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(e.Description);
								// All-day events cover the whole requested range and are marked
								// inactive. Timed events are clamped to the range: an event from
								// 08:00 to 10:00 with from at 09:00 becomes 09:00 to 10:00.
								if (e.IsAllDay)
								{
									activity.StartTime = from;
									activity.EndTime = to;
									activity.IsActive = false;
								}
								else
								{
									activity.StartTime = from > e.StartTime ? from : e.StartTime;
									activity.EndTime = to < e.EndTime ? to : e.EndTime;
								}
							return activity;
						});
				})
			.ToArray();
}
