// Stand-in for the host program's cached document of a window: kept for a minute, for the same process and title.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class DocumentCache
    {
        private static readonly TimeSpan MaximumAge = TimeSpan.FromMinutes(1);
        private readonly ApplicationInfo _application;
        private readonly DateTime _created = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            _application = application;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => DateTime.UtcNow - _created < MaximumAge;

        public bool IsMatch(ApplicationInfo application) =>
            string.Equals(application.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && application.ProcessId == _application.ProcessId
            && application.WindowTitle == _application.WindowTitle;
    }
}
