/*
 * Holds one Farmazon item's listing state on AlteNex: status, assigned codes, the last values
 * sent, the open attempt count and the last error. ShouldRetryOpen compares a new attempt with
 * LastSent to decide whether opening should be tried again.
 */
using System;
using Entegrasyon.Core.Domain.Enums;
using Entegrasyon.Core.Domain.ValueObjects;

namespace Entegrasyon.Core.Domain.Entities
{
    public sealed class MappingEntry
    {
        public const int MaxOpenAttempts = 3;
        public int FarmazonId { get; init; }
        public MappingStatus Status { get; set; }
        public int? AlteNexCode { get; set; }
        public int? RequestCode { get; set; }
        public SentValues? LastSent { get; set; }
        public int Attempts { get; set; }
        public string? LastError { get; set; }

        /// <summary>
        /// Live means a positive AlteNex code and a published status; an update failure keeps the
        /// listing live.
        /// </summary>
        public bool IsLiveOnAlteNex => AlteNexCode is > 0 && Status is MappingStatus.Published or MappingStatus.UpdateFailed;
        public bool HasProblem => Status is MappingStatus.Rejected or MappingStatus.OpenFailed or MappingStatus.UpdateFailed;

        /// <summary>
        /// Rejected retries only when a prior barcode exists and differs ignoring case. OpenFailed
        /// stops only once Attempts reaches 3 with equal fields and a case-sensitive equal barcode,
        /// so "ABC" versus "abc" still retries. Any other status retries.
        /// </summary>
        public bool ShouldRetryOpen(SentValues attempt) => Status switch
        {
            MappingStatus.Rejected => LastSent?.Barcode is { } prior && !string.Equals(prior, attempt.Barcode, StringComparison.OrdinalIgnoreCase),
            MappingStatus.OpenFailed => !(Attempts >= MaxOpenAttempts
                                          && LastSent is not null
                                          && LastSent.SameFields(attempt)
                                          && LastSent.Barcode == attempt.Barcode),
            _ => true,
        };
    }
}
