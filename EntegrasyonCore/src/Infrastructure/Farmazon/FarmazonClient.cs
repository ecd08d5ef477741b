/*
 * Talks to a listing service over HTTP/JSON through one shared send path. Sign-in stores a bearer
 * token, and every later request attaches it. Each request is reported to the caller's counter
 * before it is sent. When the failure callback runs, the token is cleared, which NeedsSignIn
 * exposes, so callers sign in again. Budget constants fix page size and per-run limits.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Entegrasyon.Core.Infrastructure.Farmazon;

/// <summary>Doğrulanmış bütçe kuralları.</summary>
public static class FarmazonLimits
{
    public const int PageSize = 50;
    public const int HourlyBudget = 10;
    public const int DailyBudget = 450;
    /// <summary>
    /// MaxPagesPerRun of 2 times PageSize 50 caps each active or passive scan at 100 listings.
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
    Task SignInAsync(string username, string password, CancellationToken ct);
    Task<FarmazonCounts> GetCountsAsync(CancellationToken ct);

    /// <summary>page: 1'den 2'ye. Boş dönen sayfa da döner (tüm pasif reconcile için).</summary>
    Task<IReadOnlyList<FarmazonListing>> GetListingsPageAsync(
        bool active,
        int page,
        CancellationToken ct);
}

public sealed class FarmazonOptions
{
    public string? VisitorId { get; set; }
    public Uri BaseAddress { get; set; } = JsonApi.Address("FarmazonUrl");
}

public sealed class FarmazonAuthException(string message) : Exception(message);

/// <summary>
/// Farmazon'a HTTP/JSON ile bağlanır; oturum anahtarını saklar, her isteği <paramref name="counted"/> ile bildirir.
/// </summary>
public sealed class FarmazonClient(HttpClient http, FarmazonOptions options, Action<int> counted) : IFarmazonClient
{
    private string? _token;

    public bool NeedsSignIn => _token is null;

    /// <summary>
    /// Replaces any stored token with the one from the response; VisitorId may be null and is
    /// passed on as it is.
    /// </summary>
    public async Task SignInAsync(string username, string password, CancellationToken ct)
        => _token = (await SendAsync<SignInResult>(HttpMethod.Post, "signin",
            new { username, password, visitorId = options.VisitorId }, ct)).Token;

    public Task<FarmazonCounts> GetCountsAsync(CancellationToken ct)
        => SendAsync<FarmazonCounts>(HttpMethod.Get, "counts", null, ct);

    public Task<IReadOnlyList<FarmazonListing>> GetListingsPageAsync(bool active, int page, CancellationToken ct)
        => SendAsync<IReadOnlyList<FarmazonListing>>(HttpMethod.Get,
            $"listings?active={active}&page={page}&size={FarmazonLimits.PageSize}", null, ct);

    /// <summary>Reddedilen oturum anahtarı bırakılır; sonraki aktarım yeniden giriş yapar.</summary>
    private Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        var request = new HttpRequestMessage(method, new Uri(options.BaseAddress, path));
        // Before sign-in the header is omitted, so the sign-in request itself goes out without
        // authorization.
        if (_token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // Counted once per request, including sign-in and calls that later fail, since this runs
        // before the send is awaited.
        counted(1);
        return JsonApi.SendAsync<T>(http, request, body, message =>
        {
            // Dropping the token makes NeedsSignIn true, so the next transfer signs in again
            // instead of reusing the rejected key.
            _token = null;
            return new FarmazonAuthException(message);
        }, ct);
    }

    private sealed record SignInResult(string Token);
}
