using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Plugins.CustomTitle;

namespace Tests;

public class CustomTitleTests
{
    private const string Rules = """{"rules": [{"processName": "notepad", "titlePattern": "^(?<document>.+) - Notepad$", "documentType": "Text"}]}""";
    private const string OtherRules = """{"rules": [{"processName": "notepad", "titlePattern": "^(?<group>\\w+): (?<document>.+)$", "documentType": "Note"}]}""";

    // The jump lists of this machine's user, under the config folder this class points at.
    private static readonly string RecentDir;

    static CustomTitleTests()
    {
        var appData = TestHost.NewTempDir();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        RecentDir = Path.Combine(appData, "Microsoft", "Windows", "Recent", "AutomaticDestinations");
        Directory.CreateDirectory(RecentDir);
        File.WriteAllLines(Path.Combine(RecentDir, "a1.automaticDestinations-ms"), ["/home/anna/todo.txt", "/home/anna/docs/notes.txt"]);
    }

    private static TestHost Start(string dataDir = null, string localRules = null, string serverRules = null, string settings = null)
    {
        dataDir ??= TestHost.NewTempDir();
        var contentDir = Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle");
        Directory.CreateDirectory(contentDir);
        if (localRules != null)
            File.WriteAllText(Path.Combine(contentDir, "customTitleRules.json"), localRules);
        if (serverRules != null)
            File.WriteAllText(Path.Combine(dataDir, "customTitleRules.json"), serverRules);
        if (settings != null)
            File.WriteAllText(Path.Combine(dataDir, "settings.json"), settings);
        return new TestHost(dataDir, _ => { }, typeof(CustomTitlePlugin).Assembly);
    }

    private static DocumentInfo Notepad(TestHost host, string title) =>
        host.Host.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = title });

    [Theory]
    [InlineData(null, null, Resource.RuleTemplate, false)]
    [InlineData(null, Rules, Rules, false)]
    [InlineData(Resource.RuleTemplate, Rules, Rules, false)]
    [InlineData(null, Resource.RuleTemplate, Resource.RuleTemplate, false)]
    [InlineData(OtherRules, Rules, OtherRules, true)]
    public void StartUpWritesTheTemplateAndTakesServerRulesOnlyOverTheTemplate(string localRules, string serverRules, string expectedLocal, bool serverFileStays)
    {
        using var host = Start(localRules: localRules, serverRules: serverRules);

        Assert.Equal(expectedLocal, File.ReadAllText(Path.Combine(host.DataDir, "Plugins", "Plugins.CustomTitle", "customTitleRules.json")));
        Assert.Equal(serverFileStays, File.Exists(Path.Combine(host.DataDir, "customTitleRules.json")));
    }

    [Fact]
    public void WindowTitlesBecomeDocumentsByTheRules()
    {
        using var host = Start(localRules: OtherRules);

        var document = Notepad(host, "work: plan.txt");

        Assert.Equal(("work", "plan.txt", "Note"), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
        Assert.Null(Notepad(host, "plan.txt"));
        Assert.Null(host.Host.GetDocument(new ApplicationInfo { ProcessName = "wordpad", WindowTitle = "work: plan.txt" }));
    }

    [Fact]
    public void TheSettingSwitchesTheFullPathLookupAtStartAndOnChange()
    {
        using var host = Start(localRules: Rules, settings: """{"customTitle.isEnabled": true}""");
        var settings = host.Get<GlobalAppSettings>();

        Assert.Equal("/home/anna/docs/notes.txt", Notepad(host, "notes.txt - Notepad").DocumentName);
        Assert.Equal("other.txt", Notepad(host, "other.txt - Notepad").DocumentName);
        settings.Set("customTitle.isEnabled", false);
        Assert.Equal("notes.txt", Notepad(host, "notes.txt - Notepad").DocumentName);
        settings.Set("customTitle.isEnabled", true);
        Assert.Equal("/home/anna/docs/notes.txt", Notepad(host, "notes.txt - Notepad").DocumentName);
    }

    [Fact]
    public void JumpListIsReadAgainOnlyWhenItsFileChanged()
    {
        var dir = TestHost.NewTempDir();
        var file = Path.Combine(dir, "b2.automaticDestinations-ms");
        File.WriteAllLines(file, ["/old/report.txt"]);
        var retriever = new JumpListRecentFileRetriever(dir);
        retriever.SetIsEnabled(true);
        var written = File.GetLastWriteTimeUtc(file);

        Assert.Equal("/old/report.txt", retriever.GetFullPath("report.txt"));
        File.WriteAllLines(file, ["/new/report.txt"]);
        File.SetLastWriteTimeUtc(file, written);
        Assert.Equal("/old/report.txt", retriever.GetFullPath("report.txt"));
        File.SetLastWriteTimeUtc(file, written.AddSeconds(1));
        Assert.Equal("/new/report.txt", retriever.GetFullPath("report.txt"));
    }

    [Fact]
    public void AChangedRulesFileIsReadAgain()
    {
        using var host = Start(localRules: Rules);
        Assert.Equal("Text", Notepad(host, "a - Notepad").DocumentType);

        File.WriteAllText(host.Host.Services.GetRequiredService<CustomTitleRetreiver>().GetLocalRulesFilePath(), OtherRules);

        Assert.True(TestHost.WaitUntil(() => Notepad(host, "work: plan.txt")?.DocumentType == "Note"));
    }

    [Fact]
    public void WatcherReportsTheRulesFolderRenamedBack()
    {
        var dir = Path.Combine(TestHost.NewTempDir(), "rules");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "customTitleRules.json"), Rules);
        var watcher = new CustomTitleFileWatcher(Path.Combine(dir, "customTitleRules.json"));
        var changed = new ManualResetEventSlim();
        watcher.Changed += (_, _) => changed.Set();
        watcher.Start();

        Directory.Move(dir, dir + ".old");
        Directory.Move(dir + ".old", dir);

        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
        watcher.Stop();
    }

    [Fact]
    public void DisposeEndsTheSettingsSubscriptionAndTheReloads()
    {
        var host = Start(localRules: Rules, settings: """{"customTitle.isEnabled": true}""");
        var retriever = host.Host.Services.GetRequiredService<CustomTitleRetreiver>();
        var settings = host.Get<GlobalAppSettings>();
        var notepad = new ApplicationInfo { ProcessName = "notepad", WindowTitle = "notes.txt - Notepad" };
        Assert.Equal("/home/anna/docs/notes.txt", retriever.GetDocument(notepad).DocumentName);

        host.Dispose();
        settings.Set("customTitle.isEnabled", false);
        File.WriteAllText(retriever.GetLocalRulesFilePath(), OtherRules);
        Thread.Sleep(1000);

        Assert.Equal("/home/anna/docs/notes.txt", retriever.GetDocument(notepad).DocumentName);
    }
}
