using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace PostFor.Models;

/// <summary>
/// Carries a GameRecoveryPlan as text in ActionData from the diagnostic row or the assistant
/// window to the recovery handler. Everything stays in memory.
/// </summary>
public static class GameRecoveryPlanCodec
{
    private const string Prefix = "game-recovery.v1:";
    private static readonly HashSet<string> KnownLaunchers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Steam", "Epic Games", "Xbox", "Riot", "EA", "Ubisoft", "Desconocido"
    };

    public static string Encode(GameRecoveryPlan plan) => ActionDataText.Encode(Prefix, plan);

    /// <summary>
    /// Never throws. A missing, damaged or unsafe plan gives false; an unknown launcher is read as
    /// "Desconocido".
    /// </summary>
    public static bool TryDecode(string? data, [NotNullWhen(true)] out GameRecoveryPlan? plan)
    {
        if (!ActionDataText.TryDecode(Prefix, data, out plan)) return false;
        if (!KnownLaunchers.Contains(plan.Launcher)) plan.Launcher = "Desconocido";
        // The process name is compared with running processes and the Steam id goes into a
        // steam:// address, so both must be plain values.
        var unsafeProcessName = plan.ProcessName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                                plan.ProcessName.IndexOfAny(['\\', '/', ':']) >= 0;
        var badSteamId = plan.Launcher.Equals("Steam", StringComparison.OrdinalIgnoreCase) &&
                         plan.LauncherId.Length > 0 && (plan.LauncherId.Length > 12 || !plan.LauncherId.All(char.IsAsciiDigit));
        if (unsafeProcessName || badSteamId || plan.Steps.Count > 32 || plan.Steps.Any(step => step is null || step.Length > 1000))
        {
            plan = null;
            return false;
        }
        return true;
    }
}

/// <summary>
/// Prefix plus Base64Url of the UTF-8 JSON of a plan, shared by the plan codecs.
/// </summary>
internal static class ActionDataText
{
    private const int MaxLength = 64 * 1024;

    public static string Encode<T>(string prefix, T value)
        => prefix + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

    public static bool TryDecode<T>(string prefix, string? data, [NotNullWhen(true)] out T? value) where T : class
    {
        value = null;
        if (string.IsNullOrWhiteSpace(data) || data.Length > MaxLength || !data.StartsWith(prefix, StringComparison.Ordinal))
            return false;
        try
        {
            var bytes = Base64Url.DecodeFromChars(data.AsSpan(prefix.Length));
            value = JsonSerializer.Deserialize<T>(bytes);
            return value is not null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException or ArgumentException)
        {
            value = null;
            return false;
        }
    }
}
