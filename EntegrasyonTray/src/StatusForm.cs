/*
 * Builds one read-only, monospaced text report in the constructor from the state, the history and
 * the last summary; it is not refreshed while open.
 */
using Entegrasyon.Core.Application.Sync;
using Entegrasyon.Core.Application.Sync.Common;

namespace Entegrasyon.Tray;

/// <summary>Salt okunur: sürüm, son aktarım, duruma göre ilanlar, sorunlu ilanlar, son günlerin geçmişi.</summary>
internal sealed class StatusForm : Form
{
    public StatusForm(SyncState state, IReadOnlyList<SyncSummary> history, SyncSummary? last, string appVersion)
    {
        Text = "AlteNex Entegrasyon — Durum ve geçmiş";
        Size = new Size(800, 520);
        StartPosition = FormStartPosition.CenterScreen;
        // The spreads add one line per status present in Mapping with its count, one per problem
        // entry and one per history summary.
        string[] lines =
        [
            "Sürüm: " + appVersion, "", "Son aktarım:",
            last is null ? "  bu oturumda yok" : Row(last) + $", talep {last.PendingRequest}, hata {last.Failed}, geçersiz {last.Invalid}, belirsiz {last.Ambiguous}",
            "", "İlanlar:", .. state.Mapping.Values.GroupBy(e => e.Status).Select(g => $"  {g.Key}: {g.Count()}"),
            "", "Sorunlu ilanlar:", .. state.Mapping.Values.Where(e => e.HasProblem).Select(e => $"  {e.FarmazonId}  {e.Status}  {e.LastError}"),
            "", "Geçmiş:", .. history.Select(Row)
        ];
        Controls.Add(new TextBox
        {
            Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9), Text = string.Join(Environment.NewLine, lines)
        });
    }

    /// <summary>
    /// One history row holds the finish time as day, month, year, hour and minute, then the
    /// outcome, the counts and the reason.
    /// </summary>
    private static string Row(SyncSummary s)
        => $"  {s.FinishedAt:dd.MM.yyyy HH:mm}  {s.Outcome}  açılan {s.Opened}, güncellenen {s.Updated}, kaldırılan {s.Unpublished}  {s.Reason}";
}
