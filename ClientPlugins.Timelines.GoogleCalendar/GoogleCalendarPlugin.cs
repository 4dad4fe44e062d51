/*
 * Registers a Google Calendar-backed timeline type with the host and sets up the services it
 * depends on. GoogleCalendarPluginServiceConfigurator adds the calendar service, importer,
 * day-view loader and activity fetcher as singletons and the add-timeline view model as transient.
 * The plugin constructor receives the loader, fetcher and view-model factory. It registers them
 * under the TimelineTypeName key, together with the timeline, entity and source-type factories, so
 * the host can find each piece for this timeline type.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Both constants hold the same string, but the source type and the timeline type are
        /// registered separately under them.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        const string NAME = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader, Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // The name is passed as a delegate, so the translation is looked up whenever it is
            // asked for. Allowing multiple instances lets more than one timeline of this type
            // exist.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NAME))
                .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call yields a new GoogleCalendarTimeline whose default display name comes from
            // its timeline type.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
                new GoogleCalendarTimeline(timelineType, SourceTypeName, "Google Calendar Timeline", t => t.TimelineType.GetDefaultDisplayName()));
            // Entities on this timeline are SingleGroupActivity instances, each one created fresh
            // by this factory.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NAME), false)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);
        }
    }

    public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        private readonly Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext m_pluginContext;

        public GoogleCalendarPluginServiceConfigurator(Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext)
        {
            m_pluginContext = pluginContext;
        }

        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // Built directly from the plugin's content directory rather than by the container, and
            // that single instance is shared by every consumer.
            services.AddSingleton(new GoogleCalendarService(m_pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            // Transient, so each resolution yields a new view model instead of a shared one.
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
