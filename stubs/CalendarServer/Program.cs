// Stand-in calendar server: `dotnet run --project stubs/CalendarServer -- <data file> [url ...]`.
var urls = args.Length > 1 ? args[1..] : new[] { "http://127.0.0.1:5080", "https://127.0.0.1:5443" };
var app = CalendarServer.Start(args[0], urls);
Console.WriteLine($"serving {args[0]} on {string.Join(", ", urls)}");
app.WaitForShutdown();
