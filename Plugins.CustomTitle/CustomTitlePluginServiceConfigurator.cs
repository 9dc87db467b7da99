/*
 * Registers the custom-title document retriever, and the jump-list lookup it uses, with the host's
 * service collection. The context given at construction supplies the content and settings folders.
 * The retriever is built when first resolved and takes the one shared JumpListRecentFileRetriever
 * from the provider.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext;

        public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        {
            _pluginContext = pluginContext;
        }

        /// <summary>
        /// Common rules come from the plug-in's content folder, local rules from the user's settings
        /// folder.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<JumpListRecentFileRetriever>();
            // Registered under IDocumentRetreiver, so it is among the retrievers the host asks in
            // call order.
            services.AddSingleton<IDocumentRetreiver>(provider => new CustomTitleRetreiver(_pluginContext.ContentDir, _pluginContext.SettingsDir, provider.GetRequiredService<JumpListRecentFileRetriever>()));
        }
    }
}
