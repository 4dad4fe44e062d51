// Stand-in for host services the calendar plug-ins are given: saving a timeline, the stored
// password, and the Exchange timeline with its settings kept in the Properties bag.
using System.Collections.Concurrent;
using System.Text;
using Finkit.ManicTime.Client.Timelines.Messaging.Payloads;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Timelines.Messaging.Payloads
{
    public class SavedTimelinePayload(string timelineKey, IReadOnlyDictionary<string, object> properties, long timestamp)
    {
        public string TimelineKey { get; } = timelineKey;
        public IReadOnlyDictionary<string, object> Properties { get; } = properties;
        public long Timestamp { get; } = timestamp;
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        public ConcurrentQueue<SavedTimelinePayload> SavedTimelines { get; } = new();

        /// <summary>Stores the timeline's settings as they are now, under a new timestamp.</summary>
        public Task<SavedTimelinePayload> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            var saved = new SavedTimelinePayload(timeline.TimelineKey, new Dictionary<string, object>(timeline.Properties),
                Interlocked.Increment(ref _lastTimestamp));
            SavedTimelines.Enqueue(saved);
            return Task.FromResult(saved);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's protection of stored passwords; here a password is stored as Base64 of its UTF-8 bytes.</summary>
    public class IPE
    {
        public string Decrypt(string storedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(storedPassword));
    }
}

namespace Finkit.ManicTime.Common.ExchangeCalendar
{
    /// <summary>The names of the timeline properties that hold the user name and password.</summary>
    public enum TimelinePropertyKeys
    {
        ManicTimePasswordHashKey,
        UsernameKey
    }
}

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties[nameof(AccessToken)] = value;
        }

        /// <summary>ISO 8601 UTC time until which the access token is valid.</summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => Properties[nameof(ValidUntilUtc)] = value;
        }

        /// <summary>The sign-in's token cache, one int per byte.</summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties[nameof(SerializedTokenCache)] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => Properties[nameof(SerializedTokenCacheFormat)] = value;
        }

        /// <summary>Ids of the calendars to show; none selected shows the default calendars.</summary>
        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars));
            set => Properties[nameof(SelectedCalendars)] = value;
        }

        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties[nameof(Color)] = value;
        }
    }
}
