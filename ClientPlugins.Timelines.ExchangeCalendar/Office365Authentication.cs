/*
 * Obtains Microsoft Graph tokens through MSAL and hands them, with the serialized token cache, to
 * a shared Office365Credentials object. RefreshTokenSilentlyAsync first copies the cache bytes
 * held by that object into _serializedMsalV3. It then either goes straight to interactive sign-in,
 * or builds a client whose cache is loaded from those bytes before access and re-serialized into
 * the same field after any change. A silent refresh that needs user interaction falls back to
 * AuthenticateAsync; any other failure is logged and leaves the credentials untouched.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Authentication
    {
        /// <summary>
        /// Format label stored alongside the cache bytes so a later reader knows how they were
        /// serialized.
        /// </summary>
        const string CacheFormat = "MsalV3";

        private readonly Office365Credentials _globalCredentials;
        /// <summary>
        /// Cache bytes passed between the credentials object and the MSAL cache callbacks; read in
        /// BeforeAccessNotification and replaced in AfterAccessNotification.
        /// </summary>
        private byte[] _serializedMsalV3;

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            _globalCredentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // No before-access callback is set here, so the interactive client starts from an
            // empty cache; the after-access callback captures the newly written tokens so they
            // reach SetGlobalCredentials below.
            app.UserTokenCache.SetAfterAccess(AfterAccessNotification);

            var authResult = await app
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync().ConfigureAwait(true);
            _globalCredentials.SetGlobalCredentials(authResult, _serializedMsalV3, CacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            // Must run before either branch: BeforeAccessNotification deserializes from this
            // field, and AuthenticateAsync passes it on unchanged if the cache never changes.
            this._serializedMsalV3 = this._globalCredentials.SerializedTokenCache;

            if (shouldAuthenticate)
            {
                await this.AuthenticateAsync().ConfigureAwait(true);
                return;
            }
                
            try
            {
                var app = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                app.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);

                var accounts = await app.GetAccountsAsync().ConfigureAwait(true);
                // Registered only after the account lookup, so only the silent token call that
                // follows can replace the stored bytes.
                app.UserTokenCache.SetAfterAccess(AfterAccessNotification);
                var authResult = await app.AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
                    .ExecuteAsync().ConfigureAwait(true);

                this._globalCredentials.SetGlobalCredentials(authResult, this._serializedMsalV3, CacheFormat);
            }
            catch (Exception ex)
            {
                // Only MsalUiRequiredException leads to interactive sign-in; every other error is
                // logged and swallowed.
                if (!(ex is MsalUiRequiredException))
                {
                    ApplicationLog.WriteError(ex);
                }
                else
                {
                    await this.AuthenticateAsync().ConfigureAwait(true);
                }
            }
        }

        void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            if (_serializedMsalV3 != null)
            {
                try
                {
                    // true clears any existing cache contents first; if the bytes are not MsalV3,
                    // the ADAL v3 format is tried next, and failures of both are only logged.
                    args.TokenCache.DeserializeMsalV3(_serializedMsalV3, true);
                }
                catch (Exception ex)
                {

                    ApplicationLog.WriteError(ex);
                    try
                    {
                        args.TokenCache.DeserializeAdalV3(_serializedMsalV3);
                    }
                    catch (Exception ex2)
                    {

                        ApplicationLog.WriteError(ex2);
                    }
                }
            }
        }

        void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // Nothing is written on read-only access, so _serializedMsalV3 keeps its earlier
            // bytes.
            if (args.HasStateChanged)
            {
                _serializedMsalV3 = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
