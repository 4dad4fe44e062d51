using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using JumpList.Automatic;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Finds the full path of a recent file in the applications' jump lists, while the lookup is
	/// switched on.
	/// </summary>
	public class JumpListRecentFileRetriever
	{
		private readonly string _automaticDestinationsDir;
		private readonly ConcurrentDictionary<string, AutomaticDestinationWithTimestamp> _destinations = new(StringComparer.OrdinalIgnoreCase);
		private volatile bool _isEnabled;

		public JumpListRecentFileRetriever(string automaticDestinationsDir = null)
		{
			_automaticDestinationsDir = automaticDestinationsDir ?? Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
		}

		public void SetIsEnabled(bool isEnabled)
		{
			_isEnabled = isEnabled;
		}

		/// <summary>
		/// The full path of the most recent file of that name, or null when the lookup is off or no
		/// jump list holds it.
		/// </summary>
		public string GetFullPath(string fileName)
		{
			if (!_isEnabled || !Directory.Exists(_automaticDestinationsDir))
				return null;

			return Directory.GetFiles(_automaticDestinationsDir, "*.automaticDestinations-ms")
				.SelectMany(file => GetAutomaticDestination(file).AutomaticDestination.RecentFiles)
				.FirstOrDefault(path => string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// A jump list is read again only when its file was written at another time than the copy in hand.
		/// </summary>
		private AutomaticDestinationWithTimestamp GetAutomaticDestination(string file)
		{
			var written = File.GetLastWriteTimeUtc(file);
			if (_destinations.TryGetValue(file, out var destination) && destination.Timestamp == written)
				return destination;

			destination = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), written);
			_destinations[file] = destination;
			return destination;
		}
	}
}
