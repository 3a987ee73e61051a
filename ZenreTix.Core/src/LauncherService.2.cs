namespace ZenreTix.Core;

/// <summary>App display model for the UI.</summary>
public sealed class AppView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = ""; // display only (comparisons use id) — localized when available
    public string Desc { get; set; } = "";
    public List<string> Notes { get; set; } = new(); // change notes per release — localized when available
    public string Version { get; set; } = "";
    public string? InstalledVersion { get; set; }
    public string Status { get; set; } = "notInstalled"; // notInstalled|installed|upToDate|updateAvailable
    public string? IconDataUri { get; set; }
    public string? Date { get; set; } // raw date string from the catalog
    public bool CanShortcut { get; set; } // installed and shortcuts can be created for this app
    public bool CanRemoveShortcuts { get; set; } // installed and shortcuts can be removed for this app
    public bool CanUninstall { get; set; } // installed and manifest.uninstall is declared
    public string? Homepage { get; set; } // app homepage URL from the catalog
}

/// <summary>Display model for the projects list (in-development projects).</summary>
public sealed class ProjectView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Category { get; set; } = "etc"; // category key from the catalog
    public string CategoryLabel { get; set; } = ""; // display-only category caption
    public string Status { get; set; } = "dev";
    public string? IconDataUri { get; set; }
}

/// <summary>Latest launcher info + release notes for the UI.</summary>
public sealed class LauncherUpdateView
{
    public string Latest { get; set; } = "";
    public bool Available { get; set; } // Latest is newer than the running version — when false no button/badge
    public List<string> Notes { get; set; } = new(); // localized release notes first, then the default ones
    public string? Date { get; set; }
}

public sealed class LauncherState
{
    public string LauncherVersion { get; set; } = AppInfo.Version;
    public string Developer { get; set; } = "melnorex SW 개발팀";
    public string Lang { get; set; } = "ko";
    public string Channel { get; set; } = "";
    public string Theme { get; set; } = "dark"; // dark (default) | light
    public bool Offline { get; set; }
    public string? Error { get; set; }
    public string? CheckedAt { get; set; }
    public List<string> Warnings { get; set; } = new(); // catalog parse warnings — UI may display on Toast
    public List<AppView> Apps { get; set; } = new();
    public List<ProjectView> Projects { get; set; } = new();
    public LauncherUpdateView? LauncherUpdate { get; set; }
}

public sealed class LauncherService
{
    private readonly SettingsStore _store;
    private readonly string _cachePath;
    private readonly Func<string, IChannel> _channelFactory;

    public LauncherService(SettingsStore store, Func<string, IChannel>? channelFactory = null, string? cachePath = null)
    {
        _store = store;
        // The catalog cache sits beside the settings file.
        _cachePath = cachePath ?? Path.Combine(Path.GetDirectoryName(store.Path)!, "catalog-cache.json");
        _channelFactory = channelFactory ?? (s => ChannelFactory.Create(s));
    }

    public LauncherSettings Settings => _store.Load();
    /// <summary>Local data directory — the directory holding the settings file.</summary>
    public string LocalDir => Path.GetDirectoryName(_store.Path)!;

    /// <summary>Bootstrap: fetch the catalog → display state. On failure, fall back to the cached catalog → starts in offline mode.</summary>
    public async Task<(LauncherState State, CatalogDoc? Doc, IChannel? Channel)> LoadAsync(CancellationToken ct)
    {
        var st = new LauncherState();
        var s = _store.Load();
        // The language scope ends when the load returns, so texts built afterwards use the ambient
        // language again.
        using var langScope = Loc.Use(s.Lang); // language scope for the texts built during this load
        var lang = Loc.Lang;
        st.Channel = s.Channel;
        st.Theme = s.Theme;
        st.Lang = lang;
        st.Developer = Loc.T("app.developer");

        CatalogDoc? doc = null;
        IChannel? ch = null;
        CatalogParseResult? parsed = null;

        try
        {
            ch = _channelFactory(s.Channel);
            var json = await ch.ReadTextAsync("catalog.json", ct).ConfigureAwait(false);
            parsed = CatalogParser.Parse(json);
            try
            {
                // Cache for the offline fallback
                Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
                // The cache is written only after Parse succeeded, so an unparsable catalog never
                // overwrites a good cache. A write failure does not affect the load.
                File.WriteAllText(_cachePath, json);
            }
            catch { }
            // This is a local time stamp, set only when the live catalog was read.
            st.CheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (Exception ex) when (ex is ChannelException or CatalogException)
        {
            // Only channel and catalog errors trigger the fallback. Any other exception leaves
            // LoadAsync.
            st.Error = ex.Message;
            st.Offline = true;
            try
            {
                if (File.Exists(_cachePath))
                {
                    parsed = CatalogParser.Parse(File.ReadAllText(_cachePath));
                    // If the cache is missing or fails to parse, parsed stays null. The state is
                    // then offline with an error and no apps.
                    st.Error += Loc.T("service.cached");
                }
            }
            catch { }
        }

        if (parsed != null)
        {
            doc = parsed.Doc;
            st.Warnings.AddRange(parsed.Warnings);

            foreach (var a in doc.Apps)
                st.Apps.Add(await BuildViewAsync(a, st.Offline ? null : ch, lang, ct).ConfigureAwait(false));
            foreach (var p in doc.Projects)
                st.Projects.Add(await BuildProjectViewAsync(p, st.Offline ? null : ch, lang, ct).ConfigureAwait(false));

            if (doc.Launcher != null)
            {
                st.LauncherUpdate = new LauncherUpdateView
                {
                    Latest = doc.Launcher.Version,
                    // Localized release notes first
                    Notes = CatalogParser.TextFor(doc.Launcher.I18n, lang)?.Notes ?? doc.Launcher.Notes ?? new(),
                    Date = doc.Launcher.Date,
                    // No update offer from the cached catalog
                    Available = !st.Offline && Versions.IsNewer(doc.Launcher.Version, AppInfo.Version),
                };
            }
        }

        // Doc is null when neither the channel nor the cache gave a catalog
        return (st, doc, ch);
    }

    /// <summary>Version-based status — null = not installed, empty string = installed without a known version.</summary>
    public static string StatusOf(string latest, string? installed)
    {
        // For example, latest "1.2" with installed null gives notInstalled, "" gives installed,
        // "1.1" gives updateAvailable, and "1.2" gives upToDate.
        if (installed == null) return "notInstalled";
        if (installed.Length == 0) return "installed";
        return Versions.IsNewer(latest, installed) ? "updateAvailable" : "upToDate";
    }

    private async Task<AppView> BuildViewAsync(AppEntry a, IChannel? ch, string lang, CancellationToken ct)
    {
        var installed = Detector.InstalledVersion(a.Detect);
        var txt = CatalogParser.TextFor(a.I18n, lang);
        var v = new AppView
        {
            Id = a.Id,
            Name = string.IsNullOrWhiteSpace(txt?.Name) ? a.Name : txt!.Name,
            Desc = string.IsNullOrWhiteSpace(txt?.Desc) ? a.Desc : txt!.Desc,
            Version = a.Version,
            Date = a.Date,
            Notes = (txt?.Notes is { Count: > 0 }) ? txt!.Notes! : (a.Notes ?? new()),
            Homepage = a.Homepage,
            InstalledVersion = installed,
            Status = StatusOf(a.Version, installed),
            CanShortcut = installed != null && ShortcutMaker.CanMake(a),
            CanRemoveShortcuts = installed != null && ShortcutMaker.CanRemove(a),
            CanUninstall = installed != null && a.Uninstall != null,
        };
        if (ch != null && a.Icon != null) // Remote catalog — skip if zero bytes or exceeding the 512KB cap
        {
            try
            {
                var b = await ch.ReadBytesAsync(a.Icon, ct).ConfigureAwait(false);
                // The cap is 524288 bytes. An oversized or empty icon leaves IconDataUri null.
                if (b.Length > 0 && b.Length <= 512 * 1024)
                    v.IconDataUri = "data:" + MimeOf(a.Icon) + ";base64," + Convert.ToBase64String(b);
            }
            catch (ChannelException) { }
        }
        return v;
    }

    private async Task<ProjectView> BuildProjectViewAsync(ProjectEntry p, IChannel? ch, string lang, CancellationToken ct)
    {
        var txt = CatalogParser.TextFor(p.I18n, lang);
        var v = new ProjectView
        {
            Id = p.Id,
            Name = Fall(txt?.Name, p.Name, p.Id),
            Desc = Fall(txt?.Desc, p.Desc, ""),
            Category = p.Category,
            CategoryLabel = Fall(txt?.Category, p.CategoryName, p.Category),
            Status = "dev",
        };
        if (ch != null && p.Icon != null)
        {
            // Remote catalog — skip if zero bytes or exceeding the 512KB cap (same as BuildViewAsync)
            try
            {
                var b = await ch.ReadBytesAsync(p.Icon, ct).ConfigureAwait(false);
                if (b.Length > 0 && b.Length <= 512 * 1024)
                    v.IconDataUri = "data:" + MimeOf(p.Icon) + ";base64," + Convert.ToBase64String(b);
            }
            catch (ChannelException) { }
        }
        return v;
    }

    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".svg" => "image/svg+xml",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream",
    };

    public void SetChannel(string channel)
    {
        channel = (channel ?? "").Trim();
        // Create throws for an invalid channel string, so nothing is saved in that case. An empty
        // or whitespace value is trimmed to "".
        _ = ChannelFactory.Create(channel); // format validity — for invalid options, do not save settings
        var s = _store.Load();
        s.Channel = channel;
        _store.Save(s);
    }

    /// <summary>Language toggle — persists settings. Returns the normalized language token.</summary>
    public string SetLang(string lang)
    {
        // Unknown tokens throw before loading settings, so the stored language is unchanged.
        var norm = Loc.Normalize(lang) ?? throw new InstallException(Loc.T("bridge.unknownCmd", "lang=" + lang));
        var s = _store.Load();
        s.Lang = norm;
        _store.Save(s);
        return norm;
    }

    /// <summary>Theme toggle — persists settings. Any value other than light falls back to dark.</summary>
    public void SetTheme(string theme)
    {
        var s = _store.Load();
        s.Theme = theme == "light" ? "light" : "dark";
        _store.Save(s);
    }

    // Text order: localized if present → basic catalog text → fallback
    internal static string Fall(string? localized, string? basic, string fallback)
        => !string.IsNullOrWhiteSpace(localized) ? localized! : (string.IsNullOrWhiteSpace(basic) ? fallback : basic!);

}
