using System.Reflection;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Wizard;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>A plug-in host over a fresh data folder, loading the given parts as the example does.</summary>
public sealed class TestHost : IDisposable
{
    public TestHost(string dataDir, Action<IServiceCollection> addServices, params Assembly[] parts)
    {
        DataDir = dataDir;
        Host = new PluginHost(DataDir, addServices, parts);
    }

    public TestHost(params Assembly[] parts) : this(NewTempDir(), _ => { }, parts)
    {
    }

    public static string NewTempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public string DataDir { get; }

    /// <summary>Polls until the condition holds, for ten seconds at most.</summary>
    public static bool WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            Thread.Sleep(50);
        }

        return true;
    }

    public PluginHost Host { get; }

    public T Get<T>() => Host.Services.GetRequiredService<T>();

    /// <summary>
    /// Runs the day-view loader of the type over the timelines and collects each one's report, in
    /// the order the loader gives them (30 seconds at most).
    /// </summary>
    public List<(Timeline Timeline, DayViewLoadResult Result, Exception Error)> LoadEach(string timelineType, DateTime from, DateTime to, params Timeline[] timelines)
    {
        var reports = new List<(Timeline Timeline, DayViewLoadResult Result, Exception Error)>();
        Get<SourceTypeRegistry>().DayViewLoaders[timelineType].BeginLoad(timelines.ToDictionary(t => t, _ => (object)null), from, to,
            (results, error) =>
            {
                lock (reports)
                    reports.AddRange(results.Select(r => (r.Key, r.Value, error)));
            });
        Assert.True(WaitUntil(() => { lock (reports) return reports.Count >= timelines.Length; }));
        return reports;
    }

    public void Dispose() => Host.Dispose();
}
