/*
 * Runs the tray-resident ad agent on the UI thread. Run starts it only when consent is stored and
 * only once per settings root. The context then polls the AdController every 15 seconds and shows
 * at most one AdForm at a time. Each poll feeds the controller live system state: notification
 * busy state, lock, remote session and five-minute idle. A non-null pick becomes a window whose
 * clicks and snooze go back to the controller. Quit comes from the tray menu or from a named event
 * that another process signals, and a hidden control carries that signal onto the UI thread.
 */
using System.Threading;
using Microsoft.Win32;
using ZenreTix.Core;

namespace ZenreTix;

/// <summary>
/// 광고 agent 프로세스의 수명.
/// - 다른 인스턴스가 종료 이벤트를 쏘면 조용히 물러난다.
/// </summary>
internal sealed class AgentApp : ApplicationContext
{
    readonly NotifyIcon _tray = new();
    /// <summary>
    /// The first check is queued separately in the constructor, so it doesn't wait out this 15 000
    /// ms interval.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 15000 };
    /// <summary>
    /// Serves only as a BeginInvoke target from pool threads, which needs a live handle, so the
    /// constructor forces the handle into existence.
    /// </summary>
    readonly Control _sync = new();
    readonly SettingsStore _settings = SettingsStore.Default();
    readonly AdController _ctl;
    readonly CancellationTokenSource _cts = new();
    readonly AdKeys _keys;
    readonly EventWaitHandle _quit;
    readonly RegisteredWaitHandle? _quitWait;
    /// <summary>
    /// _locked follows session lock and disconnect events. _ticking stops a timer tick from
    /// starting while an earlier awaited tick is still running.
    /// </summary>
    bool _locked, _ticking;
    /// <summary>
    /// Stays non-null while an ad window is open, and ticks return at once until FormClosed clears
    /// it.
    /// </summary>
    AdForm? _form;
    AdDecision? _lastLogged;

    AgentApp(AdKeys keys, string root)
    {
        _keys = keys;
        _sync.CreateControl(); _ = _sync.Handle;

        // Settings are reloaded inside each lambda, so a changed channel or language applies on
        // next use without a restart. The language falls back to "ko" when Normalize returns null.
        var engine = new AdEngine(
            () => ChannelFactory.Create(_settings.Load().Channel),
            Path.Combine(root, "ads"),
            () => DateTime.Now,
            null,
            () => Loc.Normalize(_settings.Load().Lang) ?? "ko",
            cacheKey: () => _settings.Load().Channel);
        var store = new AdStateStore(Path.Combine(root, "ads", "stats.json"));
        var opt = AdOptions.FromEnv(Environment.GetEnvironmentVariable);

        // Copies the runtime record it is handed and overwrites its environment fields from live
        // queries. Locked is true if either the session flag or the input-desktop check says so.
        _ctl = new AdController(engine, store, keys.Consent, opt, () => DateTime.Now,
            rt => rt with
            {
                UserBusy = Native.UserBusyForNotifications(),
                Locked = _locked || Native.InputDesktopUnavailable(),
                Remote = SystemInformation.TerminalServerSession,
                Away = Native.IdleFor() >= TimeSpan.FromMinutes(5),
            });

        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.T("ad.trayOpen"), null, (_, _) => OpenMain());
        menu.Items.Add(Loc.T("ad.trayInfo"), null, (_, _) => ShowInfo());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Loc.T("ad.trayExit"), null, (_, _) => Quit());
        MenuColors.ApplyTray(menu);

        _tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        _tray.Text = AppInfo.IsDev ? AppInfo.Profile.Title : Loc.T("ad.trayTip");
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => OpenMain();
        _tray.Visible = true;

        // This is a static event, so Quit unsubscribes to let go of this instance.
        SystemEvents.SessionSwitch += OnSession;

        // A manual-reset event named from the settings root, so a signal reaches the agent of that
        // root and stays set.
        _quit = new EventWaitHandle(false, EventResetMode.ManualReset, AgentNames.QuitEvent(root));
        // When the test variable is "1", the wait is never registered and _quitWait stays null.
        if (Environment.GetEnvironmentVariable("VALLEVEL_AD_TEST_IGNORE_QUIT") != "1")
        _quitWait = ThreadPool.RegisterWaitForSingleObject(_quit, (_, _) =>
        {
            // Runs once on a pool thread. BeginInvoke moves Quit to the UI thread, and a failure
            // such as a destroyed handle is ignored.
            try { _sync.BeginInvoke(new Action(Quit)); }
            catch { }
        }, null, Timeout.Infinite, true);

        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
        // Queued so the first check runs as soon as the message loop starts.
        _sync.BeginInvoke(new Action(async () => await TickAsync()));
        Program.Trace($"agent 시작 consent={keys.Mode} 버전 {AppInfo.Version}");
    }

    /// <summary>The saved theme: every theme but light shows dark windows.</summary>
    bool Dark => _settings.Load().Theme != "light";

    static string SavedLang()
        => Loc.Normalize(SettingsStore.Default().Load().Lang) ?? "ko";

    public static int Run()
    {
        var keys = AdAgent.Keys();
        if (!AdConsent.Has(keys.Consent)) return 0; // 동의가 없으면 할 일이 없다
        string root = SettingsStore.DefaultDir;
        // A second agent for the same root gets owner false and returns 0. The using keeps
        // ownership until Run returns.
        using var mutex = new Mutex(true, AgentNames.Mutex(root), out bool owner);
        if (!owner) return 0;
        // Only the owner writes the PID file, and finally removes it even if the message loop
        // throws.
        AgentNames.WritePid(root);
        try
        {
            ApplicationConfiguration.Initialize();
            // UI-thread exceptions are then only traced instead of ending the process. This
            // setting must come before any control is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) =>
                Program.Trace($"agent ThreadException {e.Exception}");
            Loc.SetGlobal(SavedLang());

            using var ctx = new AgentApp(keys, root);
            // Blocks until Quit calls ExitThread.
            Application.Run(ctx);
        }
        finally { AgentNames.DeletePid(root); }
        return 0;
    }

    // --- 수명 ---

    void OnSession(object? s, SessionSwitchEventArgs e)
    {
        // Other reasons, such as logon or logoff, leave _locked unchanged.
        switch (e.Reason)
        {
            case SessionSwitchReason.ConsoleDisconnect:
            case SessionSwitchReason.RemoteDisconnect:
            case SessionSwitchReason.SessionLock:
                _locked = true; break;
            case SessionSwitchReason.ConsoleConnect:
            case SessionSwitchReason.RemoteConnect:
            case SessionSwitchReason.SessionUnlock:
                _locked = false; break;
        }
    }

    async Task TickAsync()
    {
        if (_ticking || _form != null) return; // 겹치지 않게
        _ticking = true;
        try
        {
            // The token lets Quit cancel a running tick. Exceptions from the controller or ShowAd
            // are traced and swallowed, since the timer handler has no caller to report to.
            var pick = await _ctl.TickAsync(_cts.Token);
            // 진단 로그는 판단이 바뀔 때만 남긴다(폴링마다 남으면 진단을 덮는다).
            if (_ctl.LastDecision != _lastLogged)
            {
                _lastLogged = _ctl.LastDecision;
                Program.Trace($"agent 판단 {_ctl.LastDecision} · 알림상태 {Native.UserNotificationState()}");
            }
            if (pick != null) ShowAd(pick);
        }
        catch (Exception e) { Program.Trace($"agent tick 오류 {e.Message}"); }
        finally { _ticking = false; }
    }

    void ShowAd(AdPick pick)
    {
        try
        {
            AdForm f;
            // An app item's button label follows its status: "notInstalled" gives install,
            // "updateAvailable" gives update, and anything else gives open.
            if (pick.App is AppAdItem app)
            {
                string label = Loc.T(app.Status == "notInstalled" ? "ad.appInstall"
                    : app.Status == "updateAvailable" ? "ad.appUpdate" : "ad.appOpen");
                // A null or missing icon path passes null bytes instead of failing.
                f = new AdForm(app,
                    app.IconPath != null && File.Exists(app.IconPath) ? File.ReadAllBytes(app.IconPath) : null,
                    label, Dark, pick.ShowSeconds);
                // Each click records the stat id with the controller before opening anything.
                f.ImageClicked = () => { _ctl.Clicked(pick.StatId); AdAgent.OpenApp(app.Id); };
            }
            else
            {
                // A missing image file throws here, and the catch below leaves no window open.
                f = new AdForm(File.ReadAllBytes(pick.ImagePath), pick.Ad.Title, pick.ShowSeconds, Dark);
                f.ImageClicked = () =>
                {
                    _ctl.Clicked(pick.StatId);
                    string? link = _ctl.LinkFor(pick.Ad.Id);
                    if (link != null) AdAgent.OpenLink(link);
                };
            }
            f.SnoozeClicked = _ctl.Snooze;
            // Clearing _form here is what lets a later tick show the next ad.
            f.FormClosed += (_, _) => { _form = null; Program.Trace($"광고 창 닫힘 {pick.StatId}"); };
            _form = f;
            f.Show();
            Program.Trace($"광고 창 띄움 {pick.StatId} {f.Bounds}");
        }
        catch (Exception e)
        {
            _form = null;                         // 닫힘 이벤트가 오지 않아도 다음 광고가 뜰 수 있게
            Program.Trace($"광고 창 오류 {e.Message}");
        }
    }

    void OpenMain()
    {
        try
        {
            // Starts another instance of this same executable. A null ProcessPath or a failed
            // start does nothing.
            string? exe = Environment.ProcessPath;
            if (exe == null) return;
            var psi = new System.Diagnostics.ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // Only the Process object is disposed; the started process keeps running.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch { }
    }

    void ShowInfo()
    {
        // Uses the second ';'-separated field of the stored consent value. A missing value, or one
        // with no ';', gives null.
        string? at = (_keys.Consent.Get("AdConsent") ?? "").Split(';').ElementAtOrDefault(1);
        using var dlg = new AdInfoForm(AdConsent.Has(_keys.Consent), at, Dark);
        dlg.ShowDialog();
    }

    void Quit()
    {
        // The timer stops and cancellation fires first, so no tick can show an ad once shutdown
        // begins.
        _timer.Stop();
        _cts.Cancel();
        try { SystemEvents.SessionSwitch -= OnSession; } catch { }
        _form?.Close();
        _tray.Visible = false;
        _tray.Dispose();
        // Makes Application.Run return, after which Run deletes the PID file and releases the
        // mutex.
        ExitThread();
    }
}
