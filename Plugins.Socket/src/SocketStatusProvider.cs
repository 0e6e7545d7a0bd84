/*
 * Reports an application as private or visible, based on the privacy flag the browser last sent
 * for its process.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
    [ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Medium)]
    public class SocketStatusProvider : IApplicationStatusProvider
    {
        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            var status = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);

            // This is null when no message is found or its flag was never set, and then no status
            // is reported.
            if (status == null) return null;

            return status == true ? ApplicationStatus.Private : ApplicationStatus.Visible;
        }
    }
}
