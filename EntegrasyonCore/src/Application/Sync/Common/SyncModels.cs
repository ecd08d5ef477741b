/*
 * Data passed through a sync run: a plan grouping listings by action, a summary of counts, outcome
 * and notes, and a clock interface for reading the current time.
 */
using System;
using System.Collections.Generic;

using Entegrasyon.Core.Domain.Enums;

namespace Entegrasyon.Core.Application.Sync.Common;

public sealed record SyncPlan(
    IReadOnlyList<NewListing> News,
    IReadOnlyList<UpdateListing> Updates,
    IReadOnlyList<UnpublishListing> Unpublishes,
    IReadOnlyList<InvalidListing> Invalid,
    IReadOnlyList<AmbiguousListing> Ambiguous)
{
    /// <summary>
    /// A plan with only invalid or ambiguous entries still counts as empty.
    /// </summary>
    public bool IsEmpty => News.Count == 0 && Updates.Count == 0 && Unpublishes.Count == 0;
}

public sealed record SyncSummary(
    DateTime StartedAt,
    DateTime FinishedAt,
    SyncOutcome Outcome,
    string Reason,
    int ActiveCount,
    int FarmazonRequests,
    int Opened,
    int Updated,
    int Unpublished,
    int PendingRequest,
    int Failed,
    int Invalid,
    int Ambiguous,
    IReadOnlyList<string> Notes);

public interface ISyncClock
{
    DateTime Now { get; }
}
