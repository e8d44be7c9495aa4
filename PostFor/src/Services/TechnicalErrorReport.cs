/*
 * An immutable record holds one error event: its identifier and UTC time, classification,
 * exception details, fingerprint, app versions, UI context, uptime and memory.
 */
namespace PostFor.Services;

public sealed record TechnicalErrorReport(
    string EventId,
    DateTimeOffset OccurredAtUtc,
    string Kind,
    string Severity,
    string Source,
    string Message,
    string ExceptionType,
    string StackSummary,
    string Fingerprint,
    string AppVersion,
    string PreviousAppVersion,
    string ActiveView,
    string Operation,
    long UptimeSeconds,
    long WorkingSetMb);
