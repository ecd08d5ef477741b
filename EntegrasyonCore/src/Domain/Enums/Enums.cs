/*
 * Sync status, decision and outcome values; none set explicit numbers, so each value follows
 * declaration order from zero.
 */
namespace Entegrasyon.Core.Domain.Enums;

public enum MappingStatus
{
    PendingNew,
    Published,
    Unpublished,
    RequestPending,
    Rejected,
    OpenFailed,
    UpdateFailed,
}

public enum SyncDecision
{
    Skip,
    NoChange,
    Partial,
    Full,
    Inconsistent,
}

public enum SyncOutcome
{
    NoChange,
    Partial,
    Initialized,
    BulkChange,
    Skipped,
    Failed,
}
