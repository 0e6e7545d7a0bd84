/*
 * Produces activities for a calendar timeline over a range of day numbers, newest day first, by
 * asking OutlookCalendarImporter for one day's events at a time. Each day's window runs from that
 * day's shifted start to the next day's shifted start, using a day start shift read once per
 * enumeration from the app settings. Results are yielded lazily, so the importer is only called as
 * the caller iterates.
 */
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Finkit.ManicTime.Plugins.Timelines.Timeline timeline, int startDate,
            int endDate, string? query, bool matchAll)
        {
            var startDayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Walks backwards and inclusively: startDate 5 and endDate 7 give days 7, 6, 5; a
            // startDate above endDate yields nothing.
            for (var day = endDate; day >= startDate; day--)
            {
                // The cast throws if the timeline is not an OutlookCalendarTimeline, and only once
                // iteration reaches the first day.
                var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                var activities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                    () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    day.AsStartDateTime(startDayStartShift),
                    (day + 1).AsStartDateTime(startDayStartShift), startDayStartShift);

                // Sorting each day by descending end time keeps the whole sequence newest first,
                // matching the backward day loop.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
