using System.Collections.Generic;
using System.Linq;

using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Lists calendar appointments for activity search, one day at a time from endDate back to
    /// startDate, newest first within each day.
    /// </summary>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _activityEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _activityEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Oblatix.ManicTime.Plugins.Timelines.Timeline timeline, int startDate,
            int endDate, string? query, bool matchAll)
        {
            var startDayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Walking days downward keeps results newest first overall; if startDate is greater
            // than endDate, nothing is returned.
            for (var day = endDate; day >= startDate; day--)
            {
                var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                var activities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => _activityEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline),
                    () => _activityEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    day.AsStartDateTime(startDayStartShift),
                    (day + 1).AsStartDateTime(startDayStartShift), startDayStartShift);

                // Results are sorted only within a day, since each day's window comes after the
                // previous one in the loop.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
