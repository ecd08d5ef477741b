/*
 * Covers both HTTP clients against the in-process StubServer. A wrong AlteNex password makes
 * listing reads throw. A failed Farmazon sign-in leaves the client needing sign-in, and its reads
 * throw until a good sign-in. After that, counts and listing pages follow the server's data file:
 * an edit made through Stand.Edit shows up in the very next read. The callback passed to
 * FarmazonClient sums the request counts it reports.
 */
using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Core.Infrastructure.Farmazon;

namespace Entegrasyon.Tests;

public class ClientTests
{
    [Fact]
    public async Task Clients_refuse_wrong_passwords_and_Farmazon_reads_follow_the_data_file()
    {
        using var stand = new Stand();
        var altenex = new AlteNexClient(Stand.Http, new AlteNexOptions { Nick = "eczane", Password = "yanlis", BaseAddress = stand.AlteNex });
        // The bad password surfaces as AlteNexAuthException on the first call that needs it; no
        // separate sign-in call is made.
        await Assert.ThrowsAsync<AlteNexAuthException>(() => altenex.GetMyListingsAsync(null, default));
        var requests = 0;
        var farmazon = new FarmazonClient(Stand.Http, new FarmazonOptions { VisitorId = "v", BaseAddress = stand.Farmazon }, n => requests += n);
        await Assert.ThrowsAsync<FarmazonAuthException>(() => farmazon.SignInAsync("eczane", "yanlis", default));
        // A refused sign-in leaves NeedsSignIn true.
        Assert.True(farmazon.NeedsSignIn);
        // Reads before a successful sign-in throw the same auth exception.
        await Assert.ThrowsAsync<FarmazonAuthException>(() => farmazon.GetCountsAsync(default));

        await farmazon.SignInAsync("eczane", "parola", default);
        Assert.False(farmazon.NeedsSignIn);
        // Four active and one passive listing, as read from the copied data file.
        Assert.Equal(new FarmazonCounts(4, 1), await farmazon.GetCountsAsync(default));
        stand.Edit(d => d with { Farmazon = d.Farmazon with { Passive = [] } });
        // Emptying the passive list in the file drops the second count to zero with no restart, so
        // the server reads the file on each request.
        Assert.Equal(new FarmazonCounts(4, 0), await farmazon.GetCountsAsync(default));
        // Page 1 of the active listings (true) holds ids 1 to 4.
        Assert.Equal([1, 2, 3, 4], (await farmazon.GetListingsPageAsync(true, 1, default)).Select(l => l.Id));
        // Six is the callback's running total over every Farmazon call above, refused ones
        // included.
        Assert.Equal(6, requests);
    }
}
