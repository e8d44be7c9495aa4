/*
 * Classifies recent CPU and GPU usage readings as too light, CPU-limited, GPU-limited, balanced or
 * without a clear limit. Each AddSample call clamps both readings to 0–100, appends them to a
 * rolling window of the latest 15 and reclassifies the whole window; below 6 samples it only
 * reports progress. Reset clears the window before a new measurement.
 */
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Interpreta mediciones reales de CPU y GPU obtenidas durante una carga.
///
/// Los umbrales son conservadores y visibles: sólo se declara una limitación
/// cuando existe una muestra suficiente y el otro componente muestra margen.
/// Carga intensa pero equilibrada no es un cuello de botella.
/// </summary>
public sealed class SystemBalanceAnalysisService
{
    private const int MinimumSamples = 6;
    private const int MaximumSamples = 15;
    private readonly Queue<BalanceSample> _samples = [];

    public void Reset() => _samples.Clear();

    public SystemBalanceResult AddSample(HealthRuntimeSnapshot runtime)
    {
        // An incomplete snapshot is not stored and leaves earlier samples in place. When both
        // readings are missing the message names the graphics card.
        if (runtime.CpuUsagePercent is null || runtime.GpuUsagePercent is null)
        {
            return SystemBalanceResult.Unavailable(
                "No se puede medir todavía",
                runtime.GpuUsagePercent is null
                    ? "Falta una lectura oficial del uso de la tarjeta gráfica."
                    : "Falta la lectura de uso del procesador.");
        }

        // Once the window exceeds 15 the oldest samples are dropped, so averages and elapsed time
        // cover at most the last 15 readings.
        _samples.Enqueue(new BalanceSample(
            DateTimeOffset.Now,
            Math.Clamp(runtime.CpuUsagePercent.Value, 0, 100),
            Math.Clamp(runtime.GpuUsagePercent.Value, 0, 100)));

        while (_samples.Count > MaximumSamples) _samples.Dequeue();

        if (_samples.Count < MinimumSamples)
        {
            return new SystemBalanceResult
            {
                Status = "Midiendo",
                Summary = $"Abre tu juego o programa habitual. Faltan {MinimumSamples - _samples.Count} muestras.",
                Evidence = $"{_samples.Count} de {MinimumSamples} muestras válidas",
                Confidence = "En proceso",
                SampleCount = _samples.Count
            };
        }

        var cpuAverage = _samples.Average(sample => sample.Cpu);
        var gpuAverage = _samples.Average(sample => sample.Gpu);
        var cpuHigh = _samples.Count(sample => sample.Cpu >= 85);
        var gpuHigh = _samples.Count(sample => sample.Gpu >= 90);
        // Spans the oldest and newest stored samples, not the time since Reset.
        var elapsed = _samples.Last().Timestamp - _samples.First().Timestamp;
        var evidence =
            $"CPU promedio {cpuAverage:0}% · GPU promedio {gpuAverage:0}% · " +
            $"{elapsed.TotalSeconds:0} s";

        // The first matching rule wins. If no sample reached 55% on either component, the load is
        // too light to judge.
        if (_samples.Max(sample => Math.Max(sample.Cpu, sample.Gpu)) < 55)
        {
            return Result(
                "Sin carga suficiente",
                "Ejecuta un juego o una tarea pesada para evaluar el equilibrio real.",
                evidence,
                cpuAverage,
                gpuAverage,
                "Baja");
        }

        // Needs three or more samples with CPU at 85% or above while the GPU averages 70% or less:
        // CPU 90, 88, 86, 60, 60, 60 averages 74, and with GPU near 50 lands here. Checked before
        // the GPU rule, so it wins when both hold.
        if (cpuHigh >= 3 && gpuAverage <= 70)
        {
            return Result(
                "Carga limitada por CPU",
                "Durante esta medición el procesador trabajó al límite antes que la GPU. " +
                "No significa que el PC esté mal equilibrado en todas las tareas.",
                evidence,
                cpuAverage,
                gpuAverage,
                "Media");
        }

        if (gpuHigh >= 3 && cpuAverage <= 70)
        {
            return Result(
                "Carga limitada por GPU",
                "Durante esta medición la tarjeta gráfica fue el componente más exigido. " +
                "En juegos suele ser un comportamiento normal.",
                evidence,
                cpuAverage,
                gpuAverage,
                "Media");
        }

        // Both averages at 65% or more, with no limited component found above, count as balanced.
        if (cpuAverage >= 65 && gpuAverage >= 65)
        {
            return Result(
                "Carga equilibrada",
                "Procesador y tarjeta gráfica participaron de forma pareja durante esta tarea.",
                evidence,
                cpuAverage,
                gpuAverage,
                "Media");
        }

        return Result(
            "Sin limitación clara",
            "Esta medición no muestra un componente limitado de forma sostenida.",
            evidence,
            cpuAverage,
            gpuAverage,
            "Media");
    }

    /// <summary>
    /// Marks the result ready and takes the sample count from the current window.
    /// </summary>
    private SystemBalanceResult Result(
        string status,
        string summary,
        string evidence,
        double cpuAverage,
        double gpuAverage,
        string confidence)
    {
        return new SystemBalanceResult
        {
            IsReady = true,
            Status = status,
            Summary = summary,
            Evidence = evidence,
            Confidence = confidence,
            CpuAverage = cpuAverage,
            GpuAverage = gpuAverage,
            SampleCount = _samples.Count
        };
    }

    private sealed record BalanceSample(DateTimeOffset Timestamp, double Cpu, double Gpu);
}
