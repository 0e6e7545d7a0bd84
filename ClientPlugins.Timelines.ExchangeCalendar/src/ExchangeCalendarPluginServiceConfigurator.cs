/*
 * Registers the plugin's services with the dependency injection container. Authentication,
 * credentials, the activity fetcher, the day view loader and the calendar service each get one
 * instance per container, while every request for the add-timeline view model gets a new one.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator :
    ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        services.AddSingleton<Office365CalendarService>();
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
    }
}
