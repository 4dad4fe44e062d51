/*
 * Creates one jump-list retriever and one title retriever that wraps it. Both are registered as
 * singleton instances, so the plugin and any IDocumentRetreiver consumer share the same objects.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext _pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
        => _pluginContext = pluginContext;

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);

        // One instance is registered under both the interface and its concrete type. The container
        // does not dispose instances handed to it, so the plugin disposes this one itself.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        services.AddSingleton(jumpListRecentFileRetriever);
        services.AddSingleton(customTitleRetreiver);
    }
}
