// Stand-in for the host's registries: they keep what the plug-ins register, and create timelines
// and their entities from the factories registered for a timeline's type.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class TimelineTypeRegistry : ITimelineTypeRegistry, ITimelineEntityFactory
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentDictionary<(string, Type), Func<object>> _entityFactories = new();

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) =>
            _timelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) =>
            _entityFactories[(timelineTypeName, typeof(T))] = () => createEntity();

        public Timeline CreateTimeline(string timelineTypeName) =>
            _timelineFactories.TryGetValue(timelineTypeName, out var create)
                ? create()
                : throw new InvalidOperationException($"No timeline factory is registered for {timelineTypeName}.");

        public T Create<T>(Timeline timeline) where T : class, new() =>
            _entityFactories
                .Where(f => f.Key.Item1 == timeline.TimelineType.TypeName && typeof(T).IsAssignableFrom(f.Key.Item2))
                .Select(f => (T)f.Value())
                .FirstOrDefault() ?? new T();
    }
}

namespace Finkit.ManicTime.Client.Wizard.Timelines
{
    public class TimelineFactory(TimelineTypeRegistry registry) : ITimelineFactory
    {
        public Timeline Create(string timelineTypeName, string displayName)
        {
            var timeline = registry.CreateTimeline(timelineTypeName);
            if (!string.IsNullOrEmpty(displayName))
                timeline.DisplayName = displayName;
            return timeline;
        }
    }
}

namespace Finkit.ManicTime.Client.Wizard
{
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;

        public void RegisterAddTimelineViewModelFactory<T>(string timelineTypeName, Func<T> createViewModel) =>
            AddTimelineViewModelFactories[timelineTypeName] = () => createViewModel();

        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;

        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>The host has no translation tables here: a key reads as itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => new Translator().GetTranslation(key);
    }
}
