using System.Runtime.InteropServices;
using ManicTime.Client.Plugins.WindowsMediaPlayer;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.Visio;
using UIAComWrapper;

namespace Tests;

public class DocumentRetrieverTests
{
    private static TestHost StartHost() => new(typeof(VisioRetriever).Assembly, typeof(WindowsMediaPlayerRetreiver).Assembly);

    [Fact]
    public void HostRegistersBothMediaPlayerRetrieversAndTheVisioRetriever()
    {
        using var host = StartHost();

        var retrievers = host.Host.Services.GetServices<IDocumentRetreiver>().Select(r => r.GetType()).ToArray();

        Assert.Equal([typeof(VisioRetriever), typeof(WindowsMediaPlayerRetreiver), typeof(WindowsMediaPlayerLegacyRetreiver)], retrievers);
    }

    [Fact]
    public void VisioRetrieverAnswersOnlyForItsProcessAndTheHostSkipsItsFailure()
    {
        using var host = StartHost();
        var visio = host.Host.Services.GetServices<IDocumentRetreiver>().OfType<VisioRetriever>().Single();

        Assert.Null(visio.GetDocument(new ApplicationInfo { ProcessName = "notepad" }));
        // The COM lookup of the running drawing program fails here: there is no COM.
        Assert.Throws<COMException>(() => visio.GetDocument(new ApplicationInfo { ProcessName = "visio" }));
        Assert.Throws<COMException>(() => visio.GetDocument(new ApplicationInfo { ProcessName = "VISIO" }));
        Assert.Null(host.Host.GetDocument(new ApplicationInfo { ProcessName = "visio", ProductMajorPart = 16 }));
    }

    [Fact]
    public void MediaPlayerWindowShowingThePlaybackClockOrLackingThePathGivesNoDocument()
    {
        using var host = StartHost();
        var retriever = host.Host.Services.GetServices<IDocumentRetreiver>().OfType<WindowsMediaPlayerRetreiver>().Single();
        var legacy = host.Host.Services.GetServices<IDocumentRetreiver>().OfType<WindowsMediaPlayerLegacyRetreiver>().Single();
        AutomationElement.RegisterWindow(101, new AutomationElement(ControlType.Pane, null, null,
            new AutomationElement(ControlType.Group, null, null, new AutomationElement(ControlType.Edit, null, "01:23"))));
        AutomationElement.RegisterWindow(102, new AutomationElement(ControlType.Pane, null, null,
            new AutomationElement(ControlType.Custom, null, null, new AutomationElement(ControlType.Edit, null, "1:02:03"))));

        Assert.Null(retriever.GetDocumentFromProcess(101));
        Assert.Null(legacy.GetDocumentFromProcess(102));
        // Each path is the other's missing one: a group where a custom control should be.
        Assert.Null(retriever.GetDocumentFromProcess(102));
        Assert.Null(legacy.GetDocumentFromProcess(101));
        Assert.Null(retriever.GetDocumentFromProcess(999));
    }
}
