/*
 * Loads the MS Project plugin and checks that its only retriever throws for a Project window with
 * "hidden" in the base message. The host's own GetDocument returns null for the same window
 * instead of throwing.
 */
using System;
using System.Linq;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.MsProject;
using Xunit;

public class MsProjectTests
{
    [Fact]
    public void LookupStopsAtTheHiddenProcessNameAndTheHostGoesOn()
    {
        using var host = PluginHost.Load(typeof(MsProjectRetriever).Assembly);
        var application = new ApplicationInfo { ProcessName = "WINPROJ.EXE", WindowTitle = "Project1 - Project Professional", ProcessId = 7 };

        // Calls the retriever directly, so the exception reaches the test.
        var error = Assert.ThrowsAny<Exception>(() => host.DocumentRetreivers.Single().GetDocument(application));

        Assert.Contains("hidden", error.GetBaseException().Message);
        Assert.Null(host.GetDocument(application));
    }
}
