// Stand-in for Microsoft Graph: a small HTTP server on 127.0.0.1 that serves the two calls the Exchange
// part makes (the calendar view and the mailbox time zone) from an events JSON file
// ({"timeZone": "...", "value": [Graph events]}), and refuses a request without a Bearer token.
// Run alone: dotnet run --project stubs/GraphStandIn -- events.json PORT
using System.Globalization;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: GraphStandIn <events.json> <port>");
    return 2;
}

using var server = GraphStandIn.Start(args[0], int.Parse(args[1]));
Console.WriteLine($"serving {args[0]} at http://127.0.0.1:{args[1]}/ (Ctrl+C stops)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;

public sealed class GraphStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string eventsFile;

    private GraphStandIn(string eventsFile, int port)
    {
        this.eventsFile = eventsFile;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static GraphStandIn Start(string eventsFile, int port)
    {
        var server = new GraphStandIn(eventsFile, port);
        server.listener.Start();
        Task.Run(server.Serve);
        return server;
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }

            var (status, body) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int Status, string Body) Answer(HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"];
        // Any non-empty Bearer token passes in this stub, whereas Graph rejects a token it cannot
        // validate with 401.
        if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Length == "Bearer ".Length)
            return (401, Error("InvalidAuthenticationToken", "Access token is empty."));

        var file = JObject.Parse(File.ReadAllText(eventsFile));
        switch (request.Url!.AbsolutePath.TrimEnd('/').ToLowerInvariant())
        {
            case "/v1.0/me/mailboxsettings/timezone":
                return (200, new JObject { ["value"] = file["timeZone"] }.ToString());
            case "/v1.0/me/calendarview":
                var from = ParseTime(request.QueryString["startdatetime"]);
                var to = ParseTime(request.QueryString["enddatetime"]);
                if (from == null || to == null)
                    return (400, Error("ErrorInvalidParameter", "startdatetime and enddatetime are required."));
                var top = int.TryParse(request.QueryString["$top"], out var count) ? count : 10;
                // Times are compared as the wall-clock values the file holds.
                var events = file["value"]!.Where(e => (DateTime)e["start"]!["dateTime"]! < to && (DateTime)e["end"]!["dateTime"]! > from).Take(top);
                // Graph expands recurring series into occurrences and adds an @odata.nextLink when
                // more events match than one page holds; this stub returns at most top entries of
                // the file as they stand, with no next link.
                return (200, new JObject { ["value"] = new JArray(events) }.ToString());
            default:
                return (404, Error("ResourceNotFound", $"Resource not found for the segment '{request.Url.AbsolutePath}'."));
        }
    }

    private static DateTime? ParseTime(string value) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;

    private static string Error(string code, string message) =>
        new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } }.ToString();

    public void Dispose() => listener.Close();
}
