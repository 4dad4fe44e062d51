// Stand-in for the Office 365 sign-in: it fills the shared credentials with a token from the
// calendar server stand-in, as a browser sign-in or a silent refresh from the token cache would.
using System.Text;
using Finkit.ManicTime.Common.ExchangeCalendar;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>The signed-in user's token, shared by every timeline of the part.</summary>
    public class Office365Credentials
    {
        public const string TokenCacheFormat = "user-name/utf-8";

        public string AccessToken { get; set; }
        public DateTime ValidUntilUtc { get; set; }
        public byte[] SerializedTokenCache { get; set; }
        public string SerializedTokenCacheFormat { get; set; }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            AccessToken = timeline.AccessToken;
            ValidUntilUtc = DateTime.TryParse(timeline.ValidUntilUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var validUntil)
                ? validUntil.ToUniversalTime()
                : DateTime.MinValue;
            SerializedTokenCache = timeline.SerializedTokenCache?.Select(b => (byte)b).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }

    public class Office365Authentication(Office365Credentials credentials, Office365CalendarServer server)
    {
        /// <summary>The sign-in at the browser: a new token for the user who signs in.</summary>
        public Task AuthenticateAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Fill(server.IssueToken(null));
            return Task.CompletedTask;
        }

        /// <summary>
        /// A new token for the user in the token cache; with no cache it fails, unless
        /// interactiveFallback lets the browser sign-in run instead.
        /// </summary>
        public async Task RefreshTokenSilentlyAsync(bool interactiveFallback, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (credentials.SerializedTokenCache != null)
                Fill(server.IssueToken(Encoding.UTF8.GetString(credentials.SerializedTokenCache)));
            else if (interactiveFallback)
                await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else
                throw new InvalidOperationException("There is no token cache to refresh from: sign in again.");
        }

        private void Fill((string AccessToken, DateTime ValidUntilUtc, string User) token)
        {
            credentials.AccessToken = token.AccessToken;
            credentials.ValidUntilUtc = token.ValidUntilUtc;
            credentials.SerializedTokenCache = Encoding.UTF8.GetBytes(token.User);
            credentials.SerializedTokenCacheFormat = Office365Credentials.TokenCacheFormat;
        }
    }
}
