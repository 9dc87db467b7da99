/*
 * Holds the current Graph access token, its UTC expiry, the signed-in account name and the
 * serialized MSAL token cache with its format label. SetGlobalCredentials fills it from a fresh
 * authentication result, while SetGlobalCredentialsFromTimelineOptions restores it from values
 * saved on an ExchangeCalendarTimeline. Office365Authentication reads SerializedTokenCache back
 * before each refresh.
 */
using Microsoft.Identity.Client;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Leaves SerializedTokenCacheFormat null.
        /// </summary>
        public Office365Credentials(
            DateTimeOffset validUntilUtc,
            string accessToken,
            string email,
            byte[] serializedTokenCache
            )
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            SerializedTokenCache = serializedTokenCache;
            Email = email;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(
            AuthenticationResult authResult,
            byte[] serializedTokenCache,
            string serializedTokenCacheFormat
            )
        {
            // ExpiresOn is converted to UTC so the stored value matches the ValidUntilUtc name.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
            Email = authResult.Account.Username;
        }

        /// <summary>
        /// Does not set Email, so it keeps whatever value it already held.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            // The saved date is ISO 8601, read in the invariant culture; a malformed one is treated
            // as MinValue rather than failing the restore.
            try
            {
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }
            AccessToken = timeline.AccessToken;
            // Each stored element is cast to byte one by one to rebuild the cache bytes.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(x => (byte)x).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
