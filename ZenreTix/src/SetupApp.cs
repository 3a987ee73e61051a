/*
 * Runs the whole setup flow and hosts its two windows. Run checks, in order, a per-root mutex, the
 * background agent, a running launcher and a downgrade, and returns a distinct exit code for each
 * refusal. It then installs either silently or through a window. Both windows receive the same
 * install delegate built on InstallAsync, call it on a worker thread once consent is settled, and
 * report back through ExitCode, which Run returns. The WebView2 window talks to its embedded page
 * by JSON messages; if it cannot start, Run logs why and opens the basic window instead.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZenreTix.Core;

namespace ZenreTix;

internal static class SetupApp
{
    /// <summary>
    /// Returns 0 on success, 1 on install failure, 2 when the installed launcher is running, 3 for
    /// a refused downgrade, 4 when another setup holds the mutex and 5 when ad consent is missing
    /// or declined.
    /// </summary>
    public static int Run(SetupPaths paths, string[] args)
    {
        bool silent = SetupPlan.Has(args, "--silent");
        bool noLaunch = SetupPlan.Has(args, "--no-launch");
        // No recorded ad consent yet: the consent step comes before installing.
        bool needConsent = !AdConsent.Has(
            AdKeys.Resolve(Environment.GetEnvironmentVariable, paths.Root, paths.Sandbox).Consent);
        // The saved language wins; when the settings have none, the detected default is used. This
        // is set before any text below is looked up.
        Loc.SetGlobal(
            new SettingsStore(Path.Combine(paths.Root, "settings.json")).Load().Lang ?? Loc.DetectDefault());
        string name = AppInfo.Profile.ProductName;
        // Sandbox roots get their own setup mutex, derived from the root path.
        string mutexName = AppInfo.Profile.SetupMutex
            + (paths.Sandbox ? "." + Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(paths.Root.ToLowerInvariant()))).Substring(0, 12) : "");
        // Lower-casing the root before hashing makes paths that differ only in case share one
        // mutex. The suffix is the first 12 hex digits, so 6 bytes of the hash. The using scope
        // keeps the mutex owned until Run returns.
        using var mutex = new Mutex(true, mutexName, out bool firstSetup);
        if (!firstSetup)
        {
            // A parallel setup would pull files out from under the one already running.
            if (!silent) Notice(Loc.T("setup.already", name));
            return 4;
        }
        // The running agent holds files under the install dir; stop it first.
        AgentNames.StopAgent(paths.Root, TimeSpan.FromSeconds(10));
        // This check comes after stopping the agent, so only the launcher itself can block here.
        if (SelfInstaller.IsInstalledLauncherRunning(paths))
        {
            if (!silent) Notice(Loc.T("setup.running", name));
            return 2;
        }
        string? installed = SelfInstaller.InstalledVersion(paths);
        // IsNewer is true when the installed version is newer than this setup's, for example
        // installed 2.1 against 2.0. An equal or older installed version proceeds as an update.
        if (installed is not null && Versions.IsNewer(installed, AppInfo.Version))
        {
            // Silent runs only downgrade with --allow-downgrade. Interactive runs ask, with No as
            // the default button so that pressing Enter does not downgrade.
            if (silent)
            {
                if (!SetupPlan.Has(args, "--allow-downgrade")) return 3;
            }
            else if (VallevelMessage.Show(null, Loc.T("setup.older", installed, AppInfo.Version), name,
                    VallevelMessageKind.Question, MessageBoxButtons.YesNo, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return 3;
            }
        }

        if (silent)
        {
            // Unattended first installs need --accept-ads; otherwise the refusal is logged and
            // nothing is installed.
            if (needConsent && !SetupPlan.Has(args, "--accept-ads"))
            {
                LogFailure(paths, new InstallException(Loc.T("setup.silentNoConsent")));
                return 5;
            }
            try
            {
                // At this point needConsent is true only when --accept-ads was given, so it serves as
                // the consent value. No message loop is running, so the task is waited on
                // synchronously, and GetResult rethrows the original exception rather than an
                // AggregateException.
                InstallAsync(paths, needConsent, noLaunch, "accept-ads").GetAwaiter().GetResult();
                // The install succeeded, so a failed launch still returns 0.
                if (!noLaunch)
                    try { SelfInstaller.Launch(paths); }
                    catch { }
                return 0;
            }
            catch (Exception ex)
            {
                LogFailure(paths, ex);
                return 1;
            }
        }

        // WebView2 setup window first; the basic window is the fallback.
        VallevelChrome.FixedTheme = "dark";
        VallevelChrome.EnsureInit();
        // Both settings come from environment variables and are read through SetupProtocol
        // together with the sandbox flag.
        if (!SetupProtocol.ForceLegacy(
                Environment.GetEnvironmentVariable("VALLEVEL_SETUP_FORCE_LEGACY"), paths.Sandbox))
        {
            string? testAuto = SetupProtocol.TestAuto(
                Environment.GetEnvironmentVariable("VALLEVEL_SETUP_TEST_AUTO"), paths.Sandbox);
            var web = new SetupWebForm(paths, installed, noLaunch, "dark",
                needConsent: needConsent, testAuto: testAuto,
                install: agreed => InstallAsync(paths, agreed, noLaunch, "setup-window"));
            Application.Run(web);
            // WebFailed is set only by FailWeb, which also closes the window, so a normal close
            // returns the web window's code.
            if (!web.WebFailed) return web.ExitCode;
            // The web window could not run: note it (only where the root already
            // exists) and continue with the basic window.
            LogFailure(paths,
                new InstallException("WebView2 setup window unavailable, using the basic window: "
                    + web.WebFailReason),
                onlyIfRootExists: true);
        }
        // The basic window gets the same install delegate and consent requirement; the true
        // argument is its dark flag.
        var form = new SetupForm(paths, installed, noLaunch, true, needConsent,
            agreed => InstallAsync(paths, agreed, noLaunch, "setup-window"));
        Application.Run(form);
        return form.ExitCode;
    }

    /// <summary>
    /// Builds the install that silent mode and both windows run. The executable path is evaluated
    /// before the task exists, so a missing ProcessPath throws from this call itself. The resource
    /// resolver opens embedded resources by name, and no cancellation is offered.
    /// </summary>
    private static Task InstallAsync(SetupPaths paths, bool adConsent, bool noLaunch, string adMethod)
    {
        var asm = typeof(SetupApp).Assembly;
        return new SelfInstaller(new ProcessRunner(), paths).InstallAsync(AppInfo.Version,
            Environment.ProcessPath ?? throw new InstallException(Loc.T("setup.failed", "ProcessPath")),
            name => asm.GetManifestResourceStream(name), CancellationToken.None,
            adConsent, noLaunch, adMethod);
    }

    /// <summary>
    /// The message has no owner window, since it is used before any setup window exists.
    /// </summary>
    private static void Notice(string text) =>
        VallevelMessage.Show(null, text, AppInfo.Profile.ProductName);

    /// <summary>Detail and log hint combined into one text for the basic window's dialog.</summary>
    public static string FailureMessage(SetupPaths paths, Exception e)
    {
        var (msg, hint) = FailureParts(paths, e);
        return msg + "\n\n" + hint;
    }

    /// <summary>Split failure text: the web window renders hint in the lower panel.</summary>
    public static (string Msg, string Hint) FailureParts(SetupPaths paths, Exception e) => (
        e is InstallException ? e.Message : Loc.T("setup.failed", e.Message),
        Loc.T("setup.logHint", paths.LogFile));

    /// <summary>
    /// Appends a timestamp, this setup's version and the full exception text to setup-error.log
    /// under the root, creating the root first. With onlyIfRootExists set, a missing root means
    /// nothing is written, so a failed web window alone leaves no folder behind.
    /// </summary>
    public static void LogFailure(SetupPaths paths, Exception e, bool onlyIfRootExists = false)
    {
        try
        {
            if (onlyIfRootExists && !Directory.Exists(paths.Root)) return;
            Directory.CreateDirectory(paths.Root);
            File.AppendAllText(Path.Combine(paths.Root, "setup-error.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{AppInfo.Version}\n{e}\n\n");
        }
        catch
        {
            // Logging must never become the thing that fails.
        }
    }
}

/// <summary>
/// Basic setup window: logo, title, version, status and progress bar, with an
/// optional consent step shown before anything installs.
/// </summary>
internal sealed class SetupForm : VallevelForm
{
    private readonly SetupPaths _paths;
    private readonly Func<bool, Task> _install;
    private readonly bool _noLaunch;
    private readonly bool _needConsent;
    private readonly VallevelLabel _status;
    private readonly VallevelProgress _bar;
    private readonly ConsentView? _consent;

    // While the install runs the window must not close.
    private bool _busy;

    /// <summary>
    /// _started and _declined each become true at most once and keep consent, install and decline
    /// from overlapping.
    /// </summary>
    private bool _started;
    private bool _declined;

    /// <summary>
    /// Starts at 1, so any unexpected close reports failure; 0 is set only after the install
    /// completes, and 5 on decline.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    public SetupForm(SetupPaths paths, string? installed, bool noLaunch, bool dark, bool needConsent,
        Func<bool, Task> install)
        : base(Loc.T("setup.title", AppInfo.Profile.ProductName), topBar: true, theme: "dark")
    {
        _paths = paths;
        _install = install;
        _noLaunch = noLaunch;
        _needConsent = needConsent;
        // With no consent step the install begins on Shown, so the window refuses closing from the
        // start. With consent pending the flag stays false, so a user close falls through to the
        // decline handler.
        _busy = !needConsent;   // closing while consent pending must hit OnFormClosing guards
        string name = AppInfo.Profile.ProductName;
        // Real .ico icon for the title bar and Alt-Tab.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* embed may lack an icon */ }
        using var bigIcon = VallevelChrome.BigIcon();
        ShowInTaskbar = true;             // big icon on taskbar + Alt-Tab
        StartPosition = FormStartPosition.CenterScreen;
        // Layout values are logical units scaled by P; with headTop 44 the plain window is 480 by
        // 234.
        const int headTop = 44;   // below the TopBar strip
        var logo = new VallevelLogo(bigIcon?.ToBitmap() ?? Icon?.ToBitmap()) { Left = P(18f), Top = P(headTop + 16), Width = P(76f), Height = P(76f), Name = "setupLogo" };
        var title = Lbl(Loc.T("setup.title", name), 20f, VallevelText.Text, 104, headTop + 24, 352, 30, true, "setupTitle");
        var version = Lbl($"v{AppInfo.Version} · VALLEVEL CORP.", 13f, VallevelText.Muted, 104, headTop + 58, 352, 22, false, "setupVersion");
        // An installed version equal to this one reads as an install, not an update.
        string start = installed is not null && installed != AppInfo.Version
            ? Loc.T("setup.updating", name, installed, AppInfo.Version)
            : Loc.T("setup.installing", name, AppInfo.Version);
        _status = Lbl(start, 14.5f, VallevelText.Text, 24, headTop + 112, 432, 26, false, "setupStatus");
        _bar = new VallevelProgress(S) { Style = ProgressBarStyle.Marquee, Left = P(24f), Top = P(headTop + 148), Width = P(432f), Height = P(14f), Name = "setupBar" };
        Controls.AddRange(new Control[] { logo, title, version, _status, _bar });
        ClientSize = new Size(P(480f), P(headTop + 190));

        if (needConsent)
        {
            // Consent shown BEFORE anything installs; status and bar return after agreeing.
            _status.Visible = false; _bar.Visible = false;
            // The consent view sets its own height, replacing the 234-unit layout until the user
            // agrees.
            _consent = new ConsentView(this, headTop + 100, 432, 24);
            ClientSize = new Size(P(480f), _consent.ClientHeight);
            _consent.Agree.Click += async (_, _) => await AgreeAsync();
            _consent.Decline.Click += (_, _) => Decline();
            Controls.AddRange(_consent.All);
        }

        // While the install works the window refuses to close.
        FormClosing += (_, e) =>
        {
            // A Close() from code also arrives as UserClosing, so every path that closes on
            // purpose clears _busy first.
            if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
        };
        // Closing a consent window WITHOUT agreeing = decline.
        FormClosing += (_, e) =>
        {
            // Handlers run in subscription order. When Decline caused the close, this one already
            // sees _declined set, so the decline notice shows only once.
            if (_needConsent && !_started && !_declined && e.CloseReason == CloseReason.UserClosing)
            {
                _declined = true;
                ExitCode = 5;
                _busy = false;
                Notice(Loc.T("ad.consentDeclined"));
            }
        };
        Shown += OnShownAsync;
    }

    private void Notice(string text) =>
        VallevelMessage.Show(this, text, AppInfo.Profile.ProductName);

    /// <summary>User declined consent: nothing installed.</summary>
    private void Decline()
    {
        // Ignored after a decline or once the install has started, so a late click cannot override
        // either.
        if (_declined || _started) return;
        _declined = true;
        _busy = false;
        ExitCode = 5;
        Notice(Loc.T("ad.consentDeclined"));
        Close();
    }

    private async Task AgreeAsync()
    {
        // With the checkbox unticked the click does nothing. Once it passes, both buttons are
        // disabled so a second click cannot start a second install.
        if (_consent is null || !_consent.Check.Checked) return;
        _consent.Agree.Enabled = false; _consent.Decline.Enabled = false;
        foreach (var c in _consent.All) c.Visible = false;
        // 234 is the plain layout height, headTop 44 plus 190.
        ClientSize = new Size(P(480f), P(234f));
        _status.Visible = true; _bar.Visible = true;
        await RunAsync(true);
    }

    /// <summary>
    /// This handler installs only when no consent step is needed; otherwise AgreeAsync starts the
    /// install.
    /// </summary>
    private async void OnShownAsync(object? sender, EventArgs e)
    {
        if (!_needConsent) await RunAsync(false);
    }

    private async Task RunAsync(bool adConsent)
    {
        _started = true;
        _busy = true;
        try
        {
            // The install runs on a worker thread while the marquee keeps moving. The await
            // returns to the UI thread, so the label and bar can be updated below.
            await Task.Run(() => _install(adConsent));
            // Land on a visibly complete bar before closing — without this the
            // window vanishes mid-sweep and can read as "stuck".
            _status.Text = Loc.T(_noLaunch ? "setup.doneNoLaunch" : "setup.done");
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = 100;
            // Refresh paints the finished state at once, before the 1400 ms pause.
            _status.Refresh(); _bar.Refresh();
            ExitCode = 0;
            await Task.Delay(SetupWebForm.DoneLingerMs);
            // Cleared before launching and before the shared Close below, because a set busy flag
            // would cancel that Close.
            _busy = false;
            // A failed launch is ignored, as in the web window, so ExitCode stays 0.
            if (!_noLaunch)
                try { SelfInstaller.Launch(_paths); }
                catch { }
        }
        catch (Exception ex)
        {
            _busy = false;
            ExitCode = 1;
            SetupApp.LogFailure(_paths, ex);
            // One notice carrying the log path.
            VallevelMessage.Show(this, SetupApp.FailureMessage(_paths, ex), AppInfo.Profile.ProductName,
                VallevelMessageKind.Error);
        }
        // Both outcomes end here; after a failure the window closes once the error message
        // returns.
        _busy = false;
        Close();
    }
}

/// <summary>
/// WebView2-hosted setup window: the local setup page drives consent,
/// progress and the done/error screens over web messages.
/// </summary>
internal sealed partial class SetupWebForm : Form
{
    /// <summary>
    /// Client size of the page host. DoneLingerMs matches the basic window's 1400 ms pause.
    /// </summary>
    public const int ClientW = 960, ClientH = 600;
    public const int DoneLingerMs = 1400;
    public const int AutoStartMs = 20000;     // auto-start fallback when the web never sends "start"
    public const int ShowFallbackMs = 8000;

    private readonly SetupPaths _paths;
    private readonly string? _installed;
    private readonly bool _noLaunch;
    private readonly bool _needConsent;
    private readonly string _theme, _testAuto;
    private readonly Func<bool, Task> _install;
    private readonly Microsoft.Web.WebView2.WinForms.WebView2 _web;
    /// <summary>
    /// User data folder for this WebView2 environment; Cleanup deletes it.
    /// </summary>
    private readonly string _dataDir;
    /// <summary>
    /// These are the same close and consent flags as the basic window, plus _shown, which lets
    /// ShowNow reveal the window only once.
    /// </summary>
    private bool _busy, _started, _declined, _shown;
    private readonly System.Windows.Forms.Timer _showTimer;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")] private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS m);
    private struct MARGINS { public int L, R, T, B; }
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    /// <summary>
    /// RunAsync sets 0 or 1, and the decline paths set 5.
    /// </summary>
    public int ExitCode { get; private set; }
    /// <summary>
    /// When WebFailed is true, Run ignores ExitCode and opens the basic window, and WebFailReason
    /// goes into the log.
    /// </summary>
    public bool WebFailed { get; private set; }
    public string? WebFailReason { get; private set; }

    protected override CreateParams CreateParams
    {
        get { CreateParams p = base.CreateParams; p.Style |= 0x000A0000; return p; }   // WS_SYSMENU | WS_MINIMIZEBOX
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int corner = 2;
            DwmSetWindowAttribute(Handle, 33, ref corner, 4);   // DWMWA_WINDOW_CORNER_PREFERENCE: round
            // Thin (1 px per edge) extended margin so DWM applies its soft
            // native shadow.
            var m = new MARGINS { L = 1, R = 1, T = 1, B = 1 };
            DwmExtendFrameIntoClientArea(Handle, ref m);
        }
        catch { /* older Windows: default corners and frame */ }
    }

    /// <summary>
    /// Order matters: settings and the message handler are attached before NavigateToString, so the
    /// page's first ready message is not missed. The reveal timer starts just before navigation.
    /// Any exception here, including a missing resource, becomes a fallback to the basic window.
    /// </summary>
    private async Task InitWebAsync()
    {
        try
        {
            using var res = typeof(SetupWebForm).Assembly.GetManifestResourceStream("setup.html")
                ?? throw new InvalidOperationException("setup.html resource missing");
            using var rd = new StreamReader(res, System.Text.Encoding.UTF8);
            string html = await rd.ReadToEndAsync();
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, _dataDir);
            await _web.EnsureCoreWebView2Async(env);
            Configure(_web.CoreWebView2);
            _web.CoreWebView2.WebMessageReceived += OnMessage;
            // A browser process failure forces the fallback only while nothing has started or been
            // declined.
            _web.CoreWebView2.ProcessFailed += (_, _) => { if (!_started && !_declined) FailWeb("ProcessFailed"); };
            _showTimer.Start();   // reveal fallback if the page never reports ready
            _web.CoreWebView2.NavigateToString(html);
        }
        catch (Exception ex)
        {
            FailWeb(ex.Message);   // e.g. WebView2 runtime missing
        }
    }

    /// <summary>
    /// Runs at most once, and only when ShouldFallBack allows it for the current started, failed
    /// and declined flags.
    /// </summary>
    private void FailWeb(string reason)
    {
        if (!SetupProtocol.ShouldFallBack(_started, WebFailed, _declined)) return;
        WebFailed = true; WebFailReason = reason;
        _busy = false;            // don't let FormClosing cancel the fallback close
        _declined = true;         // keep OnFormClosing from treating the close as a decline
        // Close is queued through BeginInvoke so it runs after the current handler. If queuing
        // throws, Close is tried directly and any further error is ignored.
        try { BeginInvoke(new Action(Close)); }
        catch
        {
            try { Close(); } catch { }
        }
    }

    /// <summary>
    /// Locks the page down: no context menus, dev tools, zoom, browser keys, host objects, password
    /// saving or autofill.
    /// </summary>
    private static void Configure(Microsoft.Web.WebView2.Core.CoreWebView2 core)
    {
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.NavigationStarting += (_, e) =>
        {
            // Only about: and data: navigations proceed, so links in the page cannot load other
            // content.
            if (!e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                && !e.Uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
        };
        core.NewWindowRequested += (_, e) => e.Handled = true;   // no popups from a local setup page
    }

    /// <summary>
    /// Stops the fallback timer on every call; only the first call makes the window opaque.
    /// </summary>
    private void ShowNow()
    {
        _showTimer.Stop();
        if (_shown) return;
        _shown = true;
        Opacity = 1;
    }

    /// <summary>
    /// Exceptions would escape this async void handler, so everything is caught and logged; before
    /// the install starts, logging happens only if the root already exists. Unparsable messages and
    /// unknown commands are ignored.
    /// </summary>
    private async void OnMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string json;
            try { json = e.WebMessageAsJson; } catch { return; }
            var msg = SetupProtocol.Parse(json);
            if (msg is null) return;
            var (cmd, text) = msg.Value;
            switch (cmd)
            {
                case "ready":   // init BEFORE reveal
                    Post(SetupProtocol.BuildInit(_paths, AppInfo.Profile, AppInfo.Version, _installed, Loc.Lang, _theme, _needConsent, _noLaunch, _testAuto));
                    ShowNow();
                    // Without a consent step the page is expected to send start; AutoStartAsync
                    // begins the install anyway after 20000 ms.
                    if (!_needConsent) _ = AutoStartAsync();
                    break;
                case "start":
                    // The _started guard stops start and the auto-start timer from both
                    // installing.
                    if (!_needConsent && !_started) await RunAsync(false);
                    break;
                case "agree":
                    if (_needConsent && !_started && !_declined) await RunAsync(true);
                    break;
                case "decline":
                    Decline();
                    break;
                case "close":
                    // Closing during consent counts as a decline; otherwise the request is ignored
                    // while the install runs.
                    if (_needConsent && !_started) Decline();
                    else if (!_busy) Close();
                    break;
                case "minimize":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "drag":
                    ReleaseCapture();
                    SendMessage(Handle, Frameless.WM_NCLBUTTONDOWN, (IntPtr)2, IntPtr.Zero);   // HTCAPTION
                    break;
                case "lang":
                    Loc.SetGlobal(text);
                    Text = Loc.T("setup.title", AppInfo.Profile.ProductName);
                    break;
                case "launch":   // success screen "Launch now"
                    // Acts only after a finished, successful install, and closes the window
                    // whether or not the launch throws.
                    if (!_busy && _started && ExitCode == 0)
                    {
                        try { SelfInstaller.Launch(_paths); } catch { }
                        Close();
                    }
                    break;
            }
        }
        catch (Exception ex) { SetupApp.LogFailure(_paths, ex, onlyIfRootExists: !_started); }
    }

    /// <summary>
    /// IsDisposed covers a window that was closed during the 20-second wait.
    /// </summary>
    private async Task AutoStartAsync()
    {
        await Task.Delay(AutoStartMs);
        if (!_started && !_needConsent && !IsDisposed) await RunAsync(false);
    }

    private void Post(string json)
    {
        // CoreWebView2 is null before init completes, and the message is then dropped.
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch { /* window closing */ }
    }

    /// <summary>
    /// Unlike the basic window, no notice is shown here.
    /// </summary>
    private void Decline()
    {
        if (_declined || _started) return;
        _declined = true;
        ExitCode = 5;
        _busy = false;
        Close();
    }

    /// <summary>
    /// Cancels a user close while busy. Otherwise, a close during pending consent becomes a decline
    /// with code 5, except when the close came from FailWeb.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_busy && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; return; }
        if (_needConsent && !_started && !_declined && !WebFailed) { _declined = true; ExitCode = 5; }
    }

    /// <summary>
    /// On success the page gets the done message, the window lingers DoneLingerMs, launches unless
    /// disabled and closes; launch errors are swallowed. On failure the window stays open on the
    /// page's error screen, with message and log hint sent separately. _busy is cleared so the user
    /// can close it.
    /// </summary>
    private async Task RunAsync(bool adConsent)
    {
        _started = true;
        _busy = true;
        try
        {
            await Task.Run(() => _install(adConsent));
            ExitCode = 0;
            Post(SetupProtocol.BuildDone());
            await Task.Delay(DoneLingerMs);   // let the done screen show before closing
            _busy = false;
            if (!_noLaunch)
                try { SelfInstaller.Launch(_paths); }
                catch { }
            Close();
        }
        catch (Exception ex)
        {
            _busy = false;
            ExitCode = 1;
            SetupApp.LogFailure(_paths, ex);
            var (msg, hint) = SetupApp.FailureParts(_paths, ex);
            Post(SetupProtocol.BuildError(msg, hint));
        }
    }

    /// <summary>
    /// Releases the timer and the browser control, then retries deleting the data folder up to 15
    /// times, 200 ms apart, so about 3 seconds at most.
    /// </summary>
    private void Cleanup()
    {
        _showTimer.Dispose();
        try { _web.Dispose(); } catch { }
        for (int i = 0; i < 15; i++)
        {
            try { if (Directory.Exists(_dataDir)) Directory.Delete(_dataDir, true); break; }
            catch { Thread.Sleep(200); }   // msedgewebview2 may still hold files
        }
    }
}
