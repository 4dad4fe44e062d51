using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer
{
    /// <summary>
    /// Handles the player when its product major version is below 12, the range the newer retriever
    /// rejects.
    /// </summary>
    public class WindowsMediaPlayerLegacyRetreiver : Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver
    {
        private readonly AutomationPath _documentPath;
        private readonly ILogger<WindowsMediaPlayerLegacyRetreiver> _logger;

        public WindowsMediaPlayerLegacyRetreiver(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<WindowsMediaPlayerLegacyRetreiver>();

            // The edit control holding the shown text sits under a pane, then a custom control;
            // the order of the rules is the order of nesting.
            _documentPath = new AutomationPath([
                new AutomationNodeRule(ControlType.Pane, null),
                new AutomationNodeRule(ControlType.Custom, null),
                new AutomationNodeRule(ControlType.Edit, null)
            ], _logger, log: false);
        }

        private static bool IsApplicableApplication(Tracker.EventTracking.Publishers.ApplicationTracking.ApplicationInfo application)
        {
            // A missing major version fails the pattern, so that window yields no document.
            return string.Equals(application.ProcessName, Strings.WindowsMediaPlayerLegacyProcessName, StringComparison.InvariantCultureIgnoreCase) &&
                application.ProductMajorPart is < 12;
        }

        public Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocument(Tracker.EventTracking.Publishers.ApplicationTracking.ApplicationInfo application)
        {
            return IsApplicableApplication(application)
                ? GetDocumentFromProcess(application.WindowHandle)
                : null;
        }

        public Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(
            IntPtr windowHandle)
        {
            // Null means the path was not found in this window, and no document is reported.
            var documentName = _documentPath.GetTextValue(windowHandle);

            // Text that parses as a time span, such as "01:23" or "1:02:03", is the playback clock
            // rather than a title and is skipped.
            return documentName != null && !TimeSpan.TryParse(documentName, out _)
                ? new Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo
                {
                    DocumentGroupName = documentName,
                    DocumentName = documentName,
                    DocumentType = Strings.WMPLegacy
                }
                : null;
        }
    }
}
