using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
	/// <summary>
	/// Turns window titles into documents by the rules in the local rules file, which is read again
	/// whenever it changes.
	/// </summary>
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		private const string RulesFileName = "customTitleRules.json";

		private readonly string _contentDir;
		private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
		private readonly CustomTitleFileWatcher _fileWatcher;

		// Null until the rules are read, and again after the file changed.
		private volatile Rule[] _rules;

		public CustomTitleRetreiver(string assemblyDir, string contentDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			_contentDir = contentDir;
			_jumpListRecentFileRetriever = jumpListRecentFileRetriever;

			// The watcher needs the folder to exist before the template is written into it.
			Directory.CreateDirectory(contentDir);
			_fileWatcher = new CustomTitleFileWatcher(GetLocalRulesFilePath());
			_fileWatcher.Changed += OnRulesFileChanged;
			_fileWatcher.Start();
		}

		public string GetLocalRulesFilePath()
		{
			return Path.Combine(_contentDir, RulesFileName);
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			foreach (var rule in _rules ??= ReadRules())
			{
				if (!string.Equals(rule.ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase))
					continue;

				var match = Regex.Match(application.WindowTitle ?? "", rule.TitlePattern);
				if (!match.Success)
					continue;

				var documentName = match.Groups["document"].Success ? match.Groups["document"].Value : match.Value;
				return new DocumentInfo
				{
					// A document that names a recent file is given that file's full path.
					DocumentName = _jumpListRecentFileRetriever.GetFullPath(documentName) ?? documentName,
					DocumentGroupName = match.Groups["group"].Success ? match.Groups["group"].Value : documentName,
					DocumentType = rule.DocumentType
				};
			}

			return null;
		}

		private Rule[] ReadRules()
		{
			try
			{
				var path = GetLocalRulesFilePath();
				if (!File.Exists(path))
					return [];

				var rulesFile = JsonSerializer.Deserialize<RulesFile>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
				return rulesFile?.Rules ?? [];
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
				return [];
			}
		}

		private void OnRulesFileChanged(object sender, EventArgs e)
		{
			_rules = null;
		}

		public void Dispose()
		{
			_fileWatcher.Changed -= OnRulesFileChanged;
			_fileWatcher.Stop();
		}

		private class RulesFile
		{
			public Rule[] Rules { get; set; }
		}

		private class Rule
		{
			public string ProcessName { get; set; }
			public string TitlePattern { get; set; }
			public string DocumentType { get; set; }
		}
	}
}
