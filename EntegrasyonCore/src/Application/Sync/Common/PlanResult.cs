/*
 * Pairs a sync decision with a text reason, carried together as one immutable value.
 */
using Entegrasyon.Core.Domain.Enums;

namespace Entegrasyon.Core.Application.Sync.Common;

public sealed record PlanResult(SyncDecision Decision, string Reason);
