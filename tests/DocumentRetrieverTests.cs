using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

public class DocumentRetrieverTests
{
    private readonly IServiceProvider host = Example.BuildHost(Directory.CreateTempSubdirectory().FullName);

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
