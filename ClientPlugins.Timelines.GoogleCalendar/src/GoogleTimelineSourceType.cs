namespace ClientPlugins.Timelines.GoogleCalendar;

public static class GoogleTimelineSourceType
{
	/// <summary>
	/// The type name under which the plugin registers the timeline factory and the source type.
	/// </summary>
	public const string Prefix = GoogleCalendarPlugin.TimelineTypeName;
}
