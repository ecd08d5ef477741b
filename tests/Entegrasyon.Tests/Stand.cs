using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Entegrasyon.Core.Infrastructure;
using Entegrasyon.Stubs;

namespace Entegrasyon.Tests;

/// <summary>The stand-in server, started in-process on a free port with a copy of its data file.</summary>
public sealed class Stand : IDisposable
{
    public static readonly HttpClient Http = new();
    public readonly string DataFile = Path.GetTempFileName();
    public readonly Uri Farmazon, AlteNex;
    private readonly StubServer _server;

    public Stand()
    {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"), DataFile, true);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server = new StubServer(port, DataFile);
        Farmazon = new Uri($"http://127.0.0.1:{port}/farmazon/");
        AlteNex = new Uri($"http://127.0.0.1:{port}/altenex/");
    }

    public void Edit(Func<StubData, StubData> change)
        => File.WriteAllText(DataFile, JsonSerializer.Serialize(change(JsonSerializer.Deserialize<StubData>(File.ReadAllText(DataFile), JsonApi.Options)!), JsonApi.Options));

    public async Task<JsonElement> PostAsync(string altenexPath)
        => JsonSerializer.Deserialize<JsonElement>(await (await Http.PostAsync(new Uri(AlteNex, altenexPath), new StringContent(""))).Content.ReadAsStringAsync());

    public void Dispose() => _server.Dispose();
}
