// Stands in for the Farmazon and AlteNex servers, which can't be had here. Serves both APIs on
// 127.0.0.1 as the core's clients call them (farmazon/..., altenex/...), reads its data file anew
// on each request and keeps what AlteNex is sent in memory. Started without arguments it stands in
// for the installer that the version route offers: it prints a line and ends.
using System.Net;
using System.Text;
using System.Text.Json;
using Entegrasyon.Core.Infrastructure;
using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Core.Infrastructure.Farmazon;

namespace Entegrasyon.Stubs;

public sealed record StubData(FarmazonAccount Farmazon, AlteNexAccount AlteNex);

public sealed record FarmazonAccount(string User, string Password, List<FarmazonListing> Active, List<FarmazonListing> Passive);

/// <summary>Latest.InstallerLocation: the installer, relative to the data file.</summary>
public sealed record AlteNexAccount(string Nick, string Password, List<KnownBarcode> Catalogue, List<AlteNexListing> Listings, VersionInfo Latest);

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length == 0) Console.WriteLine("Installer stand-in: nothing to install.");
        else Serve(int.Parse(args[0]), args[1]);
    }

    /// <summary>Kept out of Main, so that the installer stand-in runs without the core beside it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Serve(int port, string dataFile)
    {
        using var server = new StubServer(port, dataFile);
        Console.WriteLine($"Farmazon and AlteNex stand-in on http://127.0.0.1:{port}/farmazon/ and /altenex/");
        Thread.Sleep(Timeout.Infinite);
    }
}

public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _dataFile;
    private readonly HashSet<string> _tokens = [];
    private readonly Dictionary<int, AlteNexListing?> _edits = []; // null: withdrawn
    private readonly Dictionary<int, (SaveListingItem Item, RequestStatus Status)> _requests = [];
    private Heartbeat? _heartbeat;
    private int _nextCode = 1000;

    public StubServer(int port, string dataFile)
    {
        _dataFile = dataFile;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            int status;
            object? body;
            try { (status, body) = Route(ctx.Request); }
            catch (Exception ex) { (status, body) = (400, ex.Message); }
            var bytes = body as byte[] ?? Encoding.UTF8.GetBytes(body as string ?? JsonSerializer.Serialize(body, JsonApi.Options));
            ctx.Response.StatusCode = status;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }

    private (int, object?) Route(HttpListenerRequest req)
    {
        var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(_dataFile), JsonApi.Options)!;
        var path = req.Url.AbsolutePath.Trim('/').Split('/');
        var q = req.QueryString;
        var body = new StreamReader(req.InputStream).ReadToEnd();
        if (path[0] == "farmazon")
        {
            var fz = data.Farmazon;
            if (path[1] == "signin")
            {
                var signIn = Read<Dictionary<string, string?>>(body);
                if (signIn["username"] != fz.User || signIn["password"] != fz.Password) return (401, "Kullanıcı adı veya parola hatalı");
                var token = Guid.NewGuid().ToString();
                _tokens.Add(token);
                return (200, new { token });
            }
            if (!_tokens.Contains(req.Headers["Authorization"]?.Replace("Bearer ", "") ?? "")) return (401, "Oturum geçersiz");
            if (path[1] == "counts") return (200, new FarmazonCounts(fz.Active.Count, fz.Passive.Count));
            var size = int.Parse(q["size"]);
            return (200, (bool.Parse(q["active"]) ? fz.Active : fz.Passive).Skip((int.Parse(q["page"]) - 1) * size).Take(size));
        }

        var ax = data.AlteNex;
        var code = path.Length > 2 && int.TryParse(path[2], out var c) ? c : 0;
        switch (path[1])
        {
            case "version":
                return (200, ax.Latest with { InstallerLocation = new Uri(req.Url, "/altenex/installer/AlteNexEntegrasyonSetup.exe").ToString() });
            case "installer":
                return (200, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_dataFile))!, ax.Latest.InstallerLocation)));
            case "state":
                return (200, new { Heartbeat = _heartbeat, Listings = Listings(ax), Requests = _requests.Values.Select(r => r.Status) });
            case "requests" when path.Length == 4 && path[3] == "approve":
                var item = _requests[code].Item;
                var listing = Add(new AlteNexListing(_nextCode++, item.Barcode, item.ProductName, item.Price, item.Stock, item.Expiration));
                _requests[code] = (item, new RequestStatus(code, listing.Code, false, "Onaylandı", RequestStatus.StatusApproved));
                return (200, _requests[code].Status);
            case "requests" when path.Length == 4 && path[3] == "reject":
                _requests[code] = (_requests[code].Item, new RequestStatus(code, 0, true, q["message"] ?? "Talep reddedildi", RequestStatus.StatusRejected));
                return (200, _requests[code].Status);
            case "heartbeat":
                if (q["nick"] != ax.Nick) return (401, "Takma ad bilinmiyor");
                _heartbeat = Read<Heartbeat>(body);
                return (200, new { });
        }

        if (req.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ax.Nick + ":" + ax.Password)))
            return (401, "Takma ad veya parola hatalı");
        switch (path[1])
        {
            case "listings" when req.HttpMethod == "GET":
                return (200, Listings(ax));
            case "listings":
                return (200, Read<List<SaveListingItem>>(body).Select(i => Save(ax, i)).ToList());
            case "quickedit":
                return (200, Read<List<QuickEditItem>>(body).Select(e =>
                {
                    if (Listings(ax).FirstOrDefault(l => l.Code == e.Code) is not { } l)
                        return new QuickEditResult(e.Code, e.ErpCode ?? "", true, "İlan bulunamadı");
                    _edits[e.Code] = e.Unpublish ? null : l with { Price = e.Price ?? l.Price, Stock = e.Stock ?? l.Stock, Expiration = e.Expiration ?? l.Expiration };
                    return new QuickEditResult(e.Code, e.ErpCode ?? "", false, null);
                }).ToList());
            case "requests":
                return (200, _requests.TryGetValue(code, out var r) ? r.Status : new RequestStatus(code, 0, true, "Talep bulunamadı"));
            case "barcodes":
                var wanted = Read<List<string>>(body);
                return (200, ax.Catalogue.Where(k => wanted.Contains(k.Barcode)));
        }
        return (404, "Bilinmeyen yol");
    }

    /// <summary>A listed code updates; a known, unlisted barcode opens a listing; any other opens a request.</summary>
    private SaveResult Save(AlteNexAccount ax, SaveListingItem i)
    {
        var listings = Listings(ax);
        var known = ax.Catalogue.FirstOrDefault(k => k.Barcode == i.Barcode);
        if (listings.FirstOrDefault(l => l.Code == i.Code) is { } existing)
            return new SaveResult(i.Barcode, Add(existing with { Price = i.Price, Stock = i.Stock, Expiration = i.Expiration }).Code, 0, false, "");
        if (listings.Any(l => l.Barcode == i.Barcode)) return new SaveResult(i.Barcode, 0, 0, true, "Bu barkodla ilan zaten var");
        if (known is not null)
            return new SaveResult(i.Barcode, Add(new AlteNexListing(_nextCode++, i.Barcode, known.ProductName, i.Price, i.Stock, i.Expiration)).Code, 0, false, "");
        var request = _nextCode++;
        _requests[request] = (i, new RequestStatus(request, 0, false, "Talep inceleniyor", 0));
        return new SaveResult(i.Barcode, 0, request, false, "Ürün talebi açıldı");
    }

    private AlteNexListing Add(AlteNexListing listing) => (_edits[listing.Code] = listing)!;

    private List<AlteNexListing> Listings(AlteNexAccount ax)
        => ax.Listings.Where(l => !_edits.ContainsKey(l.Code)).Concat(_edits.Values.OfType<AlteNexListing>()).ToList();

    private static T Read<T>(string body) => JsonSerializer.Deserialize<T>(body, JsonApi.Options)!;
}
