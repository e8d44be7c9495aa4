using System.Diagnostics.CodeAnalysis;

namespace PostFor.Models;

/// <summary>
/// Carries a PostGameSlowdownPlan as text in ActionData from the diagnostic row to the recovery
/// handler. The handler re-checks every target by PID, name and start time before closing it.
/// </summary>
public static class PostGameSlowdownPlanCodec
{
    private const string Prefix = "post-game-slowdown.v1:";

    public static string Encode(PostGameSlowdownPlan plan) => ActionDataText.Encode(Prefix, plan);

    /// <summary>
    /// Never throws. A missing or damaged plan, a target without a valid process id or a target
    /// name with a path gives false.
    /// </summary>
    public static bool TryDecode(string? data, [NotNullWhen(true)] out PostGameSlowdownPlan? plan)
    {
        if (!ActionDataText.TryDecode(Prefix, data, out plan)) return false;
        if (plan.ProcessTargets.Any(target => target is null || target.ProcessId <= 0 ||
                                              string.IsNullOrWhiteSpace(target.Name) ||
                                              target.Name.IndexOfAny(['\\', '/', ':']) >= 0))
        {
            plan = null;
            return false;
        }
        return true;
    }
}
