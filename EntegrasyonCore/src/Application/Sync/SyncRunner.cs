/*
 * Runs one transfer from Farmazon to AlteNex against a SyncState whose Mapping entries it changes
 * in place. RunAsync calls ExecuteAsync, which checks the stored request budget and reads counts
 * and both listing sides. When Mapping is empty it records a baseline; otherwise it builds a plan
 * with PlanAsync and WriteAsync writes it in batches. RunAsync then updates BulkChangeRefused and
 * LastSuccess, sends a heartbeat and returns a summary built from the per-run counters. Two public
 * helpers work beside this: CountFarmazonRequest feeds the budget and the run's request count, and
 * PollPendingRequestsAsync resolves product requests left by earlier writes.
 */
using Entegrasyon.Core.Application.Sync.Common;
using Entegrasyon.Core.Domain.Entities;
using Entegrasyon.Core.Domain.Enums;
using Entegrasyon.Core.Domain.ValueObjects;
using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Core.Infrastructure.Farmazon;
using Entegrasyon.Core.Infrastructure.Izleme;

namespace Entegrasyon.Core.Application.Sync;

/// <summary>
/// Bir aktarım: bütçe kontrolü, Farmazon okuma, ilk aktarımda taban, plan, toplu değişiklik
/// koruması, AlteNex'e parti parti yazma ve heartbeat. Giriş hataları tepsiye kadar çıkar.
/// </summary>
public sealed class SyncRunner(
    IFarmazonClient farmazon,
    IAlteNexClient altenex,
    IHeartbeatSender heartbeat,
    SyncState state,
    ISyncClock clock,
    string appVersion,
    string osVersion,
    int batchSize,
    int bulkLimit)
{
    private int _runRequests;

    /// <summary>
    /// Adds n copies of the current time after dropping every timestamp not from today, so a page
    /// fetch of three requests counts as three in ExecuteAsync's checks.
    /// </summary>
    public void CountFarmazonRequest(int n)
    {
        var now = clock.Now;
        state.FarmazonRequests.RemoveAll(t => t.Date != now.Date);
        state.FarmazonRequests.AddRange(Enumerable.Repeat(now, n));
        _runRequests += n;
    }

    /// <summary>
    /// Checks each entry waiting on a product request. Approval publishes it with the returned
    /// listing code, and rejection stores the message as Rejected, a status PlanAsync may open
    /// again. Any other answer leaves it pending.
    /// </summary>
    public async Task PollPendingRequestsAsync(CancellationToken ct)
    {
        foreach (var e in state.Mapping.Values.Where(e => e.Status == MappingStatus.RequestPending).ToList())
        {
            var status = await altenex.GetRequestStatusAsync(e.RequestCode ?? 0, ct);
            if (status.Approved) (e.Status, e.AlteNexCode, e.LastError) = (MappingStatus.Published, status.ListingCode, null);
            else if (status.Rejected) (e.Status, e.LastError) = (MappingStatus.Rejected, status.Message);
        }
    }

    public async Task<SyncSummary> RunAsync(CancellationToken ct)
    {
        var started = clock.Now;
        var run = new Run();
        _runRequests = 0;
        // Auth exceptions from either client escape before the heartbeat and the summary, and the
        // Mapping changes made so far stay in state; every other exception becomes Failed with its
        // message.
        try
        {
            (run.Outcome, run.Reason) = await ExecuteAsync(run, ct);
        }
        catch (Exception ex) when (ex is not FarmazonAuthException and not AlteNexAuthException)
        {
            (run.Outcome, run.Reason) = (SyncOutcome.Failed, ex.Message);
        }

        // True only after this run refused a bulk change, and cleared by any other outcome.
        // Example: bulkLimit 100 and 150 changes gives BulkChange; if the next run again has 150,
        // the set flag lets it write them and the flag then clears.
        state.BulkChangeRefused = run.Outcome == SyncOutcome.BulkChange;
        // Partial follows any write, even one where every item failed; Skipped, BulkChange and
        // Failed keep the previous time.
        if (run.Outcome is SyncOutcome.NoChange or SyncOutcome.Initialized or SyncOutcome.Partial) state.LastSuccess = clock.Now;
        try
        {
            // Sends the reason only for Failed and today's request count from state rather than
            // this run's. It also lists every Mapping entry with a problem, with the status name
            // standing in for missing error text.
            await heartbeat.SendAsync(new Heartbeat(appVersion, osVersion, run.Active, run.Outcome.ToString(),
                run.Outcome == SyncOutcome.Failed ? run.Reason : "",
                state.FarmazonRequests.Count(t => t.Date == clock.Now.Date), state.LastSuccess,
                run.Outcome == SyncOutcome.BulkChange ? "bulk_change" : null,
                state.Mapping.Values.Where(e => e.HasProblem)
                    .Select(e => new ProblemListing(e.FarmazonId, e.LastError ?? e.Status.ToString())).ToList()), ct);
        }
        catch (Exception ex)
        {
            run.Notes.Add("Heartbeat gönderilemedi: " + ex.Message);
        }

        return new SyncSummary(started, clock.Now, run.Outcome, run.Reason, run.Active, _runRequests, run.Opened,
            run.Updated, run.Unpublished, run.Requested, run.Failed, run.Invalid, run.Ambiguous, run.Notes);
    }

    private async Task<(SyncOutcome, string)> ExecuteAsync(Run run, CancellationToken ct)
    {
        var now = clock.Now;
        // The stored timestamps plus the fixed RunCost estimate must fit both the last hour and
        // today, or the run is Skipped before any Farmazon call.
        var lastHour = state.FarmazonRequests.Count(t => t > now.AddHours(-1));
        var today = state.FarmazonRequests.Count(t => t.Date == now.Date);
        if (lastHour + FarmazonLimits.RunCost > FarmazonLimits.HourlyBudget
            || today + FarmazonLimits.RunCost > FarmazonLimits.DailyBudget)
            return (SyncOutcome.Skipped, $"Farmazon istek sınırı: son bir saatte {lastHour}, bugün {today} istek");

        run.Active = (await farmazon.GetCountsAsync(ct)).Active;
        var active = await ReadAsync(true, ct);
        var passive = await ReadAsync(false, ct);
        // An empty Mapping, as after a missing state file, means a first run: a baseline is
        // recorded and nothing is written to AlteNex.
        if (state.Mapping.Count == 0)
        {
            var ambiguous = await BaselineAsync(active, ct);
            run.Ambiguous = ambiguous.Count;
            run.Notes.AddRange(ambiguous.Select(a => a.Reason));
            return (SyncOutcome.Initialized, "");
        }

        var (plan, known) = await PlanAsync(active, passive, ct);
        run.Invalid = plan.Invalid.Count;
        run.Notes.AddRange(plan.News.Select(n => n.Warning).OfType<string>().Concat(plan.Invalid.Select(i => i.Reason)));
        if (plan.IsEmpty) return (SyncOutcome.NoChange, "");
        var total = plan.News.Count + plan.Updates.Count + plan.Unpublishes.Count;
        // A bulkLimit of zero or less turns the guard off. Example: bulkLimit 50 with 60 changes
        // and the flag clear writes nothing; invalid listings are not counted toward the total.
        if (bulkLimit > 0 && total > bulkLimit && !state.BulkChangeRefused)
            return (SyncOutcome.BulkChange, $"Toplu değişiklik: {total} ilan değişecek, aktarılmadı; sonraki aktarımda gönderilecek");
        await WriteAsync(plan, known, run, ct);
        return (SyncOutcome.Partial, "");
    }

    /// <summary>
    /// Always asks for all MaxPagesPerRun pages; listings beyond them are never read.
    /// </summary>
    private async Task<List<FarmazonListing>> ReadAsync(bool active, CancellationToken ct)
    {
        var listings = new List<FarmazonListing>();
        for (var page = 1; page <= FarmazonLimits.MaxPagesPerRun; page++) listings.AddRange(await farmazon.GetListingsPageAsync(active, page, ct));
        return listings;
    }

    /// <summary>İlk aktarım: belirsiz eşleşmeler aynı barkodla bir daha açılmasın diye reddedilmiş kaydedilir.</summary>
    private async Task<List<AmbiguousListing>> BaselineAsync(List<FarmazonListing> active, CancellationToken ct)
    {
        var mine = await altenex.GetMyListingsAsync(null, ct);
        var ambiguous = new List<AmbiguousListing>();
        foreach (var l in active)
        {
            // Every active listing gets an entry; one with no AlteNex match stays PendingNew and
            // is opened by the next run.
            var entry = state.Mapping[l.Id] = new MappingEntry { FarmazonId = l.Id, Status = MappingStatus.PendingNew };
            var hits = mine.Where(m => l.Barcodes.Contains(m.Barcode)).ToList();
            if (hits.Count == 0) continue;
            // Counts active listings carrying the first hit's barcode, this one included, so 1
            // means no other Farmazon listing shares it.
            var sharing = active.Count(o => o.Barcodes.Contains(hits[0].Barcode));
            entry.LastSent = SentValues.From(l, hits[0].Barcode);
            // Example: barcodes A and B, one AlteNex listing on A and no other active listing on A
            // publishes the entry. AlteNex listings on both A and B give two hits and a Rejected
            // entry.
            if (hits.Count == 1 && sharing == 1)
            {
                (entry.Status, entry.AlteNexCode) = (MappingStatus.Published, hits[0].Code);
                continue;
            }

            var a = new AmbiguousListing(hits[0], hits.Count > 1 ? $"{l.Name}: barkodu {hits.Count} AlteNex ilanına uyuyor"
                : $"{l.Name}: {hits[0].Barcode} barkodlu AlteNex ilanı {sharing} Farmazon ilanına uyuyor");
            ambiguous.Add(a);
            (entry.Status, entry.LastError) = (MappingStatus.Rejected, a.Reason);
        }
        return ambiguous;
    }

    private async Task<(SyncPlan, IReadOnlyDictionary<string, KnownBarcode>)> PlanAsync(
        List<FarmazonListing> active, List<FarmazonListing> passive, CancellationToken ct)
    {
        // No barcode, or a price of zero or less, makes a listing invalid, and the missing barcode
        // wins the reason when both apply; invalid listings get no new or update items.
        var invalid = active.Where(l => l.Barcodes.Count == 0 || l.Price <= 0)
            .Select(l => new InvalidListing(l, l.Name + (l.Barcodes.Count == 0 ? ": barkod yok" : ": fiyat sıfır veya altında"))).ToList();
        var valid = active.Except(invalid.Select(i => i.Source)).ToList();
        // Listings without an entry, and those in the four listed statuses, may be opened;
        // Published, RequestPending and UpdateFailed ones are not.
        var openable = valid.Where(l => !state.Mapping.TryGetValue(l.Id, out var e) || e.Status is MappingStatus.PendingNew
            or MappingStatus.Unpublished or MappingStatus.OpenFailed or MappingStatus.Rejected).ToList();
        var known = openable.Count == 0 ? new Dictionary<string, KnownBarcode>()
            : await altenex.LookupBarcodesAsync(openable.SelectMany(l => l.Barcodes).Distinct().ToList(), ct);

        var news = new List<NewListing>();
        foreach (var l in openable)
        {
            var choice = ChooseBarcode(l, known);
            // A listing without an entry is always planned; a mapped one only when ShouldRetryOpen
            // accepts the values that would now be sent.
            if (!state.Mapping.TryGetValue(l.Id, out var e) || e.ShouldRetryOpen(SentValues.From(l, choice.Barcode)))
                news.Add(new NewListing(l, choice.Barcode, choice.Warning));
        }

        var updates = new List<UpdateListing>();
        foreach (var l in valid)
        {
            if (!state.Mapping.TryGetValue(l.Id, out var e) || !e.IsLiveOnAlteNex || e.LastSent is { } s && s.SameFields(SentValues.From(l))) continue;
            var last = e.LastSent;
            // Unchanged fields stay null. Example: price going from 10 to 12 with nothing else
            // changed gives Price 12, null Stock and Expiration, and false. Without LastSent,
            // price and stock are always set and the last argument is true, as it is whenever
            // MaxCount changed.
            updates.Add(new UpdateListing(l, e.AlteNexCode!.Value, last?.Price == l.Price ? null : l.Price,
                last?.Stock == l.Stock ? null : l.Stock, Nullable.Equals(last?.Expiration, l.Expiration) ? null : l.Expiration,
                last?.MaxCount != l.MaxCount));
        }

        var unpublishes = passive.Where(l => state.Mapping.TryGetValue(l.Id, out var e) && e.IsLiveOnAlteNex)
            .Select(l => new UnpublishListing(l.Id, state.Mapping[l.Id].AlteNexCode!.Value)).ToList();
        return (new SyncPlan(news, updates, unpublishes, invalid, []), known);
    }

    /// <summary>AlteNex'in ana barkod bildiği ilk barkod; yoksa bildiği ilk barkod; yoksa ilk barkod ile talep.</summary>
    private static BarcodeChoice ChooseBarcode(FarmazonListing l, IReadOnlyDictionary<string, KnownBarcode> known)
    {
        // Example: for barcodes X, Y, Z, where AlteNex knows Y as secondary and Z as primary, the
        // result is Z without a warning. Knowing only Y gives Y with a warning, and knowing none
        // gives X, whose presence the invalid filter guarantees.
        if (l.Barcodes.FirstOrDefault(b => known.TryGetValue(b, out var k) && k.IsPrimary) is { } primary) return new(primary, null);
        if (l.Barcodes.FirstOrDefault(known.ContainsKey) is { } any) return new(any, $"{l.Name}: ana barkod AlteNex'te yok, {any} kullanıldı");
        return new(l.Barcodes[0], $"{l.Name}: barkod AlteNex'te kayıtlı değil, ürün talebi açılacak");
    }

    /// <summary>
    /// Order: new listings, full saves, quick edits, then unpublishes, with one AlteNex call per
    /// batch. An exception stops later batches, while entries from finished batches stay changed.
    /// </summary>
    private async Task WriteAsync(SyncPlan plan, IReadOnlyDictionary<string, KnownBarcode> known, Run run, CancellationToken ct)
    {
        foreach (var batch in Batches(plan.News))
        {
            var results = await altenex.SaveListingsAsync(batch.Select(n =>
                Item(n.Source, n.Barcode, known.TryGetValue(n.Barcode, out var k) ? k.ProductCode : 0)).ToList(), ct);
            foreach (var n in batch)
            {
                if (!state.Mapping.TryGetValue(n.Source.Id, out var e)) state.Mapping[n.Source.Id] = e = new MappingEntry { FarmazonId = n.Source.Id };
                // Stored before the result is read, so a failed open keeps what was tried for
                // ShouldRetryOpen to compare against.
                e.LastSent = SentValues.From(n.Source, n.Barcode);
                var r = results.FirstOrDefault(x => x.Barcode == n.Barcode);
                if (Error(r) is { } error)
                {
                    e.Attempts++;
                    Fail(e, MappingStatus.OpenFailed, error, run);
                }
                else if (r!.Code > 0)
                {
                    (e.Status, e.AlteNexCode, e.LastError) = (MappingStatus.Published, r.Code, null);
                    // Without a listing code, the save opened a product request instead, counted
                    // as Requested and resolved later by PollPendingRequestsAsync.
                    run.Opened++;
                }
                else
                {
                    (e.Status, e.RequestCode, e.LastError) = (MappingStatus.RequestPending, r.RequestCode, null);
                    run.Requested++;
                }
            }
        }

        foreach (var batch in Batches(plan.Updates.Where(u => u.NeedsFullSave).ToList()))
        {
            var results = await altenex.SaveListingsAsync(batch.Select(u => Item(u.Source, SentBarcode(u.Source), u.AlteNexCode)).ToList(), ct);
            foreach (var u in batch) Updated(u, Error(results.FirstOrDefault(x => x.Barcode == SentBarcode(u.Source))), run);
        }

        foreach (var batch in Batches(plan.Updates.Where(u => !u.NeedsFullSave).ToList()))
        {
            var results = await altenex.QuickEditAsync(batch.Select(u =>
                new QuickEditItem(u.AlteNexCode, u.Source.ErpCode, u.Price, u.Stock, u.Expiration, false)).ToList(), ct);
            foreach (var u in batch) Updated(u, Error(results.FirstOrDefault(x => x.Code == u.AlteNexCode)), run);
        }

        foreach (var batch in Batches(plan.Unpublishes))
        {
            var results = await altenex.QuickEditAsync(batch.Select(w => new QuickEditItem(w.AlteNexCode, null, null, null, null, true)).ToList(), ct);
            foreach (var w in batch)
            {
                if (Error(results.FirstOrDefault(x => x.Code == w.AlteNexCode)) is { } error) Fail(state.Mapping[w.FarmazonId], MappingStatus.UpdateFailed, error, run);
                else
                {
                    state.Mapping[w.FarmazonId].Status = MappingStatus.Unpublished;
                    run.Unpublished++;
                }
            }
        }
    }

    /// <summary>Hatalı güncellemede LastSent kalır; sonraki aktarım yeniden dener.</summary>
    private void Updated(UpdateListing u, string? error, Run run)
    {
        var e = state.Mapping[u.Source.Id];
        if (error is not null)
        {
            Fail(e, MappingStatus.UpdateFailed, error, run);
            return;
        }
        (e.Status, e.LastError, e.LastSent) = (MappingStatus.Published, null, SentValues.From(u.Source, e.LastSent?.Barcode));
        run.Updated++;
    }

    private static void Fail(MappingEntry e, MappingStatus status, string error, Run run)
    {
        (e.Status, e.LastError) = (status, error);
        run.Failed++;
        run.Notes.Add($"Farmazon {e.FarmazonId}: {error}");
    }

    /// <summary>
    /// Null means success; a missing result, or an error without a message, gives the fixed
    /// no-reply text.
    /// </summary>
    private static string? Error(SaveResult? r) => r is { Error: false } ? null : r?.Message ?? "AlteNex yanıt vermedi";

    private static string? Error(QuickEditResult? r) => r is { Error: false } ? null : r?.Message ?? "AlteNex yanıt vermedi";

    private string SentBarcode(FarmazonListing l) => state.Mapping[l.Id].LastSent?.Barcode ?? l.Barcodes[0];

    private static SaveListingItem Item(FarmazonListing l, string barcode, int code)
        => new(code, l.ErpCode, l.Name, barcode, l.Stock, l.MaxCount, l.Expiration, l.Price, l.Kdv, l.Psf, l.ImageUrl);

    /// <summary>
    /// Ceiling division: 120 items with batchSize 50 make (120 + 49) / 50 = 3 batches of 50, 50 and
    /// 20, and no items make none. batchSize must be positive.
    /// </summary>
    private IEnumerable<List<T>> Batches<T>(IReadOnlyList<T> items)
        => Enumerable.Range(0, (items.Count + batchSize - 1) / batchSize).Select(i => items.Skip(i * batchSize).Take(batchSize).ToList());

    private sealed class Run
    {
        public SyncOutcome Outcome;
        public string Reason = "";
        public int Active, Opened, Updated, Unpublished, Requested, Failed, Invalid, Ambiguous;
        public readonly List<string> Notes = [];
    }
}
