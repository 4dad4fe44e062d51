/*
 * Wires the Outlook calendar timeline into the host application. The constructor builds one
 * timeline type and registers it together with a timeline factory, an entity factory, a source
 * type, the add-timeline wizard view model factory, a day-view loader and an activity fetcher.
 * Registrations in the timeline registry and the second to fourth in the source registry are keyed
 * by the same type-name string. The configurator registers the loader, the fetcher and the wizard
 * view model in the DI container. Each timeline keeps its selected calendars and a category flag
 * in its property bag.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Finkit.ManicTime.Client.Wizard;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using Finkit.ManicTime.Client.Wizard.Timelines;
using ManicTime;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;


namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader,
        Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
        OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // Built once and captured by the factory lambda below, so every timeline the factory
        // creates shares this same type instance. The display name is fetched through the
        // translator each time it is asked for. Multiple instances are allowed, so several
        // calendar timelines can coexist.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameTranslationKey))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Returns a new timeline on every call. SourceTypeName is passed as the type name; it
        // holds the same string as TimelineTypeName.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new OutlookCalendarTimeline(timelineType, SourceTypeName, "Outlook Calendar Timeline", t => t.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameTranslationKey), false)
            .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

        // These lookups are keyed by TimelineTypeName. The source type above is registered under
        // SourceTypeName, which has the same value, so both keys match.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, createAddOutlookCalendarSourceTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);
        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // As singletons, one loader and one fetcher instance are resolved and shared. The view
        // model is transient, so each resolution gets fresh wizard state.
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}

/// <summary>
/// Plain data record for one selected calendar, stored in the list that
/// OutlookCalendarTimeline.OutlookCalendars keeps in the timeline's property bag.
/// </summary>
[SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }

}

public class OutlookCalendarTimeline : Timeline
{
    /// <summary>
    /// Stored under "OutlookCalendar"; when the read yields null the getter assigns an empty list,
    /// so callers never get null.
    /// </summary>
    public List<OutlookCalendar> OutlookCalendars { get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendar") ?? (OutlookCalendars = []); set => Properties["OutlookCalendar"] = value;}

    /// <summary>
    /// Defaults to true. On the first read with no stored value, the getter calls the setter, so
    /// true is written to Properties["UseCategories"] and later reads find it stored. A stored
    /// false is returned as is.
    /// </summary>
    public bool UseCategories
    {
        get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = true);
        set => Properties["UseCategories"] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

}
