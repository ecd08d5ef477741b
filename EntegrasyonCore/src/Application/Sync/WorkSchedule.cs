namespace Entegrasyon.Core.Application.Sync;

/// <summary>
/// Sync tarama calisma penceresi — pazar haric her gun 08:00-19:59, ayrica 05:00-05:59 erken slotu.
/// Saf statik sinif — test edilebilir.
/// </summary>
public static class WorkSchedule
{
    public const int DayStartHour = 8;
    /// <summary>
    /// This hour is exclusive. A value of 20 lets scans run until 19:59.
    /// </summary>
    public const int DayEndHour = 20; // bitis saati haric
    public const int EarlyRunHour = 5;

    /// <summary>Simdiki zaman otomatik taramaya uygun mu? (pazar haric 08:00-19:59 veya 05:00-05:59)</summary>
    public static bool IsWorkTime(DateTime now)
    {
        var dow = now.DayOfWeek;
        // Sunday is rejected before any hour check, so neither the early slot nor the day window
        // applies then.
        if (dow == DayOfWeek.Sunday) return false;
        // Hours compare on the clock hour only, so 19:59 passes and 20:00 fails. The 05:00-05:59
        // slot sits outside the day window and is also blocked on Sunday by the check above.
        return (now.Hour >= DayStartHour && now.Hour < DayEndHour) || now.Hour == EarlyRunHour;
    }

    /// <summary>
    /// Erken (05:00) slot bugun zaten kullanildi mi? Simdi 05:xx ise ve son planli tarama
    /// ayni gunun 05:xx'inde yapildiysa evet.
    /// </summary>
    public static bool IsEarlySlotUsed(DateTime now, DateTime? lastScheduledRun)
        => now.Hour == EarlyRunHour && lastScheduledRun is { } r && r.Date == now.Date && r.Hour == EarlyRunHour;

    /// <summary>Bir sonraki otomatik taramaya kadarki bekleme: 20-30 dk araliginda rastgele.</summary>
    public static TimeSpan NextInterval(Random random)
        => TimeSpan.FromMinutes(random.Next(20, 31));
}
