/*
 * Sends JSON messages over a WebSocket to the server that the socket plugin runs on local port
 * 1686. It then checks the documents and statuses the host reports for the matching process. Each
 * send waits until its effect is visible before the test reads results.
 */
using System;
using System.Threading;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using WebSocketSharp;
using Xunit;

public class SocketTests : IDisposable
{
    /// <summary>
    /// Each test gets a new host, and with it a new server on the same port.
    /// </summary>
    private readonly PluginHost _host = PluginHost.Load(typeof(DocumentSocketServer).Assembly);

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// One connection per message. It waits up to 10 s for arrived to turn true and fails the test
    /// otherwise.
    /// </summary>
    private static void Send(string message, Func<bool> arrived)
    {
        using (var socket = new WebSocket("ws://localhost:1686/"))
        {
            socket.Connect();
            // The served WebSocketSharp drops a session's first message when it comes before the server has opened the session.
            socket.Ping();
            socket.Send(message);
            Assert.True(SpinWait.SpinUntil(arrived, TimeSpan.FromSeconds(10)));
        }
    }

    /// <summary>
    /// The title is always News. A null processId asks without an id.
    /// </summary>
    private DocumentInfo Find(string processName, int? processId) =>
        _host.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId, WindowTitle = "News" });

    private ApplicationStatus? Status(string processName, int processId) =>
        _host.GetStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId });

    [Fact]
    public void BrowserMessageGivesUrlDocument()
    {
        // The document name is the full URL, the group is its host and the title is the message
        // title. An unknown process and id give null.
        Send("{\"ProcessName\":\"chrome.exe\",\"ProcessId\":4242,\"Title\":\"News\",\"Url\":\"https://example.org/a?b=1\"}", () => Find("chrome.exe", 4242) != null);

        var document = Find("chrome.exe", 4242);
        Assert.Equal("https://example.org/a?b=1", document.DocumentName);
        Assert.Equal("example.org", document.DocumentGroupName);
        Assert.Equal("News", document.Title);
        Assert.Null(Find("msedge.exe", 12));
    }

    [Fact]
    public void BrowserMessageGivesPrivateStatus()
    {
        // IsPrivate maps to Private or Visible for the same process and id. The second send waits
        // for the status to flip.
        Send("{\"ProcessName\":\"chrome.exe\",\"ProcessId\":4242,\"IsPrivate\":true}", () => Status("chrome.exe", 4242) == ApplicationStatus.Private);
        Send("{\"ProcessName\":\"chrome.exe\",\"ProcessId\":4242,\"IsPrivate\":false}", () => Status("chrome.exe", 4242) == ApplicationStatus.Visible);

        // No message named msedge.exe, so there is no status.
        Assert.Null(Status("msedge.exe", 12));
    }

    [Fact]
    public void IdAnswersBeforeProcessName()
    {
        // This message has no ProcessId. Its document answers for id 1 and for a null id, and the
        // name match ignores case.
        Send("{\"ProcessName\":\"Chrome.exe\",\"Url\":\"https://any.example.org/\"}", () => Find("chrome.exe", 1) != null);
        // Waited for under id 7, so it has surely arrived before the checks below.
        Send("{\"ProcessName\":\"chrome.exe\",\"ProcessId\":7,\"Url\":\"https://seven.example.org/\"}", () => Find("chrome.exe", 7)?.DocumentGroupName == "seven.example.org");

        // The id 7 message leaves the by-name entry alone.
        Assert.Equal("any.example.org", Find("chrome.exe", 1).DocumentGroupName);
        Assert.Equal("any.example.org", Find("chrome.exe", null).DocumentGroupName);
    }

    [Fact]
    public void DocumentTypeTakesDocumentInsteadOfUrl()
    {
        // With a DocumentType, the Document field becomes the name and the type takes that value,
        // and the URL is not used.
        Send("{\"ProcessName\":\"acrord32.exe\",\"ProcessId\":77,\"Url\":\"https://example.org/\",\"DocumentType\":\"Pdf\",\"Document\":\"/home/u/Plan.pdf\"}", () => Find("acrord32.exe", 77) != null);
        // No Document field here. The send waits on the status, which this message does set.
        Send("{\"ProcessName\":\"acrord32.exe\",\"ProcessId\":78,\"DocumentType\":\"Pdf\",\"IsPrivate\":false}", () => Status("acrord32.exe", 78) != null);

        var document = Find("acrord32.exe", 77);
        Assert.Equal("/home/u/Plan.pdf", document.DocumentName);
        Assert.Equal("Pdf", document.DocumentType);
        // Without a Document there is no document, even though the status arrived.
        Assert.Null(Find("acrord32.exe", 78));
    }
}
