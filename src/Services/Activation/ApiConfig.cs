namespace TellaLor.Services.Activation
{
    /// <summary>
    /// Where the licence server lives, and the app key this build identifies itself with.
    ///
    /// The app key identifies the build to the server; it is not what identifies a
    /// shop - the token is.
    /// </summary>
    public static class ApiConfig
    {
        public const string LiveBaseUrl = "https://licensing.example/api/v1";

        public const string LiveAppKey = "REPLACE_ME_APP_KEY";

        public const bool IsCloudEdition = true;

        public const string ProductName = "SolneTix";

        /// <summary>
        /// Every request made by Request sends the app key under this header name.
        /// </summary>
        public const string AppKeyHeader = "X-App-Key";

        /// <summary>No override is taken from the environment in this build.</summary>
        private static string? FromDeveloperEnvironment(string variable)
        {
            // Always null, so BaseUrl and AppKey are always the live constants and
            // IsPointedAtADevServer is always false.
            return null;
        }

        private static readonly string? DevBaseUrl =
            FromDeveloperEnvironment("VALVIDOR_API_BASE");

        private static readonly string? DevAppKey =
            FromDeveloperEnvironment("VALVIDOR_APP_KEY");

        /// <summary>
        /// Fixed once at type initialisation; changing the environment later has no effect.
        /// </summary>
        public static string BaseUrl { get; } =
            DevBaseUrl ?? LiveBaseUrl;

        public static string AppKey { get; } =
            DevAppKey ?? LiveAppKey;

        /// <summary>
        /// <c>true</c> when a developer override is in effect.
        /// </summary>
        public static bool IsPointedAtADevServer => DevBaseUrl is not null || DevAppKey is not null;

        /// <summary>
        /// Whether this build carries a real app key rather than the placeholder.
        /// </summary>
        public static bool HasAppKey => !AppKey.Contains("REPLACE_ME", StringComparison.Ordinal);
    }
}
