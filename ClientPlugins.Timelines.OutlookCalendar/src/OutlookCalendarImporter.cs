/*
 * Reads Outlook appointments through late-bound COM calls and turns them into plugin activities,
 * and also lists the calendar folders a user can choose from. GetEvents attaches to a running
 * Outlook or creates one, loads Outlook categories into an OutlookGroups list, then for each
 * configured calendar walks the items that overlap the requested range, clips them to that range
 * and gives each one a group. GetAllCalendarFolders creates Outlook and passes the root folder
 * collection to ProcessCalendarFolders, which recurses and collects calendar folders under
 * slash-joined path names. Every Outlook member access goes through Invoke, and the COM objects
 * obtained are released with Marshal.ReleaseComObject once their loop or method is done.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public static class OutlookCalendarImporter
	{
		/// <summary>
		///     Gets the Outlook Calendar events
		/// </summary>
		/// <param name="from">From time</param>
		/// <param name="to">To time</param>
		/// <param name="dayStartShift"></param>
		public static Activity[] GetEvents(
			List<OutlookCalendar> outlookCalendars,
			bool useCategories,
			Func<Group> getNewGroup,
			Func<Activity> getNewActivity,
			DateTime from,
			DateTime to,
			TimeSpan dayStartShift)
		{
			#region Outlook

			// Declared outside the try so the finally block can release whichever Outlook instance
			// was obtained, whether attached or newly created.
			object outlookApplication = null;
			try
			{
				try
				{
					try
					{
						outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
					}
					catch (System.IO.FileNotFoundException ex)
					{
						// A FileNotFoundException whose message lacks this code is rethrown and
						// leaves GetEvents; with the code present it is logged and the attach is
						// tried once more.
						if (!ex.Message.Contains("0x8004002"))
							throw;

						ApplicationLog.WriteError(ex);
						outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
					}
				}
				catch (COMException ex)
				{
					// A COMException from either attach attempt means no usable running instance,
					// so a new Outlook is created from its ProgID instead.
					ApplicationLog.WriteError(ex);
					outlookApplication =
						Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				}

				#region Activities

				var outlookNameSpace = Invoke(
					outlookApplication,
					"GetNamespace",
					BindingFlags.InvokeMethod,
					"MAPI"
				);

				var activities = new List<Activity>();

				#endregion

				#region Groups

				var outlookGroups = new OutlookGroups();

				// If reading categories fails with a COMException the list stays empty, and
				// GetGroup then returns the calendar's default group for every appointment.
				try
				{
					var outlookCategories = (System.Collections.IEnumerable)Invoke(
						outlookNameSpace,
						"Categories",
						BindingFlags.GetProperty
					);
					foreach (var category in outlookCategories)
					{
						var group = getNewGroup();

						group.DisplayName = Invoke(
							category,
							"Name",
							BindingFlags.GetProperty
						).ToString();
						// An unmapped color index throws ArgumentOutOfRangeException, which this
						// catch does not handle, so it ends the whole import.
						group.Color = OutlookGroups.MapOutlookColorToColor(
							(int)Invoke(
								category,
								"Color",
								BindingFlags.GetProperty
							)
						);
						// The category name serves as display key and source id, and GetGroup
						// matches appointments to the group through this DisplayName.
						group.DisplayKey = group.DisplayName;
						group.SourceId = group.DisplayName;

						outlookGroups.Add(group);
					}

					// Release happens only on success; on a COMException the collection is not
					// released.
					Marshal.ReleaseComObject(outlookCategories);
				}
				catch (COMException)
				{
				}

				#endregion

				// The Find filter keeps items overlapping [from, to]: an item from 8:00 to 10:00
				// matches a 9:00 to 17:00 range because its Start is not after 17:00 and its End
				// is not before 9:00.
				var filter = @"
( 
   [Start] <= #" + to + @"# And 
   [End] >= #" + from + @"# 
) 
";

				foreach (var outlookCalendar in outlookCalendars)
				{
					object outlookCalendarFolder;
					// A calendar without an id reads the default calendar folder; otherwise the
					// folder is looked up by its stored entry id.
					if (outlookCalendar.OutlookCalendarId == null)
					{
						// From DefaultProfile
						outlookCalendarFolder = Invoke(
							outlookNameSpace,
							"GetDefaultFolder",
							BindingFlags.InvokeMethod,
							9
						);
					}
					else
					{
						// From Entry Id
						outlookCalendarFolder = Invoke(
							outlookNameSpace,
							"GetFolderFromId",
							BindingFlags.InvokeMethod,
							outlookCalendar.OutlookCalendarId
						);
					}

					var appointmentItems = Invoke(
						outlookCalendarFolder,
						"Items",
						BindingFlags.GetProperty
					);

					var calendarGroup = getNewGroup();
					calendarGroup.Color = outlookCalendar.Color;
					calendarGroup.DisplayName = outlookCalendar.Name;
					calendarGroup.DisplayKey = calendarGroup.DisplayName;
					calendarGroup.SourceId = outlookCalendar.OutlookCalendarId;
					// Each calendar gets its own default group, which replaces the previous
					// calendar's default in outlookGroups and receives appointments with no
					// matching category.
					outlookGroups.SetDefaultGroup(calendarGroup);

					// Items are sorted by Start before IncludeRecurrences is set and Find runs, so
					// recurring occurrences are expanded and returned in start order.
					Invoke(appointmentItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
					Invoke(appointmentItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
					var appointmentItem = Invoke(appointmentItems, "Find", BindingFlags.InvokeMethod, filter);
					// Subject-based groups are keyed by lower-cased subject and rebuilt for each
					// calendar, so the same subject in two calendars yields two separate groups.
					var categories = new Dictionary<string, Group>();
					while (appointmentItem != null)
					{
						var start = (DateTime)Invoke(appointmentItem, "Start", BindingFlags.GetProperty);
						var end = (DateTime)Invoke(appointmentItem, "End", BindingFlags.GetProperty);
						var isAllDayEvent = (bool)Invoke(appointmentItem, "AllDayEvent", BindingFlags.GetProperty);

						// Timed items must overlap the range and have a positive length; an
						// all-day item is kept only if its unshifted start is no later than the
						// start of the day containing from, given dayStartShift.
						if ((!isAllDayEvent && start <= to && end >= from && start < end) || (isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
						{
							var name = Invoke(appointmentItem, "Subject", BindingFlags.GetProperty).ToString();
							var body = Invoke(appointmentItem, "Body", BindingFlags.GetProperty).ToString();
							var location = Invoke(appointmentItem, "Location", BindingFlags.GetProperty).ToString();
							var entryId = Invoke(appointmentItem, "EntryID", BindingFlags.GetProperty).ToString();

							var activity = getNewActivity();
							activity.SourceId = entryId;
							// Subject "Sync" with location "Room A" gives "Sync (Room A)"; an
							// empty location leaves just the subject.
							activity.DisplayName = name + (string.IsNullOrEmpty(location) ? "" : " (" + location + ")");

							var category = Invoke(appointmentItem, "Categories", BindingFlags.GetProperty).ToString();
							if (useCategories)
							{
								activity.Group = outlookGroups.GetGroup(category);
							}
							else
							{
								// Without categories the subject itself becomes the group, and the
								// first occurrence's casing sets the group's display name.
								var categoryName = name;
								if (!categories.ContainsKey(categoryName.ToLower()))
								{
									var group = getNewGroup();
									group.DisplayName = categoryName;
									group.DisplayKey = group.DisplayName;
									group.Color = RandomColorGenerator.GetRandomColor(categoryName);
									group.SourceId = categoryName;
									categories.Add(categoryName.ToLower(), group);
								}
								activity.Group = categories[categoryName.ToLower()];
							}

							// Location "Room A" with body "Agenda" gives "Location: Room A", a
							// newline, then "Agenda"; with no location the body is used alone.
							activity.TooltipDescription = string.IsNullOrEmpty(location) && string.IsNullOrEmpty(body)
								? ""
								: (!string.IsNullOrEmpty(location) ? ("Location: " + location + (string.IsNullOrEmpty(body) ? "" : Environment.NewLine + body)) : body);
							var description = activity.TooltipDescription;
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

							// All-day items cover the whole requested range and are marked
							// inactive.
							if (isAllDayEvent)
							{
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = false;
							}
							else
							{
								// Timed items are clipped to the range: 8:00 to 10:00 with a 9:00
								// to 17:00 range becomes 9:00 to 10:00.
								activity.StartTime = start > from ? start : from;
								activity.EndTime = end < to ? end : to;
							}

							activities.Add(activity);
						}

						// Each item is released before FindNext fetches the next one, and the loop
						// ends when FindNext returns null.
						Marshal.ReleaseComObject(appointmentItem);
						appointmentItem = Invoke(appointmentItems, "FindNext", BindingFlags.InvokeMethod);
					}

					Marshal.ReleaseComObject(appointmentItems);
					Marshal.ReleaseComObject(outlookCalendarFolder);
				}

				Marshal.ReleaseComObject(outlookNameSpace);

				#endregion Outlook

				return activities.ToArray();
			}
			finally
			{
				// Runs even when an exception escapes, so the Outlook reference is released on
				// every exit path once it was obtained.
				if (outlookApplication != null)
					Marshal.ReleaseComObject(outlookApplication);
			}
		}

		/// <summary>
		/// Get all Outlook calendar folders
		/// </summary>
		/// <returns></returns>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			object outlook = null;
			try
			{
				// Unlike GetEvents, this always creates Outlook from its ProgID rather than trying
				// to attach first.
				outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

				var outlookNameSpace = Invoke(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
				var rootFolders = Invoke(outlookNameSpace, "Folders", BindingFlags.GetProperty);

				var calendarFolders = new List<OutlookCalendarFolder>();
				// Root folders start with an empty path and level 0, so top-level folder names
				// carry no prefix.
				ProcessCalendarFolders(calendarFolders, string.Empty, rootFolders, 0);

				Marshal.ReleaseComObject(outlookNameSpace);
				Marshal.ReleaseComObject(rootFolders);

				return calendarFolders;
			}
			finally
			{
				if (outlook != null)
					Marshal.ReleaseComObject(outlook);
			}
		}

		/// <summary>
		/// Walks one folder collection with GetFirst and GetNext, adding calendar folders with
		/// names like "Store/Calendar/Sub" and recursing into children.
		/// </summary>
		private static void ProcessCalendarFolders(List<OutlookCalendarFolder> result, string folderRootName, object folders, int levelCount)
		{
			object folder = Invoke(folders, "GetFirst", BindingFlags.InvokeMethod);
			while (folder != null)
			{
				try
				{
					var folderType = Invoke(folder, "DefaultItemType", BindingFlags.GetProperty);
					var name = Invoke(folder, "Name", BindingFlags.GetProperty);
					if ((int)folderType == 1 /*Calendar folder*/)
					{
						var entryId = Invoke(folder, "EntryID", BindingFlags.GetProperty);

						result.Add(new OutlookCalendarFolder
						{
							Name = string.IsNullOrEmpty(folderRootName)
								? name.ToString()
								: (folderRootName + "/" + name),
							Id = entryId.ToString()
						});
					}

					// Get all sub folders from Root
					var subFolders = Invoke(folder, "Folders", BindingFlags.GetProperty);
					// Folders at levels 0 and 1 are always descended into; deeper down, only
					// calendar folders are searched further.
					if ((int)folderType == 1 /*Calendar folder*/ || levelCount <= 1)
					{
						ProcessCalendarFolders(result,
							string.IsNullOrEmpty(folderRootName) ? name.ToString() : (folderRootName + "/" + name),
							subFolders,
							levelCount + 1);
					}

					Marshal.ReleaseComObject(subFolders);
				}
				catch (Exception ex)
				{
					// A failing folder is logged and skipped, so one unreadable folder does not
					// stop the listing.
					ApplicationLog.WriteError(ex);
				}
				finally
				{
					// Releasing and advancing in finally keeps the walk going after an error and
					// releases every visited folder.
					Marshal.ReleaseComObject(folder);
					folder = Invoke(folders, "GetNext", BindingFlags.InvokeMethod);
				}
			}
		}

		#region Helpers

		/// <summary>
		/// Late-bound call through reflection, so the COM object's IDispatch resolves the member by
		/// name at run time.
		/// </summary>
		private static object Invoke(object target,
			string name,
			BindingFlags invokeAttr,
			params object[] args)
		{
			return target.GetType().InvokeMember(
				name,
				invokeAttr,
				null,
				target,
				args
			);
		}

		#endregion Helpers
	}
}
