/*
 * Sends a user's feedback text to a remote endpoint and enforces a seven-day limit per
 * installation, both locally and as reported by the server. SendAsync trims and length-checks the
 * text, checks the stored last-sent time, makes sure a saved installation GUID exists, then posts
 * JSON. It stores the server's next-allowed time in preferences as a last-sent time, which
 * NextAllowedUtc turns back into that same instant. Every outcome comes back as a FeedbackResult
 * rather than an exception.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PostFor.Services;

public sealed record FeedbackResult(bool Sent, DateTimeOffset? NextAllowedUtc, string? Error);

public sealed class FeedbackService
{
    private const string Endpoint = "https://feedback.example/v1/feedback";
    public const int MaxCharacters = 5000;
    public static readonly TimeSpan Cooldown = TimeSpan.FromDays(7);

    private readonly LocalPreferencesService _preferences;

    public FeedbackService(LocalPreferencesService preferences)
    {
        _preferences = preferences;
    }

    /// <summary>
    /// Stored last-sent time plus Cooldown, or null if nothing was ever sent. For example, a send
    /// at 1 March 10:00 UTC gives 8 March 10:00 UTC.
    /// </summary>
    public DateTimeOffset? NextAllowedUtc => _preferences.Preferences.LastFeedbackSentUtc is { } last
        ? last + Cooldown
        : null;

    public async Task<FeedbackResult> SendAsync(
        string message,
        string locale,
        CancellationToken cancellationToken = default)
    {
        message = message.Trim();
        // Counts runes rather than UTF-16 chars, so an emoji made of a surrogate pair counts as
        // one character. The count is taken after trimming, so whitespace padding cannot reach the
        // minimum of 10.
        var characterCount = message.EnumerateRunes().Count();
        if (characterCount is < 10 or > MaxCharacters)
        {
            return new FeedbackResult(false, null, "La sugerencia debe tener entre 10 y 5.000 caracteres.");
        }

        // Rejects before any network call while the local cooldown is running, and returns the
        // stored next time.
        if (NextAllowedUtc is { } localNext && localNext > DateTimeOffset.UtcNow)
        {
            return new FeedbackResult(
                false,
                localNext,
                "Ya enviaste una sugerencia desde esta instalación durante los últimos 7 días.");
        }

        var preferences = _preferences.Preferences;
        // TryParse fails on a null, empty or malformed value. A new ID is then created and saved
        // before posting, so later attempts reuse it.
        if (!Guid.TryParse(preferences.FeedbackInstallationId, out _))
        {
            preferences.FeedbackInstallationId = Guid.NewGuid().ToString("D");
            _preferences.SavePreferences(preferences);
        }

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var response = await http.PostAsJsonAsync(
                Endpoint,
                new
                {
                    installationId = preferences.FeedbackInstallationId,
                    message,
                    locale,
                    appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? ""
                },
                cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The body is parsed whatever the status. An empty or non-JSON body throws
            // JsonException, which the catch below handles.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            DateTimeOffset? nextAllowed = null;
            if (root.TryGetProperty("nextAllowedAt", out var nextProperty)
                && nextProperty.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(nextProperty.GetString(), out var parsed))
            {
                nextAllowed = parsed;
            }

            if (!response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.TooManyRequests && nextAllowed.HasValue)
                {
                    // Saves the server's time minus Cooldown so that NextAllowedUtc reproduces the
                    // server's instant exactly.
                    preferences.LastFeedbackSentUtc = nextAllowed.Value - Cooldown;
                    _preferences.SavePreferences(preferences);
                }

                // A 429 that carries a time returns no error text, only the next allowed time.
                return new FeedbackResult(
                    false,
                    nextAllowed,
                    response.StatusCode == HttpStatusCode.TooManyRequests && nextAllowed.HasValue
                        ? null
                        : "No se pudo enviar la sugerencia. Inténtalo más tarde.");
            }

            // Without a server time, now is stored, so the returned NextAllowedUtc re-read from
            // preferences is now plus seven days.
            preferences.LastFeedbackSentUtc = nextAllowed is { } next ? next - Cooldown : DateTimeOffset.UtcNow;
            _preferences.SavePreferences(preferences);
            return new FeedbackResult(true, NextAllowedUtc, null);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or TaskCanceledException
            or JsonException)
        {
            // HttpClient timeouts surface as TaskCanceledException, as does caller cancellation.
            // The last-sent time is left unchanged, so a retry is not blocked locally.
            return new FeedbackResult(false, null, "No se pudo conectar con PostFor. Tu texto sigue aquí para que puedas reintentar.");
        }
    }
}
