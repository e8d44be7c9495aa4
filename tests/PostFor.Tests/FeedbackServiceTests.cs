/*
 * Tests the checks FeedbackService makes before sending anything. After trimming, the text must be
 * between 10 and MaxCharacters long, and a second suggestion within Cooldown of the last one is
 * refused. Preferences live in a temporary folder.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

public sealed class FeedbackServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-feedback-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// The two lengths sit one below the minimum and one above the maximum.
    /// </summary>
    [Theory]
    [InlineData(9)]
    [InlineData(FeedbackService.MaxCharacters + 1)]
    public async Task TextOutsideTheLengthLimitsIsRefusedWithoutSending(int length)
    {
        var preferences = new LocalPreferencesService(_folder);
        var service = new FeedbackService(preferences);

        // Surrounding spaces do not count.
        var result = await service.SendAsync("   " + new string('a', length) + "   ", "es-CL");

        Assert.False(result.Sent);
        Assert.Equal("La sugerencia debe tener entre 10 y 5.000 caracteres.", result.Error);
        // The installation id stays empty, showing the refusal happens before any id is created.
        Assert.Equal("", preferences.Preferences.FeedbackInstallationId);
    }

    [Fact]
    public async Task SecondSuggestionWithinTheCooldownIsRefusedLocally()
    {
        var preferences = new LocalPreferencesService(_folder);
        var sent = DateTimeOffset.UtcNow.AddDays(-1);
        // The last send was a day ago, and it is still refused. Cooldown is therefore longer than
        // one day, and the next allowed time is the last send plus Cooldown.
        preferences.Preferences.LastFeedbackSentUtc = sent;
        var service = new FeedbackService(preferences);

        var result = await service.SendAsync("Una sugerencia suficientemente larga.", "es-CL");

        Assert.False(result.Sent);
        Assert.Equal(sent + FeedbackService.Cooldown, result.NextAllowedUtc);
    }
}
