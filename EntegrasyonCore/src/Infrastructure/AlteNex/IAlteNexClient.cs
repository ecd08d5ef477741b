using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Entegrasyon.Core.Infrastructure.AlteNex;

/// <summary>Canlının aktif ilan kaynağı.</summary>
public enum AlteNexSource
{
    /// <summary>Mevcut ilanlar sayfası + ürün listesi + Excel export.</summary>
    Excel = 1,

    /// <summary>IntegrationApp — Stok/Fiyat Sorgulama Servisi.</summary>
    IntegrationApp = 2,

    /// <summary>Harici .NET Web API.</summary>
    ExternalApi = 3,
}

/// <summary>
/// Client for the local stock software's listings.
/// </summary>
public interface IAlteNexClient
{
    /// <summary>
    /// A null source leaves the choice of listing source to the implementation.
    /// </summary>
    Task<IReadOnlyList<AlteNexListing>> GetMyListingsAsync(
        AlteNexSource? source,
        CancellationToken ct);

    /// <summary>
    /// Takes a batch of items and returns a list of save results.
    /// </summary>
    Task<IReadOnlyList<SaveResult>> SaveListingsAsync(
        IReadOnlyList<SaveListingItem> items,
        CancellationToken ct);

    /// <summary>
    /// Takes a batch of quick edit items and returns their results.
    /// </summary>
    Task<IReadOnlyList<QuickEditResult>> QuickEditAsync(
        IReadOnlyList<QuickEditItem> items,
        CancellationToken ct);

    /// <summary>
    /// Looks up the current status of a request by its request code.
    /// </summary>
    Task<RequestStatus> GetRequestStatusAsync(int requestCode, CancellationToken ct);

    /// <summary>
    /// Barkod → kayıtlı ürün adı/ids. Talep Formu açılmadan kullanılabilir; Farmazon'a yazma yapmaz.
    /// Kayıtsız barkodlar sonuçta yer almaz.
    /// </summary>
    Task<IReadOnlyDictionary<string, KnownBarcode>> LookupBarcodesAsync(
        IReadOnlyList<string> barcodes,
        CancellationToken ct);

    /// <summary>
    /// AlteNex build/asset kontrolü için hafif genel endpoint. Farmazon tarafına
    /// dokunmaz; sonuç yalnız karar için kullanılır.
    /// </summary>
    Task<VersionInfo> GetLatestVersionAsync(CancellationToken ct);
}
