namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Constants used for authentication
    /// </summary>
    public static class AuthenticationConstants
    {
        /// <summary>
        /// The Client ID is used by the application to uniquely identify itself to the v2.0 authentication endpoint.
        /// </summary>
        public const string ClientId = "YOUR_CLIENT_ID";

        /// <summary>
        /// RedirectUri is the URI where Azure AD will return OAuth responses.
        /// </summary>
        public const string ReplyUri = "http://localhost";

        /// <summary>
        /// Scopes for Graph.
        /// </summary>
        public static string[] GraphScopes = { "user.read", "Calendars.Read", "MailboxSettings.Read" };

        /// <summary>
        /// Base address of Microsoft Graph; a setting, so a run can point it at another server.
        /// </summary>
        public static string GraphBaseAddress = "https://graph.microsoft.com/";

        /// <summary>
        /// Address of the Exchange Web Services endpoint that the legacy path calls; a setting, so a run can point it at another server.
        /// </summary>
        public static string EwsAddress = "https://mail.example/EWS/Exchange.asmx";
  }
}
