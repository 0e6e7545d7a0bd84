using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// The Google Calendar plugin.
/// </summary>
[PluginAttribute]
public class GoogleCalendarPlugin
{
	#region Types

	/// <summary>
	/// The time line type name as string.
	/// </summary>
	public const string TimelineTypeName = "CyveTor/GoogleCalendar";

	/// <summary>
	/// The source type name as string.
	/// </summary>
	public const string SourceTypeName = "CyveTor/GoogleCalendar";

	#endregion Types

	#region Constants

	/// <summary>
	/// Key for the resource of the name of the plugin.
	/// </summary>
	private const string NameKey = "CyveTor.Plugin.GoogleCalendar.Name";

	#endregion Constants
}
