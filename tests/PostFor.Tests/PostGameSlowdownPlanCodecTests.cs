/*
 * Round-trip and rejection tests for PostGameSlowdownPlanCodec. Encode turns a
 * PostGameSlowdownPlan into text, and TryDecode returns false for anything it cannot fully rebuild
 * or whose targets fail validation.
 */
using System.Text.Json;
using PostFor.Models;
using Xunit;

namespace PostFor.Tests;

public sealed class PostGameSlowdownPlanCodecTests
{
    [Fact]
    public void EncodedPlanDecodesWithTargetsAndLoad()
    {
        // Fractional loads, a null disk load and a start time with extra ticks test whether
        // precision survives the round trip.
        var plan = new PostGameSlowdownPlan
        {
            GameName = "VALORANT", PendingRestart = true, ReviewProcesses = true, CpuBefore = 97.5, RamBefore = 91.25, DiskBefore = null,
            ProcessTargets = [new PostGameSlowdownProcessTarget { Name = "VALORANT-Win64-Shipping", ProcessId = 4242, StartedAt = new DateTimeOffset(2026, 12, 10, 21, 0, 0, TimeSpan.FromHours(-3)).AddTicks(1234567) }]
        };

        Assert.True(PostGameSlowdownPlanCodec.TryDecode(PostGameSlowdownPlanCodec.Encode(plan), out var decoded));

        // Comparing the serialised JSON of both plans covers every public property at once.
        Assert.Equal(JsonSerializer.Serialize(plan), JsonSerializer.Serialize(decoded));
        // A separate comparison of StartedAt checks that the exact instant, including the added
        // ticks, comes back.
        Assert.Equal(plan.ProcessTargets[0].StartedAt, decoded.ProcessTargets[0].StartedAt);
    }

    [Fact]
    public void DamagedTextOrInvalidTargetIsRefused()
    {
        var encoded = PostGameSlowdownPlanCodec.Encode(new PostGameSlowdownPlan { GameName = "cs2" });
        // Truncated text, a plan from the other codec, a target with process id 0 and a target
        // with an empty name must all be refused. Decoding therefore validates the targets, not
        // just the format.
        var damaged = new[]
        {
            null, "", encoded[..^4], GameRecoveryPlanCodec.Encode(new GameRecoveryPlan()),
            PostGameSlowdownPlanCodec.Encode(new PostGameSlowdownPlan { ProcessTargets = [new PostGameSlowdownProcessTarget { Name = "cs2", ProcessId = 0 }] }),
            PostGameSlowdownPlanCodec.Encode(new PostGameSlowdownPlan { ProcessTargets = [new PostGameSlowdownProcessTarget { Name = "", ProcessId = 12 }] })
        };

        Assert.All(damaged, data => Assert.False(PostGameSlowdownPlanCodec.TryDecode(data, out _)));
    }
}
