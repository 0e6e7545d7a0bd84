// Stand-in for the host program's timelines: timeline and source types, their registries and factories, the
// entities the plug-ins fill, the day view loader and activity fetcher calls, and the timeline files the start reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getGenericDisplayName;

        public TimelineType(string timelineTypeSpec, string typeName, Func<string> getGenericDisplayName)
        {
            Spec = timelineTypeSpec;
            TypeName = typeName;
            _getGenericDisplayName = getGenericDisplayName;
        }

        /// <summary>The part that registered the type.</summary>
        public string Spec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => _getGenericDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string GenericTypeName { get; }

        public string TimelineKey { get; set; }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName?.Invoke(this);
            set => _displayName = value;
        }

        /// <summary>Values as the plug-in set them; values read from a timeline file are strings or JSON.</summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null) return default!;
            return value is JToken token ? token.ToObject<T>()! : (T)value;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group Group { get; set; }
    }

    /// <summary>An activity that belongs to exactly one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory(string typeName, Func<Timeline> timelineFactory);

        void RegisterTimelineEntityFactory(string typeName, Func<object> timelineEntityFactory);
    }

    /// <summary>Keeps the registered timeline types and creates timelines and their entities with the registered factories.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new Dictionary<string, Func<Timeline>>();
        private readonly Dictionary<string, Func<object>> _entityFactories = new Dictionary<string, Func<object>>();

        public List<TimelineType> TimelineTypes { get; } = new List<TimelineType>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes.Add(timelineType);

        public void RegisterTimelineFactory(string typeName, Func<Timeline> timelineFactory) => _timelineFactories[typeName] = timelineFactory;

        public void RegisterTimelineEntityFactory(string typeName, Func<object> timelineEntityFactory) => _entityFactories[typeName] = timelineEntityFactory;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            if (!_timelineFactories.TryGetValue(timelineTypeName, out var factory))
                throw new ArgumentException($"No timeline type {timelineTypeName} is registered.");
            var timeline = factory();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        /// <summary>The entity that the timeline's type registers when it is a T, else a plain T.</summary>
        public T Create<T>(Timeline timeline) where T : new()
        {
            return _entityFactories.TryGetValue(timeline.TimelineType.TypeName, out var factory) && factory() is T entity ? entity : new T();
        }
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        /// <summary>Loads the activities of each timeline between the two local times and hands them to onLoadComplete, with the exception of a failed load.</summary>
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The activities of the days startDate to endDate (day numbers, both included) that match the query.</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, bool matchAll);
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public class SourceType
    {
        public SourceType(string typeName, Func<string> getGenericName, int sortOrder)
        {
            TypeName = typeName;
            GetGenericName = getGenericName;
            SortOrder = sortOrder;
        }

        public string TypeName { get; }
        public Func<string> GetGenericName { get; }
        public int SortOrder { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string typeName, IDayViewLoader dayViewLoader);

        void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher);

        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> addTimelineViewModelFactory);
    }

    /// <summary>Keeps the registered source types and, by type name, the day view loaders, activity fetchers and wizard pages.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public List<SourceType> SourceTypes { get; } = new List<SourceType>();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes.Add(sourceType);

        public void RegisterDayViewLoader(string typeName, IDayViewLoader dayViewLoader) => DayViewLoaders[typeName] = dayViewLoader;

        public void RegisterActivityFetcher(string typeName, IActivityFetcher activityFetcher) => ActivityFetchers[typeName] = activityFetcher;

        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> addTimelineViewModelFactory) =>
            AddTimelineViewModelFactories[timelineTypeName] = addTimelineViewModelFactory;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; this stand-in keeps them in memory and only moves the timestamp on.</summary>
    public class TimelinesMessageClient
    {
        private long _timestamp;

        /// <summary>The timeline as saved, with its new timestamp.</summary>
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref _timestamp);
            return Task.FromResult(timeline);
        }
    }
}

namespace ManicTime
{
    /// <summary>The host's timeline services, and the day view and activity search that the start runs on a timeline file.</summary>
    public static class TimelineHost
    {
        public static void AddTimelineServices(this IServiceCollection services)
        {
            var timelineTypes = new TimelineTypeRegistry();
            var sourceTypes = new SourceTypeRegistry();
            services.AddSingleton(timelineTypes);
            services.AddSingleton<ITimelineTypeRegistry>(timelineTypes);
            services.AddSingleton<ITimelineFactory>(timelineTypes);
            services.AddSingleton<ITimelineEntityFactory>(timelineTypes);
            services.AddSingleton(sourceTypes);
            services.AddSingleton<ISourceTypeRegistry>(sourceTypes);
            services.AddSingleton<TimelinesMessageClient>();
            services.AddSingleton<ITranslator>(Translation.Current);
            services.AddSingleton<IPE, Base64Ipe>();
        }

        /// <summary>
        /// Creates the timeline that a timeline file describes, through the factory its type registered:
        /// {"TimelineType": "…", "TimelineKey": "…", "Properties": {"name": value, …}}.
        /// </summary>
        public static Timeline LoadTimeline(this PluginHost host, string path)
        {
            var file = JObject.Parse(File.ReadAllText(path));
            var typeName = (string)file["TimelineType"];
            var timeline = host.Services.GetRequiredService<ITimelineFactory>().Create(typeName, typeName);
            timeline.TimelineKey = (string)file["TimelineKey"];
            foreach (var property in (file["Properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                timeline.Properties[property.Name] = property.Value.Type == JTokenType.String ? (object)(string)property.Value : property.Value;
            return timeline;
        }

        /// <summary>The day view of the timeline between two local times, from the loader its type registered; throws the loader's error.</summary>
        public static DayViewLoadResult LoadDayView(this PluginHost host, Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
        {
            var loader = host.Services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[timeline.TimelineType.TypeName];
            var loaded = new TaskCompletionSource<DayViewLoadResult>();
            loader.BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, fromLocalTime, toLocalTime, (results, exception) =>
            {
                if (exception != null) loaded.TrySetException(exception);
                else loaded.TrySetResult(results[timeline]);
            });
            return loaded.Task.GetAwaiter().GetResult();
        }

        /// <summary>The activities of the days firstDay to lastDay, from the fetcher the timeline's type registered.</summary>
        public static IEnumerable<Activity> SearchActivities(this PluginHost host, Timeline timeline, DateTime firstDay, DateTime lastDay)
        {
            var fetcher = host.Services.GetRequiredService<SourceTypeRegistry>().ActivityFetchers[timeline.TimelineType.TypeName];
            return fetcher.Enumerate(timeline, firstDay.FromUnshiftedDateTime(), lastDay.FromUnshiftedDateTime(), null, false);
        }
    }
}
