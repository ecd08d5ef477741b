/*
 * CurrentVersion rereads version.txt on every access. TryUpdateAsync needs that file and compares
 * it with GetLatestVersionAsync as System.Version values. It returns true only after starting the
 * installer and asking the message loop to end.
 */
using System.Diagnostics;
using Entegrasyon.Core.Infrastructure.AlteNex;

namespace Entegrasyon.Tray;

/// <summary>
/// Kurulu kopyanın yanında kurulumun yazdığı version.txt durur. AlteNex'te daha yeni sürüm varsa
/// kurulum geçici klasöre indirilip başlatılır ve program kapanır.
/// </summary>
internal sealed class AppUpdater(string folder, AlteNexOptions options)
{
    private readonly HttpClient _http = new();

    /// <summary>
    /// Default options carry an empty Nick and Password, so the version request sends empty Basic
    /// credentials.
    /// </summary>
    public AppUpdater() : this(AppDomain.CurrentDomain.BaseDirectory, new AlteNexOptions())
    {
    }

    public string? CurrentVersion => File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : null;
    public bool IsInstalled => CurrentVersion is not null;
    private string VersionFile => Path.Combine(folder, "version.txt");

    public async Task<bool> TryUpdateAsync(DateTime now)
    {
        if (CurrentVersion is not { } current) return false;
        var latest = await new AlteNexClient(_http, options).GetLatestVersionAsync(CancellationToken.None);
        // The comparison is numeric, so 1.10.0 counts as newer than 1.4.0, the reverse of plain
        // string order; a malformed version throws.
        if (new Version(latest.Version) <= new Version(current)) return false;
        var installer = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(latest.InstallerLocation).LocalPath));
        File.WriteAllBytes(installer, await _http.GetByteArrayAsync(latest.InstallerLocation));
        Process.Start(installer);
        Application.Exit();
        return true;
    }
}
