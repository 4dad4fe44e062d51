/*
 * Registers the plugin's wizard view model, fetcher, loader and the Office 365 authentication and
 * calendar services in the dependency container.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Transient, so each wizard gets a new view model. Everything else is a singleton shared
        // across timelines.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();

        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365CalendarService>();
    }
}
