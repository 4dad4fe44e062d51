// Stand-in for the host program's plug-in API (the host is a whole desktop program and is not
// rebuilt here): only the members that the plug-ins call.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime;

/// <summary>The host creates each part's configurator and lets it register its services.</summary>
public interface IServiceConfigurator
{
    void ConfigureServices(IServiceCollection services);
}
