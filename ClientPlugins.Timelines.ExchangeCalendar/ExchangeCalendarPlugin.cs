/*
 * Registers the calendar timeline with the host when the plugin is constructed. It adds a timeline
 * type that allows multiple instances, a factory for the timeline and its activity entities, and a
 * source type with its help topic, icon and translated description. It then registers the
 * add-timeline view model factory, the day-view loader and the activity fetcher. All of these
 * registrations use the shared type-name constants, so the host finds each part by that key.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    /// <summary>
    /// One key is used for both the timeline type's and the source type's display name.
    /// </summary>
    private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // The variable is declared before it is assigned so that the factory lambda below captures
        // this same TimelineType instance.
        TimelineType timeline = null;
        timeline = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timeline);
        // Each new timeline instance gets "Exchange Timeline" and a display name taken from the
        // type's default.
        timelineTypeRegistry.RegisterTimelineFactory(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                new ExchangeCalendarTimeline(timeline, ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    "Exchange Timeline", t => t.TimelineType.GetDefaultDisplayName()));
        // Activities on this timeline are created as SingleGroupActivity, so each activity belongs
        // to one group.
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
        // The false argument is passed to the SourceType constructor. The icon is loaded from the
        // plugin assembly's pack resource.
        sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation(NameTranslationKey),
                false).WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
            .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Resources/office365.png")
            .WithGetDescription(() =>
                translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));

        // The host calls this factory each time the add-timeline wizard opens.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            exchangeCalendarActivityFetcher);
    }
}
