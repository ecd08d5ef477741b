namespace Entegrasyon.Core.Application.Sync.Common;

/// <summary>Gercek sistem saatini donduren <see cref="ISyncClock"/>.</summary>
public sealed class SystemClock : ISyncClock
{
    /// <summary>
    /// This is local time, not UTC, so the work-hour checks follow the machine's time zone.
    /// </summary>
    public DateTime Now => DateTime.Now;
}
