/*
 * Finds the installed version either from a version file's contents or from a registry value named
 * by a path-like string, and normalizes both through Versions.TryParse. Null means nothing was
 * found, and an empty string means something was found but could not be parsed.
 */
using Microsoft.Win32;

namespace ZenreTix.Core;

/// <summary>설치 버전 감지(레지스트리/파일).</summary>
public static class Detector
{
    /// <summary>설치된 버전. 파일이면 내용, 레지스트리면 값. 파싱할 수 없으면 빈 문자열, 찾지 못하면 null.</summary>
    public static string? InstalledVersion(DetectInfo? d)
    {
        if (d == null) return null;
        // When VersionFile is set, the registry is never consulted, even if the file is missing.
        if (!string.IsNullOrWhiteSpace(d.VersionFile))
        {
            var path = Environment.ExpandEnvironmentVariables(d.VersionFile);
            if (!File.Exists(path)) return null;
            // A read failure is reported like unparsable content, as an empty string.
            try { return Versions.TryParse(File.ReadAllText(path), out var ver) ? ver.ToString() : ""; }
            catch { return ""; }
        }
        if (!string.IsNullOrWhiteSpace(d.Registry)) return FromRegistry(d.Registry);
        return null;
    }

    // 형식: `HKCU\Software\Foo\Bar` — 첫 \ 앞은 하이브, 마지막 \ 뒤는 값 이름, 그 사이는 키 경로.
    private static string? FromRegistry(string spec)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var firstSep = spec.IndexOf('\\');
        var lastSep = spec.LastIndexOf('\\');
        // At least two backslashes and a non-empty hive are needed: "HKCU\Foo" has its first and
        // last backslash at the same index, so it returns null.
        if (firstSep <= 0 || lastSep <= firstSep) return null;
        var hive = spec[..firstSep];
        var name = spec[(lastSep + 1)..];
        try
        {
            using var key = hive.ToUpperInvariant() switch
            {
                "HKCU" or "HKEY_CURRENT_USER" => Registry.CurrentUser.OpenSubKey(spec[(firstSep + 1)..lastSep]),
                "HKLM" or "HKEY_LOCAL_MACHINE" => Registry.LocalMachine.OpenSubKey(spec[(firstSep + 1)..lastSep]),
                _ => null
            };
            var v = key?.GetValue(name)?.ToString();
            // A missing key or value gives null; a present value that does not parse gives an
            // empty string.
            return v is null ? null : (Versions.TryParse(v, out var ver) ? ver.ToString() : "");
        }
        catch { return null; } }
}
