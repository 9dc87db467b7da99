using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

public class DocumentRetrieverTests
{
    private readonly IServiceProvider host = TestHost.Build();

    [Fact]
    public void ConfiguratorsRegisterBothComRetrievers()
    {
        var names = Example.Retrievers(host).Select(r => r.GetType().Name).ToArray();
        Assert.Contains("AutoCADRetriever", names);
        Assert.Contains("MsProjectRetriever", names);
    }

    [Fact]
    public void WindowOfAnotherProcessGivesNoDocument()
    {
        Assert.Null(Example.Document(host, new ApplicationInfo { ProcessName = "notepad", WindowTitle = "notes.txt", ProcessId = 1 }));
    }

    [Theory]
    [InlineData("acad")]
    [InlineData("winproj.EXE")]
    public void MatchingProcessAttachesToTheRunningApplication(string processName)
    {
        Assert.Throws<COMException>(() => Example.Document(host, new ApplicationInfo { ProcessName = processName, WindowTitle = "Drawing1.dwg" }));
    }
}

/// <summary>The host as example/ builds it, with a settings folder of its own.</summary>
public static class TestHost
{
    /// <summary>A folder inside a new temporary one: the rules watcher watches the settings folder's parent.</summary>
    public static string NewSettingsDir() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings");

    public static IServiceProvider Build() => Example.BuildHost(NewSettingsDir());
}
