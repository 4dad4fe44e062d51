using Microsoft.Extensions.DependencyInjection;
using Plugins.Common;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer
{
    /// <summary>
    /// Registers one document retriever per player generation; each checks process name and major
    /// version itself, so at most one matches a window.
    /// </summary>
    public class WindowsMediaPlayerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver,
                WindowsMediaPlayerRetreiver>();
            services.AddSingleton<Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver,
                WindowsMediaPlayerLegacyRetreiver>();
        }
    }
}
