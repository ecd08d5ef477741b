namespace Entegrasyon.Core.Infrastructure.AlteNex;

/// <summary>
/// Farmazon ürün barkod sayfasından alınan tek bir barkod kaydı.
/// </summary>
/// <param name="Barcode">Barkod (EAN)</param>
/// <param name="ProductCode">Farmazon ürün kodu</param>
/// <param name="ProductName">Farmazon ürün adı</param>
/// <param name="IsPrimary">Ana barkod mu?</param>
public sealed record KnownBarcode(
    string Barcode,
    int ProductCode,
    string ProductName,
    bool IsPrimary);

/// <summary>
/// Farmazon'a gönderilen tek bir ürünün hızlı güncelleme özeti.
/// </summary>
/// <param name="Code">Farmazon ürün kodu (zorunlu, tanıma için)</param>
/// <param name="ErpCode">ERP kodu (boş geçilebilir)</param>
/// <param name="Price">Yeni satış fiyatı</param>
/// <param name="Stock">Yeni stok adedi</param>
/// <param name="Expiration">Yeni SKT</param>
/// <param name="Unpublish">Yayından kaldır mı?</param>
public sealed record QuickEditItem(
    int Code,
    string? ErpCode,
    decimal? Price,
    int? Stock,
    DateOnly? Expiration,
    bool Unpublish);

/// <summary>
/// Farmazon'un quickedit POST'una vereceği tek bir sonucun özeti.
/// </summary>
/// <param name="Code">Farmazon ürün kodu</param>
/// <param name="ErpCode">ERP kodu</param>
/// <param name="Error">Farmazon hata bayrağı döndürdü mü?</param>
/// <param name="Message">Hata mesajı (Error=false ise null)</param>
public sealed record QuickEditResult(
    int Code,
    string ErpCode,
    bool Error,
    string? Message);

/// <summary>
/// Farmazon ortaklık (listing) isteğinin güncel durumu.
/// </summary>
/// <param name="RequestCode">Farmazon'un ürün/ortaklık talep kodu</param>
/// <param name="ListingCode">Aktif ortaklık kodu (0/null = henüz aktif ortaklık yok)</param>
/// <param name="Error">İstek bir hata döndürdü mü?</param>
/// <param name="Message">Hata/durum mesajı</param>
/// <param name="StatusCode">Türkçe status alanı (1=Onay, 2=Red vb.) — sadece GetRequests sonuçlarında doldurulur</param>
public sealed record RequestStatus(
    int RequestCode,
    int ListingCode,
    bool Error,
    string? Message,
    int? StatusCode = null)
{
    /// <summary>StatusCode = 1 → Onaylandı. GetRequests sonuçlarında kullanılır.</summary>
    public const int StatusApproved = 1;

    /// <summary>StatusCode = 2 → Reddedildi.</summary>
    public const int StatusRejected = 2;

    /// <summary>
    /// Onaylandı mı? StatusCode varsa ona bak (1 = Onay). Yoksa eski heuristic:
    /// Error false + ListingCode > 0 → onay sayılır.
    /// </summary>
    public bool Approved => StatusCode == StatusApproved || (StatusCode is null && !Error && ListingCode > 0);

    /// <summary>
    /// Reddedildi mi? StatusCode=2 (Red) veya mesaj 'red' içeriyor.
    /// </summary>
    public bool Rejected => StatusCode == StatusRejected
                            || (StatusCode is null && Error && Message is not null &&
                                Message.Contains("red", StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Farmazon ortaklık (SaveListing) istek öğesi.
/// </summary>
public sealed record SaveListingItem(
    int Code,
    string ErpCode,
    string ProductName,
    string Barcode,
    int Stock,
    int MaxCount,
    DateOnly? Expiration,
    decimal Price,
    decimal? Kdv,
    decimal? Psf,
    string? ImageUrl);

/// <summary>
/// AlteNex'te bu hesabın yayındaki tek bir ilanı.
/// </summary>
public sealed record AlteNexListing(
    int Code,
    string Barcode,
    string ProductName,
    decimal Price,
    int Stock,
    DateOnly? Expiration);
