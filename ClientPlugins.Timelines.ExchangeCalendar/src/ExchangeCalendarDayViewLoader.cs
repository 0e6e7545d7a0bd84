/*
 * Loads Exchange calendar events for a day view on a worker thread and reports them through a
 * callback. BeginLoad returns at once; the queued work checks the time range, then for each
 * requested timeline updates the shared credentials if the timeline has an access token and asks
 * the importer for events between the two local times with the current day start shift. The
 * callback receives one result per timeline together with any exception caught along the way.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
            DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Run the long running operation asynchronously, so that we have the DayView window displayed.
            // Otherwise you lock the UI to wait for the fetch to return.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                Exception? exception = null;
                // Every key gets an entry up front, so when a later step throws, the callback
                // still sees all requested timelines, with those not yet loaded holding null.
                var results = timelinesWithTimestamps.Keys.ToDictionary(t => t, t => default(DayViewLoadResult)!);

                // Call onLoadComplete in all cases.
                try
                {
                    // Zero length day view load requests do not make any sense.
                    if (fromLocalTime >= toLocalTime && fromLocalTime != DateTime.MaxValue)
                        throw new ArgumentOutOfRangeException(nameof(fromLocalTime));

                    // A failure on one timeline ends the loop, so timelines after it keep their
                    // null entry while earlier ones keep their loaded result.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A timeline of any other type throws InvalidCastException, which is
                        // caught below and handed to the callback.
                        var exchangeTimeline = (ExchangeCalendarTimeline)timeline;
                        if (exchangeTimeline.AccessToken != null)
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);
                        // The day start shift is read from a fresh settings snapshot for each
                        // timeline rather than once per load.
                        var activities = ExchangeCalendarImporter.GetEvents(exchangeTimeline, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, _office365CalenderService, _ipe.Decrypt, _globalAppSettings.GetSnapshot().GetDayStartShift());

                        results[timeline] =
                            new DayViewLoadResult(activities, Array.Empty<Folder>(), null);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                finally
                {
                    // Runs on the worker thread, not the caller's, whether or not the load threw.
                    onLoadComplete(results, exception);
                }
            });
        }
    }
}
