// Stand-in for the Google.Apis.Calendar.v3 package: the response data, with only the members the calendar part reads.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Colors
    {
        /// <summary>The calendar colours by colour id.</summary>
        [JsonProperty("calendar")]
        public IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")]
        public string Background { get; set; }
    }

    /// <summary>
    /// Unlike the package's CalendarList, this has no NextPageToken, so a calendar list is always
    /// read as one page.
    /// </summary>
    public class CalendarList
    {
        [JsonProperty("items")]
        public IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("colorId")]
        public string ColorId { get; set; }

        [JsonProperty("backgroundColor")]
        public string BackgroundColor { get; set; }

        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")]
        public IList<Event> Items { get; set; }

        [JsonProperty("nextPageToken")]
        public string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("start")]
        public EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>The day of an all-day event, yyyy-mm-dd.</summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        /// <summary>The time of a timed event as the service sent it (RFC 3339).</summary>
        [JsonProperty("dateTime")]
        public string DateTimeRaw { get; set; }

        [JsonProperty("timeZone")]
        public string TimeZone { get; set; }
    }
}
