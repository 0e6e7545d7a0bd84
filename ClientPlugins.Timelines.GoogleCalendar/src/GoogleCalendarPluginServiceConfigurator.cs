/*
 * Registers the plugin's services for dependency injection. A single GoogleCalendarService is
 * built from the plugin's content directory and shared by the loader, importer and fetcher, which
 * are all singletons. The add-timeline view model is transient, so each resolution yields a new
 * instance.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
	private readonly PluginContext _pluginContext;

	public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
	{
		_pluginContext = pluginContext;
	}

	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton(new GoogleCalendarService(_pluginContext.ContentDir));
		services.AddSingleton<GoogleCalendarDayViewLoader>();
		services.AddSingleton<GoogleCalendarImporter>();
		services.AddSingleton<GoogleCalendarActivityFetcher>();
		services.AddTransient<AddGoogleCalendarTimelineViewModel>();
	}
}
