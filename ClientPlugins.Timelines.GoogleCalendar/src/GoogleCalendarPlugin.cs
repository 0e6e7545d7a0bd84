using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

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

	public GoogleCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		GoogleCalendarDayViewLoader loader,
		GoogleCalendarActivityFetcher activityFetcher,
		Func<AddGoogleCalendarTimelineViewModel?> createAddGoogleCalendarTimelineViewModel)
	{
		var timelineType = new TimelineType(
			timelineTypeSpec: pluginContext.Spec,
			typeName: TimelineTypeName,
			getGenericDisplayName: () => translator.GetTranslation(NameKey)
		).WithAllowMultipleInstances(true);

		timelineTypeRegistry.RegisterTimeline(timelineType);

		// The wizard creates its timelines through this factory, under TimelineTypeName.
		timelineTypeRegistry.RegisterTimelineFactory(
			typeName: TimelineTypeName,
			timelineFactory: () => new GoogleCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName()));

		sourceTypeRegistry.RegisterSourceType(new SourceType(
			typeName: SourceTypeName,
			getGenericName: () => translator.GetTranslation(NameKey),
			sortOrder: 8)
			.WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

		sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

		sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, activityFetcher);

		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
			timelineTypeName: TimelineTypeName,
			addTimelineViewModelFactory: createAddGoogleCalendarTimelineViewModel);
	}
}
