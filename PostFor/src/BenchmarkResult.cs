namespace PostFor;

/// <summary>
/// One row of the benchmark grid. Score is the formatted text.
/// </summary>
public sealed class BenchmarkResult
{
    public string Test { get; init; } = "";
    public string Score { get; init; } = "";
    public string Detail { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;

    public string DateText => CreatedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
}
