/*
 * Raises Changed when one watched file is created, changed, deleted or renamed, or when its
 * directory is renamed to or from its watched path. Start builds two FileSystemWatchers: one
 * filtered to the file's name, and one on the parent directory that listens for renames. Stop
 * tears both down. A shared lock keeps Start, Stop and the file handler from overlapping.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared.Logging;
 
namespace Plugins.CustomTitle
{
	public class CustomTitleFileWatcher
	{
		private readonly object _syncObject = new object();

		/// <summary>
		/// Starts with an empty delegate so onChanged can invoke it without a null check.
		/// </summary>
		public event EventHandler Changed = delegate { };

		private FileSystemWatcher _fileWatcher;
		private FileSystemWatcher _dirWatcher;

		private readonly string _watchedPath;
		private readonly string _watchedName;
		private readonly string _watchedDir;
		private readonly string _parentDir;

		/// <summary>
		/// For example, C:\a\b\title.txt gives directory C:\a\b, name title.txt and parent C:\a.
		/// </summary>
		public CustomTitleFileWatcher(string path)
		{
			_watchedPath = path;
			_watchedDir = Path.GetDirectoryName(path);
			_watchedName = Path.GetFileName(path);
			_parentDir = Path.GetDirectoryName(_watchedDir);
		}

		public void Start()
		{
			lock (_syncObject)
			{
				// Calling Stop first lets Start be repeated without leaving earlier watchers
				// running. The lock is reentrant, so the nested lock in Stop does not block.
				Stop();

				try
				{
					_fileWatcher = new FileSystemWatcher(_watchedDir, _watchedName);
					_fileWatcher.IncludeSubdirectories = false;
					_fileWatcher.Created += fileWatcher_Event;
					_fileWatcher.Changed += fileWatcher_Event;
					_fileWatcher.Deleted += fileWatcher_Event;
					_fileWatcher.Renamed += fileWatcher_Event;
					_fileWatcher.EnableRaisingEvents = true;

					_dirWatcher = new FileSystemWatcher(_parentDir);
					_dirWatcher.IncludeSubdirectories = false;
					_dirWatcher.Renamed += dirWatcher_Renamed;
					_dirWatcher.EnableRaisingEvents = true;
				}
				catch (Exception ex)
				{
					// A failure, such as a missing directory, is only logged, and any watcher
					// created before the failure stays running.
					ApplicationLog.WriteError(ex);
				}
			}
		}

		public void Stop()
		{
			lock (_syncObject)
			{
				if (_fileWatcher != null)
				{
					_fileWatcher.EnableRaisingEvents = false;
					_fileWatcher.Created -= fileWatcher_Event;
					_fileWatcher.Changed -= fileWatcher_Event;
					_fileWatcher.Deleted -= fileWatcher_Event;
					_fileWatcher.Renamed -= fileWatcher_Event;

					_fileWatcher.Dispose();
					_fileWatcher = null;
				}

				if (_dirWatcher != null)
				{
					_dirWatcher.EnableRaisingEvents = false;
					_dirWatcher.Renamed -= dirWatcher_Renamed;

					_dirWatcher.Dispose();
					_dirWatcher = null;
				}
			}
		}

		private void fileWatcher_Event(object sender, FileSystemEventArgs e)
		{
			lock (_syncObject)
			{
				// Events that arrive after Stop has cleared the watcher are dropped.
				if (_fileWatcher != null)
					if (string.Compare(e.FullPath, _watchedPath, StringComparison.OrdinalIgnoreCase) == 0)
						onChanged();
			}
		}

		private void dirWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			if ((string.Compare(e.OldFullPath, _watchedDir, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _watchedName))) ||
				(string.Compare(e.FullPath, _watchedDir, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _watchedName))))
				onChanged();

			else if (string.Compare(e.OldFullPath, _watchedPath, StringComparison.OrdinalIgnoreCase) == 0)
				onChanged();
		}

		private void onChanged()
		{
			Changed(this, EventArgs.Empty);
		}
	}
}
