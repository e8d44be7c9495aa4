/*
 * Round-trips GameRecoveryPlan through GameRecoveryPlanCodec.Encode and TryDecode, and checks
 * which encoded texts TryDecode refuses. Comparing the two JSON serializations compares every
 * public property without needing an equality member on the plan.
 */
using System.Text;
using System.Text.Json;
using PostFor.Models;
using Xunit;

namespace PostFor.Tests;

public sealed class GameRecoveryPlanCodecTests
{
    [Fact]
    public void EncodedPlanDecodesWithEveryField()
    {
        var plan = new GameRecoveryPlan
        {
            GameName = "ELDEN RING", ProcessName = "eldenring", Launcher = "Steam", LauncherId = "1245620",
            InstallLocation = @"D:\SteamLibrary\steamapps\common\ELDEN RING", CauseSummary = "Conflicto con una superposición",
            PendingRestart = true, StopConflictingOverlays = true, VerifyOfficialGameFiles = true, CaptureDriverSnapshot = true,
            PrepareDriverRecovery = true, OpenStorageHealth = true, OpenProcessReview = true, StopAutomaticChanges = true,
            RelatedOverlayProcesses = ["Discord"], RunningGameProcesses = ["eldenring"], Steps = ["Reiniciar Windows.", "Cerrar overlays."]
        };

        Assert.True(GameRecoveryPlanCodec.TryDecode(GameRecoveryPlanCodec.Encode(plan), out var decoded));

        Assert.Equal(JsonSerializer.Serialize(plan), JsonSerializer.Serialize(decoded));
    }

    [Fact]
    public void DamagedOrUnsafeTextIsRefused()
    {
        var encoded = GameRecoveryPlanCodec.Encode(new GameRecoveryPlan { GameName = "Juego afectado", Steps = ["Paso"] });
        // Refused inputs are: null, empty and blank text; text with no prefix; a truncated
        // payload; an altered prefix; invalid base64; base64 that is not JSON; and well-formed
        // plans whose launcher id carries shell text or whose process name is a full path.
        var damaged = new[]
        {
            null, "", "   ", "RecoverGameCrash", encoded[..^6], encoded.Replace("game-recovery", "game-rec0very"),
            "game-recovery.v1:%%%%", "game-recovery.v1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("not json")),
            GameRecoveryPlanCodec.Encode(new GameRecoveryPlan { Launcher = "Steam", LauncherId = "12; rm" }),
            GameRecoveryPlanCodec.Encode(new GameRecoveryPlan { ProcessName = @"C:\Windows\explorer" })
        };

        Assert.All(damaged, data => Assert.False(GameRecoveryPlanCodec.TryDecode(data, out _)));
    }

    [Fact]
    public void UnknownLauncherIsReadAsUnknown()
    {
        // An unrecognized launcher is not refused. The plan decodes with the launcher replaced by
        // Desconocido.
        Assert.True(GameRecoveryPlanCodec.TryDecode(GameRecoveryPlanCodec.Encode(new GameRecoveryPlan { Launcher = "Tienda pirata" }), out var plan));

        Assert.Equal("Desconocido", plan.Launcher);
    }
}
