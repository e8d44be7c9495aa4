using System.Diagnostics;
using System.Globalization;

namespace PostFor.Services;

/// <summary>
/// Quick CPU test: every logical processor runs the same integer workload for a fixed time budget.
/// The score is only comparable between runs on the same PC.
/// </summary>
public sealed class BenchmarkService
{
    private static readonly TimeSpan Budget = TimeSpan.FromMilliseconds(750);
    private const int BlockSize = 2_000;

    public Task<BenchmarkResult> RunCpuQuickTestAsync()
    {
        return Task.Run(() =>
        {
            var threads = Environment.ProcessorCount;
            var blocks = new long[threads];
            var stopwatch = Stopwatch.StartNew();
            Parallel.For(0, threads, new ParallelOptions { MaxDegreeOfParallelism = threads }, worker =>
            {
                var seed = (uint)(worker + 1);
                long done = 0;
                while (stopwatch.Elapsed < Budget)
                {
                    seed = Workload(seed);
                    done++;
                }
                // The result is kept so the loop cannot be optimised away.
                blocks[worker] = done + (seed == 0 ? 1 : 0);
            });
            stopwatch.Stop();
            var elapsed = stopwatch.Elapsed;
            var total = blocks.Sum();
            var score = Math.Round(total * BlockSize / elapsed.TotalSeconds / 10_000d);
            // Spanish digit grouping ("18.420") without depending on installed culture data.
            var grouping = new NumberFormatInfo { NumberGroupSeparator = ".", NumberDecimalSeparator = "," };
            return new BenchmarkResult
            {
                Test = "Procesador · prueba rápida",
                Score = score.ToString("#,0", grouping) + " puntos",
                Detail = $"{threads} hilos · {elapsed.TotalMilliseconds:0} ms · solo comparable en este equipo",
                CreatedAt = DateTimeOffset.Now
            };
        });
    }

    /// <summary>
    /// A fixed block of xorshift steps and integer mixing; deterministic for a given seed.
    /// </summary>
    private static uint Workload(uint seed)
    {
        var value = seed;
        for (var i = 0; i < BlockSize; i++)
        {
            value ^= value << 13;
            value ^= value >> 17;
            value ^= value << 5;
            value = unchecked(value * 2654435761u + (uint)i);
        }
        return value;
    }
}
