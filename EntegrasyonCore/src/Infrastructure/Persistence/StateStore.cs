/*
 * Keeps state and credentials as whole JSON files, rewritten on every save, and the run history as
 * one JSON line per run, all in one folder. A missing state file gives a fresh SyncState, whose
 * empty Mapping makes the next run a baseline. Missing credentials give null.
 */
using System.Text.Json;
using Entegrasyon.Core.Application.Sync;
using Entegrasyon.Core.Application.Sync.Common;

namespace Entegrasyon.Core.Infrastructure.Persistence;

/// <summary>
/// Durum, hesap bilgileri ve aktarım geçmişi JSON dosyaları olarak tek klasörde tutulur;
/// klasör verilmezse kullanıcının yerel uygulama verisi altında AlteNexEntegrasyon.
/// </summary>
public sealed class StateStore(string? folder)
{
    private readonly string _folder = folder ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlteNexEntegrasyon");

    public SyncState LoadState() => Read<SyncState>("state.json") ?? new SyncState();
    public void SaveState(SyncState state) => Write("state.json", JsonSerializer.Serialize(state, JsonApi.Options));
    public Credentials? LoadCredentials() => Read<Credentials>("credentials.json");
    public void SaveCredentials(Credentials credentials) => Write("credentials.json", JsonSerializer.Serialize(credentials, JsonApi.Options));

    /// <summary>Her aktarım history.jsonl dosyasına bir satır olarak eklenir.</summary>
    public void AppendHistory(SyncSummary summary)
    {
        // Created on first write, since reads of missing files return early without it.
        Directory.CreateDirectory(_folder);
        File.AppendAllText(Path.Combine(_folder, "history.jsonl"), JsonSerializer.Serialize(summary, JsonApi.Options) + "\n");
    }

    /// <summary>Son <paramref name="days"/> günde biten aktarımlar, en yenisi başta.</summary>
    public IReadOnlyList<SyncSummary> ReadHistory(int days)
    {
        var path = Path.Combine(_folder, "history.jsonl");
        if (!File.Exists(path)) return [];
        // The cut-off uses the local clock, not ISyncClock. Example: days 7 keeps runs that
        // finished in the last seven 24-hour periods; blank lines are skipped and a malformed line
        // throws.
        var from = DateTime.Now.AddDays(-days);
        return File.ReadAllLines(path).Where(l => l.Length > 0)
            .Select(l => JsonSerializer.Deserialize<SyncSummary>(l, JsonApi.Options)!)
            .Where(s => s.FinishedAt >= from).OrderByDescending(s => s.FinishedAt).ToList();
    }

    private T? Read<T>(string name) where T : class
    {
        var path = Path.Combine(_folder, name);
        // A file holding JSON null also gives null, so LoadState falls back to a new state;
        // invalid JSON throws.
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonApi.Options) : null;
    }

    private void Write(string name, string json)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(Path.Combine(_folder, name), json);
    }
}
