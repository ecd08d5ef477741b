namespace Entegrasyon.Core.Domain.Enums;

/// <summary>
/// Panel backend'ten app-server'a gonderilen komut enum'u.
/// Heartbeat response'inda tek bir alan olarak dolanir (status/orders ile ayni pattern).
/// - None: Normal operation ("bekle ve devam et" mesaji zaten backend ↔ orchestrator arasinda).
/// - Resume: Bekle-moddan normale donus (PauseReason=None ile esdeger).
/// - FullFetch: Bulk change penceresi baslangici — lookback 24→72 saat, interval 5→3 sn (~45 dk).
/// - Stop: Tam durdurma — PauseReason=PanelStopped ile bekleme moduna gec.
/// </summary>
public enum SyncCommand
{
    /// <summary>
    /// Values are implicit, so None is zero and the default; inserting a member earlier renumbers
    /// the rest.
    /// </summary>
    None,
    Resume,
    FullFetch,
    /// <summary>
    /// Stop leads to PauseReason.PanelStopped; Resume returns to PauseReason.None.
    /// </summary>
    Stop,
}
