/*
 * Loads calendar events for the day view on a queued work item, so BeginLoad returns before any
 * loading happens. Each timeline's events for the whole requested local time range are fetched and
 * reported separately through onLoadComplete, so the callback may run several times and not on the
 * calling thread. A failure for one timeline is logged and reported as a null result with its
 * exception, and the loop continues with the next timeline. Only the dictionary keys are read;
 * their values are not used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception>
                onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                            // The day start shift is read from a fresh settings snapshot for each
                            // timeline, and the result carries an empty folder array.
                            var result = new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime,
                                toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                new Folder[0], null);
                            // A one-entry dictionary reports just this timeline, so results reach
                            // the caller as soon as each one is ready.
                            onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => result), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            onLoadComplete(new[] {timeline}.ToDictionary(a => a, a => (DayViewLoadResult) null),
                                exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    // This outer catch maps every timeline, including any already reported, to a
                    // null result with the same exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null),
                        exception);
                }
            });
        }
    }
}
