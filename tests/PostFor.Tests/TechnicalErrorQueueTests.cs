/*
 * Exercises TechnicalErrorQueue's persistent error queue and the telemetry service that drains it.
 * The constructor points the static StoragePath at a per-test temp folder, and Dispose deletes
 * that folder, so each test starts with an empty queue file. The tests cover entries surviving a
 * restart, deduplication of repeated failures, scrubbing of personal data, recovery from a corrupt
 * file, and telemetry sending nothing when statistics are off.
 */
using PostFor.Services;
using Xunit;

namespace PostFor.Tests;

/// <summary>
/// The queue is static, so every test that touches it lives in this class and runs in order.
/// </summary>
public sealed class TechnicalErrorQueueTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "postfor-queue-" + Guid.NewGuid().ToString("N"));

    public TechnicalErrorQueueTests()
    {
        // StoragePath must be set before any queue call, since every enqueue and read goes through
        // this file.
        TechnicalErrorQueue.StoragePath = Path.Combine(_folder, "telemetry", "pending-errors.json");
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    [Fact]
    public void ReportsSurviveARestartUntilRemoved()
    {
        // ConfigureRun("1.0.0") stamps reports enqueued in this run with that version. Calling it
        // again with "1.1.0" acts as a restart that reads the same file.
        TechnicalErrorQueue.ConfigureRun("1.0.0");
        TechnicalErrorQueue.SetActiveView("Salud");
        TechnicalErrorQueue.EnqueueException(Fail("primero"), "startup_step", "Cargar catálogos");
        TechnicalErrorQueue.EnqueueHang(TimeSpan.FromSeconds(12));

        // A new run reads the same file.
        TechnicalErrorQueue.ConfigureRun("1.1.0");
        var pending = TechnicalErrorQueue.ReadPending(25);

        Assert.Equal(["exception", "ui_hang"], pending.Select(report => report.Kind));
        // Both reports carry the version of the run that created them, not the run that reads
        // them.
        Assert.All(pending, report => Assert.Equal("1.0.0", report.PreviousAppVersion));
        Assert.Equal("Cargar catálogos", pending[0].Operation);
        Assert.Equal("Salud", pending[1].ActiveView);
        // The stack summary contains "Fail" because the exception was really thrown from the Fail
        // helper.
        Assert.Contains("Fail", pending[0].StackSummary);

        // Remove deletes only the listed event ids, leaving the hang report in place.
        TechnicalErrorQueue.Remove([pending[0].EventId]);
        Assert.Equal(["ui_hang"], TechnicalErrorQueue.ReadPending(25).Select(report => report.Kind));
        TechnicalErrorQueue.DeleteAll();
        Assert.Empty(TechnicalErrorQueue.ReadPending(25));
    }

    [Fact]
    public void RepeatedFailureIsQueuedOnce()
    {
        // Three identical exceptions with the same category and operation produce one entry. The
        // fourth call differs in category, operation and severity, so it adds a second entry.
        for (var attempt = 0; attempt < 3; attempt++)
            TechnicalErrorQueue.EnqueueException(Fail("monitor"), "health_runtime", "runtime-monitor");
        TechnicalErrorQueue.EnqueueException(Fail("monitor"), "health_module", "drivers", "warning");

        Assert.Equal(2, TechnicalErrorQueue.ReadPending(25).Count);
    }

    [Fact]
    public void PersonalDataIsRemovedAndEvidenceIsNotKept()
    {
        TechnicalErrorQueue.EnqueueException(
            Fail(@"No se pudo leer C:\Users\Ana María\Documents\notas.txt de ana@example.com"),
            "startup_step",
            "paso");
        // The window title passed here must not be stored in either the message or the stack
        // summary.
        TechnicalErrorQueue.EnqueueExternalIncident(DateTimeOffset.Now, "external_app_crash", "Game.exe", "Se cerró", "Título secreto de la ventana", "error");

        var pending = TechnicalErrorQueue.ReadPending(25);

        // The user path and the email address are replaced by the "<ruta>" and "<correo>"
        // placeholders.
        Assert.Equal("No se pudo leer <ruta> de <correo>", pending[0].Message);
        Assert.DoesNotContain(pending, report => report.Message.Contains("secreto") || report.StackSummary.Contains("secreto"));
        Assert.Equal(("Game.exe", "error"), (pending[1].Source, pending[1].Severity));
    }

    [Fact]
    public void CorruptQueueFileReadsAsEmpty()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TechnicalErrorQueue.StoragePath)!);
        // Writes truncated JSON to mimic a damaged queue file.
        File.WriteAllText(TechnicalErrorQueue.StoragePath, "[{ roto");

        Assert.Empty(TechnicalErrorQueue.ReadPending(25));
        // Enqueueing after a corrupt read still works, leaving exactly one readable entry.
        TechnicalErrorQueue.EnqueueHang(TimeSpan.FromSeconds(12));
        Assert.Single(TechnicalErrorQueue.ReadPending(25));
    }

    [Fact]
    public async Task TelemetryWithStatisticsOffSendsNothingAndKeepsTheQueue()
    {
        TechnicalErrorQueue.EnqueueHang(TimeSpan.FromSeconds(12));
        // Preferences come from an empty folder, so statistics sharing starts off.
        var preferences = new LocalPreferencesService(Path.Combine(_folder, "app"));
        var log = new List<string>();
        var telemetry = new AnonymousTelemetryService(preferences, log.Add);

        await telemetry.SendPendingErrorsAsync();
        await telemetry.SendHeartbeatAsync();

        // No log line, no removal from the queue, and no heartbeat timestamp together show that
        // neither call did any work.
        Assert.Empty(log);
        Assert.Single(TechnicalErrorQueue.ReadPending(25));
        Assert.Null(preferences.Preferences.LastAnonymousHeartbeatUtc);
    }

    /// <summary>
    /// Throws and catches so the returned exception carries a real stack trace.
    /// </summary>
    private static Exception Fail(string message)
    {
        try
        {
            throw new InvalidOperationException(message);
        }
        catch (Exception exception)
        {
            return exception;
        }
    }
}
