/*
 * Loads Google Calendar activities for the day view off the calling thread. A queued work item
 * asks GoogleCalendarImporter for each timeline's events in the requested local range. Each
 * timeline is reported through its own onLoadComplete call, so callers receive several
 * single-timeline results rather than one combined dictionary.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly GoogleCalendarImporter _googleCalendarImporter;

	public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_googleCalendarImporter = googleCalendarImporter;
	}

	public void BeginLoad(Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, dynamic> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Finkit.ManicTime.Plugins.Timelines.Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		ThreadHelper.QueueUserWorkItem(() =>
		{
			try
			{
				foreach (var timeline in timelinesWithTimestamps.Keys)
				{
					try
					{
						// Groups and activities come from the entity factory bound to this
						// timeline, and folders are empty. A timeline that is not a
						// GoogleCalendarTimeline fails in the cast and ends up in the catch below.
						onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)t).TimelineKey,
									() => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
									() => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Activities.Activity>(timeline),
									((GoogleCalendarTimeline)t).CalendarsToShow,
									fromLocalTime, toLocalTime),
								Array.Empty<Finkit.ManicTime.Plugins.Folders.Folder>(), null)), null);
					}
					catch (Exception ex)
					{
						// A failure on one timeline reports it with a null result and the
						// exception, and the loop goes on to the remaining timelines.
						onLoadComplete(new[] { timeline }.ToDictionary(t => t, _ => (DayViewLoadResult)null), ex);
					}
				}
			}
			catch (Exception ex)
			{
				onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, _ => (DayViewLoadResult)null), ex);
			}
		});
	}
}
