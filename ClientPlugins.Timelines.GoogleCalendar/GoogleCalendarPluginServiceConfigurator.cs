/*
 * Registers the plugin's services with the dependency injection container. GoogleCalendarService
 * is built directly from the plugin's content directory. The loader, importer and fetcher are
 * container-built singletons, so they share one importer and one service. The wizard view model is
 * transient, so each request gets a new instance.
 */
using ManicTime;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            // The container cannot supply the content directory string, so this instance is built
            // here.
            services.AddSingleton<GoogleCalendarService>(new GoogleCalendarService(_pluginContext.ContentDir));

            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
