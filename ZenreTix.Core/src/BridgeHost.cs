/*
 * Dispatches JSON commands from the web page to launcher services and posts one JSON reply per
 * request. HandleMessageAsync parses the request and runs HandleAsync with an emit callback for
 * progress and notice events. It then posts {id, ok, data}, or {id, ok:false, error, code} on any
 * exception. _doc and _channel are filled only by ReloadAsync, so app and link lookups fail until
 * a getState, refresh or other reloading command has run. Install, update, uninstall and launcher
 * update pass through Begin/End, which allow one such operation at a time across everything.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreTix.Core;

/// <summary>
/// Handles commands coming from the web page. Replies are posted back as JSON.
///
/// Protocol: request {id, cmd, args}; response {id, ok, data?, error?, code?}; progress events are {event:"progress", app, phase, percent, message}.
/// </summary>
public sealed class BridgeHost
{
    /// <summary>
    /// Result types such as LauncherState get camelCase names, and Never keeps null members like
    /// data or code in the JSON as explicit nulls instead of dropping them.
    /// </summary>
    private static readonly JsonSerializerOptions Out = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    private readonly LauncherService _svc;
    private readonly IScriptRunner _runner;
    private readonly IShell _shell;
    private readonly string? _tempRoot;
    private readonly IProcessProbe _probe;
    private readonly IFeedbackSender? _feedback;

    // Optional shortcut maker (null when no shortcut writer is given).
    private readonly ShortcutMaker? _shortcuts;

    /// <summary>
    /// Both stay null until the first ReloadAsync, and each reload replaces both together.
    /// </summary>
    private CatalogDoc? _doc;
    private IChannel? _channel;

    // Notified of an external URL that was blocked.
    public Action<string>? BlockedLink { get; set; }

    // A check of whether the user has agreed to the terms. null => treated as agreed (tests etc.).
    public Func<bool>? HasConsent { get; set; }

    // IDs of the apps / the launcher currently being operated.
    private readonly HashSet<string> _busy = new();
    /// <summary>
    /// Guards _busy so that Begin's check-then-add is one atomic step.
    /// </summary>
    private readonly object _lock = new();

    // Run an app (resolves the launch args and starts it). Supplied by the app.
    public AppRunner? AppRunner { get; set; }

    // Throws consent-needed if there's no agreement to the terms.
    private void RequireConsent()
    {
        var consent = HasConsent;
        // A null delegate counts as agreed, so only an explicit false blocks the command.
        if (consent is not null && !consent())
            throw new InstallException(Loc.T("ad.consentRequired"));
    }

    public BridgeHost(LauncherService svc, IScriptRunner runner, IShell shell,
                      string? tempRoot = null, IShortcutWriter? shortcuts = null, IProcessProbe? probe = null,
                      IFeedbackSender? feedback = null)
    {
        // Falls back to the system probe when none is injected.
        _probe = probe ?? new SystemProcessProbe();
        _feedback = feedback;
        _svc = svc;
        _runner = runner;
        _shell = shell;
        _tempRoot = tempRoot;
        // Shortcut support exists only when a writer is passed; its icons are kept under LocalDir
        // in a shortcut-icons folder.
        if (shortcuts is not null)
            _shortcuts = new ShortcutMaker(shortcuts, Path.Combine(svc.LocalDir, "shortcut-icons"));
    }

    public async Task HandleMessageAsync(string json, Action<string> post, CancellationToken ct = default)
    {
        // Declared before the try so the error reply can echo the request id; if parsing fails
        // before the id is read, the reply carries 0.
        int id = 0;
        // Every Loc.T in this message, including error texts, uses the saved language until this
        // scope is disposed.
        using var msgLang = Loc.Use(_svc.Settings.Lang);
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing id becomes 0; a non-numeric id throws and produces an error reply with id
            // 0.
            id = root.TryGetProperty("id", out var idEl) ? idEl.GetInt32() : 0;
            // "cmd" is required, and a missing property throws and is reported through
            // bridge.failed.
            var cmd = root.GetProperty("cmd").GetString() ?? "";
            // Clone detaches args from the JsonDocument; a missing args leaves a default
            // (Undefined) element, which Str reads as "".
            var args = root.TryGetProperty("args", out var a) ? a.Clone() : default;

            void Emit(object e) => post(JsonSerializer.Serialize(e, Out));

            var result = await HandleAsync(cmd, args, Emit, ct).ConfigureAwait(false);
            post(JsonSerializer.Serialize(new { id, ok = true, data = result }, Out));
        }
        catch (Exception ex)
        {
            // These three exception types already carry user-facing text and pass through
            // unchanged, while anything else is wrapped in bridge.failed with its raw message.
            var msg = ex is InstallException or ChannelException or CatalogException
                ? ex.Message
                : Loc.T("bridge.failed", ex.Message);
            // Lets the UI tell a running app apart from other failures.
            var code = ex is AppRunningException ? "appRunning" : null;
            post(JsonSerializer.Serialize(new { id, ok = false, error = msg, code }, Out));
        }
    }

    /// <summary>
    /// Returns "" when args is not an object, lacks the property, or holds JSON null; a non-string
    /// value such as a number makes GetString throw.
    /// </summary>
    private static string Str(JsonElement a, string name) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    /// <summary>
    /// Exact, case-sensitive id match; it also throws noApp when no catalog has been loaded yet.
    /// </summary>
    private AppEntry FindApp(string id) =>
        _doc?.Apps.FirstOrDefault(x => x.Id == id) ?? throw new InstallException(Loc.T("bridge.noApp", id));

    // Re-read the local Catalog each time and update _doc/_channel.
    private async Task<LauncherState> ReloadAsync(CancellationToken ct)
    {
        // The returned state becomes the reply data, and the catalog and channel are swapped in
        // for later commands.
        var (state, doc, ch) = await _svc.LoadAsync(ct).ConfigureAwait(false);
        _doc = doc;
        _channel = ch;
        return state;
    }

    // --- Apps: install / remove ---

    public async Task<object?> HandleAsync(string cmd, JsonElement args, Action<object> emit, CancellationToken ct)
    {
        switch (cmd)
        {
            case "getState":
            case "refresh":
                return await ReloadAsync(ct).ConfigureAwait(false);

            case "install":
            case "update":
            {
                RequireConsent();
                var id = Str(args, "id");
                var app = FindApp(id);
                if (app.Package is null || _channel is null)
                    throw new InstallException(Loc.T("bridge.noChannel"));
                // A null Processes list counts as empty; the check runs before Begin, so a running
                // app never takes the busy slot and gets the "appRunning" code.
                if ((app.Processes ?? new List<string>()).Any(_probe.IsRunning))
                    throw new AppRunningException(Loc.T("install.appRunning", app.Name));
                Begin(id);
                bool? hadDesktopShortcut = null;
                try
                {
                    // Captured before installing and handed to EnsureAsync afterwards; it stays
                    // null when there is no shortcut maker.
                    hadDesktopShortcut = _shortcuts?.DesktopShortcutExists(app);
                    // Percent is rounded to a whole number with Math.Round's default to-even rule,
                    // e.g. 42.6 gives 43 and 42.5 gives 42.
                    var progress = new SyncProgress<InstallProgress>(p => emit(new
                    {
                        @event = "progress",
                        app = id,
                        phase = p.Phase,
                        percent = Math.Round(p.Percent),
                        message = p.Message,
                    }));
                    await new PackageInstaller(_channel, _runner, _tempRoot)
                        .InstallAsync(app.Id, app.Version, app.Package, app.Install, progress, ct)
                        .ConfigureAwait(false);
                }
                finally
                {
                    // In finally so a failed or cancelled install still frees the busy slot.
                    End(id);
                }
                // Runs after the install has succeeded, and its outcome goes out as a notice
                // event: Failed or NoTarget shows as "warn" but does not fail the command.
                if (_shortcuts is not null && ShortcutMaker.CanMake(app))
                {
                    var o = await _shortcuts.EnsureAsync(app, _channel, ct, hadDesktopShortcut).ConfigureAwait(false);
                    emit(new
                    {
                        @event = "notice",
                        app = id,
                        kind = o.Result == ShortcutResult.Failed || o.Result == ShortcutResult.NoTarget ? "warn" : "ok",
                        result = o.Result.ToString(),
                        message = o.Message,
                    });
                }
                // Reload so the reply reflects the newly installed version.
                return await ReloadAsync(ct).ConfigureAwait(false);
            }

            case "run":
            {
                // Running needs neither consent nor the busy slot.
                var app = FindApp(Str(args, "id"));
                var runner = AppRunner ?? throw new InstallException(Loc.T("run.unavailable"));
                // A blank display name falls back to the app id.
                var appName = string.IsNullOrWhiteSpace(app.Name) ? app.Id : app.Name;
                return new
                {
                    message = runner.Run(app, Detector.InstalledVersion(app.Detect), appName),
                };
            }

            case "defaultApps":
            {
                // Open right to the default-app settings so the user can change them (work is in the app's logic).
                var app = FindApp(Str(args, "id"));
                var runner = AppRunner ?? throw new InstallException(Loc.T("run.unavailable"));
                var appName = string.IsNullOrWhiteSpace(app.Name) ? app.Id : app.Name;
                return new
                {
                    message = runner.SetDefaultApps(app, Detector.InstalledVersion(app.Detect), appName),
                };
            }

            case "shortcut": // Create the app's shortcut right now.
            {
                var app = FindApp(Str(args, "id"));
                if (_shortcuts is null) throw new InstallException(Loc.T("shortcut.unavailable"));
                // Refuses when detection finds no installed version.
                if (Detector.InstalledVersion(app.Detect) is null)
                    throw new InstallException(Loc.T("shortcut.notInstalled"));
                // _channel is passed as is here and may be null if no channel is loaded.
                var o = await _shortcuts.EnsureAsync(app, _channel, ct).ConfigureAwait(false);
                // Unlike after an install, these outcomes are turned into an error reply.
                if (o.Result is ShortcutResult.Failed or ShortcutResult.NoTarget)
                    throw new InstallException(o.Message);
                return new { result = o.Result.ToString(), message = o.Message };
            }

            case "uninstall": // Run the uninstaller, then remove our shortcuts.
            {
                var id = Str(args, "id");
                var app = FindApp(id);
                Begin(id);
                try
                {
                    // No consent or running-process check happens before uninstalling.
                    await AppUninstaller.RunAsync(app.Uninstall, _runner, ct, "powershell.exe").ConfigureAwait(false);
                }
                finally
                {
                    End(id);
                }
                // Reached only if the uninstaller did not throw, so a failed uninstall keeps the
                // shortcuts.
                _shortcuts?.RemoveIfOurs(app);
                return await ReloadAsync(ct).ConfigureAwait(false);
            }

            // Remove the app's listed shortcut files (Desktop and/or Start Menu).
            case "removeShortcuts":
            {
                var app = FindApp(Str(args, "id"));
                if (_shortcuts is null) throw new InstallException(Loc.T("shortcut.unavailable"));
                if (!ShortcutMaker.CanRemove(app)) throw new InstallException(Loc.T("shortcut.removeNoList"));
                var r = _shortcuts.RemoveListed(app);
                // Any failed file fails the whole command, even if other files were removed.
                if (r.Failed.Count > 0) throw new InstallException(Loc.T("shortcut.removeFail", string.Join(", ", r.Failed)));
                // E.g. two removed and one skipped yields the removed text followed by the skipped
                // note naming that file.
                var msg = r.Removed > 0 ? Loc.T("shortcut.removed", r.Removed) : Loc.T("shortcut.removeNone");
                if (r.Skipped.Count > 0) msg += " " + Loc.T("shortcut.removeSkipped", string.Join(", ", r.Skipped));
                return new { removed = r.Removed, message = msg };
            }

            // --- Channel ---

            case "setChannel":
                // Reload right away so _channel and the reply follow the new channel.
                _svc.SetChannel(Str(args, "channel"));
                return await ReloadAsync(ct).ConfigureAwait(false);

            // --- Theme / Language ---

            case "setTheme":
                // Returns null and does not reload, since only the page needs to change.
                _svc.SetTheme(Str(args, "theme")); // Take effect right away (no download).
                return null;

            case "setLang":
            {
                var lang = _svc.SetLang(Str(args, "lang")); // Normalizes against the catalog + persists.
                // This inner scope overrides the message-level language, so the reloaded snapshot
                // is built in the new language.
                using var langScope = Loc.Use(lang); // Subsequent Loc.T calls (the fresh snapshot) use the new language.
                return await ReloadAsync(ct).ConfigureAwait(false); // Re-read the synced catalog in the new language and push it to the UI.
            }

            // --- Launcher itself ---

            case "launcherUpdate":
            {
                RequireConsent(); // Downloading the launcher update needs consent.
                // Needs both a launcher entry in the catalog and a loaded channel.
                if (_doc?.Launcher is null || _channel is null)
                    throw new InstallException(Loc.T("bridge.noLauncherEntry"));
                // Only proceeds when the catalog version is newer than the running
                // AppInfo.Version.
                if (!Versions.IsNewer(_doc.Launcher.Version, AppInfo.Version))
                    throw new InstallException(Loc.T("bridge.alreadyLatest"));
                Begin("launcher");
                try
                {
                    var progress = new SyncProgress<InstallProgress>(p => emit(new
                    {
                        @event = "progress",
                        app = "launcher",
                        phase = p.Phase,
                        percent = Math.Round(p.Percent),
                        message = p.Message,
                    }));
                    var prepared = await new PackageInstaller(_channel, _runner, _tempRoot)
                        .PrepareSelfUpdateAsync(_doc.Launcher, progress, ct)
                        .ConfigureAwait(false);
                    // Called inside the try, so the launcher stays busy until SelfUpdate returns.
                    _shell.SelfUpdate(prepared);
                }
                finally
                {
                    End("launcher");
                }
                return null;
            }

            // --- Menu ---

            case "openManual":
                _shell.OpenManual();
                return null;

            case "showAbout":
                _shell.ShowAbout();
                return null;

            // --- Opening external URLs ---

            case "openUrl": // Open an external URL if it is allowed.
            {
                var url = Str(args, "url");
                // A disallowed URL is dropped quietly: the reply is still ok with null data.
                if (!AdLink.IsAllowed(url))
                {
                    // Callback exceptions are swallowed so they cannot turn the reply into an
                    // error.
                    try { BlockedLink?.Invoke(url); } catch { }
                    return null;
                }
                _shell.OpenUrl(url);
                return null;
            }

            case "openLink": // Open one from the Catalog's sponsor/link collection.
            {
                var id = Str(args, "id");
                var link = _doc?.Links.FirstOrDefault(x => x.Id == id)
                           ?? throw new InstallException(Loc.T("bridge.noLink", id));
                // Unlike openUrl, an invalid catalog link becomes an error reply after the
                // callback is notified.
                if (!PlayLink.IsValid(link.Url))
                {
                    try { BlockedLink?.Invoke(link.Url ?? ""); } catch { }
                    throw new InstallException(Loc.T("bridge.badLink"));
                }
                _shell.OpenUrl(link.Url);
                return null;
            }

            // --- Feedback / contact ---

            case "feedbackInfo": // Info display (where it gets sent / who it's from)
                // The sender's Meta object is returned directly as the reply data.
                return (_feedback
                    ?? throw new InstallException(Loc.T("bridge.fbUnavailable"))).Meta;

            case "sendFeedback":
            {
                var sent = await (_feedback ?? throw new InstallException(Loc.T("bridge.fbUnavailable")))
                    .SendAsync(Str(args, "kind"), Str(args, "text"), ct).ConfigureAwait(false);
                // A send that does not report Ok becomes an error reply carrying the sender's
                // message.
                if (!sent.Ok)
                    throw new InstallException(sent.Message);
                return new { message = sent.Message };
            }

            default:
                // Unknown commands raise a localized error that names the command.
                throw new InstallException(Loc.T("bridge.unknownCmd", cmd));
        }
    }

    // Only one app / the launcher may be operated at a time.
    private void Begin(string id)
    {
        lock (_lock)
        {
            // One global slot, not per app: while "a" is installing, an update of "b" or a
            // launcher update also fails with bridge.busy.
            if (_busy.Count > 0) throw new InstallException(Loc.T("bridge.busy"));
            _busy.Add(id);
        }
    }

    private void End(string id)
    {
        // Removing an id that is not present does nothing.
        lock (_lock) _busy.Remove(id);
    }
}
