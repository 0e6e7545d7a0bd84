/*
 * Converts a Google Calendar API event into a plain record of times, text fields and an all-day
 * flag. The time zone comes from the event's start and falls back to the calendar's zone. All-day
 * and timed events are parsed with different formats.
 */
using System;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }

        /// <summary>
        /// FindSystemTimeZoneById throws if the resolved zone id is unknown to the host. An event
        /// without a start or end fails before anything is returned.
        /// </summary>
        public static CalendarEvent FromGoogleEvent(Event googleEvent, string calendarTimeZone)
        {
            var timezone = googleEvent.Start.TimeZone ?? calendarTimeZone;
            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timezone);

            // An event with no raw date-time on its start counts as all-day, so both its start and
            // end are then read from their date-only fields.
            var isAllDay = googleEvent.Start.DateTimeRaw == null;
            var startTime = isAllDay
                ? DateTime.ParseExact(googleEvent.Start.Date, StringLookup.GetString(4741), System.Globalization.CultureInfo.InvariantCulture)
                : DateTime.ParseExact(googleEvent.Start.DateTimeRaw, StringLookup.GetString(4706), System.Globalization.CultureInfo.InvariantCulture);

            var startTimeOffset = new DateTimeOffset(startTime, timezoneInfo.GetUtcOffset(startTime));

            // For all-day events, the parsed end date is shifted by a configured number of days
            // before use.
            var endTime = isAllDay
                ? DateTime.ParseExact(googleEvent.End.Date, StringLookup.GetString(4741), System.Globalization.CultureInfo.InvariantCulture).AddDays(Constants.GetDouble(0))
                : DateTime.ParseExact(googleEvent.End.DateTimeRaw, StringLookup.GetString(4706), System.Globalization.CultureInfo.InvariantCulture);

            var endTimeOffset = new DateTimeOffset(endTime, timezoneInfo.GetUtcOffset(startTime));

            return new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                StartTime = startTimeOffset.DateTime,
                EndTime = endTimeOffset.DateTime,
                Location = googleEvent.Location,
                IsAllDay = isAllDay
            };
        }
    }
}
