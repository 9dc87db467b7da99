/*
 * Registers AutoCADRetriever as the single IDocumentRetreiver instance in the dependency-injection
 * container, created once and shared for the container's lifetime.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD
{
    public class AutoCADPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
        }
    }
}
