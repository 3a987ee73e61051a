/*
 * Builds, checks and removes desktop shortcuts for app entries, and does all link and folder work
 * through the injected IShortcutWriter. NameOf and TargetOf turn an AppEntry into a link name and
 * an expanded target. EnsureAsync combines these with an optional icon, fetched over an IChannel
 * into the icon directory. Shortcuts created here carry Marker at the end of their description,
 * and RemoveIfOurs deletes only links that still have it and point at the same target and
 * arguments. RemoveListed instead follows the entry's own removal list across the desktop and
 * Start-menu programs folders.
 */
using System.IO;

namespace ZenreTix.Core;

/// 바탕화면 바로가기를 만들고 지운다.
public sealed class ShortcutMaker(IShortcutWriter writer, string iconDir)
{
    /// <summary>
    /// Characters a link name may not contain; NameOk rejects a name holding any of them, while
    /// NameOf strips them out.
    /// </summary>
    private static readonly char[] BadNameChars = ['\\', '/', ':', '*', '?', '"', '<', '>', '|', '\0'];
    private readonly IShortcutWriter _writer = writer;
    private readonly string _iconDir = iconDir;

    /// <summary>
    /// Appended to the description of every shortcut EnsureAsync creates; RemoveIfOurs counts a
    /// link as self-made only when its description ends with exactly this text, compared ordinally.
    /// </summary>
    public const string Marker = " · melnorex 런처가 만듦";

    /// <summary>
    /// A usable name is non-blank, at most 80 characters before trimming, and free of BadNameChars;
    /// null fails the first test.
    /// </summary>
    public static bool NameOk(string n) =>
        !string.IsNullOrWhiteSpace(n) && n.Length <= 80 && n.IndexOfAny(BadNameChars) < 0;

    /// <summary>
    /// Uses the configured shortcut name, trimmed, when NameOk accepts it. Otherwise it strips bad
    /// and control characters from the app name and falls back to Id when nothing is left, e.g.
    /// Name "a/b" with no configured name gives "ab".
    /// </summary>
    public static string NameOf(AppEntry a)
    {
        var n = a.Shortcut?.Name;
        if (NameOk(n)) return n!.Trim();
        var auto = new string((a.Name ?? "").Where(c => Array.IndexOf(BadNameChars, c) < 0
                                                        && !char.IsControl(c)).ToArray()).Trim();
        return auto.Length > 0 ? auto : a.Id;
    }

    /// <summary>
    /// Exe wins over Lnk when both are set. Environment variables are expanded in the chosen path
    /// and in Args, and blank Args become null. Null means no Launch or no path, which CanMake and
    /// EnsureAsync read as no target.
    /// </summary>
    public static (string exe, string? args)? TargetOf(AppEntry a)
    {
        var launch = a.Launch;
        if (launch == null) return null;
        var raw = !string.IsNullOrWhiteSpace(launch.Exe) ? launch.Exe : launch.Lnk;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        return (Environment.ExpandEnvironmentVariables(raw!),
                string.IsNullOrWhiteSpace(launch.Args) ? null : Environment.ExpandEnvironmentVariables(launch.Args!));
    }

    public static bool CanMake(AppEntry a) => TargetOf(a) != null;

    /// <summary>
    /// The link always sits directly in the desktop folder under NameOf, so EnsureAsync,
    /// DesktopShortcutExists and RemoveIfOurs all look at the same path.
    /// </summary>
    private string LnkPath(AppEntry a) => Path.Combine(_writer.DesktopDir, NameOf(a) + ".lnk");

    /// <summary>
    /// Only icon paths ending in .ico are used, stored as Id.ico. Caught download errors are
    /// swallowed, so an icon saved earlier at that path is still returned. Null makes EnsureAsync
    /// fall back to the target exe's icon.
    /// </summary>
    private async Task<string?> PrepareIconAsync(AppEntry a, IChannel? ch, CancellationToken ct)
    {
        var rel = a.Shortcut?.Icon;
        if (string.IsNullOrWhiteSpace(rel) || !rel!.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            return null;
        var dest = Path.Combine(_iconDir, a.Id + ".ico");
        if (ch != null)
        {
            try
            {
                var bytes = await ch.ReadBytesAsync(rel!, ct).ConfigureAwait(false);
                // Empty responses and those over 524,288 bytes are ignored and leave any existing
                // file untouched.
                if (bytes.Length > 0 && bytes.Length <= AdEngine.MaxIconBytes)
                {
                    Directory.CreateDirectory(_iconDir);
                    File.WriteAllBytes(dest, bytes);
                }
            }
            catch (Exception ex) when (ex is ChannelException or IOException or UnauthorizedAccessException) { }
        }
        return File.Exists(dest) ? dest : null;
    }

    public bool DesktopShortcutExists(AppEntry a)
    {
        // Any writer exception is reported as no shortcut.
        try { return _writer.Exists(LnkPath(a)); }
        catch { return false; }
    }

    /// 바로가기를 만들어준다. ① 기존 같은 이름(설치가 만든 것) → MadeByInstall, ② 남이 만든 것 → 그대로
    /// 둔다, ③ 없으면 만든다.
    public async Task<ShortcutOutcome> EnsureAsync(AppEntry a, IChannel? ch,
                                                   CancellationToken ct, bool? existedBefore = null)
    {
        var name = NameOf(a);
        try
        {
            var tgt = TargetOf(a);
            if (tgt == null) return new(ShortcutResult.NoTarget, Loc.T("shortcut.noTarget"));
            var lnk = LnkPath(a);
            // An existing link is never overwritten. A caller that saw no link before an install
            // passes existedBefore false, and the link is then reported as made by the install;
            // null or true reports AlreadyExists.
            if (_writer.Exists(lnk))
            {
                if (existedBefore == false)
                    return new(ShortcutResult.MadeByInstall, Loc.T("shortcut.created", name));
                return new(ShortcutResult.AlreadyExists, Loc.T("shortcut.exists", name));
            }
            // Checked only after the existence test, so a present link is still reported even when
            // its target file is gone.
            if (!File.Exists(tgt.Value.exe))
                return new(ShortcutResult.NoTarget, Loc.T("shortcut.noTargetFile", tgt.Value.exe));

            var icon = await PrepareIconAsync(a, ch, ct).ConfigureAwait(false);
            // The working directory is the target's folder, and the icon falls back to the exe
            // itself.
            var workDir = Path.GetDirectoryName(tgt.Value.exe);
            _writer.Create(lnk, tgt.Value.exe, tgt.Value.args, workDir,
                      icon ?? tgt.Value.exe, a.Name + Marker);
            return new(ShortcutResult.Created, Loc.T("shortcut.created", name));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation still reaches the caller; every other error becomes Failed with its
            // message.
            return new(ShortcutResult.Failed, Loc.T("shortcut.failed", e.Message));
        }
    }

    public static bool CanRemove(AppEntry a) => (a.Shortcut?.Remove?.Count ?? 0) > 0;

    /// 목록에 적힌 바로가기·폴더를 하나씩 지운다. 이름이나 위치가 맞지 않는 것, .lnk 아닌 것이 든 폴더는
    /// 건드리지 않고 blocked 로 남긴다.
    public ShortcutRemoval RemoveListed(AppEntry a)
    {
        // Counts removed .lnk files: one per deleted link, or the number of entries in a deleted
        // folder.
        int removed = 0;
        var blocked = new List<string>();
        var failedLst = new List<string>();
        foreach (var r in a.Shortcut?.Remove ?? [])
        {
            try
            {
                // Entries with an unusable name, or a location other than "desktop" or "programs",
                // are reported as blocked and never attempted.
                if (!NameOk(r.Name) || (r.Where != "desktop" && r.Where != "programs"))
                {
                    blocked.Add(r.Name ?? "?");
                    continue;
                }
                var p = Path.Combine(r.Where == "desktop" ? _writer.DesktopDir : _writer.ProgramsDir, r.Name!);
                if (r.Name!.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    if (!_writer.Exists(p)) continue;             // 이미 없음 - 세지 않음
                    _writer.Delete(p);
                    // Success is judged by re-checking existence after Delete, not by the absence
                    // of an exception.
                    if (_writer.Exists(p)) failedLst.Add(r.Name!);  // 권한·사용 중 등
                    else removed++;
                }
                else if (_writer.FolderExists(p))
                {
                    // A folder is deleted only when every entry ends in .lnk; an empty folder
                    // passes and adds zero.
                    var entries = _writer.FolderEntries(p);
                    if (entries.Any(e => !e.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)))
                    { blocked.Add(r.Name!); continue; }      // 폴더 안에 다른 것 - 그대로
                    _writer.DeleteFolder(p);
                    if (_writer.FolderExists(p)) failedLst.Add(r.Name!);
                    else removed += entries.Length;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A null list item throws at the name check and is recorded here as "?" with the
                // exception text.
                failedLst.Add((r?.Name ?? "?") + ": " + e.Message);
            }
        }
        return new ShortcutRemoval(removed, blocked, failedLst);
    }

    /// 바탕화면 바로가기가 같은 대상·인자를 가리키고 꼬리표도 있을 때만 지운다.
    public bool RemoveIfOurs(AppEntry a)
    {
        try
        {
            // Deletion needs every check to pass: the link exists and reads back, its description
            // ends with Marker, its target matches ignoring case, and its arguments match after
            // trimming, with null counted as empty. Any exception yields false.
            var tgt = TargetOf(a);
            if (tgt == null) return false;
            var lnk = LnkPath(a);
            if (!_writer.Exists(lnk)) return false;
            var r = _writer.Read(lnk);
            if (r == null) return false;
            if (!(r.Value.description ?? "").EndsWith(Marker, StringComparison.Ordinal)) return false;
            if (!string.Equals(r.Value.target, tgt.Value.exe, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(r.Value.args.Trim(), (tgt.Value.args ?? "").Trim(),
                               StringComparison.OrdinalIgnoreCase)) return false;
            _writer.Delete(lnk);
            return true;
        }
        catch { return false; }
    }
}
