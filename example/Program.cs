// The example host: loads the six parts as the host program does and runs one command.
using System.Globalization;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using ManicTime.Client.Plugins.WindowsMediaPlayer;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Plugins.CustomTitle;
using Plugins.Visio;

const string usage = """
    usage: example [--data DIR] [--set KEY=VALUE]... [--office365-data FILE] [--google-data FILE] COMMAND
      document PROCESS MAJOR_VERSION TITLE [WINDOW_HANDLE]
      dayview TIMELINE_FILE FROM_DATE TO_DATE     (dates as yyyy-MM-dd)
      report TIMELINE_FILE FROM_DATE TO_DATE
    """;

var dataDir = "data";
string office365Data = null;
var settings = new List<(string Key, string Value)>();
var rest = new Queue<string>(args);
while (rest.Count > 0 && rest.Peek().StartsWith("--"))
{
    var option = rest.Dequeue();
    var value = rest.Count > 0 ? rest.Dequeue() : null;
    switch (option)
    {
        case "--data": dataDir = value; break;
        case "--set": settings.Add((value.Split('=')[0], value[(value.IndexOf('=') + 1)..])); break;
        case "--office365-data": office365Data = value; break;
        case "--google-data": Environment.SetEnvironmentVariable(Google.Apis.Calendar.v3.CalendarService.DataFileVariable, Path.GetFullPath(value)); break;
        default: Console.Error.WriteLine(usage); return 2;
    }
}

if (rest.Count < 3)
{
    Console.Error.WriteLine(usage);
    return 2;
}

using var host = new PluginHost(Path.GetFullPath(dataDir), services =>
    {
        services.AddLogging(logging => logging.AddSimpleConsole());
        services.AddSingleton(new Office365CalendarServer(office365Data));
    },
    typeof(ExchangeCalendarPlugin).Assembly, typeof(GoogleCalendarPlugin).Assembly, typeof(OutlookCalendarPlugin).Assembly,
    typeof(CustomTitlePlugin).Assembly, typeof(VisioRetriever).Assembly, typeof(WindowsMediaPlayerRetreiver).Assembly);

var appSettings = host.Services.GetRequiredService<GlobalAppSettings>();
foreach (var (key, value) in settings)
{
    object parsed;
    try { parsed = JsonSerializer.Deserialize<JsonElement>(value); }
    catch (JsonException) { parsed = value; }
    appSettings.Set(key, parsed);
}

var command = rest.Dequeue();
if (command == "document")
{
    var document = host.GetDocument(new ApplicationInfo
    {
        ProcessName = rest.Dequeue(),
        ProductMajorPart = int.TryParse(rest.Dequeue(), out var major) ? major : null,
        WindowTitle = rest.Dequeue(),
        WindowHandle = rest.Count > 0 ? new IntPtr(long.Parse(rest.Dequeue())) : IntPtr.Zero
    });
    Console.WriteLine(document == null
        ? "no document"
        : $"document: group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type \"{document.DocumentType}\"");
    return 0;
}

var timeline = host.LoadTimeline(rest.Dequeue());
var dayStartShift = appSettings.GetSnapshot().GetDayStartShift();
var fromDay = DateOnly.ParseExact(rest.Dequeue(), "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;
var toDay = DateOnly.ParseExact(rest.Dequeue(), "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber;
Console.WriteLine($"timeline {timeline.TimelineType.TypeName} \"{timeline.DisplayName}\" ({timeline.TimelineKey})");

void Print(IEnumerable<Activity> activities)
{
    foreach (var activity in activities)
        Console.WriteLine($"  {activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.DisplayName}  [{activity.Group?.DisplayName} #{activity.Group?.Color:x6}]{(activity.IsActive ? "" : " (inactive)")}");
}

try
{
    switch (command)
    {
        case "dayview":
            var (result, error) = host.LoadDayView(timeline, fromDay.AsStartDateTime(dayStartShift), toDay.AsEndDateTime(dayStartShift));
            if (error != null)
                Console.WriteLine($"error: {error.Message}");
            if (result != null)
                Print(result.Activities);
            break;
        case "report":
            Print(host.Enumerate(timeline, fromDay, toDay).ToArray());
            break;
        default:
            Console.Error.WriteLine(usage);
            return 2;
    }
}
catch (Exception e)
{
    Console.WriteLine($"error: {(e as AggregateException)?.InnerException?.Message ?? e.Message}");
}

foreach (var saved in host.Services.GetRequiredService<TimelinesMessageClient>().SavedTimelines)
    Console.WriteLine($"saved timeline {saved.TimelineKey} with timestamp {saved.Timestamp}: " +
        string.Join(", ", saved.Properties.OrderBy(p => p.Key).Select(p => $"{p.Key}={(p.Value is int[] bytes ? $"[{bytes.Length} ints]" : p.Value)}")));
Console.WriteLine($"timeline timestamp: {timeline.Timestamp}");
return 0;
