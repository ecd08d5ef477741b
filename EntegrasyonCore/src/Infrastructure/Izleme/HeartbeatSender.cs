/*
 * Posts a heartbeat as JSON, with nick and session escaped into the query string and no
 * Authorization header; a 401 throws AlteNexAuthException, which RunAsync catches and keeps as a
 * note.
 */
using Entegrasyon.Core.Infrastructure.AlteNex;

namespace Entegrasyon.Core.Infrastructure.Izleme;

public sealed class HeartbeatOptions
{
    public string Nick { get; set; } = "";
    /// <summary>
    /// Empty by default, unlike AlteNexOptions, which makes a new GUID.
    /// </summary>
    public string SessionId { get; set; } = "";
    public Uri BaseAddress { get; set; } = JsonApi.Address("AlteNexUrl");
}

/// <summary>Heartbeat'i takma ad ve oturum kimliğiyle AlteNex'e gönderir.</summary>
public sealed class HeartbeatSender(HttpClient http, HeartbeatOptions options) : IHeartbeatSender
{
    public Task SendAsync(Heartbeat hb, CancellationToken ct)
        => JsonApi.SendAsync<object>(http, new HttpRequestMessage(HttpMethod.Post, new Uri(options.BaseAddress,
                $"heartbeat?nick={Uri.EscapeDataString(options.Nick)}&session={Uri.EscapeDataString(options.SessionId)}")),
            hb, m => new AlteNexAuthException(m), ct);
}
