using ZenreTix.Core;

namespace ZenreTix;

/// <summary>
/// First-run progress screen. Minimal background in the chosen theme, with the application icon,
/// a status line and a progress bar; optionally preceded by an advertising consent prompt.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly SetupPaths _paths;
    private readonly Func<bool, Task> _install;
    private readonly bool _noLaunch;
    private readonly bool _needConsent;
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly Label _consentBody;
    private readonly Button _agree;
    private readonly Button _decline;
    private bool _busy;
    private bool _started;

    /// <summary>
    /// 0 when the install succeeded; 5 when the user declined the consent prompt; 1 otherwise.
    /// </summary>
    public int ExitCode { get; private set; } = 1;

    /// <summary>
    /// Returns null when the resource is missing or cannot be loaded, and the form then falls back
    /// to the window icon.
    /// </summary>
    private static Icon? BigIcon()
    {
        try
        {
            using var s = typeof(SetupForm).Assembly.GetManifestResourceStream("zenretix.ico");
            return s is null ? null : new Icon(s, new Size(64, 64));
        }
        catch
        {
            return null;
        }
    }

    public SetupForm(SetupPaths paths, string? installed, bool noLaunch, bool dark, bool needConsent,
        Func<bool, Task> install)
    {
        _paths = paths;
        _install = install;
        _noLaunch = noLaunch;
        _needConsent = needConsent;
        // Without a consent prompt the install starts on Shown, so the form is busy from the
        // outset and the user cannot close it before the run begins.
        _busy = !needConsent;

        // Concrete colours on the form — no AppColors dependency, so the setup screen is correct even
        // if it ever outlives the rest of the UI.
        var back = dark ? Color.FromArgb(14, 17, 24) : Color.FromArgb(245, 246, 248);
        var ink = dark ? Color.FromArgb(226, 232, 244) : Color.FromArgb(28, 34, 46);
        var muted = dark ? Color.FromArgb(140, 152, 176) : Color.FromArgb(96, 106, 126);
        var app = Loc.T("app.name");

        Text = Loc.T("setup.title", app);
        // The window and taskbar icon come from the executable's own icon.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        // Disposed when the constructor returns; the PictureBox keeps its own bitmap made by
        // ToBitmap.
        using var bigIcon = BigIcon();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(440, 176);
        BackColor = back;
        ForeColor = ink;

        var icon = new PictureBox
        {
            Image = (bigIcon ?? Icon)?.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
            Left = 24, Top = 24, Width = 56, Height = 56,
        };
        var title = new Label
        {
            Text = Loc.T("setup.title", app), Font = new Font("Malgun Gothic", 15, FontStyle.Bold),
            Left = 96, Top = 22, AutoSize = true, ForeColor = ink, Name = "setupTitle",
        };
        var version = new Label
        {
            Text = "v" + AppInfo.Version + " · VALLEVEL CORP.",
            Font = new Font("Malgun Gothic", 9.5f),
            Left = 98, Top = 58, AutoSize = true, ForeColor = muted, Name = "setupVersion",
        };

        // Shows the update wording only when an installed version is known and differs from this
        // one; a reinstall of the same version reads as a plain install.
        var doing = installed is not null && installed != AppInfo.Version
            ? Loc.T("setup.updating", app, installed, AppInfo.Version)
            : Loc.T("setup.installing", app, AppInfo.Version);
        _status = new Label
        {
            Text = doing,
            Font = new Font("Malgun Gothic", 10), Left = 24, Top = 98, Width = 392, Height = 22, ForeColor = ink,
            Name = "setupStatus",
        };
        _bar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 28,
            Left = 24, Top = 132, Width = 392, Height = 14, Name = "setupBar" };
        Controls.AddRange([icon, title, version, _status, _bar]);

        // When consent is needed, the prompt replaces the progress display until the user answers.
        if (needConsent)
        {
            var body = new Font("Malgun Gothic", 10);
            var (text, height) = UiText.Block($"{Loc.T("ad.consentTitle")}\n\n{Loc.T("ad.consentBody")}",
                body, 392, int.MaxValue);
            _status.Visible = false;
            _bar.Visible = false;
            _consentBody = new Label
            {
                Text = text, Font = body, Left = 24, Top = 96, Width = 392, Height = height,
                ForeColor = ink, Name = "adConsentBody", AutoSize = false,
            };
            // The buttons sit 16 px below the consent text, and the window grows to fit: for a 120
            // px block, buttons at 232 and ClientSize height 232 + 34 + 22 = 288.
            var buttonsTop = 96 + height + 16;
            _agree = new Button { Text = Loc.T("ad.consentAgree"), Left = 24, Top = buttonsTop,
                Width = 200, Height = 34, Name = "adConsentAgree", FlatStyle = FlatStyle.System };
            _decline = new Button { Text = Loc.T("ad.consentDecline"), Left = 236, Top = buttonsTop,
                Width = 180, Height = 34, Name = "adConsentDecline", FlatStyle = FlatStyle.System };
            ClientSize = new Size(440, buttonsTop + 34 + 22);
            _agree.Click += async (_, _) => await AgreeAsync();
            _decline.Click += (_, _) =>
            {
                _busy = false;
                ExitCode = 5;
                Close();
            };
            Controls.AddRange([_consentBody, _agree, _decline]);
        }

        HandleCreated += (_, _) => Native.SetDarkTitleBar(Handle, dark);

        // While an install runs, or while the consent prompt is waiting (_busy starts true when no
        // consent is needed), a user close is cancelled; closes by the system or by code still go
        // through.
        FormClosing += (_, e) => { if (_busy && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };

        // Closing the window is a decline, so it must end the run like the Decline button.
        // _busy is cleared only after _install has already finished.
        FormClosing += (_, e) =>
        {
            // Only a user close before Agree counts as a decline; once RunAsync has set _started,
            // the first handler governs closing instead.
            if (_needConsent && !_started && e.CloseReason == CloseReason.UserClosing)
            {
                ExitCode = 5;
                _busy = false;
            }
        };
        Shown += async (_, _) => { if (!_needConsent) await RunAsync(false); };
    }

    private async Task AgreeAsync()
    {
        _agree.Enabled = _decline.Enabled = false;
        // Disabling the buttons before hiding them stops a second click from starting a second
        // install.
        _consentBody.Visible = _agree.Visible = _decline.Visible = false;
        // Restores the height of the progress layout, which the consent prompt had enlarged.
        ClientSize = new Size(440, 176);
        _status.Visible = true;
        _bar.Visible = true;
        await RunAsync(true);
    }

    private async Task RunAsync(bool adConsent)
    {
        _started = true;
        _busy = true;
        try
        {
            // The install runs off the UI thread so the marquee keeps animating; the await resumes
            // on the UI thread, so the controls below can be updated directly.
            await Task.Run(() => _install(adConsent));
            _status.Text = Loc.T("setup.done");
            // Fill the bar before closing so the finished state is visible.
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = 100;
            // Forces a repaint now, because the delay below would otherwise pass before the filled
            // bar and the done text are drawn.
            _status.Refresh();
            _bar.Refresh();
            ExitCode = 0;                       // the install succeeded even if the launch below does not
            await Task.Delay(1400);
            // Cleared before the launch so the Close at the end is not cancelled if the launch
            // throws.
            _busy = false;
            // A failed launch is ignored, so ExitCode stays 0 for the finished install.
            if (!_noLaunch)
                try { SelfInstaller.Launch(_paths); }
                catch { }
        }
        catch (Exception ex)
        {
            // Cleared before the message box so the user can close the window while the error is
            // shown.
            _busy = false;
            ExitCode = 1;
            SetupApp.LogFailure(_paths, ex);
            MessageBox.Show(this, SetupApp.FailureMessage(_paths, ex), Loc.T("app.name"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Both paths end here, so the form always closes by itself once the run finishes.
        _busy = false;
        Close();
    }
}
