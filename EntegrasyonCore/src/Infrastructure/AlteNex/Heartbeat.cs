using System.Text.Json.Serialization;

namespace Entegrasyon.Core.Infrastructure.AlteNex;

/// <summary>
/// /api/panel/heartbeat POST ve GET sonuçlarında kullanılan ürün problemi listesi.
/// </summary>
public sealed record ProblemListing(int FarmazonId, string Reason);

/// <summary>
/// SyncRunner tarafindan Panel backend'ine gonderilen heartbeat yuku.
/// App-server her dongu basi gonderir; backend panel sayfasinda "son gorulen" gosterir.
/// PauseReason: backend'den doner — bulk_change_detector yuksek
/// miktarda delta tespit ettiğinde 'bulk_change' gonderilir; panel UI uyari gosterir.
/// Problems: heartbeat icine dahil edilir; Problems doluysa order_history'ye OrderCode="PROBLEM" yazilir.
/// </summary>
public sealed record Heartbeat(
    string AppVersion,
    string OsVersion,
    int ActiveCount,
    string Outcome,
    string LastError,
    int RequestsToday,
    DateTime? LastSuccess,
    string? PauseReason = null,
    IReadOnlyList<ProblemListing>? Problems = null
);
