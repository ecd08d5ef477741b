/*
 * Runs a system-tray loop that drives a SyncRunner built from Farmazon and AlteNex clients,
 * started by a WinForms timer, a context menu and a settings dialog. Each timer tick picks a
 * randomized next interval, may try an app update during work hours, and starts a scheduled run
 * unless the early slot is already used. Manual runs pass a limit check held in the shared
 * SyncState before reaching RunAsync. Every path shares one SyncState, one set of credentials and
 * lazily built clients; the _running flag keeps runs from overlapping, and saving settings
 * discards the clients so the next run rebuilds them.
 */
using System.Reflection;
using Entegrasyon.Core.Application.Sync;
using Entegrasyon.Core.Application.Sync.Common;
using Entegrasyon.Core.Domain.Entities;
using Entegrasyon.Core.Domain.Enums;
using Entegrasyon.Core.Infrastructure.AlteNex;
using Entegrasyon.Core.Infrastructure.Farmazon;
using Entegrasyon.Core.Infrastructure.Izleme;

using Entegrasyon.Core.Infrastructure.Persistence;

using WinTimer = System.Windows.Forms.Timer;

namespace Entegrasyon.Tray;

internal sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Pending requests are polled at most this often, and only when some mapping entry is
    /// RequestPending; _lastPoll starts at MinValue so the first qualifying run polls.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromHours(1);
    private readonly NotifyIcon _icon;
    private readonly WinTimer _timer = new();
    private readonly StateStore _store = new(null);
    private readonly AppUpdater _updater = new();
    private readonly Random _random = new();
    private readonly string _appVersion;
    private readonly string _osVersion = Environment.OSVersion.Version.ToString();
    /// <summary>
    /// One HttpClient serves the AlteNex client, the heartbeat sender and the Farmazon client, and
    /// it is kept when those are rebuilt.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private SyncState _state;
    private Credentials? _credentials;
    private FarmazonClient? _farmazon;
    private AlteNexClient? _altenex;
    private SyncRunner? _runner;
    private bool _running;
    private bool _needsLogin;
    private DateTime? _lastScheduledRun;
    private DateTime _lastPoll = DateTime.MinValue;
    private SyncSummary? _last;

    public TrayContext()
    {
        // Falls back from the updater's version to the assembly version cut to three parts, such
        // as 1.2.3, and then to "0.0.0".
        _appVersion = _updater.CurrentVersion
                      ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        _state = _store.LoadState();
        _credentials = _store.LoadCredentials();
        StartupRegistration.Ensure(_updater.IsInstalled);
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "AlteNex Entegrasyon",
            Visible = true,
            ContextMenuStrip = BuildMenu()
        };
        _icon.DoubleClick += (_, _) => ShowStatus();
        // The first tick comes after 30 seconds; each tick then sets its own next interval.
        _timer.Interval = (int)TimeSpan.FromSeconds(30).TotalMilliseconds;
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
        // With no saved credentials the settings dialog opens during startup, and confirming it
        // starts a manual run.
        if (_credentials is null) ShowSettings();
    }

    private System.Windows.Forms.ContextMenuStrip BuildMenu()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Şimdi aktar", null, async (_, _) => await RunManualAsync());
        menu.Items.Add("Durum ve geçmiş", null, (_, _) => ShowStatus());
        menu.Items.Add("Ayarlar", null, (_, _) => ShowSettings());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Çıkış", null, (_, _) => Exit());
        return menu;
    }

    private async Task TickAsync()
    {
        // The interval is reset first so the next tick is scheduled even when this one returns
        // early.
        _timer.Interval = (int)WorkSchedule.NextInterval(_random).TotalMilliseconds;
        var now = DateTime.Now;
        // Updates are tried only between runs; when the updater reports true, this tick ends
        // without syncing.
        if (!_running && await TryUpdateAsync(now)) return;
        if (!WorkSchedule.IsWorkTime(now))
        {
            _icon.Text = Truncate63("AlteNex Entegrasyon — çalışma saati dışı" +
                (_last is null ? "" : ", son: " + Describe(_last)));
            return;
        }

        // The start time is recorded before RunAsync, so a tick that lands during a run still
        // counts as a scheduled run even though RunAsync returns at once.
        if (WorkSchedule.IsEarlySlotUsed(now, _lastScheduledRun)) return;
        _lastScheduledRun = now;
        await RunAsync(false);
    }

    private async Task RunManualAsync()
    {
        if (_credentials is null)
        {
            ShowSettings();
            return;
        }

        // A click during a run is refused and not recorded against the limit.
        if (_running)
        {
            _icon.ShowBalloonTip(5000, "AlteNex Entegrasyon", "Aktarım zaten sürüyor.", ToolTipIcon.Info);
            return;
        }

        // Demo credentials skip the manual-run limit; otherwise the state supplies the refusal
        // text shown in the balloon.
        if (!_credentials.Demo && !_state.CanRunManually(DateTime.Now, out var reason))
        {
            _icon.ShowBalloonTip(5000, "AlteNex Entegrasyon", reason, ToolTipIcon.Info);
            return;
        }

        // The run is recorded before it starts, so it counts against the limit even if it then
        // fails.
        _state.RecordManualRun(DateTime.Now);
        await RunAsync(true);
    }

    private async Task RunAsync(bool manual)
    {
        if (_running) return;
        if (_credentials is null)
        {
            if (manual) ShowSettings();
            return;
        }

        // After a login failure, scheduled runs pause; only a manual run or saved settings tries
        // again.
        if (_needsLogin && !manual) return;

        // Set before the first await so ticks and clicks that arrive during the run are turned
        // away.
        _running = true;
        _icon.Text = "AlteNex Entegrasyon — aktarım sürüyor";
        SyncRunner? runner = null;
        try
        {
            EnsureClients();
            // Settings saved while this run awaits drop _runner; the run goes on with its own.
            runner = _runner!;
            if (_farmazon!.NeedsSignIn)
                await _farmazon.SignInAsync(_credentials.FarmazonUser, _credentials.FarmazonPassword,
                    CancellationToken.None);
            var now = DateTime.Now;
            if (now - _lastPoll >= PollEvery &&
                _state.Mapping.Values.Any(e => e.Status == MappingStatus.RequestPending))
            {
                // Poll failures other than AlteNex authentication are swallowed so the main run
                // still goes ahead, and _lastPoll is updated anyway, so the next poll waits a full
                // hour.
                try
                {
                    await runner.PollPendingRequestsAsync(CancellationToken.None);
                }
                catch (AlteNexAuthException)
                {
                    throw;
                }
                catch (Exception)
                {
                }

                _lastPoll = now;
            }

            _last = await runner.RunAsync(CancellationToken.None);
            _store.AppendHistory(_last);
            // A completed run clears the login pause.
            _needsLogin = false;
            _icon.Text = Truncate63("AlteNex Entegrasyon — " + Describe(_last));
            // Only bulk-change and failed outcomes raise a warning balloon; other outcomes just
            // update the tooltip.
            if (_last.Outcome is SyncOutcome.BulkChange or SyncOutcome.Failed)
                _icon.ShowBalloonTip(5000, "AlteNex Entegrasyon", _last.Reason, ToolTipIcon.Warning);
        }
        catch (FarmazonAuthException ex)
        {
            OnLoginNeeded("Farmazon", ex.Message);
        }
        catch (AlteNexAuthException ex)
        {
            OnLoginNeeded("AlteNex", ex.Message);
        }
        catch (Exception ex)
        {
            _icon.Text = "AlteNex Entegrasyon — hata";
            _icon.ShowBalloonTip(5000, "AlteNex Entegrasyon", ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            // State is saved whatever the outcome, so a recorded manual run persists even when the
            // run throws.
            _store.SaveState(_state);
            _running = false;
        }

        // Settings saved during the run asked for a run with the new clients.
        if (runner is not null && _runner is null) await RunAsync(true);
    }

    /// <summary>
    /// Outside work hours no update is attempted, and any exception from the updater counts as no
    /// update.
    /// </summary>
    private async Task<bool> TryUpdateAsync(DateTime now)
    {
        if (!WorkSchedule.IsWorkTime(now)) return false;
        try
        {
            return await _updater.TryUpdateAsync(now);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void OnLoginNeeded(string system, string message)
    {
        // Stays set until a run completes or settings are saved, holding back scheduled runs
        // meanwhile.
        _needsLogin = true;
        _icon.Text = "AlteNex Entegrasyon — " + system + " girişi gerekli";
        _icon.ShowBalloonTip(10000, "AlteNex Entegrasyon",
            system + " girişi başarısız: " + message + "\nAyarlar'dan bilgileri güncelleyin.",
            ToolTipIcon.Warning);
    }

    /// <summary>
    /// Builds the clients only once per set of credentials. A missing VisitorId is generated and
    /// saved here, and later settings changes carry it over.
    /// </summary>
    private void EnsureClients()
    {
        if (_runner is not null) return;
        if (_credentials!.VisitorId is null)
        {
            _credentials = _credentials with { VisitorId = Guid.NewGuid().ToString() };
            _store.SaveCredentials(_credentials);
        }

        var farmazonOptions = new FarmazonOptions
        {
            VisitorId = _credentials.VisitorId
        };
        var altenexOptions = new AlteNexOptions
        {
            Nick = _credentials.AlteNexNick,
            Password = _credentials.AlteNexPassword,
            AppVersion = _appVersion,
            OsVersion = _osVersion
        };
        _altenex = new AlteNexClient(_http, altenexOptions);
        var heartbeat = new HeartbeatSender(_http, new HeartbeatOptions
        {
            Nick = _credentials.AlteNexNick,
            SessionId = altenexOptions.SessionId
        });
        // Declared before the Farmazon client so its request-count callback can reach the runner
        // created next; the null-conditional call ignores counts reported before assignment.
        SyncRunner? runner = null;
        _farmazon = new FarmazonClient(_http, farmazonOptions, n => runner?.CountFarmazonRequest(n));
        runner = _runner = new SyncRunner(_farmazon, _altenex, heartbeat, _state,
            new SystemClock(), _appVersion, _osVersion, altenexOptions.BatchSize,
            _credentials.Demo ? 0 : 10);
    }

    private void ShowSettings()
    {
        using var form = new SettingsForm(_credentials);
        if (form.ShowDialog() != DialogResult.OK) return;
        // VisitorId comes from the previous credentials, replacing whatever the dialog result
        // held.
        _credentials = form.Result with { VisitorId = _credentials?.VisitorId };
        _store.SaveCredentials(_credentials!);
        // Clearing the clients makes the next run rebuild them through EnsureClients with the new
        // credentials.
        _runner = null;
        _farmazon = null;
        _altenex = null;
        _needsLogin = false;
        // Started without awaiting; if a run is already going, this call returns at once.
        _ = RunAsync(true);
    }

    private void ShowStatus()
    {
        using var form = new StatusForm(_state, _store.ReadHistory(7), _last, _appVersion);
        form.ShowDialog();
    }

    private void Exit()
    {
        // The timer stops first so no tick starts a run while state is saved; a run already in
        // progress is not awaited.
        _timer.Stop();
        _icon.Visible = false;
        _store.SaveState(_state);
        ExitThread();
    }

    /// <summary>
    /// Skipped carries no time; Failed and any other outcome fall to the last arm and show Reason.
    /// </summary>
    private static string Describe(SyncSummary s) => s.Outcome switch
    {
        SyncOutcome.NoChange => $"{s.FinishedAt:HH:mm} değişiklik yok",
        SyncOutcome.Partial => $"{s.FinishedAt:HH:mm} açılan {s.Opened}, güncellenen {s.Updated}, kaldırılan {s.Unpublished}",
        SyncOutcome.Initialized => $"{s.FinishedAt:HH:mm} kurulum tabanı oluşturuldu",
        SyncOutcome.BulkChange => $"{s.FinishedAt:HH:mm} toplu değişiklik, aktarılmadı",
        SyncOutcome.Skipped => "Farmazon istek sınırı, bekliyor",
        _ => $"{s.FinishedAt:HH:mm} hata: {s.Reason}"
    };

    /// <summary>
    /// A 70-character text becomes its first 60 characters plus "...", 63 in total.
    /// </summary>
    private static string Truncate63(string s) => s.Length <= 63 ? s : s[..60] + "...";
}
