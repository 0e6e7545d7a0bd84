/*
 * Tests the Bluebeam Revu document retriever through PluginHost: each test writes a binary
 * snapshot into a fresh data folder and asks the host for the document behind a Revu window title.
 * A retriever that throws is logged by PluginHost.GetDocument, so a failure and a miss both reach
 * the test as null.
 */
using System;
using System.IO;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.BluebeamRevu;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BluebeamRevuTests : IDisposable
{
    private readonly string _snapshot;
    private readonly PluginHost _host;

    public BluebeamRevuTests()
    {
        var data = Directory.CreateTempSubdirectory().FullName;
        // On Unix, .NET reads LocalApplicationData from XDG_DATA_HOME, so this moves the host's
        // data folder to the temporary one. The variable is process-wide, which is why test
        // parallelization is off for the assembly.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        _snapshot = Path.Combine(data, @"Temp\21", "snapshot.bin");
        Directory.CreateDirectory(Path.GetDirectoryName(_snapshot)!);
        _host = PluginHost.Load(typeof(BluebeamRevuRetriever).Assembly);
    }

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Writes a header with the record count, then one record per tuple. The write time is set
    /// after the writer is closed, because writing would change it.
    /// </summary>
    private void WriteSnapshot(DateTime written, params (string folder, string file, DateTime time)[] records)
    {
        using (var writer = new BinaryWriter(File.Create(_snapshot)))
        {
            writer.Write(1L);
            writer.Write((uint)records.Length);
            writer.Write(0u);
            foreach (var (folder, file, time) in records)
            {
                writer.Write(0L);
                writer.Write(false);
                writer.Write(folder);
                writer.Write(file);
                writer.Write(time.Ticks);
                writer.Write(100);
                writer.Write(Guid.NewGuid().ToString());
                writer.Write(".pdf ");
            }
        }
        File.SetLastWriteTimeUtc(_snapshot, written);
    }

    private DocumentInfo Find(string title, int? version = 21) =>
        _host.GetDocument(new ApplicationInfo { ProcessName = "Revu.exe", WindowTitle = title, ProcessId = 1, ProductMajorPart = version });

    [Fact]
    public void TitleFindsNewestDocumentOfItsBaseName()
    {
        // The same name sits in two folders, and the record with the later time should win.
        WriteSnapshot(DateTime.UtcNow, ("/old", "Test3.pdf", new DateTime(2020, 1, 1)), ("/new", "Test3.pdf", new DateTime(2021, 1, 1)));

        var document = Find("Bluebeam Revu x64 2021 - Test3*");

        Assert.Equal(Path.Combine("/new", "Test3.pdf"), document.DocumentName);
        Assert.Equal("Test3.pdf", document.DocumentGroupName);
        Assert.Equal("Revu", document.DocumentType);
        Assert.Equal(document.DocumentName, Find("Bluebeam Vu x64 2021: Test3").DocumentName);
        Assert.Null(Find("Bluebeam Revu x64 2021 - Other"));
        Assert.Null(Find("Untitled"));
        Assert.Null(Find("Bluebeam Revu x64 2021 - Test3", 20));
        Assert.Null(Find("Bluebeam Revu x64 2021 - Test3", null));
    }

    [Fact]
    public void RewrittenSnapshotIsReadAgain()
    {
        WriteSnapshot(new DateTime(2024, 1, 1), ("/a", "Plan.pdf", new DateTime(2020, 1, 1)));
        Assert.Equal(Path.Combine("/a", "Plan.pdf"), Find("Bluebeam Revu x64 2021 - Plan").DocumentName);

        // The rewrite has a later write time and a new folder, so the same title must now give the
        // new path.
        WriteSnapshot(new DateTime(2024, 1, 2), ("/b", "Plan.pdf", new DateTime(2020, 1, 1)));

        Assert.Equal(Path.Combine("/b", "Plan.pdf"), Find("Bluebeam Revu x64 2021 - Plan").DocumentName);
    }

    [Fact]
    public void UnreadableSnapshotGivesNone()
    {
        // Three bytes are too short even for the header's first long.
        File.WriteAllBytes(_snapshot, new byte[] { 1, 2, 3 });

        Assert.Null(Find("Bluebeam Revu x64 2021 - Test3"));
    }
}
