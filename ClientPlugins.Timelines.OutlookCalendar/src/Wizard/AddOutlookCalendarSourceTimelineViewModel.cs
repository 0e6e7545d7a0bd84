/*
 * A single-page wizard step where the user picks local Outlook calendar folders, a title, an
 * update interval in seconds and whether categories are used, then creates or updates an Outlook
 * calendar timeline in the shared wizard state. On load it lists the calendar folders and, when
 * State.EditedTimeline is set, pre-fills the fields from it. When the wizard asks to move on,
 * CanMoveToNextPage runs ConnectionSucceeded on the UI dispatcher. That method normalizes the
 * interval and calls TryAddSourceToTimeline, which builds the timeline, test-imports today's
 * events and registers the timeline with the state, storing any exception in Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GlobalAppSettings _globalAppSettings;
		private string _updateInterval;
		private string _title;
		private List<OutlookCalendarModelItem> _outlookCalendars;
		private bool _connectionStatusVisible;
		private Exception _error;
		private bool _useCategories;

		public string UpdateInterval
		{
			get { return _updateInterval; }
			set
			{
				if (_updateInterval == value) return;
				_updateInterval = value;
				OnPropertyChanged(nameof(UpdateInterval));
			}
		}

		public string Title
		{
			get { return _title; }
			set
			{
				if (_title == value) return;
				_title = value;
				OnPropertyChanged(nameof(Title));
			}
		}

		public List<OutlookCalendarModelItem> OutlookCalendars
		{
			get { return _outlookCalendars; }
			set
			{
				if (_outlookCalendars == value) return;
				_outlookCalendars = value;
				OnPropertyChanged(nameof(OutlookCalendars));
			}
		}

		public bool ConnectionStatusVisible
		{
			get { return _connectionStatusVisible; }
			set
			{
				if (_connectionStatusVisible == value) return;
				_connectionStatusVisible = value;
				OnPropertyChanged(nameof(ConnectionStatusVisible));
			}
		}

		public Exception Error
		{
			get { return _error; }
			set
			{
				if (_error == value) return;
				_error = value;
				OnPropertyChanged(nameof(Error));
			}
		}

		/// <summary>
		/// This is computed, so the OutlookCalendars setter does not raise a change for it;
		/// OnViewLoaded raises it explicitly once the list is filled.
		/// </summary>
		public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

		public bool UseCategories
		{
			get { return _useCategories; }
			set
			{
				if (_useCategories == value) return;
				_useCategories = value;
				OnPropertyChanged(nameof(UseCategories));
			}
		}

		public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			_timelineFactory = timelineFactory;
			_timelineEntityFactory = timelineEntityFactory;
			_globalAppSettings = globalAppSettings;
			Name = Translation.Current["Window.OutlookCalendarTimelineEditor.Title"];
			Title = Translation.Current["Window.OutlookCalendarTimelineEditor.Title"];
			// 120 seconds is the default; TryAddSourceToTimeline and ConnectionSucceeded fall back
			// to the same value.
			UpdateInterval = "120";
			HelpTopic = WebTopics.HelpAddOutlookTimeline;
			UseCategories = true;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
			OutlookCalendars = outlookCalendarFolders.Select( a => new OutlookCalendarModelItem { OutlookCalendarFolder = a }).ToList();
			// When there is exactly one folder, it is checked so the user can finish without
			// selecting anything.
			if (OutlookCalendars.Count() == 1)
			{
				OutlookCalendars[0].IsChecked = true;
			}

			if (State.EditedTimeline != null)
			{
				// Folders whose Id matches a stored OutlookCalendarId are checked, in addition to
				// any automatic check from the single-folder case above.
				OutlookCalendars.Where(a => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id)).Each(a => a.IsChecked = true);
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Window.OutlookCalendarTimelineEditor.Title"] : State.EditedTimeline.DisplayName;
				// The interval is shown in whole seconds, so a two-minute TimeSpan becomes "120".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
				UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
			}
			OnPropertyChanged(nameof(MultipleCalendars));
		}

		private int GetExistingCalendarColor(string calendarId)
		{
			if (State.EditedTimeline != null)
			{
				// This keeps the color already stored for the folder; folders not yet in the
				// timeline fall through to RGB (75, 0, 130).
				var existingCalendar = ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == calendarId);
				if (existingCalendar != null)
				{
					return existingCalendar.Color;
				}
			}
			return ColorHelper.RgbValuesToColor(75, 0, 130);
		}

		private bool TryAddSourceToTimeline()
		{
			try
			{
				var outlookCalendars = OutlookCalendars.Where(b => b.IsChecked).Select(a => new OutlookCalendar
				{
					Name = a.OutlookCalendarFolder.Name, OutlookCalendarId = a.OutlookCalendarFolder.Id, Color = GetExistingCalendarColor(a.OutlookCalendarFolder.Id)
				}).ToList();
				// With no folder checked, this returns false without setting Error, so the status
				// shown is based on whatever Error held before.
				if (outlookCalendars.Count() == 0)
				{
					return false;
				}

				OutlookCalendarTimeline timeline;
				if (State.EditedTimeline == null)
				{
					timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
					timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
				}
				else
				{
					timeline = (OutlookCalendarTimeline)State.EditedTimeline;
				}

				timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Window.OutlookCalendarTimelineEditor.Title"];
				// ConnectionSucceeded has already replaced a missing or non-integer value with
				// "120", so on that path int.Parse gets a valid number. For example, "300" becomes
				// five minutes.
				timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 120 : int.Parse(UpdateInterval));
				timeline.OutlookCalendars = outlookCalendars;
				timeline.UseCategories = UseCategories;
				timeline.SourceAddress = "";

				// This trial import covers today's date up to tomorrow's date, as given by Clock,
				// and applies the day-start shift from a settings snapshot. If it throws, the
				// catch block records the error and the timeline is neither added nor updated.
				OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
					Clock.Now().Date,
					(Clock.Now().AddDays(1)).Date,
					DayStartShiftAppSettingsExtensions.GetDayStartShift(_globalAppSettings.GetSnapshot(null, false)));

				// On the edit path, the edited timeline object has already been changed above.
				// This call only tells the state about the change.
				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}
			}
			catch (Exception e)
			{
				Error = e;
				return false;
			}
			return true;
		}

		/// <summary>
		/// The wizard has only this one page, so there is no next page and IsLastPage is true.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage => true;

		/// <summary>
		/// A blank or non-numeric interval is reset to "120" so that the int.Parse in
		/// TryAddSourceToTimeline does not fail. Any failure makes the connection status visible.
		/// </summary>
		private bool ConnectionSucceeded()
		{
			if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
			{
				UpdateInterval = "120";
			}
			if (!TryAddSourceToTimeline())
			{
				ConnectionStatusVisible = true;
				return false;
			}
			return true;
		}

		public override Task<bool> CanMoveToNextPage()
		{
			// Task.Run moves the work off the caller, but Dispatcher.Invoke sends
			// ConnectionSucceeded back to the UI thread. There, the bound property setters and the
			// Outlook calls run, while the pool thread blocks until they finish.
			return Task.Run(() => Application.Current.Dispatcher.Invoke(ConnectionSucceeded));
		}
	}
}
