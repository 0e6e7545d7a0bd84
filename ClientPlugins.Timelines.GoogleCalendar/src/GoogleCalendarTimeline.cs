/*
 * Timeline subclass that keeps its group color number and its list of calendars in the inherited
 * Properties store under string keys, reading them back through GetPropertyValueOrDefault.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>
        /// Stored under the key "ColorNumber", not "GroupColor", so code reading Properties
        /// directly must use that key.
        /// </summary>
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>("ColorNumber");
            set => Properties["ColorNumber"] = value;
        }

        /// <summary>
        /// Kept under the key "Calendars".
        /// </summary>
        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("Calendars");
            set => Properties["Calendars"] = value;
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string>? getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
