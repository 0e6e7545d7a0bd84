/*
 * Yields calendar activities for a timeline one day at a time, newest day first. Each day's events
 * come from the importer, using a window from that day's start to the next day's start, with the
 * configured day-start shift applied. New groups and activities are created through the entity
 * factory for this timeline.
 */
namespace ClientPlugins.Timelines.GoogleCalendar;

using System.Collections.Generic;
using System.Linq;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Common;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// This is an iterator, so nothing is fetched until enumeration begins.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAll)
    {
        Group? createGroup() => _timelineEntityFactory.Create<Group>(timeline);
        Activity? createActivity() => _timelineEntityFactory.Create<Activity>(timeline);
        // Throws InvalidCastException if the timeline is not a GoogleCalendarTimeline.
        var googleCalendarTimeline = (GoogleCalendarTimeline)timeline;
        // The shift is read once, so every day in this pass uses the same setting.
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // If startDate exceeds endDate, nothing is yielded.
        for (var current = endDate; current >= startDate; --current)
        {
            // For current 5, the window runs from the start of day 5 to the start of day 6.
            var events = _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, createGroup, createActivity, googleCalendarTimeline.CalendarsToShow, current.AsStartDateTime(dayStartShift), (current + 1).AsStartDateTime(dayStartShift));
            // Sorting by latest end first keeps the output newest-first within each day.
            foreach (var googleCalendarEvent in events.OrderByDescending(a => a.EndTime))
            {
                yield return googleCalendarEvent;
            }
        }
    }
}
