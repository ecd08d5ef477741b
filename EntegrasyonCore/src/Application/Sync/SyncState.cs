using Entegrasyon.Core.Domain.Entities;

namespace Entegrasyon.Core.Application.Sync;

/// <summary>
/// Aktarımlar arasında saklanan durum: FarmazonId'ye göre eşleşmeler, elle aktarım zamanı,
/// bugünkü Farmazon istekleri, son başarılı aktarım ve toplu değişiklik reddi.
/// </summary>
public sealed class SyncState
{
    /// <summary>Saatlik Farmazon bütçesi saatte iki aktarıma yeter; elle aktarım en az 30 dk arayla.</summary>
    public static readonly TimeSpan ManualRunGap = TimeSpan.FromMinutes(30);

    public Dictionary<int, MappingEntry> Mapping { get; set; } = new();
    public DateTime? LastManualRun { get; set; }
    public List<DateTime> FarmazonRequests { get; set; } = new();
    public DateTime? LastSuccess { get; set; }
    public bool BulkChangeRefused { get; set; }

    public bool CanRunManually(DateTime now, out string reason)
    {
        var allowedFrom = LastManualRun + ManualRunGap;
        reason = allowedFrom > now ? $"Elle aktarım {allowedFrom:HH:mm} itibarıyla yapılabilir (Farmazon istek sınırı)." : "";
        return reason.Length == 0;
    }

    public void RecordManualRun(DateTime now) => LastManualRun = now;
}
