using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Entegrasyon.Core.Infrastructure.Farmazon;

/// <summary>Doğrulanmış bütçe kuralları.</summary>
public static class FarmazonLimits
{
    /// <summary>
    /// One page holds 50 listings, so two pages per run cover up to 100 listings per state.
    /// </summary>
    public const int PageSize = 50;
    /// <summary>
    /// Each run costs 5 requests, so an hourly budget of 10 allows two runs an hour.
    /// </summary>
    public const int HourlyBudget = 10;
    public const int DailyBudget = 450;
    /// <summary>
    /// Active and passive lists each read at most pages 1 and 2 per run.
    /// </summary>
    public const int MaxPagesPerRun = 2;

    /// <summary>getCounts + aktif 2 sayfa + pasif 2 sayfa.</summary>
    public const int RunCost = 5;
}

/// <summary>
/// Canlı ve aktif ilan yüzeyi.
/// </summary>
public interface IFarmazonClient
{
    /// <summary>
    /// Signs in with the given credentials.
    /// </summary>
    Task SignInAsync(string username, string password, CancellationToken ct);
    Task<FarmazonCounts> GetCountsAsync(CancellationToken ct);

    /// <summary>page: 1'den 2'ye. Boş dönen sayfa da döner (tüm pasif reconcile için).</summary>
    Task<IReadOnlyList<FarmazonListing>> GetListingsPageAsync(
        bool active,
        int page,
        CancellationToken ct);
}
