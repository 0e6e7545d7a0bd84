/*
 * Registers the socket plugin's services with the tracker. The retriever is passed as a ready
 * instance, so the socket server starts when services are configured rather than on first use.
 */
using System.ComponentModel.Design;
using ManicTime.Client.Tracker.EventTracking;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket
{
	public class SocketPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());
			services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
		}
	}
}
