// Stand-in for the host program's part in loading plug-ins: it creates each part's configurator,
// registers the host's services beside the parts' ones, creates each [Plugin] class, and asks the
// registered retrievers, loaders and fetchers as the host does.
using System.IO;
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Wizard;
using Finkit.ManicTime.Client.Wizard.Timelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Client
{
    public sealed class PluginHost : IDisposable
    {
        private readonly ServiceProvider _services;

        /// <param name="dataDir">The host's data folder: settings.json, and Plugins/NAME as each part's content folder.</param>
        /// <param name="addServices">Services that the run adds beside the host's own, such as stand-in servers.</param>
        public PluginHost(string dataDir, Action<IServiceCollection> addServices, params Assembly[] parts)
        {
            var services = new ServiceCollection();
            var timelineTypeRegistry = new TimelineTypeRegistry();
            services.AddSingleton(new GlobalAppSettings(dataDir));
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton(timelineTypeRegistry);
            services.AddSingleton<ITimelineTypeRegistry>(timelineTypeRegistry);
            services.AddSingleton<ITimelineEntityFactory>(timelineTypeRegistry);
            services.AddSingleton<ITimelineFactory, TimelineFactory>();
            services.AddSingleton<SourceTypeRegistry>();
            services.AddSingleton<ISourceTypeRegistry>(provider => provider.GetRequiredService<SourceTypeRegistry>());
            services.AddSingleton<TimelinesMessageClient>();
            services.AddSingleton<IPE>();
            services.AddLogging();
            addServices(services);

            var contexts = parts.ToDictionary(part => part, part => new PluginContext(part.GetName().Name,
                Path.GetDirectoryName(part.Location), Path.Combine(dataDir, "Plugins", part.GetName().Name)));
            foreach (var part in parts)
                foreach (var type in LoadableTypes(part).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var configurator = type.GetConstructor([typeof(PluginContext)]) != null
                        ? Activator.CreateInstance(type, contexts[part])
                        : Activator.CreateInstance(type);
                    ((IServiceConfigurator)configurator).ConfigureServices(services);
                }

            _services = services.BuildServiceProvider();
            Plugins = parts
                .SelectMany(part => LoadableTypes(part)
                    .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                    .Select(t => CreatePlugin(t, contexts[part])))
                .ToArray();
        }

        public IServiceProvider Services => _services;

        /// <summary>The part's types, less those whose base classes can't load here (WPF views).</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly part)
        {
            try
            {
                return part.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public object[] Plugins { get; }

        private object CreatePlugin(Type type, PluginContext context)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p =>
                p.ParameterType == typeof(PluginContext) ? context
                : p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)!
                        .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(this, null)
                    : _services.GetRequiredService(p.ParameterType)).ToArray());
        }

        private Func<T> CreateFactory<T>() => () => _services.GetRequiredService<T>();

        /// <summary>Asks every retriever in turn; one that throws is logged and skipped.</summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            foreach (var retriever in _services.GetServices<IDocumentRetreiver>())
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    if (document != null)
                        return document;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(new Exception(retriever.GetType().Name + ": " + e.Message, e));
                }
            }

            return null;
        }

        /// <summary>A timeline from a file: {"type", "displayName", "timelineKey", "properties"}.</summary>
        public Timeline LoadTimeline(string file)
        {
            var json = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            var timeline = _services.GetRequiredService<ITimelineFactory>()
                .Create(json.GetProperty("type").GetString(), json.TryGetProperty("displayName", out var name) ? name.GetString() : null);
            if (json.TryGetProperty("timelineKey", out var key))
                timeline.TimelineKey = key.GetString();
            foreach (var property in json.GetProperty("properties").EnumerateObject())
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
            return timeline;
        }

        /// <summary>Runs the day-view loader registered for the timeline's type and waits for its report.</summary>
        public (DayViewLoadResult Result, Exception Error) LoadDayView(Timeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
        {
            var reported = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
            _services.GetRequiredService<SourceTypeRegistry>().DayViewLoaders[timeline.TimelineType.TypeName]
                .BeginLoad(new Dictionary<Timeline, object> { [timeline] = null }, fromLocalTime, toLocalTime,
                    (results, error) => reported.TrySetResult((results[timeline], error)));
            return reported.Task.Wait(TimeSpan.FromSeconds(20)) ? reported.Task.Result : throw new TimeoutException("The day view did not report.");
        }

        /// <summary>The report of the fetcher registered for the timeline's type over a range of day numbers.</summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDay, int endDay) =>
            _services.GetRequiredService<SourceTypeRegistry>().ActivityFetchers[timeline.TimelineType.TypeName]
                .Enumerate(timeline, startDay, endDay, null, DefaultNodeBehavior.Include);

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>())
                plugin.Dispose();
            _services.Dispose();
        }
    }
}
