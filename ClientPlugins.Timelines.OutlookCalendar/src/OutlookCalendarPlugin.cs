/*
 * Registers an Outlook calendar timeline type and source type with the host's registries. The
 * plugin's constructor does all the work: its arguments are injected, and ConfigureServices below
 * registers the day-view loader, activity fetcher and wizard view model so they can be supplied.
 * Every registration is keyed by TimelineTypeName, so the timeline factory, entity factory,
 * loader, fetcher and wizard factory all attach to the same type. OutlookCalendarTimeline keeps
 * its selected calendars and categories flag in the base timeline's Properties dictionary under
 * fixed string keys.
 */
using System;
using System.Collections.Generic;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string nameKey = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// The source type and the timeline type use the same string. Registrations that take a
        /// timeline type name pass TimelineTypeName, not SourceTypeName.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel?> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            var timelineType = new TimelineType(
                timelineTypeSpec: pluginContext.Spec,
                typeName: TimelineTypeName,
                getGenericDisplayName: () => translator.GetTranslation(nameKey)
            ).WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each call builds a new timeline that shares the single timelineType instance created
            // above. Its display name comes from that type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory(
                typeName: TimelineTypeName,
                timelineFactory: () => new OutlookCalendarTimeline(timelineType, SourceTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Entities created for this timeline type are SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(
                typeName: TimelineTypeName,
                timelineEntityFactory: () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(
                typeName: SourceTypeName,
                getGenericName: () => translator.GetTranslation(nameKey),
                sortOrder: 8)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);

            // The factory's return type is nullable, so a call to it may return null instead of a
            // view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                timelineTypeName: TimelineTypeName,
                addTimelineViewModelFactory: createAddOutlookCalendarSourceTimelineViewModel);
        }
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // The loader and fetcher are singletons, so the constructor's loader and fetcher are
            // the container's shared instances.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient gives each resolution a new view model, so no wizard state carries over
            // between resolutions.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }

    public class OutlookCalendar
    {
        public string Name { get; set; }

        public int Color { get; set; }

        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            // When the key is missing or holds null, the getter assigns a new empty list through
            // the setter and returns it. Later reads then return that same stored instance, so
            // items added to the returned list persist in Properties.
            get =>
                GetPropertyValueOrDefault<List<OutlookCalendar>>(
                    "ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarTimeline.OutlookCalendars") ??
                (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties[
                "ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarTimeline.OutlookCalendars"] = value;
        }

        public bool UseCategories
        {
            // A missing or null value is replaced with false, which the setter writes into
            // Properties before it is returned.
            get => GetPropertyValueOrDefault<bool?>(
                "ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarTimeline.UseCategories") ??
                   (UseCategories = false);
            set => Properties[
                "ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarTimeline.UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }
    }
}
