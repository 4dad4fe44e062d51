using Microsoft.Extensions.Logging;
using Plugins.Common;
using System;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.WindowsMediaPlayer
{
    /// <summary>
    /// Handles the player when its product major version is 12 or higher; a null version is not
    /// matched.
    /// </summary>
    public class WindowsMediaPlayerRetreiver : Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver
    {
        private readonly AutomationPath _documentPath;
        private readonly ILogger<WindowsMediaPlayerRetreiver> _logger;

        public WindowsMediaPlayerRetreiver(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<WindowsMediaPlayerRetreiver>();

            // In these versions the edit control sits under a group instead of a custom control,
            // which is why the second rule differs from the legacy path.
            _documentPath = new AutomationPath([
                new AutomationNodeRule(ControlType.Pane, null),
                new AutomationNodeRule(ControlType.Group, null),
                new AutomationNodeRule(ControlType.Edit, null)
            ], _logger, log: false);
        }

        private static bool IsApplicableApplication(Tracker.EventTracking.Publishers.ApplicationTracking.ApplicationInfo application)
        {
            return string.Equals(application.ProcessName, Strings.WindowsMediaPlayerProcessName, StringComparison.InvariantCultureIgnoreCase) &&
                application.ProductMajorPart is >= 12;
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
            var documentName = _documentPath.GetTextValue(windowHandle);

            // A playback time like "00:42" parses as a time span and is dropped, so only title
            // text becomes the document name and group.
            return documentName != null && !TimeSpan.TryParse(documentName, out _)
                ? new Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo
                {
                    DocumentGroupName = documentName,
                    DocumentName = documentName,
                    DocumentType = Strings.WMP
                }
                : null;
        }
    }
}
