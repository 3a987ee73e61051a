using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreTix.Core;

/// <summary>
/// 광고표 모델·상수·파서. 순수(네트워크·UI 없음).
/// 런처 ads/ads.json. 받은 값을 그대로 믿지 않고 런처가 다시 판정한다.
/// </summary>
public static class AdLimits
{
    public const int ListVersion = 1;
    public const int MaxAds = 20;
    /// <summary>하루 최대 광고 수 상한.</summary>
    public const int MaxPerDayCap = 4;
    public const int DefaultMaxPerDay = 2;
    /// <summary>최소 간격 기본(3시간).</summary>
    public const int DefaultMinGapMinutes = 180;
    /// <summary>표시 시간 초 기본. 없는 필드는 이 기본에 맡긴다.</summary>
    public const int DefaultShowSeconds = 30;
    public const int MinGapMinutesFloor = 30;
    public const int MinGapMinutesCeil = 1440;
    public const int MinShowSeconds = 5;
    public const int MaxShowSeconds = 120;
    public const long MaxImageBytes = 1_048_576;
    public const long MaxListBytes = 262_144;
    public const int MaxImageSide = 1500;
    public const int MaxLinkLength = 1000;
    public const int MaxTitleLength = 80;
    public const string ListPath = "ads/ads.json";

    /// <summary>동의 문구 버전.</summary>
    public const int ConsentTextVersion = 1;

    /// <summary>광고 링크 허용 호스트.</summary>
    public static readonly string[] AllowedLinkHosts =
        ["partner-games.example", "www.partner-store.example", "shop.partner-store.example"];
}

/// <summary>광고 하나. start/end 는 끝나는 날 포함(같은 날이면 그 날 하루).</summary>
public sealed record Ad(
    string Id,
    string Image,
    string Sha256,
    string Link,
    string Title,
    DateOnly Start,
    DateOnly End,
    int Weight)
{
    /// <summary>
    /// Both ends are inclusive. When Start equals End the ad is active on that single day.
    /// </summary>
    public bool IsActiveOn(DateOnly day) => day >= Start && day <= End;
}

/// <summary>광고표 본문 설정(항목 보정이 끝난 값).</summary>
public sealed record AdListSettings(int MaxPerDay, int MinGapMinutes, int ShowSeconds, bool AppAds = true)
{
    /// <summary>못 읽었을 때 쓰는 기본.</summary>
    public static AdListSettings Default { get; } = new(AdLimits.DefaultMaxPerDay, AdLimits.DefaultMinGapMinutes, AdLimits.DefaultShowSeconds);
}

/// <summary>파싱 결과. 항목별 거르기 — 하나가 깨졌다고 표 전체를 비우지 않는다.</summary>
public sealed record AdList(AdListSettings Settings, IReadOnlyList<Ad> Ads, IReadOnlyList<string> Rejected);

/// <summary>광고표 파서. 받은 ads/ads.json 은 믿지 않는다 — 런처가 항목을 통째로 다시 판정하고, 못 고치는 항목만 뺀다.</summary>
public static class AdListParser
{
    static readonly Regex IdRe = new("^[a-z0-9][a-z0-9-]{0,63}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex ShaRe = new("^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

    /// <summary>표 전체 파싱. 읽을 수 없으면 null.</summary>
    public static AdList? Parse(string json)
    {
        // The size limit is measured in UTF-8 bytes rather than chars, to match the 256 KiB file
        // cap.
        if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > AdLimits.MaxListBytes)
            return null;

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                MaxDepth = 8, // 표는 얕다. 기형 입력으로 스택을 태우지 않는다
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException) { return null; }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Only version 1 is read. A different or missing version makes the whole list
            // unreadable and returns null instead of being partly parsed.
            if (!root.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int ver) || ver != AdLimits.ListVersion)
                return null;
            if (!root.TryGetProperty("ads", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return null;

            // A present but out-of-range value is clamped; a missing or non-integer value takes
            // the default. Example: maxPerDay 9 becomes 4, and "3" as a string becomes 2.
            int maxPerDay = Clamp(Int(root, "maxPerDay"), 0, AdLimits.MaxPerDayCap, AdLimits.DefaultMaxPerDay);
            int gap = Clamp(Int(root, "minGapMinutes"), AdLimits.MinGapMinutesFloor, AdLimits.MinGapMinutesCeil, AdLimits.DefaultMinGapMinutes);
            int showSec = Clamp(Int(root, "showSeconds"), AdLimits.MinShowSeconds, AdLimits.MaxShowSeconds, AdLimits.DefaultShowSeconds);

            var ads = new List<Ad>();
            var rejected = new List<string>();
            var seenIds = new HashSet<string>();
            int i = 0;
            foreach (var el in arr.EnumerateArray())
            {
                // The counter still rises past the cap, so every extra entry is listed in Rejected
                // with its own position.
                if (++i > AdLimits.MaxAds) { rejected.Add($"#{i}: 광고 {AdLimits.MaxAds}개 초과"); continue; }
                var (ad, why) = ParseOne(el);
                if (ad == null) { rejected.Add($"#{i}: {why}"); continue; }
                // On a duplicate id the first valid entry wins. Entries rejected earlier do not
                // reserve their id.
                if (!seenIds.Add(ad.Id)) { rejected.Add($"{ad.Id}: id 중복"); continue; }
                ads.Add(ad);
            }

            // Ads stay on unless "appAds" is literally false. A missing field, or a string or
            // number value, counts as on.
            bool appAds = !root.TryGetProperty("appAds", out var appAdsProp) || appAdsProp.ValueKind != JsonValueKind.False;
            return new AdList(new AdListSettings(maxPerDay, gap, showSec, appAds), ads, rejected);
        }
    }

    static int? Int(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int x) ? x : null;

    static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    static int Clamp(int? v, int lo, int hi, int dflt) =>
        v is { } x ? Math.Min(hi, Math.Max(lo, x)) : dflt;

    /// <summary>항목 하나 검사. ok 면 Ad, 아니면 사유.</summary>
    public static (Ad? ad, string why) ParseOne(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object) return (null, "항목이 객체가 아님");
        string id = Str(el, "id") ?? "";
        if (!IdRe.IsMatch(id)) return (null, "id 형식 오류");

        string? image = Str(el, "image");
        if (!IsSafeImagePath(image)) return (null, $"{id}: image 경로가 안전하지 않음(채널 안 ads/ 아래 png·jpg 만)");

        string sha = Str(el, "sha256") ?? "";
        if (!ShaRe.IsMatch(sha)) return (null, $"{id}: sha256 이 64자리 16진수가 아님");

        string? link = Str(el, "link");
        // 광고 링크는 hosts=null — 광고 전용 허용 목록으로 판정한다.
        if (!AdLink.IsAllowed(link)) return (null, $"{id}: link 가 허용 밖(https · 허용 호스트만)");

        if (!TryDay(Str(el, "start"), out var start) || !TryDay(Str(el, "end"), out var end) || end < start)
            return (null, $"{id}: start/end 날짜 오류(yyyy-MM-dd · 끝 ≥ 시작)");

        string title = Sanitize(Str(el, "title") ?? "");
        // A missing weight defaults to 1. Zero or a negative value rejects the entry instead of
        // being raised.
        int weight = Int(el, "weight") ?? 1;
        if (weight < 1) return (null, $"{id}: weight 가 1 미만");

        // The image path is normalised to '/' and the hash is lowercased to match Sha(). Weight is
        // capped at 100.
        return (new Ad(id, image!.Replace('\\', '/'), sha.ToLowerInvariant(), link!, title, start, end, Math.Min(weight, 100)), "");
    }

    /// <summary>광고 그림 경로 — 채널 안(ChannelPath), ads/ 아래, png·jpg 만.</summary>
    public static bool IsSafeImagePath(string? rel)
    {
        if (!ChannelPath.IsSafe(rel)) return false;
        string r = rel!.Replace('\\', '/');
        // Checked after normalising, so "ads\x.png" also passes. The match is case-sensitive, so
        // "Ads/" is refused.
        if (!r.StartsWith("ads/", StringComparison.Ordinal)) return false;
        string ext = Path.GetExtension(r).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg";
    }

    static bool TryDay(string? s, out DateOnly d) =>
        DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);

    /// <summary>제목에서 제어문자 제거 · 길이 상한. 창에 띄우는 글자라 최소한으로 걸른다.</summary>
    static string Sanitize(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s) if (!char.IsControl(c)) sb.Append(c);
        string t = sb.ToString().Trim();
        // Control characters are removed and the text trimmed before the 80-char cut, so the limit
        // counts visible UTF-16 units.
        return t.Length <= AdLimits.MaxTitleLength ? t : t[..AdLimits.MaxTitleLength];
    }
}

/// <summary>광고 링크 — https · 기본 포트 · 허용 호스트(정확 일치. 붙임표·대소문자 변형은 남의 호스트라 통과 못 함).</summary>
public static class AdLink
{
    /// <summary><paramref name="hosts"/> 가 null 이면 광고 전용 허용 목록(<see cref="AdLimits.AllowedLinkHosts"/>).</summary>
    public static bool IsAllowed(string? link, IEnumerable<string>? hosts = null)
    {
        if (string.IsNullOrEmpty(link) || link!.Length > AdLimits.MaxLinkLength) return false;
        if (link.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))) return false;
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        // A link with user info could show a listed name in the part before '@' while the real
        // host differs.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false; // user:pass@host 꼼수 차단
        if (!uri.IsDefaultPort) return false;                   // :8080 등 임의 포트(관례 포트 아님) 차단
        if (uri.HostNameType != UriHostNameType.Dns) return false; // IP 리터럴 차단
        // Exact host match, ignoring case. Subdomains or look-alike hosts of a listed name do not
        // pass.
        return (hosts ?? AdLimits.AllowedLinkHosts).Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>링크에 추적 태그(utm)를 덧붙인다. 이미 있는 키는 두고, 조각(#)은 끝에 남긴다.</summary>
    public static string Tag(string link, string adId)
    {
        string fragment = "";
        int h = link.IndexOf('#');
        // The fragment is cut off first, so a '?' inside it is not taken for the query and the
        // tags land before '#'.
        if (h >= 0) { fragment = link[h..]; link = link[..h]; }

        int q = link.IndexOf('?');
        var existing = q < 0
            ? new HashSet<string>()
            : link[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Uri.UnescapeDataString(p.Split('=')[0]))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var add = new List<string>();
        void Put(string k, string v) { if (!existing.Contains(k)) add.Add(k + "=" + Uri.EscapeDataString(v)); }
        Put("utm_source", "zenretix");
        Put("utm_medium", "adpopup");
        Put("utm_campaign", adId);
        // If all three keys already exist, the link comes back unchanged apart from the fragment
        // being re-attached.
        if (add.Count == 0) return link + fragment;

        // No '?' starts a query. A trailing '?' or '&' already ends in a separator, so none is
        // added; otherwise '&' joins the new pairs.
        string sep = q < 0 ? "?" : link.EndsWith('?') || link.EndsWith('&') ? "" : "&";
        return link + sep + string.Join("&", add) + fragment;
    }
}

/// <summary>광고 그림 점검 — 크기·sha·형식·해상도 확인.</summary>
public static class AdImage
{
    /// <summary>그림 머리에서 형식과 가로·세로를 읽는다. PNG/JPEG 만 인정, 그 밖은 None.</summary>
    public static AdImageKind Probe(byte[] b, out int width, out int height)
    {
        width = height = 0;

        if (b.Length >= 24 &&
            b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A &&
            b[12] == 0x49 && b[13] == 0x48 && b[14] == 0x44 && b[15] == 0x52)
        {
            // Big-endian 32-bit IHDR fields. A value with the top bit set comes out negative and
            // fails the > 0 check below.
            width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return width > 0 && height > 0 ? AdImageKind.Png : AdImageKind.None;
        }

        if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            int i = 2;
            // Requires i+9 < length so that every read below, up to b[i + 8] for the SOF fields,
            // stays inside the array.
            while (i + 9 < b.Length)
            {
                if (b[i] != 0xFF) { i++; continue; }
                byte mk = b[i + 1];
                if (mk == 0xFF) { i++; continue; }
                // Markers that carry no length field are skipped two bytes at a time; reading a
                // length after them would misalign the scan.
                if (mk == 0xD8 || (mk >= 0xD0 && mk <= 0xD7) || mk == 0x01) { i += 2; continue; } // SOI·RST·TEM — 길이 필드 없음
                int segLen = (b[i + 2] << 8) | b[i + 3];
                // A length under 2 cannot cover its own field and would stall or reverse the scan,
                // so the image is refused.
                if (segLen < 2) return AdImageKind.None;
                // Among C0–CF, C4, C8 and CC are not frame headers and are skipped as ordinary
                // segments. Any other marker in the range holds the image size.
                bool sof = mk is >= 0xC0 and <= 0xCF && mk != 0xC4 && mk != 0xC8 && mk != 0xCC;
                if (sof)
                {
                    // An SOF segment stores height before width, each as a big-endian 16-bit value
                    // after the one-byte precision field.
                    height = (b[i + 5] << 8) | b[i + 6];
                    width = (b[i + 7] << 8) | b[i + 8];
                    return width > 0 && height > 0 ? AdImageKind.Jpeg : AdImageKind.None;
                }
                // The segment length counts its own two bytes but not the marker, so the jump is 2
                // + segLen. Example: segLen 16 at i=2 moves to i=20.
                i += 2 + segLen;
            }
        }

        return AdImageKind.None;
    }

    /// <summary>검사 사유(없으면 null). 1MB 이하 · sha256 일치 · png/jpg · 1500px 이하.</summary>
    public static string? Check(byte[] bytes, string expectedSha256)
    {
        // An empty file is refused as well as one over 1 MiB.
        if (bytes.Length == 0 || bytes.Length > AdLimits.MaxImageBytes)
            return "그림 크기 초과(1MB)";
        // The hash is checked before the format, so altered bytes are refused even when they
        // decode as a valid image.
        if (!string.Equals(Sha(bytes), expectedSha256, StringComparison.OrdinalIgnoreCase))
            return "sha256 불일치";
        if (Probe(bytes, out int w, out int h) == AdImageKind.None)
            return "PNG/JPG 가 아님";
        if (w > AdLimits.MaxImageSide || h > AdLimits.MaxImageSide)
            return "그림 가로·세로 상한 초과";
        return null;
    }

    /// <summary>파일 내용의 sha256(소문자 hex). 캐시 이름·검사 기준.</summary>
    public static string Sha(byte[] bytes) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>캐시 파일 확장자 — Probe 가 본 형식 기준.</summary>
    public static string Extension(AdImageKind k) => k == AdImageKind.Png ? ".png" : ".jpg";
}
