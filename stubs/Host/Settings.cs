// Stand-in for the host's settings, log and plug-in context. Settings are what the run gives: a
// settings.json in the data folder, then values set by the host (the command line, a test).
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The value of a setting, or the type's default when it is not set.</summary>
        T Get<T>(string key);
    }

    public class GlobalAppSettings
    {
        public const string DataDirKey = "dataDir";
        public const string StartOfDayKey = "startOfDay";

        private readonly ConcurrentDictionary<string, JsonElement> _values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed = delegate { };

        public GlobalAppSettings(string dataDir)
        {
            var settingsFile = Path.Combine(dataDir, "settings.json");
            if (File.Exists(settingsFile))
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(settingsFile)))
                    _values[pair.Key] = pair.Value;
            _values[DataDirKey] = JsonSerializer.SerializeToElement(dataDir);
        }

        public TimeSpan StartOfDay => GetSnapshot().Get<TimeSpan?>(StartOfDayKey) ?? TimeSpan.Zero;

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, JsonElement>(_values));

        public void Set(string key, object value)
        {
            _values[key] = JsonSerializer.SerializeToElement(value);
            Changed(GetSnapshot());
        }

        /// <summary>Calls back on every change until the returned subscription is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            Changed += onChanged;
            return new Subscription(() => Changed -= onChanged);
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, JsonElement> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => values.TryGetValue(key, out var value) ? value.Deserialize<T>() : default;
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class GlobalAppSettingsSnapshotExtensions
    {
        public static string DataDir(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>(GlobalAppSettings.DataDirKey);
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftAppSettingsExtensions
    {
        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            new(snapshot.Get<TimeSpan?>(GlobalAppSettings.StartOfDayKey) ?? TimeSpan.Zero);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception.Message);

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks the class the host creates from the part's services.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext(string spec, string assemblyDir, string contentDir)
    {
        /// <summary>The name of the plug-in that the host loaded.</summary>
        public string Spec { get; } = spec;
        public string AssemblyDir { get; } = assemblyDir;
        public string ContentDir { get; } = contentDir;
    }
}
