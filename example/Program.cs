// The start: does the host's part and no more. Loads every part built beside it, then reads typed commands.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

// The host is loaded from the folder the program runs from and, as a using declaration, is
// disposed when the loop ends.
using var host = PluginHost.Load(AppContext.BaseDirectory);
Console.WriteLine("ready; commands: types, dayview <timeline file> <from> <to>, search <timeline file> <first day> <last day>, document <process name> <window title> [process id] [product major version], set <setting> <value>, status <process name> <process id>, quit");
string line;
// The loop ends on the word quit or when input ends, where ReadLine gives null.
while ((line = Console.ReadLine()) != null && line != "quit")
{
    // A quoted run becomes one word without its quotes; anything else splits at white space. For
    // example, document notepad "a b.txt - Notepad" 42 gives four words, the third being a b.txt -
    // Notepad.
    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    if (words.Length == 0) continue;
    // Any failure, such as a missing word (an index out of range) or a number that won't parse, is
    // printed, and the loop reads the next line.
    try
    {
        switch (words[0])
        {
            case "types":
                foreach (var type in host.Services.GetRequiredService<TimelineTypeRegistry>().TimelineTypes)
                    Console.WriteLine($"timeline type: {type.TypeName} ({type.Spec})");
                var sourceTypes = host.Services.GetRequiredService<SourceTypeRegistry>();
                foreach (var type in sourceTypes.SourceTypes)
                    Console.WriteLine($"source type: {type.TypeName}");
                foreach (var (name, loader) in sourceTypes.DayViewLoaders)
                    Console.WriteLine($"day view loader: {name} {loader.GetType().FullName}");
                foreach (var (name, fetcher) in sourceTypes.ActivityFetchers)
                    Console.WriteLine($"activity fetcher: {name} {fetcher.GetType().FullName}");
                foreach (var (name, factory) in sourceTypes.AddTimelineViewModelFactories)
                    Console.WriteLine($"wizard: {name} {factory.GetType().GetGenericArguments()[0].FullName}");
                foreach (var retreiver in host.DocumentRetreivers)
                    Console.WriteLine($"document retriever: {retreiver.GetType().FullName}");
                foreach (var provider in host.StatusProviders)
                    Console.WriteLine($"status provider: {provider.GetType().FullName}");
                break;
            case "dayview":
                // Words one to three are the timeline file, the start and the end.
                var dayView = host.LoadDayView(host.LoadTimeline(words[1]), ParseTime(words[2]), ParseTime(words[3]));
                foreach (var activity in dayView.Activities) PrintActivity(activity);
                Console.WriteLine($"{dayView.Activities.Length} activities");
                break;
            case "search":
                var found = 0;
                foreach (var activity in host.SearchActivities(host.LoadTimeline(words[1]), ParseTime(words[2]), ParseTime(words[3])))
                {
                    PrintActivity(activity);
                    found++;
                }
                Console.WriteLine($"{found} activities");
                break;
            case "document":
                // The process id and major version are optional and are left null when missing; a
                // word there that isn't a number throws.
                var document = host.GetDocument(new ApplicationInfo
                {
                    ProcessName = words[1],
                    WindowTitle = words[2],
                    ProcessId = words.Length > 3 ? int.Parse(words[3]) : null,
                    ProductMajorPart = words.Length > 4 ? int.Parse(words[4]) : null
                });
                Console.WriteLine(document == null
                    ? "no document"
                    : $"DocumentName: {document.DocumentName}\nDocumentGroupName: {document.DocumentGroupName}\nDocumentType: {document.DocumentType}\nTitle: {document.Title}");
                break;
            case "status":
                // Unlike document, status needs the process id.
                var status = host.GetStatus(new ActiveProcess { ProcessName = words[1], ProcessId = int.Parse(words[2]) });
                Console.WriteLine(status?.ToString() ?? "no status");
                break;
            case "set":
                host.Settings.Set(words[1], words[2]);
                Console.WriteLine($"{words[1]} = {words[2]}");
                break;
            default:
                Console.WriteLine($"unknown command: {words[0]}");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.Message}");
    }
}

// Parsed with the invariant culture, so a yyyy-MM-dd HH:mm time reads the same on every machine;
// with no offset, the Kind is Unspecified.
static DateTime ParseTime(string value) => DateTime.Parse(value, CultureInfo.InvariantCulture);

// An activity with no group prints an empty group column.
static void PrintActivity(Activity activity) =>
    Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm} | {activity.DisplayName} | {activity.Group?.DisplayName} | {(activity.IsActive ? "active" : "inactive")}");
