/*
 * The launcher's main window. It hosts ui/index.html in the WebView2 control and passes every
 * page message either to Frameless.TryHandle (the page's title bar) or to BridgeHost, posting the
 * replies and events back on the UI thread. It is the bridge's IShell. On Windows the system frame
 * is taken out of the client area (WM_NCCALCSIZE); elsewhere the window simply has no border.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using ZenreTix.Core;

namespace ZenreTix;

internal sealed class MainForm : Form, IShell
{
    private readonly string _uiDir;
    private readonly string? _open;
    private readonly LauncherService _svc;
    private readonly BridgeHost _bridge;
    private readonly WebView2 _web;

    /// <summary>The window title, which a second instance looks for.</summary>
    public static string WindowTitleBase() => AppInfo.Profile.ProductName;

    public MainForm(string uiDir, string? open)
    {
        _uiDir = uiDir;
        _open = open;
        _svc = new LauncherService(SettingsStore.Default());
        var theme = _svc.Settings.Theme;
        _bridge = new BridgeHost(_svc, new ProcessRunner(), this, null, new WshShortcutWriter(), new SystemProcessProbe(),
            new FeedbackClient())
        {
            AppRunner = new AppRunner(new ShellAppStarter()),
            BlockedLink = Program.LogBlockedLink,
            HasConsent = () => AdConsent.Has(AdAgent.Keys().Consent),
        };
        Text = WindowTitleBase();
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = OperatingSystem.IsWindows() ? FormBorderStyle.Sizable : FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1120, 720);
        MinimumSize = new Size(800, 560);
        BackColor = Frameless.BackColorOf(theme);
        _web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(_web);
        if (OperatingSystem.IsWindows())
            HandleCreated += (_, _) => { Frameless.ApplyDwm(this, theme); Frameless.RefreshFrame(this); };
        Load += async (_, _) => await InitWebAsync();
    }

    private async Task InitWebAsync()
    {
        try
        {
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null,
                Path.Combine(SettingsStore.DefaultDir, "webview"));
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            // The page opens nothing itself: external addresses go through openUrl/openLink.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.WebMessageReceived += OnMessage;
            core.NavigationCompleted += async (_, _) => await FocusAsync(_open);
            core.Navigate(new Uri(Path.Combine(_uiDir, "index.html")).AbsoluteUri);
        }
        catch (Exception ex)
        {
            VallevelMessage.Show(this, Loc.T("err.webview", ex.Message), Loc.T("app.name"), VallevelMessageKind.Error);
            Close();
        }
    }

    private async void OnMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            var json = e.WebMessageAsJson;
            if (Frameless.TryHandle(this, json, ShowAdInfo)) return;
            await _bridge.HandleMessageAsync(json, Post);
        }
        catch (Exception ex) { Program.Trace("page message " + ex.Message); }
    }

    /// <summary>Posts to the page on the UI thread; bridge replies and progress come from other threads.</summary>
    private void Post(string json)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action<string>(Post), json); return; }
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch { /* window closing */ }
    }

    /// <summary>Tells the page to show the app, when it is a known catalog app.</summary>
    private async Task FocusAsync(string? id)
    {
        if (id is null) return;
        var (state, _, _) = await _svc.LoadAsync(CancellationToken.None);
        var known = AppFocus.ForKnown(id, state.Apps.Select(a => a.Id));
        if (known is not null) Post(System.Text.Json.JsonSerializer.Serialize(new { @event = "focus", app = known }));
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_COPYDATA && Native.ReadOpenApp(m.LParam) is { } id)
        {
            _ = FocusAsync(id);
            m.Result = (IntPtr)1;
            return;
        }
        if (OperatingSystem.IsWindows() && Frameless.IsNcCalcSize(m))
        {
            var top = Frameless.TopBefore(m);
            base.WndProc(ref m);
            Frameless.RestoreTop(this, ref m, top);
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>The ad info window; without consent its agree button grants it and starts the agent.</summary>
    private void ShowAdInfo()
    {
        var keys = AdAgent.Keys();
        var gate = new ConsentGate(keys.Consent);
        bool consented = gate.Has;
        var dark = _svc.Settings.Theme != "light";
        var at = (keys.Consent.Get(AdConsent.Name) ?? "").Split(';').ElementAtOrDefault(1);
        DialogResult answer;
        using (var dlg = new AdInfoForm(consented, at, dark)) answer = dlg.ShowDialog(this);
        if (consented) return;
        if (gate.Ensure(() => answer == DialogResult.Yes, givenAt =>
            {
                ConsentCopy.TryWrite(SettingsStore.DefaultDir, givenAt, ConsentMethod.LauncherWindow, AppInfo.Version);
                StartAgent();
            }))
            return;
        VallevelMessage.Show(this, Loc.T("ad.consentDeclinedLauncher"), WindowTitleBase());
        Close();
    }

    /// <summary>Starts the tray ad agent (this exe with --agent).</summary>
    private static void StartAgent()
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return;
        Process.Start(new ProcessStartInfo(exe, "--agent") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) })?.Dispose();
    }

    // --- IShell ---

    public void OpenManual() => VallevelMessage.Show(this, Loc.T("about.note"),
        Loc.T("manual.title", WindowTitleBase(), AppInfo.Version));

    public void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Program.Trace("openUrl " + ex.Message); }
    }

    public void ShowAbout() => VallevelMessage.Show(this, AppInfo.AboutText, Loc.T("about.title", WindowTitleBase()));

    /// <summary>Runs the prepared install script of the new launcher and closes this one.</summary>
    public void SelfUpdate(string installScript)
    {
        if (InvokeRequired) { Invoke(new Action<string>(SelfUpdate), installScript); return; }
        Process.Start(new ProcessStartInfo("powershell.exe", ProcessRunner.PowerShellArgs(installScript))
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(installScript),
        })?.Dispose();
        Close();
    }
}
