/*
 * Holds the current Graph access token, its UTC expiry, the account name and the serialized token
 * cache together with its format label. Values come either from an MSAL AuthenticationResult or
 * from settings stored on an ExchangeCalendarTimeline. All properties have private setters, so
 * only the constructors and the two Set methods change them.
 */
using System;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365Credentials
    {
        /// <summary>
        /// Date and time when credentials are no longer valid (UTC).
        /// </summary>
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        /// <summary>
        /// OAuth2 access token.
        /// </summary>
        internal string AccessToken { get; private set; }

        /// <summary>
        /// Email signed in to Office365
        /// </summary>
        internal string Email { get; private set; }

        /// <summary>
        /// Authentication token used by Microsoft.Identity.Client - TokenCache.Serialize()
        /// Use this when communicating with client to restore TokenCache.
        /// </summary>
        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Leaves SerializedTokenCacheFormat null.
        /// </summary>
        public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
        {
            ValidUntilUtc = validUntilUtc;
            AccessToken = accessToken;
            Email = email;
            SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache,
            string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC so that ValidUntilUtc is comparable regardless of the
            // offset MSAL returned.
            ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            AccessToken = authResult.AccessToken;
            Email = authResult.Account.Username;
            SerializedTokenCache = serializedTokenCache;
            SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                // An unparsable string yields MinValue, which makes the credentials look already
                // expired. Only FormatException is caught, so a null string still throws.
                ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                ValidUntilUtc = DateTimeOffset.MinValue;
            }

            // Email is not set here and keeps its previous value.
            AccessToken = timeline.AccessToken;
            // Each element of the timeline's stored sequence is cast to a byte to rebuild the
            // cache array.
            SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte) a).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
