/*
 * Typed AlteNex client in which each public method is one HTTP call through SendAsync. SendAsync
 * resolves the path against BaseAddress and adds Basic credentials from Nick and Password, the
 * session id, and the app and OS versions. JsonApi.SendAsync then serializes the body, throws
 * AlteNexAuthException on 401 and deserializes the reply.
 */
using System.Net.Http.Headers;
using System.Text;

namespace Entegrasyon.Core.Infrastructure.AlteNex;

public sealed class AlteNexOptions
{
    public string Nick { get; set; } = "";
    public string Password { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string OsVersion { get; set; } = "";
    /// <summary>
    /// A new GUID per options object, so each instance gets its own session unless one is set.
    /// </summary>
    public string SessionId { get; set; } = Guid.NewGuid().ToString();
    public int BatchSize { get; set; } = 50;
    public Uri BaseAddress { get; set; } = JsonApi.Address("AlteNexUrl");
}

public sealed class AlteNexAuthException(string message) : Exception(message);

/// <summary>
/// AlteNex'e HTTP/JSON ile bağlanır; her istek takma ad ve parolayı taşır.
/// </summary>
public sealed class AlteNexClient(HttpClient http, AlteNexOptions options) : IAlteNexClient
{
    /// <summary>
    /// No source means no query string; otherwise the enum's integer value is sent.
    /// </summary>
    public Task<IReadOnlyList<AlteNexListing>> GetMyListingsAsync(AlteNexSource? source, CancellationToken ct)
        => SendAsync<IReadOnlyList<AlteNexListing>>(HttpMethod.Get, "listings" + (source is null ? "" : "?source=" + (int)source), null, ct);

    public Task<IReadOnlyList<SaveResult>> SaveListingsAsync(IReadOnlyList<SaveListingItem> items, CancellationToken ct)
        => SendAsync<IReadOnlyList<SaveResult>>(HttpMethod.Post, "listings", items, ct);

    public Task<IReadOnlyList<QuickEditResult>> QuickEditAsync(IReadOnlyList<QuickEditItem> items, CancellationToken ct)
        => SendAsync<IReadOnlyList<QuickEditResult>>(HttpMethod.Post, "quickedit", items, ct);

    public Task<RequestStatus> GetRequestStatusAsync(int requestCode, CancellationToken ct)
        => SendAsync<RequestStatus>(HttpMethod.Get, "requests/" + requestCode, null, ct);

    /// <summary>
    /// The reply list becomes a dictionary keyed by barcode; ToDictionary throws if the reply
    /// repeats a barcode.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, KnownBarcode>> LookupBarcodesAsync(IReadOnlyList<string> barcodes, CancellationToken ct)
        => (await SendAsync<List<KnownBarcode>>(HttpMethod.Post, "barcodes", barcodes, ct)).ToDictionary(k => k.Barcode);

    public Task<VersionInfo> GetLatestVersionAsync(CancellationToken ct)
        => SendAsync<VersionInfo>(HttpMethod.Get, "version", null, ct);

    private Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, new Uri(options.BaseAddress, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(options.Nick + ":" + options.Password)));
        request.Headers.Add("X-Session", options.SessionId);
        request.Headers.Add("X-App-Version", options.AppVersion + " " + options.OsVersion);
        return JsonApi.SendAsync<T>(http, request, body, m => new AlteNexAuthException(m), ct);
    }
}
