/*
 * Receives browser messages over a WebSocket and stores each in a shared static cache. A message
 * goes under its process id when it has one, and otherwise under its lowercased process name.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Tells WebSocketSharp to ignore any extensions the client requests in the handshake.
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var data = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            if (data.ProcessId != null)
            {
                DocumentSocketServer.DocumentCacheById[data.ProcessId] = data;
                return;
            }

            // Lowercased because FindMessage also lowercases its lookup key, so matching ignores
            // case.
            DocumentSocketServer.DocumentCacheByProcessName[data.ProcessName.ToLower()] = data;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
