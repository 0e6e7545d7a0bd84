/*
 * Starts a loopback-only WebSocket server for DocumentExtension at the root path. _server is kept
 * only after Start succeeds, so a failure is logged and a later call retries.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
	public partial class DocumentSocketServer
	{
		private void Init()
		{
			if (_server != null && _server.IsListening) return;

			try
			{
				var server = new WebSocketServer(IPAddress.Loopback, _port, false);
				server.AddWebSocketService<DocumentExtension>("/");
				server.Start();
				_server = server;
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError("Socket server could not listen on port " + _port, e);
			}
		}
	}
}
