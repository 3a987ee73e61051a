/*
 * Persists the launcher's channel, language and theme as JSON. Load never throws: a missing or
 * unreadable file yields the profile's default channel with a detected language, and a stored
 * legacy default channel is replaced and written back through Save at once. ThemeId maps any
 * unknown theme to dark and cycles dark, light, white. Save writes a temporary file beside the
 * target and moves it over, so the file is replaced whole.
 */
using System.Text.Json;

namespace ZenreTix.Core;

/// <summary>런처가 기억하는 선택(채널·언어·테마).</summary>
public sealed class LauncherSettings
{
    public string Channel { get; set; } = AppInfo.Profile.DefaultChannel;
    public string? Lang { get; set; }
    public string Theme { get; set; } = "dark";
}

/// <summary>테마 ID: 허용 목록 dark/light/white. 기본 dark.</summary>
public static class ThemeId
{
    public const string Dark = "dark";
    public const string Light = "light";
    public const string White = "white";
    public static readonly string[] All = { Dark, Light, White };
    /// <summary>
    /// Case and surrounding spaces are ignored, so " LIGHT " gives light; null, empty or unknown
    /// values such as "blue" give dark.
    /// </summary>
    public static string Normalize(string? v) => (v ?? "").Trim().ToLowerInvariant() switch
    {
        Light => Light,
        White => White,
        _ => Dark,
    };
    /// <summary>사이클 순서 dark→light→white→dark.</summary>
    public static string Next(string? v) => Normalize(v) switch
    {
        Dark => Light,
        Light => White,
        _ => Dark,
    };
}

/// <summary>settings.json 로드/저장. 손상 파일 → 기본값 폴백, 쓰기는 원자 교체(임시 파일→이동).</summary>
public sealed class SettingsStore
{
    private readonly FlavorProfile _profile;
    public string Path { get; }

    public SettingsStore(string path, FlavorProfile? profile = null)
    {
        Path = path;
        _profile = profile ?? AppInfo.Profile;
    }

    /// <summary>설정 디렉터리 — ZENRETIX_HOME(격리 루트)이 있으면 settings.json도 그쪽.</summary>
    public static string DefaultDir
    {
        get
        {
            var custom = Environment.GetEnvironmentVariable("ZENRETIX_HOME");
            // A set ZENRETIX_HOME is made absolute, so a relative value resolves against the
            // current directory.
            if (!string.IsNullOrWhiteSpace(custom))
                return System.IO.Path.GetFullPath(custom.Trim());
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Profile.RootDirName);
        }
    }
    public static SettingsStore Default() => new(System.IO.Path.Combine(DefaultDir, "settings.json"));

    public LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(Path))
                return new LauncherSettings { Channel = _profile.DefaultChannel, Lang = Loc.DetectDefault() };
            // A file holding JSON null deserialises to null and is replaced by a fresh default
            // object.
            var s = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path), CatalogParser.Options) ?? new LauncherSettings();
            if (string.IsNullOrWhiteSpace(s.Channel)) s.Channel = _profile.DefaultChannel;
            // 옛 기본 채널이 박힌 설정은 flavor 기본으로 교체하고 저장한다.
            var chCheck = s.Channel.Trim().TrimEnd('\\', '/');
            // The comparison ignores case, surrounding spaces and trailing slashes, so a stored "
            // OLD/ " matches a listed "old".
            if (_profile.LegacyDefaultChannels.Any(l => string.Equals(l, chCheck, StringComparison.OrdinalIgnoreCase)))
            {
                s.Channel = _profile.DefaultChannel;
                s.Lang = Loc.Normalize(s.Lang) ?? Loc.DetectDefault();
                s.Theme = ThemeId.Normalize(s.Theme);
                try { Save(s); } catch { /* 마이그레이션 저장 실패는 로드 경로에서 예외를 올리지 않는다 */ }
                return s;
            }
            s.Theme = ThemeId.Normalize(s.Theme);
            s.Lang = Loc.Normalize(s.Lang) ?? Loc.DetectDefault();
            return s;
        }
        catch
        {
            return new LauncherSettings { Channel = _profile.DefaultChannel, Lang = Loc.DetectDefault() };
        }
    }

    public void Save(LauncherSettings s)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        // The temporary file sits in the target's folder, so the move replaces the target within
        // one volume; UTF-8 is written without a byte-order mark.
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, CatalogParser.Options), new System.Text.UTF8Encoding(false));
        File.Move(tmp, Path, overwrite: true);
    }
}
