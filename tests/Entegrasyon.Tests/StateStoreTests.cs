/*
 * Checks that StateStore round-trips state, credentials and run history. A second store on the
 * same folder reads back a mapping's LastSent, the saved Credentials, and the history entries
 * within the requested window, newest first. A folder with nothing saved yields null credentials.
 * Also checks SyncState's manual-run spacing: after a manual run at 10:00, a request at 10:29 is
 * refused with a reason naming 10:30, and one at 10:30 is allowed.
 */
using Entegrasyon.Core.Application.Sync;
using Entegrasyon.Core.Application.Sync.Common;
using Entegrasyon.Core.Domain.Entities;
using Entegrasyon.Core.Domain.Enums;
using Entegrasyon.Core.Domain.ValueObjects;
using Entegrasyon.Core.Infrastructure.Persistence;

namespace Entegrasyon.Tests;

public class StateStoreTests
{
    [Fact]
    public void State_credentials_and_history_come_back_from_the_same_folder()
    {
        // The path is not created here; the store is given it as it stands.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var sent = new SentValues(12.5m, 3, 2, new DateOnly(2027, 5, 31), "869");
        var state = new SyncState();
        state.Mapping[7] = new MappingEntry { FarmazonId = 7, Status = MappingStatus.Published, AlteNexCode = 1001, LastSent = sent };
        var store = new StateStore(folder);
        store.SaveState(state);
        store.SaveCredentials(new Credentials("u", "p", "n", "q", true, "v"));
        // This entry is eight days old; the other two are an hour or two old.
        store.AppendHistory(Summary(DateTime.Now.AddDays(-8)));
        store.AppendHistory(Summary(DateTime.Now.AddHours(-2)));
        store.AppendHistory(Summary(DateTime.Now.AddHours(-1)));

        // A new instance, so the values asserted below come back from the folder and not from
        // memory.
        var again = new StateStore(folder);
        Assert.Equal(sent, again.LoadState().Mapping[7].LastSent);
        Assert.Equal(new Credentials("u", "p", "n", "q", true, "v"), again.LoadCredentials());
        // With 7, the eight-day-old entry is left out and the two recent ones remain.
        var history = again.ReadHistory(7);
        Assert.Equal(2, history.Count);
        // Newest first: the one-hour-old entry comes before the two-hour-old one.
        Assert.True(history[0].FinishedAt > history[1].FinishedAt);
        // A subfolder where nothing was saved returns null credentials.
        Assert.Null(new StateStore(Path.Combine(folder, "bos")).LoadCredentials());
    }

    [Fact]
    public void Manual_run_is_refused_inside_30_minutes_and_allowed_after()
    {
        var state = new SyncState();
        var at = new DateTime(2026, 12, 14, 10, 0, 0);
        Assert.True(state.CanRunManually(at, out _));
        state.RecordManualRun(at);
        Assert.False(state.CanRunManually(at.AddMinutes(29), out var reason));
        // The reason names when the next manual run is allowed, 30 minutes after 10:00.
        Assert.Contains("10:30", reason);
        Assert.True(state.CanRunManually(at.AddMinutes(30), out _));
    }

    /// <summary>
    /// Only the finish time varies; start equals finish and every count is zero.
    /// </summary>
    private static SyncSummary Summary(DateTime finished)
        => new(finished, finished, SyncOutcome.NoChange, "", 0, 0, 0, 0, 0, 0, 0, 0, 0, []);
}
