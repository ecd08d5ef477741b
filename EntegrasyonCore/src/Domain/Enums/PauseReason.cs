namespace Entegrasyon.Core.Domain.Enums;

/// <summary>
/// App-server neden pause moduna gecti. Panel'e heartbeat
/// icinde gonderilir; panel UI bu sinyali gorup "bilinmeyen davranis"
/// yerine "sebebi sunu" mesaji gosterir. None = normal calisma.
/// </summary>
public enum PauseReason
{
    /// <summary>
    /// Zero makes default(PauseReason) mean normal running; explicit values keep numbers fixed.
    /// </summary>
    None = 0,
    BulkChange = 1,
    PanelStopped = 2,  // Panel Stop komutu ile bekleme modu
}
