/*
 * Exercises the custom-title document retriever through a plugin host. Rule files map a process
 * name and a title regex to a document name, local rules are tried before common ones, edits are
 * picked up by a file watcher, and an optional jump-list lookup turns a bare file name into its
 * newest full path. Each test instance points XDG_DATA_HOME and XDG_CONFIG_HOME at fresh temp
 * folders. Any file setup the retriever reads at start has to happen before Load. Dispose stops
 * the host and deletes the common rules file the retriever reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

public class CustomTitleTests : IDisposable
{
    /// <summary>
    /// Settings key that the jump-list test sets to "true" after Load to turn jump-list lookups on.
    /// </summary>
    private const string JumpListSetting = "PluginActiveX4459338C8C40C293A3CD5D897F1C61DB";
    /// <summary>
    /// Each test instance gets its own data and config folders. The constructor exports them, so
    /// the host's paths resolve inside them.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory().FullName;
    private readonly string _config = Directory.CreateTempSubdirectory().FullName;
    private PluginHost _host;
    private CustomTitleRetreiver _retreiver;

    public CustomTitleTests()
    {
        // Set before any PluginHost.Load, so DataDir and the retriever's rule paths land in the
        // temp folders.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
    }

    public void Dispose()
    {
        // _host stays null when a test never calls Load, and _retreiver is then null too, so
        // nothing is deleted.
        _host?.Dispose();
        if (_retreiver != null) File.Delete(_retreiver.GetCommonRulesFilePath());
    }

    /// <summary>
    /// Rules file under the host's DataDir that loading moves into the local rules file unless the
    /// local file was customised.
    /// </summary>
    private string OldRulesFile => Path.Combine(PluginHost.DataDir, "-CustomAppTitle.jason");

    private string LocalRulesFile => _retreiver.GetLocalRulesFilePath();

    /// <summary>
    /// Single throws unless the host registered exactly one CustomTitleRetreiver.
    /// </summary>
    private void Load()
    {
        _host = PluginHost.Load(typeof(CustomTitleRetreiver).Assembly);
        _retreiver = _host.DocumentRetreivers.OfType<CustomTitleRetreiver>().Single();
    }

    /// <summary>
    /// Goes through the host rather than the retriever, so results include the host's handling
    /// around the retriever. processId lets a test vary the window as well as the title.
    /// </summary>
    private DocumentInfo Find(string process, string title, int processId = 1) =>
        _host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = processId });

    [Fact]
    public void LocalRulesComeBeforeCommonRules()
    {
        Load();
        // With no local file yet, loading writes the embedded default rules into it.
        Assert.Equal(Resource.DefaultRulesText, File.ReadAllText(LocalRulesFile));

        // Rule lines are tab-separated: process, title regex, optional replacement. The leading #
        // line must not disturb the rule after it.
        File.WriteAllText(LocalRulesFile, "# mine\nnotepad.exe\t(.*) - Notepad\tlocal $1\n");
        File.WriteAllText(_retreiver.GetCommonRulesFilePath(), "notepad.exe\t(.*) - Notepad\tcommon $1\nwinword.exe\t(.*) - Word\n");

        // Process matching ignores case, so Notepad.exe hits notepad.exe. The local rule beats the
        // common one with the same pattern, so $1 = a.txt gives "local a.txt".
        var document = Find("Notepad.exe", "a.txt - Notepad");
        Assert.Equal("local a.txt", document.DocumentName);
        Assert.Equal("local a.txt", document.DocumentGroupName);
        Assert.Equal("file", document.DocumentType);
        // Only the common file has a winword rule, and it has no replacement, so the first capture
        // b.docx is the name.
        Assert.Equal("b.docx", Find("winword.exe", "b.docx - Word").DocumentName);
        // No title regex matches, so there is no document.
        Assert.Null(Find("winword.exe", "Untitled"));
        // The title would match, but no rule names calc.exe.
        Assert.Null(Find("calc.exe", "a.txt - Notepad"));
    }

    [Fact]
    public void EditedLocalRulesAreReloaded()
    {
        Load();
        // Written before any Find, so the first lookup already sees these rules.
        File.WriteAllText(LocalRulesFile, "notepad.exe\t(.*) - Notepad\told $1\n");
        Assert.Equal("old 0", Find("notepad.exe", "0 - Notepad").DocumentName);

        // The rewrite is noticed by the watcher in the background, so the loop below polls for it.
        File.WriteAllText(LocalRulesFile, "notepad.exe\t(.*) - Notepad\tnew $1\n");

        // Each title is a new window, so no cached document answers.
        var i = 0;
        // Tries up to 49 fresh titles, 100 ms apart (about 5 s), until "new i" comes back.
        while (++i < 50 && Find("notepad.exe", $"{i} - Notepad").DocumentName != $"new {i}")
            Thread.Sleep(100);
        // Repeats the last title with process id 2, so the answer comes from a new window rather
        // than the loop's last cached call. If the loop ran out, this fails.
        Assert.Equal($"new {i}", Find("notepad.exe", $"{i} - Notepad", 2).DocumentName);
    }

    [Fact]
    public void JumpListNamesTheNewestFileOfTheGroup()
    {
        // The jump-list folder must exist before Load.
        var folder = Path.Combine(_config, @"Microsoft\Windows\Recent\AutomaticDestinations");
        Directory.CreateDirectory(folder);
        var jumpList = Path.Combine(folder, "a1b2c3.automaticDestinations-ms");
        // Three entries share the name Plan.txt. The newest, "Plan.txt - a - b.txt", carries two
        // dashed suffixes, so it is not a direct child. Of the other two, /new is newer than /old,
        // so /new/Plan.txt should answer.
        WriteJumpList(jumpList,
            ("/old/Plan.txt", new DateTime(2024, 1, 1)), ("/new/Plan.txt", new DateTime(2024, 2, 1)), ("/new/Plan.txt - a - b.txt", new DateTime(2024, 3, 1)));
        Load();
        // $1 yields the bare name Plan.txt, which the jump list then expands.
        File.WriteAllText(LocalRulesFile, "notepad.exe\t(.*) - Notepad\t$1\n");
        // Set after Load, so the setting is read at lookup time.
        _host.Settings.Set(JumpListSetting, "true");

        var document = Find("notepad.exe", "Plan.txt - Notepad");

        Assert.Equal("/new/Plan.txt", document.DocumentName);
        // The group name stays the bare file name from the rule.
        Assert.Equal("Plan.txt", document.DocumentGroupName);
        // A name absent from the jump list falls back to the rule's own output.
        Assert.Equal("Other.txt", Find("notepad.exe", "Other.txt - Notepad").DocumentName);

        // The list that answered for the process is read again once it changed.
        WriteJumpList(jumpList, ("/new/Plan.txt", new DateTime(2024, 2, 1)), ("/newest/Plan.txt", new DateTime(2024, 4, 1)));
        // Moves the write time a minute ahead so it differs from the time seen at the first read.
        File.SetLastWriteTime(jumpList, DateTime.Now.AddMinutes(1));
        // The rewritten list's /newest entry is now the newest direct child.
        Assert.Equal("/newest/Plan.txt", Find("notepad.exe", "Plan.txt - Notepad").DocumentName);
    }

    // The retriever's handler takes the lock that its Dispose holds while it stops the watcher.
    [Fact]
    public void WatcherStopsWhileAChangeIsHandled()
    {
        // The directory must exist before the watcher starts.
        var file = Path.Combine(_data, "rules", "rules.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var watcher = new CustomTitleFileWatcher(file);
        var handling = new ManualResetEventSlim();
        var handled = new ManualResetEventSlim();
        // The handler signals that it has begun, then blocks until released, keeping a change in
        // progress.
        watcher.Changed += (_, _) => { handling.Set(); handled.Wait(); };
        watcher.Start();
        File.WriteAllText(file, "x");
        // Waits up to 5 s for the first change event.
        Assert.True(handling.Wait(5000));

        // Stop runs on another task with a 5 s limit. A Stop that waited for the blocked handler
        // would leave stopped false.
        var stopped = Task.Run(watcher.Stop).Wait(5000);
        // Released only after the wait, so the result reflects Stop finishing while the handler
        // was still blocked.
        handled.Set();
        Assert.True(stopped);
    }

    /// <summary>
    /// Builds a DestList stream in a compound file. The header is the int 4, the entry count and 24
    /// zero bytes. Each entry is a 0x80-byte record with the file time at offset 0x64, a ushort
    /// length, the UTF-16 path and a trailing int 0.
    /// </summary>
    private static void WriteJumpList(string path, params (string file, DateTime modified)[] entries)
    {
        var data = new MemoryStream();
        var writer = new BinaryWriter(data);
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (file, modified) in entries)
        {
            var record = new byte[0x80];
            // ToFileTimeUtc converts the local DateTime to UTC and stores it as an 8-byte count.
            BitConverter.GetBytes(modified.ToFileTimeUtc()).CopyTo(record, 0x64);
            writer.Write(record);
            // Counts UTF-16 code units, which matches the two bytes per unit that Encoding.Unicode
            // writes next.
            writer.Write((ushort)file.Length);
            writer.Write(Encoding.Unicode.GetBytes(file));
            writer.Write(0);
        }
        // The jump-list test calls this twice on one path, so Create replaces the earlier file.
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        stream.Write(data.ToArray());
    }

    [Fact]
    public void ReplacementRewritesTheTitleAndCaptureTakesTheFirstNonBlankGroup()
    {
        Load();
        // The first rule anchors one word and rewrites it to "doc $1". The second has two groups
        // and no replacement.
        File.WriteAllText(LocalRulesFile, "app.exe\t^(\\w+) - App$\tdoc $1\napp.exe\t(.*)\\|(.*) - App\n");

        // "a - App" matches the first rule, giving "doc a".
        Assert.Equal("doc a", Find("app.exe", "a - App").DocumentName);
        // The space and the pipe are not \w, so the first rule fails. The second captures " " and
        // "b c", the blank first group is skipped, and the result is "b c".
        Assert.Equal("b c", Find("app.exe", " |b c - App").DocumentName);
        // Both captures are blank (a space and an empty string), so there is no document.
        Assert.Null(Find("app.exe", " | - App"));
    }

    /// <summary>
    /// Rows: an old file moves into a missing or still-default local file and then disappears. A
    /// customised local file ("mine") is kept and the old file stays. An old file holding the
    /// default text is moved too.
    /// </summary>
    [Theory]
    [InlineData("old", null, "old", false)]
    [InlineData("old", "default", "old", false)]
    [InlineData("old", "mine", "mine", true)]
    [InlineData("default", null, "default", false)]
    public void OldRulesFileIsMovedUnlessLocalRulesExist(string old, string local, string expected, bool oldStays)
    {
        // "default" stands for the embedded default rules text.
        string Text(string value) => value == "default" ? Resource.DefaultRulesText : value;
        var contentDir = new PluginContext(typeof(CustomTitleRetreiver).Assembly).ContentDir;
        // A retriever built outside a host only to learn the local rules path, so rows can create
        // that file before Load.
        var localFile = new CustomTitleRetreiver(null, contentDir, null).GetLocalRulesFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(localFile)!);
        File.WriteAllText(OldRulesFile, Text(old));
        if (local != null) File.WriteAllText(localFile, Text(local));

        Load();

        Assert.Equal(Text(expected), File.ReadAllText(LocalRulesFile));
        Assert.Equal(oldStays, File.Exists(OldRulesFile));
    }

    [Fact]
    public void DirectChildPathIsTheNameOrTheNameWithOneDashedSuffix()
    {
        // The comparison ignores case.
        Assert.True(JumpListRecentFileRetriever.IsDirectChildPath("app", "App"));
        // One " - " suffix is allowed. Two suffixes, a longer name without the separator, and an
        // empty name are rejected.
        Assert.True(JumpListRecentFileRetriever.IsDirectChildPath("app - doc", "app"));
        Assert.False(JumpListRecentFileRetriever.IsDirectChildPath("app - a - b", "app"));
        Assert.False(JumpListRecentFileRetriever.IsDirectChildPath("appx", "app"));
        Assert.False(JumpListRecentFileRetriever.IsDirectChildPath("", "app"));
    }

    [Fact]
    public void JumpListMissesAreCachedFromTheEighthOnUntilAnotherWindow()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "app.exe", WindowTitle = "a", ProcessId = 1 };
        var document = new DocumentInfo();
        // Seven calls report the limit not exceeded, and the eighth reports it exceeded.
        for (var i = 0; i < 7; i++)
            Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded());

        cache.Cache(window, document);

        // The same window gets the same instance back.
        Assert.Same(document, cache.GetOrClearFromCache(window));
        // A different title counts as another window, so the lookup returns null.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "app.exe", WindowTitle = "b", ProcessId = 1 }));
        // After the other-window lookup, the call with false reports not exceeded again.
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));
    }
}
