using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreTix.Core;

/// <summary>뽑힌 것 하나 — 그림 광고거나(Ad=ImagePath 있음), 앱 광고(App=값). 화면이 Kind로 갈린다.</summary>
public sealed record AdPick(Ad? Ad, string? ImagePath, string? Link, int ShowSeconds, AppAdItem? App = null)
{
    /// <summary>통계 id — 그림은 ad-id, 앱은 app:id(앱별 보기/누름을 따로 센다).</summary>
    public string StatId => App is null ? Ad!.Id : $"app:{App.Id}";

    /// <summary>로그 표시용.</summary>
    public string Title => App is null ? Ad!.Title : App.Name;
}

/// <summary>
/// 주인장 광고(시작 창 하단 띠) — 받는 곳에서 목록을 받아 캐시하고, 기간 안의 것 하나를 고른다.
/// 그림은 목록의 해시가 맞고 1MB를 넘지 않는 것만 받아 둔다.
/// 동기·스레드 안전은 부르는 쪽 몫 — 한 번에 하나씩만 부른다.
/// </summary>
public sealed class AdEngine
{
    /// <summary>디스크 캐시가 이 날수를 넘으면 버리고 다시 받는다.</summary>
    public const int MaxStaleDays = 14;

    /// <summary>앱 아이콘 하나가 넘지 못하는 크기.</summary>
    public const long MaxIconBytes = 512L * 1024;

    /// <summary>앱 목록(catalog.json)이 넘지 못하는 크기.</summary>
    public const long MaxCatalogBytes = 2L * 1024 * 1024;

    private readonly Func<IChannel> _channel;
    private readonly string _dir;
    private readonly Func<DateTime> _clock;
    private readonly Func<double> _rand;
    private readonly Func<string> _lang;
    private readonly Func<AppEntry, string?> _detect;
    private readonly Func<string> _cacheKey;
    private string _key;
    private AdListMode _mode;
    private AdList? _list;
    private DateTime? _fetchedAt;
    private DateTime? _appsAt;
    private DateTime? _lastAttemptAt;
    private bool _lastFailed;

    /// <summary>
    /// Only a list that parsed and was checked is exposed; Missing and Invalid both read as no list
    /// here.
    /// </summary>
    public AdList? Current => _mode == AdListMode.Valid ? _list : null;
    public AdListMode Mode => _mode;

    /// <summary>받아 캐시해 둔 "앱 광고" 목록 — 숨김이 아니고 패키지가 있고 id가 온전한 것만.</summary>
    public IReadOnlyList<AppEntry> Apps => _apps;

    /// <summary>
    /// Missing still yields default settings so app ads can show without a picture list, while
    /// Invalid and Unknown yield null and PickNext shows nothing.
    /// </summary>
    public AdListSettings? Settings => _mode switch
    {
        AdListMode.Valid => _list!.Settings,
        AdListMode.Missing => AdListSettings.Default,
        _ => null,
    };

    private string ListFile => Path.Combine(_dir, "ads.json");
    private string MetaFile => Path.Combine(_dir, "ads.meta.json");
    private string AppsFile => Path.Combine(_dir, "apps.json");
    private string IconDir => Path.Combine(_dir, "icons");
    private List<AppEntry> _apps = [];

    public IReadOnlyList<string> LastDiagnostics { get; private set; } = [];

    /// <param name="adsDir">%LOCALAPPDATA%\ZenreTix\ads (stats.json도 여기 둔다)</param>
    /// <param name="detect">앱이 있나 — 기본은 Detector.InstalledVersion. 시험은 꽂는다.</param>
    /// <param name="cacheKey">지금 받는 곳의 이름 — 바뀌면 디스크·메모리의 목록·아이콘을 치우고 새로 받는다.</param>
    public AdEngine(Func<IChannel> channel, string adsDir, Func<DateTime> clock,
                    Func<double>? rand = null, Func<string>? lang = null,
                    Func<AppEntry, string?>? detect = null, Func<string>? cacheKey = null)
    {
        // Without a cacheKey every source shares the empty key, so a source change is never
        // detected.
        _cacheKey = cacheKey ?? (() => "");
        _key = _cacheKey();
        _channel = channel;
        _dir = adsDir;
        _clock = clock;
        _rand = rand ?? Random.Shared.NextDouble;
        _lang = lang ?? (() => Loc.Lang);
        _detect = detect ?? (a => Detector.InstalledVersion(a.Detect));
    }

    /// <summary>목록에 적힌 해시 + 받은 이미지의 실제 형식(.png/.jpg)으로 파일 이름을 만든다.</summary>
    public static string ImageFileName(string sha256, AdImageKind k) => sha256.ToLowerInvariant() + AdImage.Extension(k);

    /// <summary>광고 한 건의 이미지 파일 — 캐시에 있는 확장자로 찾는다(.png/.jpg).</summary>
    private string? FindImage(string sha)
        => new[] { ".png", ".jpg" }.Select(e => Path.Combine(_dir, sha.ToLowerInvariant() + e)).FirstOrDefault(File.Exists);

    /// <summary>
    /// Timestamps are written with the round-trip "o" format and read back with the invariant
    /// culture; an absent or unparsable value counts as never fetched.
    /// </summary>
    private static DateTime? ParseAt(Dictionary<string, string>? m, string key)
        => m is not null && m.TryGetValue(key, out var v)
           && DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;

    /// <summary>디스크 캐시를 불러온다 — 14일 넘었으면 버리고 다시 받게 둔다. 손상이면 조용히 건너뜀. 목록(그림)과 앱 목록이 시각을 따로 갖는다.</summary>
    public void LoadCache()
    {
        try
        {
            if (!File.Exists(MetaFile)) return;
            var meta = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(MetaFile));
            // Meta written under another source's key is ignored, so a cache from a different
            // source is never loaded.
            if (meta is null || (meta.GetValueOrDefault("key", "")) != _key) return;

            var fetched = ParseAt(meta, "fetchedAt");
            var appsAt = ParseAt(meta, "appsAt");

            // Pictures and apps age separately: one can be reloaded while the other is left for a
            // refetch.
            if (fetched is { } ft && (_clock() - ft).TotalDays <= MaxStaleDays)
            {
                // An older meta with no mode field is read as valid.
                var mode = meta.GetValueOrDefault("mode", "valid");
                if (mode == "missing") { _mode = AdListMode.Missing; _fetchedAt = ft; }
                else if (mode == "invalid") { _mode = AdListMode.Invalid; _fetchedAt = ft; }
                else if (File.Exists(ListFile))
                {
                    _list = AdListParser.Parse(File.ReadAllText(ListFile));
                    _mode = _list is null ? AdListMode.Invalid : AdListMode.Valid;
                    _fetchedAt = ft;
                }
            }
            if (appsAt is { } at && (_clock() - at).TotalDays <= MaxStaleDays)
            {
                _appsAt = at;
                // The catalog is stored verbatim and re-filtered on load, so Eligible rules apply
                // equally to fresh and cached apps.
                if (File.Exists(AppsFile)) _apps = Eligible(CatalogParser.Parse(File.ReadAllText(AppsFile)).Doc.Apps);
            }
        }
        // The times are cleared with the lists, so a damaged cache is fetched again at once.
        catch { _list = null; _mode = AdListMode.Unknown; _apps = []; _fetchedAt = null; _appsAt = null; }
    }

    /// <summary>보여 줄 수 있는 앱 — 숨김이 아니고 패키지가 있고 id 형식이 맞는 것만.</summary>
    private static List<AppEntry> Eligible(IEnumerable<AppEntry> apps)
        => apps.Where(a => !a.Hidden && a.Package is not null && AppFocus.IsValidId(a.Id)).ToList();

    /// <summary>다시 받을 때가 됐나 — 받는 곳이 바뀌었거나 한 번도 못 받았거나 캐시가 오래. 목록(그림)과 앱 목록이 시각을 따로 갖는다.</summary>
    public bool NeedsRefresh(TimeSpan every)
    {
        var now = _clock();
        // A timestamp in the future, for example after a clock change, is also treated as old so a
        // bad value cannot block refreshes forever.
        bool Old(DateTime? t) => t is null || now - t.Value >= every || t.Value > now;
        if (_cacheKey() != _key) return true;
        // Within five minutes after a failed attempt no retry happens, unless the clock went
        // backwards (now < last).
        if (_lastFailed && _lastAttemptAt is { } last && now >= last && now - last < RetryAfterFailure)
            return false;
        return Old(_fetchedAt) || Old(_appsAt);
    }

    /// <summary>실패한 뒤 이만큼은 다시 받지 않는다.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(5);

    /// <summary>목록을 받아 병합한다. 손으로 지운 그림은 다시 받고, 버린 사유는 진단으로만 남긴다.</summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        var diag = new List<string>();
        // The attempt time is set before any work, so even an early failure starts the retry wait.
        _lastAttemptAt = _clock();
        _lastFailed = false;
        // 받는 곳이 바뀌었으면(시험판 깃↔정식 릴리스 등) 남아 있는 목록·앱·그림을 버린다 — 다른 곳 것이 보이지 않게.
        var key = _cacheKey();
        if (key != _key)
        {
            _key = key;
            _mode = AdListMode.Unknown; _list = null; _apps = []; _fetchedAt = null; _appsAt = null;
            try
            {
                // Everything in the folder is removed except stats.json, which outlives source
                // changes.
                foreach (var f in Directory.Exists(_dir) ? Directory.GetFiles(_dir) : [])
                    if (!Path.GetFileName(f).Equals("stats.json", StringComparison.OrdinalIgnoreCase)) File.Delete(f);
                if (Directory.Exists(IconDir)) Directory.Delete(IconDir, true);
            }
            catch { }
        }
        try
        {
            IChannel ch;
            try { ch = _channel(); }
            catch (Exception e) { _lastFailed = true; diag.Add("목록 못 받음(받는 곳을 열지 못함): " + e.Message); return; }
            if (!await RefreshListAsync(ch, diag, ct).ConfigureAwait(false)) _lastFailed = true;
            // An invalid picture list skips the catalog fetch, so with Invalid no app ads are
            // fetched either.
            if (_mode != AdListMode.Invalid
                && !await RefreshAppsAsync(ch, diag, ct).ConfigureAwait(false)) _lastFailed = true;
            // Meta is written even after a failure so the attempt state and mode stay consistent
            // on disk.
            WriteMeta();
        }
        finally { LastDiagnostics = diag; }
    }

    /// <summary>목록·앱 시각과 형식 표식(meta)을 디스크에 쓴다.</summary>
    private void WriteMeta()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var meta = new Dictionary<string, string>
            {
                ["key"] = _key ?? "",
                ["mode"] = _mode switch { AdListMode.Missing => "missing", AdListMode.Invalid => "invalid", _ => "valid" },
            };
            if (_fetchedAt is { } f) meta["fetchedAt"] = f.ToString("o", CultureInfo.InvariantCulture);
            if (_appsAt is { } a) meta["appsAt"] = a.ToString("o", CultureInfo.InvariantCulture);
            File.WriteAllText(MetaFile, JsonSerializer.Serialize(meta));
        }
        catch { }
    }

    /// <summary>그림 광고 목록 받기 — 없음(404)은 새로 받은 '비어 있음'(앱 광고 후보는 계속 받는다).</summary>
    private async Task<bool> RefreshListAsync(IChannel ch, List<string> diag, CancellationToken ct)
    {
        string text;
        // A picture list over 256 KB fails the read and counts as a failure, not as a missing
        // list.
        try { text = Encoding.UTF8.GetString(await ch.ReadBytesLimitedAsync(AdLimits.ListPath, AdLimits.MaxListBytes, ct).ConfigureAwait(false)); }
        catch (ChannelException e) when (e.NotFound)
        {
            ClearList(AdListMode.Missing);
            diag.Add("그림 광고 목록 없음(받는 곳이 없다고 답함) → 앱 광고만");
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { diag.Add("목록 못 받음: " + e.Message); return false; }
        var list = AdListParser.Parse(text);
        // A malformed list counts as a completed refresh (true): the cache is cleared and no retry
        // wait starts.
        if (list is null) { ClearList(AdListMode.Invalid); diag.Add("목록 형식 오류 → 광고 없음"); return true; }
        diag.AddRange(list.Rejected);
        var good = new List<Ad>();
        var today = DateOnly.FromDateTime(_clock());
        foreach (var ad in list.Ads)
        {
            if (ad.End < today) continue; // 이미 끝난 것은 받을 것도 없이 버린다
            var local = FindImage(ad.Sha256);
            // An image already cached with a matching hash is kept without downloading again; a
            // hand-deleted or altered file is fetched again.
            if (local is not null && AdImage.Check(File.ReadAllBytes(local), ad.Sha256) is null) { good.Add(ad); continue; }
            try
            {
                var img = await ch.ReadBytesLimitedAsync(ad.Image, AdLimits.MaxImageBytes, ct).ConfigureAwait(false);
                var reason = AdImage.Check(img, ad.Sha256);
                if (reason is not null) { diag.Add($"{ad.Id}: 그림 거부 — {reason}"); continue; }
                // The extension comes from the real bytes rather than the URL, so FindImage later
                // probes both .png and .jpg.
                var kind = AdImage.Probe(img, out _, out _);
                Directory.CreateDirectory(_dir);
                var dest = Path.Combine(_dir, ImageFileName(ad.Sha256, kind));
                // Writing to .tmp and then moving means a crash never leaves a partial file under
                // the final name; SweepImages deletes leftover .tmp files.
                var tmp = dest + ".tmp";
                File.WriteAllBytes(tmp, img);
                File.Move(tmp, dest, overwrite: true);
                good.Add(ad);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { diag.Add($"{ad.Id}: 그림 못 받음 — {e.Message}"); }
        }
        // Only ads whose images passed are persisted, so a reload from disk never lists an ad
        // without its picture.
        var persisted = new
        {
            v = 1,
            list.Settings.MaxPerDay,
            list.Settings.MinGapMinutes,
            list.Settings.ShowSeconds,
            list.Settings.AppAds,
            ads = good.Select(a => new
            {
                a.Id,
                a.Image,
                a.Sha256,
                a.Link,
                a.Title,
                start = a.Start.ToString("yyyy-MM-dd"),
                end = a.End.ToString("yyyy-MM-dd"),
                a.Weight,
            }),
        };
        Directory.CreateDirectory(_dir);
        File.WriteAllText(ListFile, JsonSerializer.Serialize(persisted, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        _list = new AdList(list.Settings, good, list.Rejected);
        _mode = AdListMode.Valid;
        _fetchedAt = _clock();
        // Sweeping after the write deletes images that are no longer listed, including those of
        // ads that have already ended.
        SweepImages(good);
        return true;
    }

    /// <summary>그림 광고 목록을 없앤다(없음/형식 오류) — 목록 파일과 받아 둔 그림을 지운다.</summary>
    private void ClearList(AdListMode mode)
    {
        // A Missing or Invalid result still sets the fetch time so it is cached like a success and
        // not refetched at once.
        _list = null; _mode = mode; _fetchedAt = _clock();
        try { if (File.Exists(ListFile)) File.Delete(ListFile); } catch { }
        SweepImages([]); // 남은 그림까지 치운다
    }

    /// <summary>앱 목록과 아이콘을 받아 캐시한다 — 앱 하나 문제는 그 앱만 뺀다. 앱 목록 자체를 못 받았으면 false.</summary>
    private async Task<bool> RefreshAppsAsync(IChannel ch, List<string> diag, CancellationToken ct)
    {
        string text;
        try { text = Encoding.UTF8.GetString(await ch.ReadBytesLimitedAsync("catalog.json", MaxCatalogBytes, ct).ConfigureAwait(false)); }
        catch (ChannelException e) when (e.NotFound) { ClearApps(); diag.Add("앱 목록 없음 → 앱 광고 없음"); return true; }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { diag.Add("앱 목록 못 받음: " + e.Message); return false; }
        List<AppEntry> apps;
        try { apps = Eligible(CatalogParser.Parse(text).Doc.Apps); }
        catch (CatalogException e) { ClearApps(); diag.Add("앱 목록 형식 오류 → 앱 광고 없음: " + e.Message); return true; }
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in apps)
        {
            // An icon path that is empty or fails ChannelPath.IsSafe is skipped silently; the app
            // stays eligible without an icon.
            if (string.IsNullOrWhiteSpace(a.Icon) || !ChannelPath.IsSafe(a.Icon)) continue;
            try
            {
                var img = await ch.ReadBytesLimitedAsync(a.Icon, MaxIconBytes, ct).ConfigureAwait(false);
                var ext = IconExt(img);
                if (ext is null) { diag.Add($"{a.Id}: 아이콘 형식 거부"); continue; }
                Directory.CreateDirectory(IconDir);
                // The id was checked by Eligible against the id pattern, so it can be used as a
                // file name without escaping.
                var dest = Path.Combine(IconDir, a.Id + ext);
                var tmp = dest + ".tmp";
                File.WriteAllBytes(tmp, img);
                File.Move(tmp, dest, overwrite: true);
                keep.Add(Path.GetFileName(dest));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { diag.Add($"{a.Id}: 아이콘 못 받음 — {e.Message}"); }
        }
        try
        {
            // Icons of apps that are gone, or whose download failed this time, are deleted.
            if (Directory.Exists(IconDir))
                foreach (var f in Directory.GetFiles(IconDir)) if (!keep.Contains(Path.GetFileName(f))) File.Delete(f);
        }
        catch { }
        Directory.CreateDirectory(_dir);
        File.WriteAllText(AppsFile, text); // 본문 그대로 — 읽을 때도 CatalogParser로 읽는다
        _apps = apps;
        _appsAt = _clock();
        return true;
    }

    /// <summary>앱 목록을 없앤다(없음/형식 오류) — 아이콘까지.</summary>
    private void ClearApps()
    {
        _apps = []; _appsAt = _clock();
        try { if (File.Exists(AppsFile)) File.Delete(AppsFile); if (Directory.Exists(IconDir)) Directory.Delete(IconDir, true); } catch { }
    }

    /// <summary>아이콘이 PNG/JPEG(가로·세로 1500 이하)면 그 확장자, ICO면 .ico, 아니면 null.</summary>
    public static string? IconExt(byte[] b)
    {
        // Under 8 bytes no format check can be made.
        if (b.Length < 8) return null;
        var k = AdImage.Probe(b, out var w, out var h);
        if (k != AdImageKind.None) return w <= 1500 && h <= 1500 ? AdImage.Extension(k) : null;
        // The 00 00 01 00 header marks an ICO; its size is not checked beyond MaxIconBytes.
        return b[0] == 0 && b[1] == 0 && b[2] == 1 && b[3] == 0 ? ".ico" : null;
    }

    /// <summary>목록에 없는 그림과 남은 .tmp 파일을 치운다.</summary>
    private void SweepImages(IEnumerable<Ad> good)
    {
        try
        {
            var keep = good.Select(a => a.Sha256.ToLowerInvariant()).ToHashSet();
            if (!Directory.Exists(_dir)) return;
            foreach (var f in Directory.GetFiles(_dir))
            {
                var name = Path.GetFileName(f);
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                    || ((name.EndsWith(".png") || name.EndsWith(".jpg")) && !keep.Contains(Path.GetFileNameWithoutExtension(name))))
                    File.Delete(f);
            }
        }
        catch { }
    }

    /// <summary>앱 광고 후보 — 받아 캐시해 둔 앱 목록 중 <b>설치되지 않은 것</b>, 모두 설치돼 있으면 전부. 설치된 버전으로 상태(LauncherService.StatusOf)를 붙인다. 선택은 PickNext 몫.</summary>
    public IReadOnlyList<AppAdItem> AppCandidates()
    {
        var lang = _lang();
        var items = _apps.Select(a => (App: a, Inst: _detect(a))).ToList();
        var notInstalled = items.Where(x => x.Inst is null).ToList();
        // If every app is installed, all of them stay candidates so the strip never runs out of
        // app ads.
        if (notInstalled.Count == 0)
            notInstalled = items; // 모두 깔려 있으면 전부를 후보로 둔다
        return notInstalled.Select(x => ToItem(x.App, x.Inst, lang)).ToList();
    }

    private AppAdItem ToItem(AppEntry a, string? inst, string lang)
    {
        var text = CatalogParser.TextFor(a.I18n, lang); // 지금 언어의 글 한 벌
        var name = string.IsNullOrWhiteSpace(text?.Name) ? a.Name : text!.Name;
        var desc = string.IsNullOrWhiteSpace(text?.Desc) ? a.Desc : text!.Desc;
        // Runs of whitespace and control characters become one space, so catalog text cannot break
        // the strip's layout.
        desc = Regex.Replace(desc, @"[\s\u0000-\u001f]+", " ").Trim();
        if (desc.Length > 160) desc = desc[..160]; // 받는 쪽에서도 길이를 자른다
        // The icon is optional; null when no file was cached.
        var icon = new[] { ".png", ".jpg", ".ico" }.Select(e => Path.Combine(IconDir, a.Id + e)).FirstOrDefault(File.Exists);
        return new AppAdItem(a.Id, name.Trim(), desc, LauncherService.StatusOf(a.Version, inst), icon);
    }

    /// <summary>The tagged link of the listed ad with this id, as PickNext builds it; null when not listed.</summary>
    public string? LinkFor(string adId) =>
        Current?.Ads.FirstOrDefault(a => a.Id == adId) is { } ad ? AdLink.Tag(ad.Link, ad.Id) : null;

    /// <summary>지금 보일 것 하나 — 그림 광고와 앱 광고가 한 주머니(합산 가중치·last-id 제외). 시작 창의 저장과는 분리.</summary>
    public AdPick? PickNext(AdState state)
    {
        var cfg = Settings;
        if (cfg is null) return null;
        var today = DateOnly.FromDateTime(_clock());
        var cands = new List<(string Id, int Weight, Func<AdPick> Build)>();
        // 그림 광고 — 목록이 온전할 때만 넣는다.
        if (_mode == AdListMode.Valid)
            foreach (var a in _list!.Ads.Where(a => a.IsActiveOn(today)))
            {
                var img = FindImage(a.Sha256);
                if (img is null) continue;
                // The AdPick is only built for the winner.
                cands.Add((a.Id, a.Weight, () => new AdPick(a, img, AdLink.Tag(a.Link, a.Id), cfg.ShowSeconds)));
            }
        if (cfg.AppAds)
        foreach (var app in AppCandidates())
        {
            // Each app weighs 1, while picture ads carry their listed weight.
            cands.Add(("app:" + app.Id, 1, () => new AdPick(null, null, null, cfg.ShowSeconds, app)));
        }
        // The last shown id is passed in so PickWeighted can exclude it; with no candidates the
        // result is null.
        return AdSelector.PickWeighted(cands, state.LastAdId, _rand)?.Invoke();
    }
}
