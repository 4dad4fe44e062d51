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
using Finkit.ManicTime.Shared.AuxInfo;
using ManicTime;


namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string NameTranslationKey = "ManicTime.Plugin.OutlookCalendar.Name";

    public const string SourceTypeName = "ManicTime/OutlookCalendar";

    /// <summary>
    /// The timeline type name equals the source type name; code that tells them apart cannot go by
    /// this string alone.
    /// </summary>
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Both loaders are singletons, so one instance is shared by every timeline of this type.
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
    }
}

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
    /// The getter reads under the display-name key but the setter writes "OutlookCalendar", and
    /// when the read yields null it assigns an empty list, so callers never get null.
    /// </summary>
    public List<OutlookCalendar> OutlookCalendars { get => GetPropertyValueOrDefault<List<OutlookCalendar>>(AppLanguage.ManicTimeCalendarsDisplayName) ?? (OutlookCalendars = []); set => Properties["OutlookCalendar"] = value;}

    public bool UseCategories
    {
        // When no stored value is found, reading this stores true and returns it, so categories
        // default to on.
        get => GetPropertyValueOrDefault<bool?>(AppLanguage.ManicTimeUseCategoriesDisplayName) ?? (UseCategories = true);
        set => Properties["UseCategories"] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

}
