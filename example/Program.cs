// The start: does the host's part and no more. Loads every part built beside it, then reads typed commands.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

using var host = PluginHost.Load(AppContext.BaseDirectory);
Console.WriteLine("ready; commands: types, document <process name> <window title> [process id] [product major version], set <setting> <value>, status <process name> <process id>, quit");
string line;
while ((line = Console.ReadLine()) != null && line != "quit")
{
    var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    if (words.Length == 0) continue;
    try
    {
        switch (words[0])
        {
            case "types":
                foreach (var retreiver in host.DocumentRetreivers)
                    Console.WriteLine($"document retriever: {retreiver.GetType().FullName}");
                foreach (var provider in host.StatusProviders)
                    Console.WriteLine($"status provider: {provider.GetType().FullName}");
                break;
            case "document":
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
