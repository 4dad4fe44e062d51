// Stand-in for the host's timeline plug-in API: timelines, their entities, the registries a
// plug-in fills, and the loaders and fetchers the host calls.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string typeName, Func<string> getDisplayName)
    {
        public string Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public string DisplayName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        /// <summary>The version the host gave the timeline when it was last saved.</summary>
        public long Timestamp { get; set; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public string GetDefaultDisplayName() => getDefaultDisplayName(this);

        /// <summary>A stored value as T; values read from a timeline file are converted on read.</summary>
        public T GetPropertyValueOrDefault<T>(string key) =>
            Properties.TryGetValue(key, out var value)
                ? value is JsonElement json ? json.Deserialize<T>() : (T)value
                : default;
    }

    public interface ITimelineFactory
    {
        /// <summary>A new timeline from the factory registered for the type.</summary>
        Timeline Create(string timelineTypeName, string displayName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity);
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        /// <summary>RGB value, 0xRRGGBB.</summary>
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Groups.Group Group { get; set; }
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
        /// <summary>A new entity of the kind registered for the timeline's type, or a plain T.</summary>
        T Create<T>(Timeline timeline) where T : class, new();
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
    }

    public class SourceType(string name, Func<string> getDisplayName, bool isBuiltIn)
    {
        public string Name { get; } = name;
        public bool IsBuiltIn { get; } = isBuiltIn;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDisplayName { get; } = getDisplayName;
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
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>How a report treats nodes that its query does not name.</summary>
    public enum DefaultNodeBehavior
    {
        Include
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The timeline's activities of the days startDate to endDate (day numbers).</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }

    public interface IDayViewLoader
    {
        /// <summary>Loads in the background and reports each result through onLoadComplete.</summary>
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}
