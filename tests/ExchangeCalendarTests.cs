using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>The Graph stand-in, started in-process on a free port, with the events the tests read.</summary>
public sealed class GraphFixture : IDisposable
{
    /// <summary>
    /// The tests read these times as UTC. The mailbox zone is UTC+1 in December, so the 22:30
    /// review runs from 23:30 to 00:30 local time. Planning, on 21 December, lies outside every
    /// range asked for.
    /// </summary>
    private const string Events = """
        { "timeZone": "W. Europe Standard Time", "value": [
          { "id": "1", "subject": "Stand-up", "isAllDay": false, "location": { "displayName": "Room 2" }, "categories": [ "Red", "Blue" ],
            "start": { "dateTime": "2026-12-14T09:00:00" }, "end": { "dateTime": "2026-12-14T09:15:00" } },
          { "id": "2", "subject": "Review", "isAllDay": false, "location": { "displayName": "" }, "categories": [],
            "start": { "dateTime": "2026-12-14T22:30:00" }, "end": { "dateTime": "2026-12-14T23:30:00" } },
          { "id": "3", "subject": "Holiday", "isAllDay": true, "location": { "displayName": "" },
            "start": { "dateTime": "2026-12-14T00:00:00" }, "end": { "dateTime": "2026-12-15T00:00:00" } },
          { "id": "4", "subject": "Planning", "isAllDay": false, "location": { "displayName": "Room 1" },
            "start": { "dateTime": "2026-12-21T10:00:00" }, "end": { "dateTime": "2026-12-21T11:00:00" } } ] }
        """;

    private readonly GraphStandIn server;

    public GraphFixture()
    {
        Directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Directory, "events.json"), Events);
        var port = FreePort();
        server = GraphStandIn.Start(Path.Combine(Directory, "events.json"), port);
        Environment.SetEnvironmentVariable(Example.GraphBaseAddressVariable, $"http://127.0.0.1:{port}/");
    }

    public string Directory { get; }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => server.Dispose();
}

/// <summary>Tests that set the machine's local time zone run alone.</summary>
[CollectionDefinition(nameof(LocalTimeZone), DisableParallelization = true)]
public class LocalTimeZone
{
    public static void In(string zone, Action action)
    {
        // On Unix .NET takes the local zone from TZ, and ClearCachedData makes TimeZoneInfo.Local
        // read it again.
        var saved = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
        try
        {
            action();
        }
        finally
        {
            // The previous value is restored even when the action throws. A null saved value
            // removes the variable.
            Environment.SetEnvironmentVariable("TZ", saved);
            TimeZoneInfo.ClearCachedData();
        }
    }
}

/// <summary>
/// Joins the collection that runs without parallelism, so the TZ changes in these tests cannot
/// reach tests running at the same time.
/// </summary>
[Collection(nameof(LocalTimeZone))]
public class ExchangeCalendarTests(GraphFixture graph) : IClassFixture<GraphFixture>
{
    private readonly IServiceProvider host = TestHost.Build();

    private Timeline Timeline(string accessToken = "saved-token")
    {
        // A new file name per call, so timelines do not share saved state.
        var path = Path.Combine(graph.Directory, Guid.NewGuid() + ".json");
        // With a null token the accessToken property is left out, while an empty string keeps it
        // with no value. In the $$ raw string, {{...}} interpolates and single braces stay
        // literal.
        File.WriteAllText(path, $$"""
            { "typeName": "ManicTime/ExchangeCalendar", "displayName": "Work", "properties": { {{(accessToken == null ? "" : $"\"accessToken\": \"{accessToken}\",")}}
              "ValidUntilUtc": "2099-01-01T00:00:00+00:00", "SerializedTokenCache": [] } }
            """);
        return Example.LoadTimeline(host, path);
    }

    [Fact]
    public void DayViewShowsTheMeetingsOfTheRange()
    {
        var (activities, error) = Example.DayView(host, Timeline(), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
        Assert.Null(error);
        // The day view keeps the events in the order they were served, all-day event included.
        Assert.Equal(["Stand-up", "Review", "Holiday"], activities.Select(a => a.DisplayName));
        Assert.Empty(Example.DayView(host, Timeline(), new DateTime(2026, 12, 16), new DateTime(2026, 12, 17)).Activities);

        // East of UTC the 09:00 UTC stand-up is at 10:00 local time.
        LocalTimeZone.In("Europe/Berlin", () => Assert.Equal(new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero),
            Example.DayView(host, Timeline(), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)).Activities[0].StartTime));

        // A culture with another calendar and time separator reads the saved token and asks for the same range
        // (set inside the task, so the culture does not outlive it).
        Assert.Equal(["Stand-up", "Review", "Holiday"], Task.Run(() =>
        {
            // th-TH uses the Thai Buddhist calendar, where 2026 is year 2569, so the dates sent
            // for the range must not depend on the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            return Example.DayView(host, Timeline(), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)).Activities.Select(a => a.DisplayName);
        }).Result);
    }

    [Fact]
    public void DayViewReportsAFailedServiceCall()
    {
        // An empty token makes the call fail, and the failure is returned as an error rather than
        // thrown, with no activities.
        var (activities, error) = Example.DayView(host, Timeline(accessToken: ""), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
        Assert.Empty(activities);
        Assert.NotNull(error);
        Assert.IsNotType<TimeoutException>(error);
    }

    [Fact]
    public void FetchGivesTimedMeetingsUnlessAWeekStartIsSet()
    {
        // Dates are yyyyMMdd integers, and the same day at both ends asks for 14 December only.
        // The all-day Holiday is left out.
        Assert.Equal(["Stand-up", "Review"], Example.Fetch(host, Timeline(), 20261214, 20261214).Select(a => a.DisplayName));
        LocalTimeZone.In("Europe/Berlin", () => Assert.Equal(new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero),
            Example.Fetch(host, Timeline(), 20261214, 20261214)[0].StartTime));
        // The week start (Monday, as 2026-12-14 is) lets only all-day items through.
        host.GetRequiredService<GlobalAppSettings>().WeekStarts = DayOfWeek.Monday;
        // GlobalAppSettings belongs to this test's host, which xUnit builds anew for each test, so
        // the week start does not leak into other tests.
        Assert.Equal(["Holiday"], Example.Fetch(host, Timeline(), 20261214, 20261214).Select(a => a.DisplayName));
    }

    [Fact]
    public void ImportNamesClipsAndGroupsInTheMailboxTimeZone()
    {
        var activities = Example.Import(host, Timeline(), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
        // Names follow the pattern subject, "in" location and [categories], and an empty location
        // and no categories leave only the subject.
        Assert.Equal(["Stand-up in Room 2 [Red, Blue]", "Review", "Holiday"], activities.Select(a => a.DisplayName));
        Assert.All(activities, a => Assert.Equal("Exchange Calendar", a.Group.DisplayName));
        // 09:00 UTC is 10:00 in the mailbox's zone (UTC+1 in December).
        Assert.Equal(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.FromHours(1)), activities[0].StartTime);
        // 23:30 to 00:30 local is clipped at the end of the range.
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 0, 0, 0, TimeSpan.FromHours(1)), activities[1].EndTime);
        // The all-day event covers the range, inactive, and only on its own day.
        Assert.False(activities[2].IsActive);
        // A range ending at midnight at the start of 14 December does not take in the holiday that
        // begins then.
        Assert.DoesNotContain(Example.Import(host, Timeline(), new DateTime(2026, 12, 13), new DateTime(2026, 12, 14)), a => a.DisplayName == "Holiday");
    }

    [Fact]
    public void ImportWithoutLegacySettingsOrTokenThrows()
    {
        // Assert.Throws wants exactly Exception, not a subclass, when the timeline has neither a
        // token nor legacy settings.
        var error = Assert.Throws<Exception>(() => Example.Import(host, Timeline(accessToken: null), new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)));
        Assert.Contains("unable to retrieve calendar environment", error.Message);
    }
}

/// <summary>The EWS stand-in, started in-process on a free port, its certificate trusted while the tests run.</summary>
public sealed class EwsFixture : IDisposable
{
    /// <summary>
    /// Times are UTC. Migration crosses midnight into 15 December and so shows up in both day
    /// ranges. Offsite is an all-day item on 15 December.
    /// </summary>
    private const string Items = """
        { "user": "me@example.com", "password": "secret", "items": [
          { "id": "1", "subject": "Budget", "location": "Room 4", "categories": [ "Finance", "Q4" ], "start": "2026-12-14T08:30:00Z", "end": "2026-12-14T09:30:00Z" },
          { "id": "2", "subject": "Migration", "start": "2026-12-14T22:00:00Z", "end": "2026-12-15T02:00:00Z" },
          { "id": "3", "subject": "Offsite", "isAllDay": true, "start": "2026-12-15T00:00:00Z", "end": "2026-12-16T00:00:00Z" } ] }
        """;

    private readonly EwsStandIn server;
    private readonly X509Certificate2 certificate;

    public EwsFixture()
    {
        Directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Directory, "items.json"), Items);
        var port = GraphFixture.FreePort();
        server = EwsStandIn.Start(Path.Combine(Directory, "items.json"), port, Path.Combine(Directory, "cert.pem"));
        certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(Directory, "cert.pem")));
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Add(certificate);
        Environment.SetEnvironmentVariable(Example.EwsAddressVariable, $"https://127.0.0.1:{port}/EWS/Exchange.asmx");
    }

    public string Directory { get; }

    public void Dispose()
    {
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        roots.Remove(certificate);
        server.Dispose();
    }
}

public class ExchangeLegacyTests(EwsFixture ews) : IClassFixture<EwsFixture>
{
    private readonly IServiceProvider host = TestHost.Build();

    private Activity[] Import(DateTime from, DateTime to)
    {
        var path = Path.Combine(ews.Directory, Guid.NewGuid() + ".json");
        // Url and DecryptedEmailAddress with no access token send the import down the legacy path.
        File.WriteAllText(path, """
            { "typeName": "ManicTime/ExchangeCalendar", "displayName": "Legacy", "properties": { "Url": "secret", "DecryptedEmailAddress": "me@example.com" } }
            """);
        return Example.Import(host, Example.LoadTimeline(host, path), from, to);
    }

    [Fact]
    public void LegacyImportNamesClipsAndKeepsAllDayItemsOnTheirOwnDay()
    {
        var first = Import(new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
        Assert.Equal(["Budget in Room 4 [Finance, Q4]", "Migration"], first.Select(a => a.DisplayName));
        Assert.All(first, a => Assert.Equal("Exchange Calendar", a.Group.DisplayName));
        // new DateTimeOffset of an unspecified DateTime uses the local offset, so Migration is
        // clipped at local midnight at the start of 15 December.
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 15)), first[1].EndTime);

        var second = Import(new DateTime(2026, 12, 15), new DateTime(2026, 12, 16));
        var migration = second.Single(a => a.DisplayName == "Migration");
        // On the next day Migration starts at the range's start and keeps its real end, 02:00 UTC.
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 15)), migration.StartTime);
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 15, 2, 0, 0, DateTimeKind.Utc)), migration.EndTime);
        var offsite = second.Single(a => a.DisplayName == "Offsite");
        Assert.False(offsite.IsActive);
        Assert.Equal(new DateTimeOffset(new DateTime(2026, 12, 16)), offsite.EndTime);

        // A range the server has no items for.
        Assert.Empty(Import(new DateTime(2026, 12, 17), new DateTime(2026, 12, 18)));
    }
}
