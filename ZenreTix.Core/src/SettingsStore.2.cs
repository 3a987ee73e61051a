/*
 * Loads and saves the launcher's settings as JSON at a path taken from ZENRETIX_HOME or else local
 * app data. Load does not throw: a missing or unreadable file yields defaults with the
 * system-detected language. Otherwise it normalizes theme and language and replaces a legacy
 * default channel, saving the file only in that case. Save writes through a temporary file that is
 * then moved over the target.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ZenreTix.Core;

/// <summary>启动器设置（进 LOCALAPPDATA\ZenreTix\settings.json）：渠道地址、界面语言、主题。</summary>
public sealed class LauncherSettings
{
    /// <summary>界面语言：zh-CN / en；null=跟首次启动所在区域走，之后用户切换就固定。</summary>
    public string? Lang { get; set; }
    public string Channel { get; set; } = "https://downloads.example/apps/";
    /// <summary>界面配色：light / dark；默认白，手动切换落这里。</summary>
    public string Theme { get; set; } = "light";
}

/// <summary>settings.json 读写（损坏→按首次启动处理，不因配置文件坏了起不来）。</summary>
public sealed class SettingsStore
{
    public string Path { get; }
    public SettingsStore(string path) => Path = path;

    /// <summary>生产默认落点；设了 ZENRETIX_HOME（smoke/CI/GUI 真环沙盒）就落在该目录下，不碰真用户环境。</summary>
    public static string DefaultDir
    {
        get
        {
            var sandbox = Environment.GetEnvironmentVariable("ZENRETIX_HOME");
            // The override is made absolute, so a relative value resolves against the current
            // directory.
            if (!string.IsNullOrWhiteSpace(sandbox)) return System.IO.Path.GetFullPath(sandbox.Trim());
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenreTix");
        }
    }

    public static SettingsStore Default() => new(System.IO.Path.Combine(DefaultDir, "settings.json"));

    public LauncherSettings Load()
    {
        try
        {
            if (!File.Exists(Path)) return new LauncherSettings { Lang = Loc.DetectDefault() };   // 首次启动：按系统区域定语言
            // A JSON `null` deserializes to null, so it falls back to defaults, and the language
            // is repaired further down.
            var s = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(Path), CatalogParser.Options)
                ?? new LauncherSettings();
            if (string.IsNullOrWhiteSpace(s.Channel)) s.Channel = "https://downloads.example/apps/";
            var ch = s.Channel.Trim().TrimEnd('\\', '/');
            // 迁移：正好等于旧默认渠道（含旧别名）才换成当前默认值并重存；自定义渠道原样不动。
            if (AppInfo.LegacyDefaultChannels.Any(
                    l => string.Equals(l, ch, StringComparison.OrdinalIgnoreCase)))
            {
                s.Channel = "https://downloads.example/apps/";
                // 语言键规范化；未知值按首次启动语言补齐。
                s.Lang = Loc.Normalize(s.Lang) ?? Loc.DetectDefault();
                s.Theme = s.Theme == "dark" ? "dark" : "light";
                // Only this migration branch writes the file; an ordinary load never saves.
                try { Save(s); } catch { /* 写失败不影响本次启动 */ }
                return s;
            }
            // Only the exact lowercase "dark" survives; "Dark" or any other value becomes light.
            s.Theme = s.Theme == "dark" ? "dark" : "light";
            // 语言键规范化；未知值按首次启动语言修复。
            s.Lang = Loc.Normalize(s.Lang) ?? Loc.DetectDefault();
            return s;
        }
        catch { return new LauncherSettings { Lang = Loc.DetectDefault() }; }   // 损坏就重来一遍，但仍按系统区域定语言
    }

    public void Save(LauncherSettings s)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The temp file sits in the same folder, so the overwriting move replaces the file in one
        // step.
        var tmp = Path + ".tmp";   // 原子写：先落临时文件再换名，避免半截配置
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, CatalogParser.Options), new System.Text.UTF8Encoding(false));
        File.Move(tmp, Path, overwrite: true);
    }
}
