/*
 * Drives SyncRunner through runs against the in-process server, moving TestClock an hour before
 * each later run. The first test covers the baseline run, which matches one listing, rejects
 * another and counts one ambiguous. A second run then opens a listing and leaves one as a pending
 * request. After a data edit, a third run updates a price and withdraws a listing, and polling
 * picks up an approved request. Both the runner's SyncState and the server's recorded listings and
 * heartbeat are checked. The second test covers a run skipped because of Farmazon request history
 * already in state, and a bulk-change refusal that holds back only one run.
 */
using Entegrasyon.Core.Application.Sync;
using Entegrasyon.Core.Domain.Enums;

namespace Entegrasyon.Tests;

public class SyncRunnerTests
{
    [Fact]
    public async Task Runs_baseline_then_open_update_withdraw_and_poll_an_approved_request()
    {
        using var stand = new Stand();
        var state = new SyncState();
        var clock = new TestClock();
        var runner = await stand.RunnerAsync(state, clock);

        var first = await runner.RunAsync(default);
        // The baseline run ends as Initialized with one ambiguous listing.
        Assert.Equal((SyncOutcome.Initialized, 1), (first.Outcome, first.Ambiguous));
        // Listing 1 is matched to AlteNex code 901.
        Assert.Equal((MappingStatus.Published, 901), (state.Mapping[1].Status, state.Mapping[1].AlteNexCode));
        Assert.Equal(MappingStatus.Rejected, state.Mapping[2].Status);

        clock.Now = clock.Now.AddHours(1);
        var second = await runner.RunAsync(default);
        // Listing 3 is opened and listing 4 only gets as far as a pending request, so the run is
        // Partial with no failures.
        Assert.Equal((SyncOutcome.Partial, 1, 1, 0), (second.Outcome, second.Opened, second.PendingRequest, second.Failed));
        Assert.Equal("4008500130001", state.Mapping[3].LastSent!.Barcode);

        // Listing 1's price moves to 49.9, and listing 3 (index 2) moves from active to passive.
        stand.Edit(d => d with
        {
            Farmazon = d.Farmazon with
            {
                Active = [d.Farmazon.Active[0] with { Price = 49.9m }, d.Farmazon.Active[1], d.Farmazon.Active[3]],
                Passive = [d.Farmazon.Active[2]]
            }
        });
        clock.Now = clock.Now.AddHours(1);
        var third = await runner.RunAsync(default);
        // The price change counts as one update, and the listing gone passive is unpublished.
        Assert.Equal((SyncOutcome.Partial, 0, 1, 1), (third.Outcome, third.Opened, third.Updated, third.Unpublished));
        // Five Farmazon requests are recorded in this run's summary.
        Assert.Equal(5, third.FarmazonRequests);

        // Approves listing 4's pending request directly on the server, so the poll below can
        // observe it.
        await Stand.Http.PostAsync(new Uri(stand.AlteNex, $"requests/{state.Mapping[4].RequestCode}/approve"), new StringContent(""));
        await runner.PollPendingRequestsAsync(default);
        Assert.Equal(MappingStatus.Published, state.Mapping[4].Status);

        var held = await stand.GetStateAsync();
        // Maps each listing the server holds from its code to its price.
        var listings = held.GetProperty("listings").EnumerateArray().ToDictionary(l => l.GetProperty("code").GetInt32(), l => l.GetProperty("price").GetDecimal());
        Assert.Equal(49.9m, listings[901]);
        // The withdrawn listing 3 is no longer on the server.
        Assert.False(listings.ContainsKey(state.Mapping[3].AlteNexCode!.Value));
        Assert.True(listings.ContainsKey(state.Mapping[4].AlteNexCode!.Value));
        // The heartbeat sent after the third run carries its Partial outcome.
        Assert.Equal("Partial", held.GetProperty("heartbeat").GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task Budget_and_bulk_guard_hold_back_a_run()
    {
        using var stand = new Stand();
        var state = new SyncState();
        var clock = new TestClock();
        // With a bulk limit of 1, a later run that would change more than one listing is held
        // back.
        var runner = await stand.RunnerAsync(state, clock, bulkLimit: 1);
        // Five request timestamps at the current time make the next run skip without sending any
        // Farmazon request.
        state.FarmazonRequests.AddRange(Enumerable.Repeat(clock.Now, 5));
        var skipped = await runner.RunAsync(default);
        Assert.Equal((SyncOutcome.Skipped, 0), (skipped.Outcome, skipped.FarmazonRequests));

        clock.Now = clock.Now.AddHours(1);
        // An hour later the run goes ahead and sets the baseline.
        Assert.Equal(SyncOutcome.Initialized, (await runner.RunAsync(default)).Outcome);
        clock.Now = clock.Now.AddHours(1);
        var refused = await runner.RunAsync(default);
        // The second run after the baseline is refused as BulkChange and opens nothing; the
        // heartbeat carries the "bulk_change" pause reason.
        Assert.Equal((SyncOutcome.BulkChange, 0), (refused.Outcome, refused.Opened));
        Assert.Equal("bulk_change", (await stand.GetStateAsync()).GetProperty("heartbeat").GetProperty("pauseReason").GetString());
        clock.Now = clock.Now.AddHours(1);
        var sent = await runner.RunAsync(default);
        // The next hour's run proceeds, so the guard held back one run only.
        Assert.Equal((SyncOutcome.Partial, 1, 1), (sent.Outcome, sent.Opened, sent.PendingRequest));
    }
}
