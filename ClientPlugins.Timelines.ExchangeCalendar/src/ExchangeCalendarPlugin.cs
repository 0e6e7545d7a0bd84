/*
 * Registers the Exchange calendar timeline with the host inside the plugin's constructor, using
 * injected registries and services. It registers the timeline type, a factory for new timeline
 * instances, the entity type, and the source type shown when adding a timeline. It also registers
 * the day view loader, the activity fetcher and the factory for the add-timeline view model. Every
 * registration uses the same type name from ExchangeCalendarLoaderPluginConstants, which ties
 * these pieces together.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string nameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel?> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // WithAllowMultipleInstances(true) lets more than one timeline of this type be added.
        var timelineType = new TimelineType(
            timelineTypeSpec: pluginContext.Spec,
            typeName: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            getGenericDisplayName: () => translator.GetTranslation(nameKey)
        ).WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);

        timelineTypeRegistry.RegisterTimelineFactory(
            typeName: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            timelineFactory: () =>
            {
                // Each call creates a fresh timeline, and its default display name comes from the
                // timeline type.
                return new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.SourceTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName());
            }
        );


        // Entities of this timeline are created as SingleGroupActivity, matching the single group
        // the importer assigns to each activity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(
            typeName: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            timelineEntityFactory: () => new SingleGroupActivity());

        // The source type is keyed by TimelineTypeName rather than SourceTypeName; the two
        // constants hold the same value.
        sourceTypeRegistry.RegisterSourceType(new SourceType(
            typeName: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            getGenericName: () => translator.GetTranslation(nameKey),
            sortOrder: 7)
            .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("Resources/Timelines/ExchangeCalendar/exchange32.png")
            .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));

        // The loader and fetcher are the injected singletons, so one instance serves every
        // timeline of this type.
        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

        // The factory's return type is nullable, so it may yield no view model.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            timelineTypeName: ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            addTimelineViewModelFactory: createAddExchangeCalendarSourceTimelineViewModel);
    }
}
