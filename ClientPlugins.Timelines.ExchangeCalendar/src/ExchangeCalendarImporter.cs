/*
 * Turns calendar items into activities for one from–to view of a calendar timeline. The public
 * GetEvents picks the data source from the timeline. If it has Password and UserName properties,
 * the legacy Exchange service is called with the decrypted password. Otherwise, if it has an
 * access token, the Office 365 service returns the items and the mailbox time zone. Both fetches
 * widen the window by one day on each side, and the private overloads then drop items outside the
 * view, clip the rest and attach every activity to one group built per call.
 */
using System;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Exchange365WS;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Plugins;
using System.Linq;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.DayStartShifting;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        // Legacy credentials are checked first, so a timeline holding both a password and a token
        // always takes this path.
        if (timeline.Properties.TryGetValue("Password", out var encryptedPassword) && timeline.Properties.TryGetValue("UserName", out var userName))
        {
            // LEGACY
            var calendarItems = ExchangeCalendarService.GetCalendarItems(userName as string, decryptPassword(encryptedPassword as string), from.AddDays(-1), to.AddDays(1));
            return GetEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
        }

        if (timeline.AccessToken != null)
        {
            // Result blocks until the asynchronous call finishes; a failure surfaces as an
            // AggregateException wrapping the service error.
            var result = office365CalenderService.GetCalendarItems(from.AddDays(-1), to.AddDays(1), timeline).Result;

            var timeZoneSetting =
                office365CalenderService.GetTimezoneSetting(timeline).Result;

            return GetEvents(getNewActivity, getNewGroup, result, from, to, dayStartShift, timeZoneSetting);
        }

        // Reached only when the timeline has neither a user name with a password nor an access
        // token.
        throw new Exception("No credentials found");
    }

    /// <summary>
    /// Token path: item times are moved into the mailbox time zone, and timed items are filtered
    /// and clipped against the window shifted by dayStartShift.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        Office365CalendarItem[] result,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift,
        Office365TimeZoneSetting timeZoneSetting)
    {
        var list = new List<Activity>();

        // One group is created per call and shared by every activity returned, so all items show
        // under the same group.
        var group = getNewGroup();

        group.DisplayName = "Office 365 Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(177, 187, 236);
        group.SourceId = "Office 365 Calendar";

        // FindSystemTimeZoneById throws when the mailbox's zone id is unknown on this machine,
        // which fails the whole call before any item is read.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneSetting.TimeZone);

        foreach (var item in result)
        {
            // An all-day item is kept only if it starts exactly at the shifted start of the from
            // day, so a multi-day event that began earlier is dropped.
            if (item.isAllDay && item.start.dateTime != from.GetShiftedTime(dayStartShift))
            {
                continue;
            }

            // The offset is taken at the item's start and reused for its end, so an item crossing
            // a daylight-saving change gets the start's offset on both ends.
            var offset = timeZone.GetUtcOffset(item.start.dateTime);

            // The offset is added to the stored time and also attached as the offset: with +02:00,
            // a start of 08:00 becomes 10:00+02:00.
            var itemStartTime = new DateTimeOffset(item.start.dateTime.Add(offset), offset);
            var itemEndTime = new DateTimeOffset(item.end.dateTime.Add(offset), offset);

            // The window bounds are given the item's offset; DateTimeOffset compares instants, so
            // the checks below are consistent across zones.
            var filterStartTimeOffset = new DateTimeOffset(from.GetShiftedTime(dayStartShift), itemStartTime.Offset);
            var dayEndShiftedTime = new DateTimeOffset(to.GetShiftedTime(dayStartShift), itemStartTime.Offset);

            if (!item.isAllDay)
            {
                // Both checks are strict, so an item that only touches a window edge is kept and
                // clipped to zero length.
                if (itemStartTime > dayEndShiftedTime)
                {
                    continue;
                }

                if (itemEndTime < filterStartTimeOffset)
                {
                    continue;
                }
            }

            var activity = getNewActivity();

            activity.SourceId = item.id;
            // The name joins the subject, the location and the categories, for example "Standup at
            // Room 1 (Work,Daily)".
            activity.DisplayName = item.subject + (string.IsNullOrEmpty(item.location.displayName) ? "" : $" at {item.location.displayName}")
                + (item.categories != null && item.categories.Count > 0 ? $" ({string.Join(",", item.categories)})" : "");

            if (!item.isAllDay)
            {
                // Clipping example: window 09:00–17:00 and item 08:00–10:00 gives an activity from
                // 09:00 to 10:00.
                activity.StartTime = filterStartTimeOffset > itemStartTime ? filterStartTimeOffset : itemStartTime;
                activity.EndTime = dayEndShiftedTime < itemEndTime ? dayEndShiftedTime : itemEndTime;
            }
            else
            {
                // An all-day item spans the raw, unshifted from and to and is marked inactive.
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }

            // The subject alone serves as the description for both the details text and the
            // tooltip.
            var description = item.subject;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

            activity.Group = group;

            list.Add(activity);
        }


        return list.ToArray();
    }

    /// <summary>
    /// Legacy path: item times are converted to the local zone of this machine rather than a
    /// mailbox zone.
    /// </summary>
    private static Activity[] GetEvents(
        Func<Activity> getNewActivity,
        Func<Group> getNewGroup,
        CalendarItemType[] result,
        DateTime from,
        DateTime to,
        TimeSpan dayStartShift)
    {
        var list = new List<Activity>();

        var group = getNewGroup();

        group.DisplayName = "Office 365 Calendar";
        group.DisplayKey = group.DisplayName;
        group.Color = ColorHelper.RgbValuesToColor(177, 187, 236);
        group.SourceId = "Office 365 Calendar";

        foreach (var item in result)
        {
            if (item.IsAllDayEvent)
            {
                // As on the token path, an all-day item is kept only when its local start equals
                // the shifted start of the from day.
                if (from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
                    continue;
            }
            // Timed events wholly outside the view are skipped, as on the token path.
            else if (item.Start.ToLocalTime() > to || item.End.ToLocalTime() < from)
                continue;

            var activity = getNewActivity();

            // The item's Exchange id serves as the activity's source id.
            activity.SourceId = item.ItemId.Id;
            activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : $" at {item.Location}")
                + (item.Categories != null && item.Categories.Length > 0 ? $" ({string.Join(",", item.Categories)})" : "");

            if (!item.IsAllDayEvent)
            {
                // Clipped to the raw from and to.
                activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
            }
            else
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }

            var description = item.Subject;
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);

            activity.Group = group;

            list.Add(activity);
        }


        return list.ToArray();
    }
}
