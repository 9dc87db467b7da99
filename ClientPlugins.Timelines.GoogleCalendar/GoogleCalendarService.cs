/*
 * Reads a user's Google calendars, their colors and their events, read-only, for timeline display.
 * Each public call first authorizes through GetCredentialsAsync, which keeps the OAuth tokens for
 * each timeline key in a file store, then opens a short-lived CalendarService. GetCalendarEvents
 * loads the color palette once into CalendarColors, lists calendars, keeps the requested ones, and
 * pages through each one's events into CalendarGroup objects. GetCalendarList maps calendars to
 * unchecked list items with a WPF brush for their color.
 */
using System.Collections.Generic;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using System.Windows.Media;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using File = System.IO.File;
using Event = Google.Apis.Calendar.v3.Data.Event;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarService
{
    private readonly FileDataStore fileDataStore;
    private readonly string clientSecret;
    private readonly string clientId;

    /// <summary>
    /// Null until GetColors runs, then reused by every later GetCalendarEvents call, so the palette
    /// is fetched only once per instance.
    /// </summary>
    private IDictionary<string, ColorDefinition> _calendarColors;

    public IDictionary<string, ColorDefinition> CalendarColors
    {
        get => _calendarColors;
        set => _calendarColors = value;
    }


    public GoogleCalendarService(string keyPath)
    {
        clientSecret = "0YT_9fVNbT-sZCLB0ITy-PRL";
        clientId = "857150992264-hr340gdg4hv09kfglcbegeh4t09hdqio.apps.googleusercontent.com";
        // The true flag makes keyPath a full folder path rather than a name under the user's
        // application data folder.
        fileDataStore = new FileDataStore(keyPath, true);
    }

    public async Task GetColors(string timelineKey)
    {
        UserCredential credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
        using var service = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "ixvara/clientplugins"
        });

        var color = await service.Colors.Get().ExecuteAsync();
        CalendarColors = color.Calendar;
    }


    /// <summary>
    /// The timeline key is the user key under which tokens are saved, so each timeline keeps its
    /// own Google authorization. When no stored token exists, the broker asks the user to sign in
    /// through a browser.
    /// </summary>
    public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
    {
        try
        {
            var clientSecrets = new ClientSecrets()
            {
                ClientId = clientId,
                ClientSecret = clientSecret
            };
            string[] scope = { CalendarService.Scope.CalendarReadonly };
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets,
                scope,
                timelineKey, cancellationToken, fileDataStore, null).ConfigureAwait(false);
        }
        catch (ArgumentException ea)
        {
            // Any ArgumentException from authorization surfaces here as this message, with the
            // original as its inner exception.
            throw new Exception("\nThe client ID is invalid", ea);
        }
    }

    public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from,
        DateTime to, string[] calendarIds)
    {
        // Colors are needed for the lookup by ColorId below, so they are loaded first if this
        // instance has not loaded them yet.
        if (CalendarColors == null)
        {
            await GetColors(timelineKey);
        }
        var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
        using var service = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "ixvara/clientplugins"
        });

        var calendarList = await service.CalendarList.List().ExecuteAsync();

        // A null calendarIds keeps every calendar. Otherwise only calendars whose Id appears in
        // the array are kept, and unknown ids are ignored.
        var filtered = calendarList.Items.Where(a => calendarIds?.Contains(a.Id) ?? true);

        var result = new List<CalendarGroup>();

        foreach (var calendar in filtered)
        {
            // Calls the paging overload below on the same service, so all calendars share one
            // authorized connection.
            var events = await GetCalendarEvents(service, calendar.Id, from, to);

            var calendarGroup = new CalendarGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = CalendarColors[calendar.ColorId].Background.ToRgb(),
                CalendarEvents = events.Items.Select(e => CalendarEvent.FromGoogleEvent(e, calendar.TimeZone))
                    .ToArray()
            };

            result.Add(calendarGroup);
        }

        return result.ToArray();
    }

    public async Task<Events> GetCalendarEvents(CalendarService service, string calendarId, DateTime from, DateTime to)
    {
        var request = service.Events.List(calendarId);
        request.TimeMin = from;
        request.TimeMax = to;
        // Expands recurring events into separate instances, so each occurrence in the range
        // arrives as its own event.
        request.SingleEvents = true;
        var events = await request.ExecuteAsync();
        // Later pages are asked for with the token of the page before, and their events appended.
        while (events.NextPageToken != null)
        {
            request.PageToken = events.NextPageToken;
            var page = await request.ExecuteAsync();
            // Items grow across pages. For example, pages of 3 and 2 events give one Events object
            // with 5 items.
            events.Items = events.Items.Concat(page.Items).ToList();
            // Copying the new token is what ends the loop. Once a page has no next token, the
            // while test fails.
            events.NextPageToken = page.NextPageToken;
        }
        return events;
    }

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);

        // Create the service.
        using var service = new CalendarService(new BaseClientService.Initializer
        {
            HttpClientInitializer = credential,
            ApplicationName = "ixvara/clientplugins"
        });

        var calendarList = await service.CalendarList.List().ExecuteAsync();

        // Every entry starts unchecked. The caller decides which calendars to select.
        return calendarList.Items.Select(this.MapCalendarListEntryToItem).ToArray();
    }

    private System.Windows.Media.Color ToWpfColor(int color)
    {
        // Splits the 32-bit value into its bytes. For example, 0xFF336699 gives A 255, R 0x33, G
        // 0x66 and B 0x99, which are then rebuilt as a WPF color.
        System.Drawing.Color c = System.Drawing.Color.FromArgb(color);
        return System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
    }

    private GoogleCalendarListItem MapCalendarListEntryToItem(CalendarListEntry entry)
    {
        return new GoogleCalendarListItem()
        {
            IsChecked = false,
            Summary = entry.Summary,
            Id = entry.Id,
            Description = entry.Description,
            BackgroundColor = new SolidColorBrush(ToWpfColor(entry.BackgroundColor.ToArgb()))
        };
    }
}
