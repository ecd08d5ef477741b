/*
 * Test fixture that runs StubServer in-process on a free loopback port, over a private copy of the
 * data file. Tests change server data through Edit. They read the server's recorded state through
 * GetStateAsync. They get a SyncRunner wired to both clients and the heartbeat via RunnerAsync.
 * Disposing the fixture stops the server. TestClock gives the runner a time that tests move by
 * hand.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Entegrasyon.Core.Application.Sync;
using Entegrasyon.Core.Application.Sync.Common;
using Entegrasyon.Core.Infrastructure;
using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Core.Infrastructure.Farmazon;
using Entegrasyon.Core.Infrastructure.Izleme;
using Entegrasyon.Stubs;

namespace Entegrasyon.Tests;

/// <summary>The stand-in server, started in-process on a free port with a copy of its data file.</summary>
public sealed class Stand : IDisposable
{
    /// <summary>
    /// One static HttpClient is shared by every fixture and client in the tests.
    /// </summary>
    public static readonly HttpClient Http = new();
    /// <summary>
    /// Each fixture gets its own temp file, so one test's edits never reach another's server.
    /// </summary>
    public readonly string DataFile = Path.GetTempFileName();
    public readonly Uri Farmazon, AlteNex;
    private readonly StubServer _server;

    public Stand()
    {
        // Overwrite is needed because GetTempFileName has already created the file, empty.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), DataFile, true);
        // Binding port 0 lets the OS pick a free port; the listener is stopped so StubServer can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new StubServer(port, DataFile);
        // Both services share one port and differ by path prefix; the trailing slash makes
        // relative Uris such as "state" resolve under the prefix.
        Farmazon = new Uri($"http://127.0.0.1:{port}/farmazon/");
        AlteNex = new Uri($"http://127.0.0.1:{port}/altenex/");
    }

    /// <summary>
    /// Reads the file into StubData, applies the change (tests use record with-expressions), and
    /// writes it back using the same JsonApi.Options.
    /// </summary>
    public void Edit(Func<StubData, StubData> change)
        => File.WriteAllText(DataFile, JsonSerializer.Serialize(change(JsonSerializer.Deserialize<StubData>(File.ReadAllText(DataFile), JsonApi.Options)!), JsonApi.Options));

    /// <summary>
    /// Resolves to /altenex/state, the server's JSON view of what AlteNex holds, including listings
    /// and the last heartbeat.
    /// </summary>
    public async Task<JsonElement> GetStateAsync()
        => JsonSerializer.Deserialize<JsonElement>(await Http.GetStringAsync(new Uri(AlteNex, "state")));

    /// <summary>The clients and the runner, joined as TrayContext joins them, signed in to Farmazon.</summary>
    public async Task<SyncRunner> RunnerAsync(SyncState state, ISyncClock clock, int bulkLimit = 10)
    {
        // Declared before the client so the request callback can reach the runner once it is
        // assigned; before that, ?. drops any count.
        SyncRunner? runner = null;
        var farmazon = new FarmazonClient(Http, new FarmazonOptions { VisitorId = "v", BaseAddress = Farmazon }, n => runner?.CountFarmazonRequest(n));
        var options = new AlteNexOptions { Nick = "eczane", Password = "parola", BaseAddress = AlteNex };
        // The heartbeat reuses the AlteNex options' SessionId.
        var heartbeat = new HeartbeatSender(Http, new HeartbeatOptions { Nick = "eczane", SessionId = options.SessionId, BaseAddress = AlteNex });
        runner = new SyncRunner(farmazon, new AlteNexClient(Http, options), heartbeat, state, clock, "1.0.0", "6.1", options.BatchSize, bulkLimit);
        // Sign-in runs after the runner exists, so its requests go to CountFarmazonRequest.
        await farmazon.SignInAsync("eczane", "parola", default);
        return runner;
    }

    public void Dispose() => _server.Dispose();
}

/// <summary>
/// A clock whose Now only changes when a test sets it.
/// </summary>
public sealed class TestClock : ISyncClock
{
    public DateTime Now { get; set; } = new(2026, 12, 14, 9, 0, 0);
}
