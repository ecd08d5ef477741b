using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Core.Infrastructure.Farmazon;

namespace Entegrasyon.Core.Application.Sync.Common;

/// <summary>
/// Yayina yeni gonderilecek urun — secilen barkod ve varsa uyari ile.
/// </summary>
public sealed record NewListing(FarmazonListing Source, string Barcode, string? Warning);

/// <summary>
/// Farmazon'da eslesen urunun fiyat/stok/SKT'si AlteNex'den farkli — degismeyen alanlar null kalir.
/// </summary>
public sealed record UpdateListing(
    FarmazonListing Source,
    int AlteNexCode,
    decimal? Price,
    int? Stock,
    DateOnly? Expiration,
    bool MaxCountChanged)
{
    /// <summary>Guncelleme tam kayit gerektiriyor mu? MaxCount degistiyse evet.</summary>
    public bool NeedsFullSave => MaxCountChanged;
}

/// <summary>
/// Farmazon'da yayinda olan ama AlteNex'de artik satilmayan urun — yayindan kaldirilacak.
/// </summary>
public sealed record UnpublishListing(int FarmazonId, int AlteNexCode);

/// <summary>
/// Farmazon'da eslesen ama dogrulamadan gecemeyen urun; nedeni ile birlikte raporlanir.
/// </summary>
public sealed record InvalidListing(FarmazonListing Source, string Reason);

/// <summary>
/// Hangi satirin dogru oldugu kesin bilinemeyen AlteNex urunu — yayina otomatik gonderilmez.
/// </summary>
public sealed record AmbiguousListing(AlteNexListing AlteNex, string Reason);
