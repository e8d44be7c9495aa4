/*
 * Persists each risky change as a JSON transaction that moves through statuses, with a timeline
 * line written at each step. BeginAsync refuses to start during game-safe mode, then saves the
 * record and captures prior evidence. Callers then use MarkAwaitingVerificationAsync,
 * MarkFailedAsync or CompleteAsync, and later FindLatestRollbackCandidateAsync and RollbackAsync
 * remove exactly-known added packages. Each save rewrites one file per transaction, named from its
 * creation time and id, under a semaphore that also guards reading. RemoveItemAsync starts as a
 * winget uninstall and can be reassigned.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PostFor.Models;

namespace PostFor.Services;

/// <summary>
/// Records every risky change as a transaction (appData\safety\transactions\*.json): evidence
/// before, status as it moves on, evidence after, and an undo limited to packages that PostFor
/// added from an exact source.
/// </summary>
public sealed class SafeChangeTransactionService
{
    /// <summary>
    /// Enums are written as names and property case is ignored when reading, so the status values
    /// in the files are readable text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _directory;
    private readonly ChangeTimelineService _timeline;
    private readonly SystemEvidenceService _evidence;
    private readonly EvidenceConfidenceService _confidence;
    /// <summary>
    /// A single-slot gate serializes saves and the directory scan, so a read never runs while a
    /// save is moving its file into place.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public SafeChangeTransactionService(
        string appDataPath,
        ChangeTimelineService timeline,
        SystemEvidenceService evidence,
        EvidenceConfidenceService confidence)
    {
        _directory = Path.Combine(appDataPath, "safety", "transactions");
        _timeline = timeline;
        _evidence = evidence;
        _confidence = confidence;
        // The removal step starts as the winget-based method, and code in the same assembly can
        // assign another delegate through the internal setter.
        RemoveItemAsync = RemoveFromWindowsAsync;
    }

    /// <summary>
    /// Removes one rollbackable item from Windows and reports whether it is gone.
    /// </summary>
    internal Func<SafeChangeItem, Task<(bool Removed, string Detail)>> RemoveItemAsync { get; set; }

    public async Task<SafeChangeTransaction> BeginAsync(SafeChangeRequest request)
    {
        // A game started after the caller's own check still defers the change, before any
        // transaction exists.
        var gameSafeMode = GameSafeModeService.Shared.Refresh();
        if (gameSafeMode.IsActive)
            throw new GameSafeModeOperationBlockedException(gameSafeMode, request.Action);
        var now = DateTimeOffset.Now;
        var tx = new SafeChangeTransaction
        {
            Id = Guid.NewGuid().ToString("N"),
            CreatedAt = now,
            UpdatedAt = now,
            Module = request.Module,
            Action = request.Action,
            Description = request.Description,
            Status = ChangeTransactionStatus.Preparing,
            Items = request.Items.ToList()
        };
        // The record is saved in Preparing before evidence is captured, so a file exists for this
        // change even if the capture throws.
        await SaveAsync(tx);
        tx.Before = await _evidence.CaptureBeforeAsync(request);
        tx.Status = ChangeTransactionStatus.Running;
        // Capture errors only add a warning to the message and do not stop the change.
        tx.Message = tx.Before.Errors.Count == 0
            ? "Evidencia previa guardada."
            : "Evidencia previa guardada con avisos: " + string.Join(" | ", tx.Before.Errors);
        await SaveAsync(tx);
        await AppendTimelineAsync(
            tx,
            KindOf(tx),
            tx.Action,
            tx.Description + " " + tx.Message,
            "Media");
        return tx;
    }

    public async Task MarkAwaitingVerificationAsync(SafeChangeTransaction tx, string message)
    {
        tx.Status = ChangeTransactionStatus.AwaitingVerification;
        tx.Message = message;
        await SaveAsync(tx);
        await AppendTimelineAsync(tx, KindOf(tx), tx.Action + ": pendiente de comprobación", message, "Media");
    }

    public async Task MarkFailedAsync(SafeChangeTransaction tx, string message, string technicalDetail)
    {
        tx.Status = ChangeTransactionStatus.Failed;
        tx.Message = message;
        tx.TechnicalDetail = technicalDetail;
        await SaveAsync(tx);
        await AppendTimelineAsync(tx, KindOf(tx), tx.Action + ": no completado", message, "Alta");
    }

    /// <summary>
    /// Changes the given instance in place: callers read Confidence from it afterwards.
    /// </summary>
    public async Task CompleteAsync(SafeChangeTransaction tx, IReadOnlyList<SafeChangeItem> verifiedItems)
    {
        // The verified list replaces the requested items, and after-evidence is taken before
        // confidence is evaluated on the finished transaction.
        tx.Items = verifiedItems.ToList();
        tx.After = await _evidence.CaptureAfterAsync();
        tx.Confidence = _confidence.EvaluateTransaction(tx);
        // An empty list is never Verified: zero items give PartiallyVerified with "0 de 0", and 2
        // verified out of 3 also give PartiallyVerified.
        var allVerified = tx.Items.Count > 0 && tx.Items.All(item => item.Verified);
        tx.Status = allVerified ? ChangeTransactionStatus.Verified : ChangeTransactionStatus.PartiallyVerified;
        tx.Message = allVerified
            ? "Cambio comprobado después de aplicarlo."
            : $"Cambio comprobado solo en parte: {tx.Items.Count(item => item.Verified)} de {tx.Items.Count} elementos.";
        // Before is read null-conditionally, so a transaction without prior evidence still
        // completes.
        tx.TechnicalDetail = _confidence.CompareBaselines(tx.Before?.Baseline, tx.After.Baseline).Detail;
        await SaveAsync(tx);
        await AppendTimelineAsync(tx, TimelineEventKind.Verification, tx.Action + ": comprobado", tx.Message + " " + tx.TechnicalDetail, tx.Confidence);
    }

    public async Task<IReadOnlyList<SafeChangeTransaction>> ReadRecentAsync(int maxItems)
    {
        var transactions = new List<SafeChangeTransaction>();
        await _gate.WaitAsync();
        try
        {
            // A missing directory means nothing has been saved yet. The finally block still
            // releases the gate on this early return.
            if (!Directory.Exists(_directory)) return transactions;
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                try
                {
                    var tx = JsonSerializer.Deserialize<SafeChangeTransaction>(await File.ReadAllTextAsync(file, Encoding.UTF8), JsonOptions);
                    // Files that deserialize to null or have a blank Id are skipped.
                    if (tx is not null && !string.IsNullOrWhiteSpace(tx.Id)) transactions.Add(tx);
                }
                catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
                {
                    // Un archivo dañado no impide leer las demás transacciones.
                }
            }
        }
        finally
        {
            _gate.Release();
        }
        // Results are returned newest first, and a negative maxItems gives an empty list rather
        // than an exception.
        return transactions.OrderByDescending(tx => tx.CreatedAt).Take(Math.Max(0, maxItems)).ToList();
    }

    /// <summary>
    /// A failed undo stays a candidate so the next one retries it; items it already removed are no
    /// longer InstalledAfter and are skipped.
    /// </summary>
    public async Task<SafeChangeTransaction?> FindLatestRollbackCandidateAsync()
    {
        var transactions = await ReadRecentAsync(int.MaxValue);
        // ReadRecentAsync returns transactions newest first, so this picks the most recent one
        // with a rollbackable item. The status pattern is read as one test before the && is
        // applied.
        return transactions.FirstOrDefault(tx =>
            tx.Status is ChangeTransactionStatus.Verified or ChangeTransactionStatus.PartiallyVerified or ChangeTransactionStatus.AwaitingVerification
                or ChangeTransactionStatus.RollbackFailed
            && tx.Items.Any(IsRollbackable));
    }

    /// <summary>
    /// Removes only items PostFor added from an exact source; anything that was already there, or
    /// came from an installer whose contents are not known, is left untouched.
    /// </summary>
    public async Task<RecoveryResult> RollbackAsync(SafeChangeTransaction tx)
    {
        // If no item qualifies, nothing is removed and the transaction is not saved again.
        var items = tx.Items.Where(IsRollbackable).ToList();
        if (items.Count == 0)
        {
            return new RecoveryResult
            {
                Success = false,
                Summary = "Este cambio no se puede deshacer de forma exacta",
                Detail = "El cambio no agregó paquetes con un identificador exacto. Para volver atrás usa Restaurar sistema."
            };
        }

        var details = new List<string>();
        var failed = 0;
        foreach (var item in items)
        {
            try
            {
                // Every item is tried even after another fails. An exception counts as a failure
                // for that item only.
                var (removed, detail) = await RemoveItemAsync(item);
                if (removed)
                {
                    // Clearing InstalledAfter makes IsRollbackable false for this item, so a retry
                    // after RollbackFailed skips it.
                    item.InstalledAfter = false;
                    item.VerificationDetail = "Retirado por la recuperación de PostFor. " + detail;
                    details.Add(item.Name + ": retirado.");
                }
                else
                {
                    failed++;
                    details.Add(item.Name + ": " + detail);
                }
            }
            catch (Exception ex)
            {
                failed++;
                details.Add(item.Name + ": " + ex.Message);
            }
        }

        // Example: three packages with one not removed give RollbackFailed and "1 de 3". That
        // status keeps the transaction a rollback candidate.
        tx.Status = failed == 0 ? ChangeTransactionStatus.RolledBack : ChangeTransactionStatus.RollbackFailed;
        tx.Message = failed == 0
            ? "Cambio deshecho: se retiraron los paquetes agregados."
            : $"No se pudo deshacer todo el cambio: {failed} de {items.Count} paquetes siguen instalados.";
        tx.TechnicalDetail = string.Join(" ", details);
        await SaveAsync(tx);
        await AppendTimelineAsync(tx, TimelineEventKind.Recovery, "Deshacer: " + tx.Action, tx.Message + " " + tx.TechnicalDetail, failed == 0 ? "Alta" : "Media");
        return new RecoveryResult
        {
            Success = failed == 0,
            Summary = tx.Message,
            Detail = failed == 0
                ? tx.TechnicalDetail
                : tx.TechnicalDetail + " Si el problema continúa, usa Restaurar sistema."
        };
    }

    public static void OpenWindowsRecovery()
    {
        // UseShellExecute is required so the ms-settings URI opens through its registered handler.
        Process.Start(new ProcessStartInfo("ms-settings:recovery") { UseShellExecute = true });
    }

    public static void OpenSystemRestore()
    {
        // The path is built from the Windows folder rather than a bare file name, so the System32
        // rstrui.exe is the one started.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "rstrui.exe");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// All four conditions must hold: the package was absent before, present after, has a source id
    /// and is of the winget package kind.
    /// </summary>
    internal static bool IsRollbackable(SafeChangeItem item)
        => !item.WasInstalledBefore
           && item.InstalledAfter
           && !string.IsNullOrWhiteSpace(item.SourceReference)
           && item.Kind.Equals("WingetPackage", StringComparison.OrdinalIgnoreCase);

    private static async Task<(bool Removed, string Detail)> RemoveFromWindowsAsync(SafeChangeItem item)
    {
        // Quotes are stripped so the id cannot close the quoted argument on the command line.
        var id = item.SourceReference.Replace("\"", "");
        // The uninstall output is not inspected. The outcome is decided only by whether an exact
        // list for the id still mentions it, as a case-insensitive substring of the output.
        await ProcessService.RunAsync("winget.exe", $"uninstall --id \"{id}\" --exact --silent --accept-source-agreements --disable-interactivity", 600);
        var list = await ProcessService.RunAsync("winget.exe", $"list --id \"{id}\" --exact --accept-source-agreements --disable-interactivity", 60);
        var stillInstalled = list.Contains(id, StringComparison.OrdinalIgnoreCase);
        return stillInstalled
            ? (false, "winget no confirmó la desinstalación de " + id + ".")
            : (true, "winget ya no lista " + id + ".");
    }

    private static TimelineEventKind KindOf(SafeChangeTransaction tx)
        => tx.Module.Equals("Drivers", StringComparison.OrdinalIgnoreCase) ? TimelineEventKind.DriverChange : TimelineEventKind.Installation;

    /// <summary>
    /// The transaction file is the record; a timeline line that cannot be written does not stop
    /// the change.
    /// </summary>
    private async Task AppendTimelineAsync(SafeChangeTransaction tx, TimelineEventKind kind, string title, string summary, string confidence)
    {
        // Only I/O and access errors are swallowed here, so any other exception from the timeline
        // still reaches the caller.
        try
        {
            await _timeline.AppendAsync(new TimelineEntry
            {
                Kind = kind,
                Title = title,
                Summary = summary.Trim(),
                Confidence = confidence
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private async Task SaveAsync(SafeChangeTransaction tx)
    {
        // UpdatedAt is stamped and the JSON is built before the gate is taken.
        tx.UpdatedAt = DateTimeOffset.Now;
        var json = JsonSerializer.Serialize(tx, JsonOptions);
        await _gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(_directory);
            // The name depends only on CreatedAt and Id, so each save overwrites the same file as
            // the status changes.
            var path = Path.Combine(_directory, $"{tx.CreatedAt.ToLocalTime():yyyyMMdd-HHmmss}-{tx.Id}.json");
            var temporaryPath = path + ".tmp";
            // The BOM-free JSON goes to a .tmp file that is then moved over the target, so a
            // failure during the write leaves the previous file intact.
            await File.WriteAllTextAsync(temporaryPath, json, new UTF8Encoding(false));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
