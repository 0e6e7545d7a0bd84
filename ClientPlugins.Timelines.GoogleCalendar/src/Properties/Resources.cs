namespace ClientPlugins.Timelines.GoogleCalendar.Properties
{
    internal static class Resources
    {
        // The client id and secret were created when the app was registered with Google; they are not here.
        public const string GoogleCalendarService_clientID = "YOUR_CLIENT_ID";
        public const string GoogleCalendarService_clientSecret = "YOUR_CLIENT_SECRET";

        public const string GoogleCalendarService_ApplicationName = "GoogleCalendarTimeline";
        public const string GoogleCalendarService_InvalidGoogleApiToken_error = "The Google API token is invalid.";
    }
}
