/*
 * Gets Microsoft Graph tokens through MSAL, either by interactive sign-in or silently from a saved
 * token cache, and writes the outcome into a shared Office365Credentials object. The
 * tokenCacheBytes field links the two paths. RefreshTokenSilentlyAsync loads it from the
 * credentials, the before-access callback restores MSAL's cache from it, and the after-access
 * callback replaces it whenever MSAL changes the cache. Each successful token acquisition then
 * stores the token together with these bytes back into the credentials. When silent refresh fails
 * because user interaction is required, the code falls back to interactive sign-in.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Actual authentication using Microsoft Graph scopes.
    /// After authentication, contains data to <see cref="Office365Credentials"/>.
    /// </summary>
    public class Office365Authentication
    {
        /// <summary>
        /// Shared object that is updated in place after each successful acquisition, so every
        /// holder of the same instance sees the new token.
        /// </summary>
        private readonly Office365Credentials credentials;

        /// <summary>
        /// MsalV3-serialized token cache carried between the cache callbacks and the credentials;
        /// it stays null until it is seeded or written.
        /// </summary>
        private byte[] tokenCacheBytes;

        /// <summary>
        /// Label stored alongside the bytes; it matches the SerializeMsalV3 call in
        /// UserTokenBeenCached.
        /// </summary>
        private const string TokenCacheFormat = "MsalV3";

        public Office365Authentication(Office365Credentials globalCredentials)
        {
            credentials = globalCredentials;
        }

        public async Task AuthenticateAsync()
        {
            var publicClientApplication = PublicClientApplicationBuilder
                .Create(AuthenticationConstants.ClientId)
                .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                .Build();

            // Registered before the acquire call so that the cache produced by the sign-in is
            // captured into tokenCacheBytes. No before-access callback is set, so this path does
            // not restore the saved cache.
            publicClientApplication.UserTokenCache.SetAfterAccess(UserTokenBeenCached);

            var authResult = await publicClientApplication
                .AcquireTokenInteractive(AuthenticationConstants.GraphScopes)
                .ExecuteAsync();

            credentials.SetGlobalCredentials(authResult, tokenCacheBytes, TokenCacheFormat);
        }

        public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
        {
            tokenCacheBytes = credentials.SerializedTokenCache;

            try
            {
                if (shouldAuthenticate)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                    return;
                }

                var publicClientApplication = PublicClientApplicationBuilder
                    .Create(AuthenticationConstants.ClientId)
                    .WithRedirectUri(AuthenticationConstants.ReplyUri)
                    .Build();

                // Registered before GetAccountsAsync so that the account lookup reads the cache
                // restored from the saved bytes.
                publicClientApplication.UserTokenCache.SetBeforeAccess(UserTokenBeenAccessed);

                var existingAccounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);

                // Registered only after the account lookup, so only the token acquisition below
                // can overwrite tokenCacheBytes.
                publicClientApplication.UserTokenCache.SetAfterAccess(UserTokenBeenCached);

                var authResult = await publicClientApplication
                    .AcquireTokenSilent(AuthenticationConstants.GraphScopes, existingAccounts.FirstOrDefault())
                    .ExecuteAsync();

                credentials.SetGlobalCredentials(authResult, tokenCacheBytes, TokenCacheFormat);

                publicClientApplication = null;
            }
            catch (Exception e)
            {
                // Only a UI-required failure triggers interactive sign-in, and errors thrown by
                // that fallback reach the caller. Any other error is only logged, and the
                // credentials keep their previous values.
                if (e is MsalUiRequiredException)
                {
                    await AuthenticateAsync().ConfigureAwait(false);
                }
                else
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        private void UserTokenBeenAccessed(TokenCacheNotificationArgs args)
        {
            if (tokenCacheBytes != null)
            {
                try
                {
                    // Tries the MsalV3 format first and falls back to AdalV3. Each failure is
                    // logged, and if both fail the cache stays empty.
                    args.TokenCache.DeserializeMsalV3(tokenCacheBytes);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);

                    try
                    {
                        args.TokenCache.DeserializeAdalV3(tokenCacheBytes);;
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
        }

        private void UserTokenBeenCached(TokenCacheNotificationArgs args)
        {
            // Re-serializes only when MSAL reports a change, so a read-only access keeps the
            // previous bytes.
            if (args.HasStateChanged)
            {
                tokenCacheBytes = args.TokenCache.SerializeMsalV3();
            }
        }
    }
}
