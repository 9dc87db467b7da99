// Stand-in for an Exchange server: a small https server on 127.0.0.1 that answers the one Exchange Web
// Services call the Exchange part's legacy path makes (FindItem over a CalendarView) from an items JSON
// file ({"user": ..., "password": ..., "items": [{id, subject, location, categories, start, end, isAllDay}]}),
// and refuses a request whose basic sign-in is not that user and password. It makes a self-signed
// certificate for 127.0.0.1 when it starts and writes it as PEM to the given path; a client trusts it
// through SSL_CERT_FILE=<that path>.
// Run alone: dotnet run --project stubs/EwsStandIn -- items.json PORT cert.pem
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: EwsStandIn <items.json> <port> <certificate.pem>");
    return 2;
}

using var server = EwsStandIn.Start(args[0], int.Parse(args[1]), args[2]);
Console.WriteLine($"serving {args[0]} at https://127.0.0.1:{args[1]}/EWS/Exchange.asmx, certificate in {args[2]} (Ctrl+C stops)");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;

public sealed class EwsStandIn : IDisposable
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    private readonly string itemsFile;
    private WebApplication app;

    private EwsStandIn(string itemsFile)
    {
        this.itemsFile = itemsFile;
    }

    public static EwsStandIn Start(string itemsFile, int port, string certificateFile)
    {
        var certificate = CreateCertificate();
        var server = new EwsStandIn(itemsFile);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        server.app = builder.Build();
        server.app.Run(server.Answer);
        server.app.StartAsync().GetAwaiter().GetResult();
        // Written once the port is bound, so a failed start leaves a running server's certificate alone.
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
        return server;
    }

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private async Task Answer(HttpContext context)
    {
        // Times stay the strings the file holds.
        var file = JObject.Load(new JsonTextReader(new StringReader(File.ReadAllText(itemsFile))) { DateParseHandling = DateParseHandling.None });
        if (!SignedIn(context.Request.Headers.Authorization, file))
        {
            context.Response.StatusCode = 401;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"127.0.0.1\"";
            return;
        }

        var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
        var view = request.Descendants().First(e => e.Name.LocalName == "CalendarView");

        // A time without a zone is taken as UTC, as the items' times are.
        var from = Utc(view.Attribute("StartDate")!.Value);
        var to = Utc(view.Attribute("EndDate")!.Value);
        var most = view.Attribute("MaxEntriesReturned") is { } max ? (int)max : int.MaxValue;
        var items = file["items"]!.Where(i => Utc((string)i["start"]!) < to && Utc((string)i["end"]!) > from).Take(most);

        var body = new XElement(Messages + "FindItemResponse",
            new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
            new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder",
                        // An empty range gives an Items element with no items in it.
                        new XElement(Types + "Items", items.Select(CalendarItem))))));
        context.Response.ContentType = "text/xml; charset=utf-8";
        await context.Response.WriteAsync(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", body)).ToString(SaveOptions.DisableFormatting));
    }

    private static bool SignedIn(string authorization, JObject file) =>
        authorization == $"Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes($"{file["user"]}:{file["password"]}"))}";

    private static XElement CalendarItem(JToken item)
    {
        var categories = item["categories"]?.Select(c => new XElement(Types + "String", (string)c)).ToList();
        return new XElement(Types + "CalendarItem",
            new XElement(Types + "ItemId", new XAttribute("Id", (string)item["id"]!)),
            new XElement(Types + "Subject", (string)item["subject"]),
            categories is { Count: > 0 } ? new XElement(Types + "Categories", categories) : null,
            new XElement(Types + "Start", Utc((string)item["start"]!)),
            new XElement(Types + "End", Utc((string)item["end"]!)),
            new XElement(Types + "IsAllDayEvent", (bool?)item["isAllDay"] ?? false),
            item["location"] is { Type: JTokenType.String } location ? new XElement(Types + "Location", (string)location) : null);
    }

    private static DateTime Utc(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    public void Dispose() => app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
