/*
 * A snapshot of a listing's price, stock, max count, expiration and optional barcode, built from a
 * FarmazonListing.
 */
using System;
using Entegrasyon.Core.Infrastructure.Farmazon;

namespace Entegrasyon.Core.Domain.ValueObjects
{
    public sealed record SentValues(decimal Price, int Stock, int MaxCount, DateOnly? Expiration, string? Barcode = null)
    {
        public static SentValues From(FarmazonListing l, string? barcode = null)
            => new(l.Price, l.Stock, l.MaxCount, l.Expiration, barcode);

        /// <summary>
        /// Leaves out Barcode, unlike record equality, so callers compare barcodes separately.
        /// </summary>
        public bool SameFields(SentValues other)
            => Price == other.Price && Stock == other.Stock && MaxCount == other.MaxCount
            && Nullable.Equals(Expiration, other.Expiration);
    }
}
