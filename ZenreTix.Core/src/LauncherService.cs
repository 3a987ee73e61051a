/*
 * Builds the home-screen state from the configured channel's catalog. It reads and parses
 * catalog.json and writes the raw text to a local cache on success; on a channel or parse error it
 * marks the state offline and parses the cache instead. Each app, project and link becomes a view
 * with localized text, apps also get their detected install state, and icons are read only while
 * online. Changing the channel, language or theme loads, edits and saves the whole settings
 * object.
 */
namespace ZenreTix.Core;

// 홈 화면을 그릴 상태를 만든다. 채널을 못 읽으면 캐시로, 그것도 없으면 비어 있는 채로.
public sealed class AppView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Version { get; set; } = "";
    public string? Date { get; set; }
    public string? InstalledVersion { get; set; }

    /// <summary>installed | upToDate | updateAvailable | notInstalled</summary>
    public string Status { get; set; } = "notInstalled";
    public List<string> Notes { get; set; } = [];
    public string? Homepage { get; set; }
    public bool CanShortcut { get; set; }
    public bool CanRemoveShortcuts { get; set; }
    public bool CanRun { get; set; }
    public bool CanUninstall { get; set; }
    public List<string> Guide { get; set; } = [];
    public bool CanDefaultApps { get; set; }

    /// <summary>채널에서 읽은 아이콘을 data URI 로 담는다. 읽지 못하면 null.</summary>
    public string? IconDataUri { get; set; }
}

public sealed class ProjectView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Category { get; set; } = "etc";
    public string CategoryLabel { get; set; } = "";
    public string Status { get; set; } = "dev";
    public string? IconDataUri { get; set; }
}

public sealed class LinkView
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public string Platform { get; set; } = "android";
    public string Url { get; set; } = "";
    public string? IconDataUri { get; set; }
}

public sealed class LauncherUpdateView
{
    public string Latest { get; set; } = "";
    public bool Available { get; set; }
    public string? Date { get; set; }
    public List<string> Notes { get; set; } = [];
}

public sealed class LauncherState
{
    public string LauncherVersion { get; set; } = AppInfo.Version;
    public string Developer { get; set; } = "예시 소프트웨어 스튜디오";
    public string Lang { get; set; } = "ko";
    public string Channel { get; set; } = "";
    public List<AppView> Apps { get; set; } = [];
    public List<ProjectView> Projects { get; set; } = [];
    public List<LinkView> Links { get; set; } = [];
    public bool Offline { get; set; }
    public string? Error { get; set; }
    public string Theme { get; set; } = "dark";
    /// <summary>채널에서 카탈로그를 마지막으로 읽은 로컬 시각.</summary>
    public string? CheckedAt { get; set; }
    public List<string> Warnings { get; set; } = [];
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
        // The cache file sits beside the settings file, so store.Path must have a directory part.
        _cachePath = cachePath ?? Path.Combine(Path.GetDirectoryName(store.Path)!, "catalog-cache.json");
        _channelFactory = channelFactory ?? (s => ChannelFactory.Create(s));
    }

    /// <summary>
    /// Reloads from the store on every access; no copy is kept.
    /// </summary>
    public LauncherSettings Settings => _store.Load();

    /// <summary>설정·캐시가 쓰는 폴더.</summary>
    public string LocalDir => Path.GetDirectoryName(_store.Path)!;

    /// <summary>채널에서 카탈로그를 읽어 화면 상태를 돌린다. 읽기에 실패하면 마지막 캐시로 대체한다.</summary>
    public async Task<(LauncherState State, CatalogDoc? Doc, IChannel? Channel)> LoadAsync(CancellationToken ct)
    {
        var st = new LauncherState();
        var settings = _store.Load();
        // 여기서 걸리는 언어가 이 서비스가 해소하는 문구의 언어를 고른다.
        using var langScope = Loc.Use(settings.Lang);
        var lang = Loc.Lang;
        st.Channel = settings.Channel;
        st.Theme = settings.Theme;
        st.Lang = lang;
        st.Developer = Loc.T("app.developer");

        CatalogDoc? doc = null;
        IChannel? ch = null;

        CatalogParseResult? parsed = null;
        try
        {
            ch = _channelFactory(settings.Channel);
            var json = await ch.ReadTextAsync("catalog.json", ct).ConfigureAwait(false);
            parsed = CatalogParser.Parse(json);
            // The cache is written only after parsing succeeds, so an unparsable catalog never
            // replaces a good cache; write errors are ignored.
            try { Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!); File.WriteAllText(_cachePath, json); } catch { }
            st.CheckedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (Exception e) when (e is ChannelException or CatalogException)
        {
            // Only channel and catalog errors fall back; others, such as cancellation, propagate.
            // If the cache is missing or fails to parse, parsed stays null and the state is
            // returned empty, with Error set and Offline true.
            st.Error = e.Message;
            st.Offline = true;
            try
            {
                if (File.Exists(_cachePath))
                {
                    parsed = CatalogParser.Parse(File.ReadAllText(_cachePath));
                    st.Error += Loc.T("service.cached");
                }
            }
            catch { }
        }

        if (parsed is not null)
        {
            doc = parsed.Doc;
            st.Warnings.AddRange(parsed.Warnings);
            foreach (var a in doc.Apps)
                st.Apps.Add(await BuildViewAsync(a, st.Offline ? null : ch, lang, ct).ConfigureAwait(false));
            foreach (var p in doc.Projects)
                st.Projects.Add(await BuildProjectViewAsync(p, st.Offline ? null : ch, lang, ct).ConfigureAwait(false));
            foreach (var l in doc.Links)
                st.Links.Add(await BuildLinkViewAsync(l, st.Offline ? null : ch, lang, ct).ConfigureAwait(false));
            // Available is always false offline, even when the cached catalog lists a newer
            // launcher; notes prefer the localized list, then the base list, then empty.
            if (doc.Launcher is not null)
                st.LauncherUpdate = new LauncherUpdateView
                {
                    Latest = doc.Launcher.Version, Date = doc.Launcher.Date,
                    Notes = CatalogParser.TextFor(doc.Launcher.I18n, lang)?.Notes ?? doc.Launcher.Notes ?? [],
                    Available = !st.Offline && Versions.IsNewer(doc.Launcher.Version, AppInfo.Version)
                };
        }
        return (st, doc, ch);
    }

    /// <summary>
    /// Null means not installed, and an empty string means installed with an unknown version.
    /// Otherwise the catalog version is compared, e.g. latest "1.3.0" against installed "1.2.0"
    /// gives updateAvailable when Versions.IsNewer reports it newer.
    /// </summary>
    public static string StatusOf(string latest, string? installed)
    {
        if (installed is null) return "notInstalled";
        if (installed.Length == 0) return "installed";
        return Versions.IsNewer(latest, installed) ? "updateAvailable" : "upToDate";
    }

    private async Task<AppView> BuildViewAsync(AppEntry a, IChannel? ch, string lang, CancellationToken ct)
    {
        // Shortcut and uninstall actions need a detected install; running and default-app handling
        // are left to AppRunner, which gets the detected version.
        var installed = Detector.InstalledVersion(a.Detect);
        var t = CatalogParser.TextFor(a.I18n, lang);
        // Localized name and description are used only when not blank; localized notes and guide
        // only when they are non-empty lists.
        var v = new AppView
        {
            Id = a.Id,
            Name = string.IsNullOrWhiteSpace(t?.Name) ? a.Name : t.Name,
            Desc = string.IsNullOrWhiteSpace(t?.Desc) ? a.Desc : t.Desc,
            Version = a.Version, Date = a.Date,
            Notes = t?.Notes is { Count: > 0 } ? t.Notes : a.Notes ?? [],
            Homepage = a.Homepage,
            InstalledVersion = installed,
            Status = StatusOf(a.Version, installed),
            CanShortcut = installed is not null && ShortcutMaker.CanMake(a),
            CanRun = AppRunner.CanRun(a, installed),
            Guide = t?.Guide is { Count: > 0 } ? t.Guide : a.Guide ?? [],
            CanDefaultApps = AppRunner.CanDefaultApps(a, installed),
            CanRemoveShortcuts = installed is not null && ShortcutMaker.CanRemove(a),
            CanUninstall = installed is not null && a.Uninstall is not null,
        };
        if (ch is not null && a.Icon is not null)
        {
            try
            {
                var bytes = await ch.ReadBytesAsync(a.Icon, ct).ConfigureAwait(false);
                // Empty icons and icons over 512 KiB (524,288 bytes) are skipped, and channel
                // errors are swallowed so one bad icon leaves the card without an image instead of
                // failing the load.
                if (bytes.Length > 0 && bytes.Length <= AdEngine.MaxIconBytes)
                    v.IconDataUri = "data:" + MimeOf(a.Icon) + ";base64," + Convert.ToBase64String(bytes);
            }
            catch (ChannelException) { }
        }
        return v;
    }

    /// <summary>홈 화면에서 프로젝트를 표시할 모양을 만든다. 대상 유무와 설치 상태는 여기 쓰지 않는다.</summary>
    private async Task<ProjectView> BuildProjectViewAsync(ProjectEntry p, IChannel? ch, string lang, CancellationToken ct)
    {
        var t = CatalogParser.TextFor(p.I18n, lang);
        // A blank name falls back to the id and a blank category label to the category key; Status
        // is always "dev".
        var v = new ProjectView
        {
            Id = p.Id,
            Name = FirstNonBlank(t?.Name, p.Name, p.Id),
            Desc = FirstNonBlank(t?.Desc, p.Desc, ""),
            Category = p.Category,
            CategoryLabel = FirstNonBlank(t?.Category, p.CategoryName, p.Category),
            Status = "dev",
        };
        if (ch is not null && p.Icon is not null)
        {
            try
            {
                var bytes = await ch.ReadBytesAsync(p.Icon, ct).ConfigureAwait(false);
                if (bytes.Length > 0 && bytes.Length <= AdEngine.MaxIconBytes)
                    v.IconDataUri = "data:" + MimeOf(p.Icon) + ";base64," + Convert.ToBase64String(bytes);
            }
            catch (ChannelException) { }
        }
        return v;
    }

    /// <summary>홈 화면에 바로가기를 그릴 모양을 만든다. 대상이나 설치 상태로 거르지 않는다.</summary>
    private async Task<LinkView> BuildLinkViewAsync(LinkEntry l, IChannel? ch, string lang, CancellationToken ct)
    {
        var t = CatalogParser.TextFor(l.I18n, lang);
        // Platform and Url are copied without checks, and only name and description are localized.
        var v = new LinkView
        {
            Id = l.Id,
            Name = string.IsNullOrWhiteSpace(t?.Name) ? l.Name : t.Name,
            Desc = string.IsNullOrWhiteSpace(t?.Desc) ? l.Desc : t.Desc,
            Platform = l.Platform, Url = l.Url,
        };
        if (ch is not null && l.Icon is not null)
        {
            try
            {
                var bytes = await ch.ReadBytesAsync(l.Icon, ct).ConfigureAwait(false);
                if (bytes.Length > 0 && bytes.Length <= AdEngine.MaxIconBytes)
                    v.IconDataUri = "data:" + MimeOf(l.Icon) + ";base64," + Convert.ToBase64String(bytes);
            }
            catch (ChannelException) { }
        }
        return v;
    }

    /// <summary>
    /// Unknown extensions get application/octet-stream, so the data URI is still built.
    /// </summary>
    private static string MimeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".svg" => "image/svg+xml", ".ico" => "image/x-icon",
        _ => "application/octet-stream"
    };

    /// <summary>채널을 바꾼다. ChannelFactory 가 받아들이지 않는 채널은 저장하지 않는다.</summary>
    public void SetChannel(string channel)
    {
        channel = (channel ?? "").Trim();
        // Called only to validate: if it throws, the settings are left unchanged. The trimmed
        // value is what gets saved.
        ChannelFactory.Create(channel);
        var s = _store.Load();
        s.Channel = channel;
        _store.Save(s);
    }

    public string SetLang(string lang)
    {
        // An unknown language throws before anything is saved; the normalized form is stored and
        // returned.
        var l = Loc.Normalize(lang) ?? throw new InstallException(Loc.T("bridge.unknownCmd", "lang=" + lang));
        var s = _store.Load();
        s.Lang = l;
        _store.Save(s);
        return l;
    }

    public void SetTheme(string theme)
    {
        var s = _store.Load();
        // ThemeId.Normalize decides the stored value, so any input is accepted.
        s.Theme = ThemeId.Normalize(theme);
        _store.Save(s);
    }

    /// <summary>번역 문구가 비면 기본 문구를, 그것도 비면 fallback 을 돌려준다.</summary>
    internal static string FirstNonBlank(string? localized, string? basic, string fallback)
        => string.IsNullOrWhiteSpace(localized) ? (string.IsNullOrWhiteSpace(basic) ? fallback : basic) : localized;
}
