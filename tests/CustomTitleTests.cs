/*
 * Tests the custom-title document retriever through the example host, each test with its own
 * settings folder and rules file. Each rules line is tab-separated, beginning with a process name
 * and a title pattern, and Example.Document turns a window's process and title into a document.
 * Jump lists are written as compound files holding a DestList stream under a temporary
 * application-data folder, so a title can resolve to a full path. The tests expect answers to be
 * cached per window, and a rewritten rules file to be seen only a moment later. So WaitForGroup
 * asks again as new windows until the expected answer arrives or a deadline passes.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Xunit;

public class CustomTitleTests
{
    private readonly string settingsDir = TestHost.NewSettingsDir();
    private readonly string jumpListDir;
    private readonly IServiceProvider host;

    public CustomTitleTests()
    {
        // The application-data folder, where the jump lists are, points at a folder of the test's.
        var appData = Directory.CreateTempSubdirectory().FullName;
        // The variable is process-wide and is set before BuildHost, so the host built next
        // resolves its application-data folder to the temporary one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        // Jump lists go in the Recent\AutomaticDestinations folder under that application-data
        // folder.
        jumpListDir = Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        host = Example.BuildHost(settingsDir);
    }

    /// <summary>
    /// Each argument becomes one line, and the whole file is rewritten each time, which is the edit
    /// the watcher has to notice.
    /// </summary>
    private void WriteRules(params string[] lines) =>
        File.WriteAllText(Path.Combine(settingsDir, "CustomTitle_Plugin_CustomRules.properties"), string.Join(Environment.NewLine, lines));

    /// <summary>
    /// Calls that give no process id all use 7, so they count as the same window, which the caching
    /// tests rely on.
    /// </summary>
    private DocumentInfo Document(string title, int processId = 7) =>
        Example.Document(host, new ApplicationInfo { ProcessName = "editor", WindowTitle = title, ProcessId = processId });

    /// <summary>A jump list in the DestList layout of version 3, with each entry's path and time.</summary>
    private void WriteJumpList(params (string Path, DateTime Modified)[] entries)
    {
        Directory.CreateDirectory(jumpListDir);
        var destList = new MemoryStream();
        var writer = new BinaryWriter(destList);
        // Header: version 3, the entry count, then 24 zero bytes, making 32 bytes in all.
        writer.Write(3);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (path, modified) in entries)
        {
            // Each entry is 130 bytes, the fixed size of version 2 and later. The FILETIME sits at
            // offset 100 and the path length in characters at 128, the last two bytes before the
            // path. For C:\work\d.docx (14 characters) the entry takes 130 + 28 + 4 = 162 bytes.
            var entry = new byte[130];
            // ToFileTimeUtc treats a DateTime of unspecified kind as UTC, so the dates given here
            // are stored unchanged.
            BitConverter.GetBytes(modified.ToFileTimeUtc()).CopyTo(entry, 100);
            BitConverter.GetBytes((ushort)path.Length).CopyTo(entry, 128);
            writer.Write(entry);
            writer.Write(Encoding.Unicode.GetBytes(path));
            // The four bytes that follow each path from version 2 on.
            writer.Write(0);
        }
        // The file name is fixed, so every call writes to the same path.
        using var root = RootStorage.Create(Path.Combine(jumpListDir, "1b4dd67f29cb1962.automaticDestinations-ms"));
        using var stream = root.CreateStream("DestList");
        stream.Write(destList.ToArray());
    }

    /// <summary>
    /// The group for the title, asked again (each time as another window, which the cache does not
    /// hold) until it is the expected one: the watcher reports a change a moment later.
    /// </summary>
    private string WaitForGroup(string expected, string title)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        string answer;
        // The process ids start at 100 and go up by one, so each ask is a window that is not
        // cached. The loop stops at the expected answer or after 10 seconds, and the last answer
        // is returned so the assertion shows what came back.
        for (var processId = 100; (answer = Document(title, processId).DocumentGroupName) != expected && DateTime.UtcNow < deadline; processId++)
            Thread.Sleep(100);
        return answer;
    }

    [Fact]
    public void LocalRulesNameTheDocument()
    {
        // The line starting with "#" and the line without a tab sit among the valid rules, and the
        // valid rules must still apply.
        WriteRules("# process\ttitle pattern", "a line without a tab",
            "editor\t(.*) \\[(.*)\\] - Editor",
            "editor\t(.*) - Notes\t\t\t(\\w+)\\.txt - Notes\t\tdoc:$1\tnotes");
        var grouped = Document("main.cs [project] - Editor");
        Assert.Equal(("main.cs", "main.cs", "CustomTitle_Plugin"), (grouped.DocumentGroupName, grouped.DocumentName, grouped.DocumentType));
        var replaced = Document("todo.txt - Notes");
        Assert.Equal(("notes", "doc:todo"), (replaced.DocumentGroupName, replaced.DocumentName));
        // A title that no rule matches gives no document at all.
        Assert.Null(Document("unmatched title"));
    }

    [Fact]
    public void EditedRulesFileIsReadAgain()
    {
        WriteRules("editor\t(.*) - Editor");
        Assert.Equal("a.txt", Document("a.txt - Editor", 1).DocumentGroupName);
        WriteRules("editor\t(.*)\\.txt - Editor");
        Assert.Equal("a", WaitForGroup("a", "a.txt - Editor"));
    }

    [Fact]
    public void JumpListGivesTheNewestMatchingPath()
    {
        // Two entries end in report.docx, and the December one is newer than the January one.
        // other.docx is newer still but does not match the title's name.
        WriteJumpList((@"C:\old\report.docx", new DateTime(2026, 1, 1)), (@"C:\work\report.docx", new DateTime(2026, 12, 1)), (@"C:\work\other.docx", new DateTime(2026, 12, 2)));
        WriteRules("editor\t(.*) - Editor");
        Assert.Equal(@"C:\work\report.docx", Document("report.docx - Editor").DocumentName);
    }

    [Fact]
    public void ReplacementWithoutMatchSkipsTheRule()
    {
        // The first rule's second pattern does not match the title, so that rule is passed over,
        // and the second rule gives the plain capture.
        WriteRules("editor\t(.*) - Editor\t\t\tno such text\t\t$0", "editor\t(.*) - Editor\t\t\t(.*) - Editor");
        Assert.Equal("b.txt", Document("b.txt - Editor").DocumentName);
    }

    [Fact]
    public void SameWindowGetsTheCachedAnswer()
    {
        WriteRules("editor\t(.*) - Editor");
        Assert.Equal("c.txt", Document("c.txt - Editor").DocumentGroupName);
        WriteRules("editor\t(.*)\\.txt - Editor");
        // The pause gives the watcher time to reread the file, yet process 7 still gets its cached
        // answer, while a new window gets the new one.
        Thread.Sleep(1000);
        Assert.Equal("c.txt", Document("c.txt - Editor").DocumentGroupName);
        Assert.Equal("c", WaitForGroup("c", "c.txt - Editor"));
    }

    [Fact]
    public void ForcedJumpListLookupsAreRetriedUntilUsedUp()
    {
        WriteJumpList((@"C:\work\unrelated.docx", new DateTime(2026, 12, 1)));
        WriteRules("editor\t(.*) - Editor");
        // No jump-list path ends in d.docx, so the name falls back to the text the title pattern
        // captured.
        Assert.Equal("d.docx", Document("d.docx - Editor").DocumentName);
        // One failed forced lookup is not cached: the next ask finds the new entry.
        WriteJumpList((@"C:\work\d.docx", new DateTime(2026, 12, 1)));
        Assert.Equal(@"C:\work\d.docx", Document("d.docx - Editor").DocumentName);

        // Three failed asks for the same window (process 7), after which, as the test expects, the
        // fallback stays cached.
        for (var i = 0; i < 3; i++)
            Assert.Equal("e.docx", Document("e.docx - Editor").DocumentName);
        // With the retries used up, the answer is cached for this window.
        WriteJumpList((@"C:\work\e.docx", new DateTime(2026, 12, 1)));
        Assert.Equal("e.docx", Document("e.docx - Editor").DocumentName);
    }
}
