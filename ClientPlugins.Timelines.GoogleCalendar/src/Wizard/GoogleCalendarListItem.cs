using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// One calendar of the signed-in account as the wizard page lists it; checked calendars are
    /// shown by the timeline.
    /// </summary>
    public class GoogleCalendarListItem
    {
        public bool IsChecked { get; set; }
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public SolidColorBrush BackgroundColor { get; set; }
    }
}
