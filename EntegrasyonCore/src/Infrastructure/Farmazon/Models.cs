namespace Entegrasyon.Core.Infrastructure.Farmazon;

/// <summary>
/// Farmazon'daki tek bir ilan (aktif veya pasif sayfadan).
/// </summary>
public sealed record FarmazonListing(
    int Id,
    string Name,
    IReadOnlyList<string> Barcodes,
    string ErpCode,
    decimal Price,
    int Stock,
    int MaxCount,
    DateOnly? Expiration,
    decimal? Kdv,
    decimal? Psf,
    string? ImageUrl);

/// <summary>Aktif ve pasif ilan sayıları.</summary>
public sealed record FarmazonCounts(int Active, int Passive);
