/*
 * Reads calendar events and the mailbox time zone from Microsoft Graph and returns them as typed
 * objects. Both readers go through SendAsync, which first makes sure the shared credentials hold a
 * token valid for at least two more minutes, renewing it if needed. When a token is renewed and a
 * timeline is given, the new token data is copied onto that timeline and saved through the
 * messaging client.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Shared credentials: their access token goes into every request header, and they are
        /// copied onto a timeline after a renewal.
        /// </summary>
        private readonly Office365Credentials globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient)
        {
            this.globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            // The callers' local from and to are converted to UTC, as the literal Z says; the events
            // come back in UTC. The invariant culture keeps the Gregorian year and the ':' separator
            // whatever the user's culture. At most 100 events are requested.
            var url = FormattableString.Invariant($"v1.0/me/calendarview?startdatetime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}&enddatetime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}&$top=100");
            var result = await SendAsync(url, timeline).ConfigureAwait(false);
            var jobject = JToken.Parse(result);
            var array = jobject["value"];
            // A body without a "value" member yields null rather than an empty array, so callers
            // must handle null.
            if (array == null)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<Office365CalendarItem[]>(array.ToString(), JsonSettings.Default);
        }

        public async Task<Office365TimeZoneSetting> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            const string url = "/v1.0/me/mailboxsettings/timeZone?$select=value";
            var content = await SendAsync(url, timeline).ConfigureAwait(false);
            // The body is an object whose value field holds the time zone name, which is wrapped
            // in the setting type.
            return new Office365TimeZoneSetting(JsonConvert.DeserializeObject<Office365TimeZoneSettingDto>(content, JsonSettings.Default).value);
        }

        public async Task<string> SendAsync(string url, ExchangeCalendarTimeline timeline = null)
        {
            // Validity is checked before the header is built, so a renewed token is the one sent.
            await CheckAccessTokenValidity(timeline).ConfigureAwait(false);
            var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", globCredentials.AccessToken);
            // A new client is created and disposed on each call.
            using var client = new System.Net.Http.HttpClient { BaseAddress = new Uri(AuthenticationConstants.GraphBaseAddress) };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = authenticationHeaderValue;
            // Asks Graph for immutable item IDs, which stay the same when an item moves between
            // folders.
            client.DefaultRequestHeaders.Add("Prefer", "IdType=\"ImmutableId\"");
            var httpResponseMessage = await client.GetAsync(url).ConfigureAwait(false);
            // The body is read before the status check so that a failure message can include it.
            var content = await httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                throw new Exception($"url: {url} status: {httpResponseMessage.StatusCode} response: {content}");
            }

            return content;
        }

        private async Task CheckAccessTokenValidity(ExchangeCalendarTimeline timeline)
        {
            // Renews when expiry is less than two minutes away: a token valid until 10:01, checked
            // at 10:00, gives 10:02 > 10:01, so it is renewed.
            if (globCredentials.ValidUntilUtc < DateTime.UtcNow.AddMinutes(2))
            {
                // With no stored token cache there is nothing to refresh from, so full
                // authentication runs; otherwise a silent refresh is tried.
                if (globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
                }

                // The timeline is saved only after a renewal, and only when one was passed in.
                if (timeline != null)
                {
                    SaveTimelineCredentials(timeline);
                }
            }
        }

        private void SaveTimelineCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(globCredentials.ValidUntilUtc);
            // The token cache is widened element by element into an int array for the timeline.
            timeline.SerializedTokenCache = globCredentials.SerializedTokenCache.Select(x => (int)x).ToArray();
            timeline.SerializedTokenCacheFormat = globCredentials.SerializedTokenCacheFormat;
            // Blocks until the save completes, then keeps the server's timestamp on the local
            // timeline.
            var onlineTimeline = timelinesMessageClient.SaveTimeline(timeline, System.Threading.CancellationToken.None).Result;
            timeline.Timestamp = onlineTimeline.Timestamp;
        }
    }
}
