/*
 * Turns an app entry's shortcut target into a launch decision and starts it through the injected
 * starter, and handles default-app setup the same way. Resolve accepts an .exe inside an allowed
 * install root, or wscript/cscript in System32 hosting one script inside a root. CleanInside does
 * the text checks, and LinkStaysInside then rejects paths that leave the roots through links. Run
 * and SetDefaultApps turn every failure into an InstallException with localized text. CanRun and
 * CanDefaultApps repeat the checks with a starter that does nothing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZenreTix.Core;

/// <summary>
/// Runs installed apps from their shortcut target, limited to the allowed install roots,
/// and opens or applies the Windows default-app settings.
/// </summary>
public sealed class AppRunner
{
    private readonly IAppStarter _starter;
    /// <summary>
    /// Allowed install roots, normalized without trailing separators; every path Resolve accepts
    /// must sit strictly below one of them.
    /// </summary>
    private readonly string[] _roots;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(IntPtr h, System.Text.StringBuilder buf, uint len, uint flags);

    public AppRunner(IAppStarter starter, IEnumerable<string>? installRoots = null)
    {
        _starter = starter;
        // Roots that fail normalization become empty and are dropped, so with no valid roots every
        // path is Outside.
        _roots = (installRoots ?? DefaultRoots()).Select(NormRoot).Where(r => r.Length > 0).ToArray();
    }

    /// <summary>Per-user (LocalAppData) + per-machine (ProgramFiles) install roots.</summary>
    public static string[] DefaultRoots() => new[]
    {
        Environment.GetEnvironmentVariable("LOCALAPPDATA"),
        Environment.GetEnvironmentVariable("ProgramFiles"),
        Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
    }.Where(s => !string.IsNullOrWhiteSpace(s))!.Cast<string>().ToArray();

    private static string NormRoot(string r)
    {
        try { return Path.GetFullPath(r).TrimEnd('\\', '/'); } catch { return ""; }
    }

    /// <summary>
    /// Returns the full path when it is drive-absolute and lies INSIDE an allowed root (normalize + '\'
    /// boundary; blocks '..', '.', wildcards and ':' after the drive), else null (= Outside).
    /// </summary>
    private string? CleanInside(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string s = raw.Trim();
        // Reject invalid path characters and wildcard/quote characters.
        if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
        if (s.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0) return null;
        // UNC, volume GUID (\\?\Volume{…}) and device paths are out of the allowlist scheme by definition.
        if (!DriveAbs.IsMatch(s)) return null;          // Absolute, drive-letter-based only
        if (s.Substring(2).Contains(':')) return null;  // No ':' after the drive (alternate data streams)
        // Reject '.' and '..' segments.
        foreach (string seg in s.Split('\\', '/')) if (seg == ".." || seg == ".") return null;
        // Normalization happens only after the segment checks, so a path such as
        // C:\Apps\..\Windows\x.exe is refused before GetFullPath could turn it into an
        // innocent-looking full path.
        string full;
        try { full = Path.GetFullPath(s); } catch { return null; }
        if (!IsInsideRoots(full)) return null;
        return full;
    }

    /// <summary>
    /// Requires a separator right after the root, so "C:\AppsOld\x.exe" does not match the root
    /// "C:\Apps". The root itself never matches, because the path must be longer.
    /// </summary>
    private bool IsInsideRoots(string full) =>
        _roots.Any(r => full.Length > r.Length
                        && full.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                        && (full[r.Length] == '\\' || full[r.Length] == '/'));

    /// <summary>
    /// Also confirms that a symbolic link/junction (reparse point) does not escape from the lexically "inside" path.
    /// </summary>
    private bool LinkStaysInside(string full)
    {
        try
        {
            // Takes the first root that lexically contains the path; with nested roots, the one
            // listed first wins.
            string? root = _roots.FirstOrDefault(r => full.Length > r.Length
                && full.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                && (full[r.Length] == '\\' || full[r.Length] == '/'));
            if (root is null) return false;

            // Existing ancestor directories after the allowed root must not be reparse points.
            string current = root;
            // Walks down from the root one segment at a time. For root C:\Apps and
            // C:\Apps\Game\run.exe it checks C:\Apps\Game and then the file itself.
            foreach (string seg in full[root.Length..].Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, seg);
                // A name that is not an existing directory is probed as a file, so the last
                // segment is tested too.
                FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);
                if (!entry.Exists) return true; // From the missing component down, there is no reparse point (Launch also judges Missing).
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            }
            // A path that is not an existing file, such as a directory, is accepted here without
            // the final-path step.
            if (!File.Exists(full)) return true;

            // Second check: the path Windows resolves for the opened file must lie under a root as
            // written, or under a root's own resolved path, which covers roots that are themselves
            // links.
            string? real = FinalPath(full);
            // When the final path can't be read, the segment walk alone decides.
            if (real is null) return true;
            return IsInsideRoots(real) || _roots.Select(FinalPath).Any(r => r is not null
                && real.Length > r.Length
                && real.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                && real[r.Length] == '\\');
        }
        catch { return false; }
    }

    private static string? FinalPath(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            using var h = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, (FileOptions)0x02000000); // BACKUP_SEMANTICS (directory handle)
            var buf = new System.Text.StringBuilder(1024);
            // The API returns the needed size when the buffer is too small, so 0 or any value of
            // at least the capacity is treated as unknown.
            uint n = GetFinalPathNameByHandleW(h.DangerousGetHandle(), buf, (uint)buf.Capacity, 0);
            if (n == 0 || n >= buf.Capacity) return null;
            string f = buf.ToString();
            // Network targets map to a marker with no drive letter, so they never match a drive
            // root.
            if (f.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\network";
            // Strips the \\?\ prefix so that \\?\C:\Apps\x.exe compares against C:\Apps.
            if (f.StartsWith(@"\\?\")) f = f.Substring(4);
            return f.TrimEnd('\\');
        }
        catch { return null; }
    }

    /// <summary>
    /// Ok can launch, NoTarget has no shortcut target, Outside failed a type or path check, and
    /// Missing passed the checks but the file is absent.
    /// </summary>
    public enum Verdict { Ok, NoTarget, Outside, Missing }

    /// <summary>Resolves the shortcut target (TargetOf) into Verdict, exe, args and working directory.</summary>
    public (Verdict verdict, string exe, string? args, string workDir) Resolve(AppEntry a)
    {
        (string? target, string args)? t = ShortcutMaker.TargetOf(a);
        if (t is null) return (Verdict.NoTarget, "", null, "");
        string target = t.Value.target;
        // Only the target's extension is tested first, so a shortcut that points straight at a
        // script or a document is Outside before any path check.
        string ext = Path.GetExtension(target ?? "");
        // Only .exe targets are run.
        if (!ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)) return (Verdict.Outside, "", null, "");
        string exe, workDir;
        string args = t.Value.args;
        string leaf = Path.GetFileName(target);
        // wscript/cscript from System32 may only host a .vbs/.js script given as the single argument inside an allowed root.
        if (Interpreters.Contains(leaf, StringComparer.OrdinalIgnoreCase) && IsSystemDir(target))
        {
            // A null or malformed argument becomes an empty script path, which CleanInside
            // rejects, so the entry is Outside.
            string script = args is null ? "" : ScriptArg(args) ?? "";
            string? inside = CleanInside(script);
            if (inside is null || !ScriptExts.Contains(Path.GetExtension(inside), StringComparer.OrdinalIgnoreCase))
                return (Verdict.Outside, "", null, "");
            if (!LinkStaysInside(inside)) return (Verdict.Outside, "", null, ""); // Reject scripts reached through a reparse point
            // The interpreter lies outside every root, so it is launched by its full System32 path
            // with the script as its only argument.
            exe = Path.GetFullPath(target);
            // The working directory is the script's folder, not System32.
            workDir = Path.GetDirectoryName(inside) ?? "";
            // The interpreter is checked before the script, and Missing carries whichever path is
            // absent.
            if (!File.Exists(exe)) return (Verdict.Missing, exe, args, workDir);
            if (!File.Exists(inside)) return (Verdict.Missing, inside, args, workDir);
            return (Verdict.Ok, exe, "\"" + inside + "\"", workDir);  // Quote the script path in case of spaces
        }
        exe = CleanInside(target)!;
        if (exe is null || !LinkStaysInside(exe)) return (Verdict.Outside, "", null, "");
        // Plain executables run from their own folder, and blank arguments become null so the
        // starter passes none.
        workDir = Path.GetDirectoryName(exe) ?? "";
        if (!File.Exists(exe)) return (Verdict.Missing, exe, args, workDir);
        return (Verdict.Ok, exe,
                string.IsNullOrWhiteSpace(args) ? null : args,
                workDir);
    }

    /// <summary>wscript/cscript are trusted only when the executable lies directly in %SystemRoot%\System32 (no '..' segments).</summary>
    private static bool IsSystemDir(string exe)
    {
        string? sysRoot = Environment.GetEnvironmentVariable("SystemRoot");
        // Requiring a drive-absolute path stops a bare "wscript.exe" from matching through the
        // current directory.
        if (string.IsNullOrWhiteSpace(sysRoot) || !DriveAbs.IsMatch(exe)) return false;
        try
        {
            bool sys32 = string.Equals(
                (Path.GetDirectoryName(Path.GetFullPath(exe)) ?? "").TrimEnd('\\'),
                Path.Combine(Path.GetFullPath(sysRoot), "System32"), StringComparison.OrdinalIgnoreCase);
            // Checked on the raw text because GetFullPath above has already removed any "..", so
            // C:\Windows\System32\x\..\wscript.exe is refused.
            bool dots = exe.Split('\\', '/').Any(seg => seg == "..");
            return sys32 && !dots;
        }
        catch { return false; }
    }

    /// <summary>The single script argument of wscript args — rejects inner quotes and extra arguments.</summary>
    private static string? ScriptArg(string args)
    {
        if (string.IsNullOrWhiteSpace(args)) return null;
        string a = args.Trim();
        // A fully quoted "C:\Apps\My Tool\run.vbs" yields the inner path, while an unquoted
        // run.vbs /x contains a space and is refused.
        if (a.Length >= 2 && a[0] == '"' && a[a.Length - 1] == '"') a = a.Substring(1, a.Length - 2);
        else if (a.Contains(' ')) return null; // Unquoted with spaces = extra arguments
        return a.Contains('"') ? null : a;    // Don't contain internal quotes
    }

    /// <summary>Can run when installed and the target exists (for display only).</summary>
    public static bool CanRun(AppEntry a, string? installedVersion)
    {
        if (installedVersion is null) return false;
        // Builds a throwaway runner with the default roots and a starter that does nothing, so
        // only the path checks run.
        Verdict v = new AppRunner(new NullStarter()).Resolve(a).verdict;
        return v == Verdict.Ok || v == Verdict.Missing; // Missing also gives feedback of "file missing" on the action button
    }

    /// <summary>Only the approved default-apps settings URIs are accepted.</summary>
    private static bool SettingsUriOk(AppEntry a)
    {
        string? u = a.DefaultApps?.SettingsUri;
        return u is not null && SettingsUriRe.IsMatch(u);
    }

    private string? DefaultAppsScript(AppEntry a)
    {
        string? raw = a.DefaultApps?.Script;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Variables such as %LOCALAPPDATA% are expanded before the root check, so a script can be
        // configured relative to a root.
        string? s = CleanInside(Environment.ExpandEnvironmentVariables(raw));
        // The script must be a .ps1 inside a root and reached without links; anything else counts
        // as no script.
        return s is not null && Path.GetExtension(s).Equals(".ps1", StringComparison.OrdinalIgnoreCase) && LinkStaysInside(s)
            ? s : null;
    }

    /// <summary>Shown when installed and configured with an approved settings URI or a .ps1 script inside an allowed root.</summary>
    public static bool CanDefaultApps(AppEntry a, string? installedVersion)
    {
        if (installedVersion is null || a.DefaultApps is null) return false;
        var runner = new AppRunner(new NullStarter());
        // A valid settings URI alone is enough, and so is a valid script alone.
        return SettingsUriOk(a) || runner.DefaultAppsScript(a) is not null;
    }

    /// <summary>Windows Home edition (EditionID starting with "Core").</summary>
    public static bool IsHomeEdition()
    {
        try
        {
            if (!OperatingSystem.IsWindows()) return false;
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            string id = k?.GetValue("EditionID") as string ?? "";
            // Home editions report EditionIDs that begin with Core. Any read failure counts as not
            // Home.
            return id.StartsWith("Core", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Outside Home edition, runs the app's default-apps script with %SystemRoot%\System32\WindowsPowerShell\v1.0\powershell.exe (-Action Apply -Ask);
    /// otherwise opens the approved settings URI. Throws InstallException when neither is available or starting fails.
    /// </summary>
    public string SetDefaultApps(AppEntry a, string? installedVersion, string displayName, bool? isHome = null)
    {
        if (installedVersion is null) throw new InstallException(Loc.T("run.notInstalled"));
        // Callers can pass isHome to skip the registry read.
        bool home = isHome ?? IsHomeEdition();
        string sysRoot = Environment.GetEnvironmentVariable("SystemRoot");
        // Falls back to C:\Windows when SystemRoot is unset, so the PowerShell and explorer paths
        // still have a base.
        if (string.IsNullOrWhiteSpace(sysRoot)) sysRoot = @"C:\Windows";
        string? script = DefaultAppsScript(a);
        try
        {
            // Pro/Enterprise: run the app's default-apps script.
            if (!home && script is not null && File.Exists(script))
            {
                // PowerShell is taken by its full path under the system folder rather than looked
                // up by name.
                string ps = Path.Combine(sysRoot, @"System32\WindowsPowerShell\v1.0\powershell.exe");
                _starter.Start(ps,
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + script + "\" -Action Apply -Ask",
                    Path.GetDirectoryName(script) ?? sysRoot);
                return Loc.T("run.defaultsPolicy", displayName);
            }
            // Home/no script: settings URI (Windows decides the outcome).
            if (SettingsUriOk(a))
            {
                // The URI is passed to explorer.exe as its argument, so Windows opens the Settings
                // page it names.
                _starter.Start(Path.Combine(sysRoot, "explorer.exe"), a.DefaultApps!.SettingsUri!, sysRoot);
                return Loc.T(home ? "run.defaultsHome" : "run.defaultsOpened", displayName);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Start failures are replaced by a localized message that leaves out the original
            // exception; cancellations pass through unchanged.
            throw new InstallException(Loc.T("run.defaultsFailed", displayName));
        }
        // Reached when neither branch applies, for example a Home edition entry that has only a
        // script and no valid URI.
        throw new InstallException(Loc.T("run.defaultsNone", displayName));
    }

    /// <summary>Starts the app and returns the status message; throws InstallException when not installed, unresolvable or failing to start.</summary>
    public string Run(AppEntry a, string? installedVersion, string displayName)
    {
        if (installedVersion is null) throw new InstallException(Loc.T("run.notInstalled"));
        var (verdict, exe, args, workDir) = Resolve(a);
        // Resolve runs again at launch time, so a file that has vanished since the display check
        // is reported as Missing.
        switch (verdict)
        {
            case Verdict.NoTarget: throw new InstallException(Loc.T("run.noTarget"));
            case Verdict.Outside: throw new InstallException(Loc.T("run.outside"));
            case Verdict.Missing: throw new InstallException(Loc.T("run.fileMissing", displayName));
        }

        try { _starter.Start(exe, args, workDir); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InstallException(Loc.T("run.failed", displayName));
        }
        return Loc.T("run.started", displayName);
    }

    // Drive-absolute paths only (UNC and device paths are always denied).
    private static readonly Regex DriveAbs = new(@"^[A-Za-z]:[\\/]", RegexOptions.Compiled);
    private static readonly string[] Interpreters = { "wscript.exe", "cscript.exe" };
    /// <summary>
    /// Script extensions the interpreter branch accepts, compared case-insensitively.
    /// </summary>
    private static readonly string[] ScriptExts = { ".vbs", ".js" };
    // Only approved default-app UI URIs (no arguments or with registeredAppUser alone) are allowed.
    private static readonly Regex SettingsUriRe = new(
        @"^ms-settings:defaultapps(\?registeredAppUser=[A-Za-z0-9%._-]{1,80})?$", RegexOptions.Compiled);
    /// <summary>
    /// Starter that ignores every call; the static display checks use it.
    /// </summary>
    private sealed class NullStarter : IAppStarter { public void Start(string target, string? args, string workDir) { } }
}
