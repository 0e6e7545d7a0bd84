/*
 * Keeps the latest browser message for each process and turns it into document info for tracking.
 * The constructor replaces both static caches, calls Init once, and then calls it again every five
 * seconds from a timer. A lookup tries the id cache first and then the process-name cache. A
 * message without a document type is rewritten from its URL before it is converted.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
	public partial class DocumentSocketServer
	{
		/// <summary>
		/// Maps a lowercased process name to another name whose cache entry is used instead.
		/// </summary>
		public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
		{
			[""] = "",
			[""] = "",
			[""] = "",
			[""] = "",
			[""] = ""
		};

		private int _port;
		private WebSocketServer _server;

		/// <summary>
		/// Static, so the socket handler and the static lookups share them; building a new server
		/// replaces both caches.
		/// </summary>
		public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
		public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

		public DocumentSocketServer()
		{
			_port = 1686;

			var validTime = TimeSpan.FromMinutes(5);

			DocumentCacheById = new LruCache<int?, BrowserMessage>(null, validTime , null, null, null, false);

			DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, validTime, null, null, null, false);

			var timer = new System.Timers.Timer
			{
				AutoReset = true,
				Interval = 5000
			};
			// Elapsed fires on a thread-pool thread, so Init can run at the same time as socket
			// and lookup work.
			timer.Elapsed += (s, e) => Init();
			timer.Start();

			Init();
		}

		public static DocumentInfo GetDocument(string processName, int? processId)
		{
			var message = FindMessage(processName, processId);
			if (message == null) return null;

			return ToDocumentInfo(message);
		}

		private static DocumentInfo ToDocumentInfo(BrowserMessage message)
		{
			// FromUrl fills Document from Url and sets a non-null type, so the recursive call
			// skips this branch and makes only one extra pass.
			if (message.DocumentType == null) return FromUrl(message);

			var documentType = message.DocumentType;
			var documentName = message.DocumentName ?? GetDocumentName(message.Document, documentType);
			// If no name is given and none can be derived (for example, from an unparsable URL),
			// the caller gets no document.
			if (documentName == null) return null;

			var documentGroup = message.DocumentGroup ?? GetDocumentGroup(documentName, documentType);

			return new DocumentInfo
			{
				DocumentGroupName = documentGroup,
				DocumentName = documentName,
				DocumentType = documentType,
				Title = message.Title
			};
		}

		private static DocumentInfo FromUrl(BrowserMessage message)
		{
			// This changes the cached message itself, so later lookups for the same process skip
			// this step.
			message.Document = message.Url;
			message.DocumentType = "";
			return ToDocumentInfo(message);
		}

		private static string GetDocumentName(string document, string documentType)
		{
			if (documentType == "")
			{
				var url = UrlHelper.ExtractUrl(document);
				return url?.ToString();
			}

			return document;
		}

		private static string GetDocumentGroup(string documentName, string documentType)
		{
			if (documentType == "")
			{
				var url = UrlHelper.ExtractUrl(documentName);
				return url?.Host;
			}

			if (documentType == "") return Path.GetFileName(documentName);

			return documentName;
		}

		public static bool? IsPrivate(string processName, int? processId)
		{
			var message = FindMessage(processName, processId);
			return message?.IsPrivate;
		}

		private static BrowserMessage FindMessage(string processName, int? processId)
		{
			var message = DocumentCacheById.GetValueOrDefault(processId);
			if (message == null)
			{
				// The mapped name is used when one exists, and both keys are lowercased to match
				// how OnMessage stores them.
				var mappedName = CollectionExtensions.GetValueOrDefault(_mapProcessNames, processName.ToLower());
				message = DocumentCacheByProcessName.GetValueOrDefault(mappedName?.ToLower() ?? processName.ToLower());
			}

			return message;
		}
	}

}
