// Stand-in for the host program's application status tracking: the status provider types and the host's registry of providers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Visible,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Low,
        Medium,
        High
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; }
        public int ProcessId { get; set; }
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle);
    }
}

namespace ManicTime
{
    public sealed partial class PluginHost
    {
        /// <summary>The registered status providers, highest priority first.</summary>
        public IEnumerable<IApplicationStatusProvider> StatusProviders =>
            _services.GetServices<IApplicationStatusProvider>().OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority ?? ApplicationStatusPriority.Medium);

        /// <summary>The first status a provider gives, or null.</summary>
        public ApplicationStatus? GetStatus(ActiveProcess process)
        {
            return StatusProviders.Select(p => p.GetApplicationStatus(process, IntPtr.Zero)).FirstOrDefault(s => s != null);
        }
    }
}
