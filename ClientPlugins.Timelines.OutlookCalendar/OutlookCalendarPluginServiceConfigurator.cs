/*
 * Registers the plugin's loader, fetcher and wizard view model with the dependency injection
 * container.
 */
using ManicTime;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient, so every resolution creates a new wizard view model.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
