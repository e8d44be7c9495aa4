/*
 * Declares the kinds of events a timeline can record and the status values of a change
 * transaction.
 */
namespace PostFor.Models;

public enum TimelineEventKind
{
    Analysis,
    Installation,
    Verification,
    DriverChange,
    PerformanceIncident,
    ApplicationCrash,
    Recovery,
    System
}

public enum ChangeTransactionStatus
{
    Preparing,
    Running,
    AwaitingVerification,
    Verified,
    PartiallyVerified,
    Failed,
    RolledBack,
    RollbackFailed
}
