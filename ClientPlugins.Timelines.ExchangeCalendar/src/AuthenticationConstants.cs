namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class AuthenticationConstants
    {
        // The Application Id value was created when you registered the app in Application Registration Portal
        public const string ClientId = "YOUR_CLIENT_ID";
        
        /// <summary>
        /// Loopback redirect lets the interactive sign-in return to a local listener in the desktop
        /// process.
        /// </summary>
        public const string ReplyUri = "http://localhost";

        // Note that openid is also added - without it AAD will not return 
        // an id token, which we need to create a Principal
        // Also, MSAL will always add the offline_access scope when refreshing
        // the sign in
        public static string[] GraphScopes =
        {
            "https://graph.microsoft.com/Calendars.Read",
            "offline_access",
            "openid",
            "profile"
        };
    }
}
