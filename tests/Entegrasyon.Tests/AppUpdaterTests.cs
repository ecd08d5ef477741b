/*
 * Checks that AppUpdater.TryUpdateAsync returns false in two cases. The first is a fresh folder
 * with no version.txt. The second is an installed 1.10.0 against a latest of 1.9.0, which is only
 * older if versions compare by number, since as text "1.10.0" sorts before "1.9.0".
 */
using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Tray;

namespace Entegrasyon.Tests;

public class AppUpdaterTests
{
    [Fact]
    public async Task Only_an_installed_copy_older_than_the_latest_version_updates()
    {
        using var stand = new Stand();
        // A new GUID-named temp folder, so no version.txt exists for the first call.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        var updater = new AppUpdater(folder, new AlteNexOptions { BaseAddress = stand.AlteNex });
        Assert.False(await updater.TryUpdateAsync(DateTime.Now));
        File.WriteAllText(Path.Combine(folder, "version.txt"), "1.10.0");
        // Lowers the server's latest version below the installed one written just above.
        stand.Edit(d => d with { AlteNex = d.AlteNex with { Latest = d.AlteNex.Latest with { Version = "1.9.0" } } });
        Assert.False(await updater.TryUpdateAsync(DateTime.Now));
    }
}
