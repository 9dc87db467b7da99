/*
 * Registers MsProjectRetriever as a singleton under the host's document-retriever interface, so
 * dependency injection supplies one shared instance.
 */
using ManicTime;

using Microsoft.Extensions.DependencyInjection;


namespace Plugins.MsProject
{
    public class MsProjectPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // register our retriever as IDocumentRetriever
            services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, MsProjectRetriever>(); // discoverable by manictime.
        }
    }
}
