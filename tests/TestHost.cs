using System.Reflection;
using Finkit.ManicTime.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>A plug-in host over a fresh data folder, loading the given parts as the example does.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(Action<IServiceCollection> addServices, params Assembly[] parts)
    {
        Host = new PluginHost(DataDir, addServices, parts);
    }

    public TestHost(params Assembly[] parts) : this(_ => { }, parts)
    {
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string DataDir { get; } = NewTempDir();

    public PluginHost Host { get; }

    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public void Dispose() => Host.Dispose();
}
