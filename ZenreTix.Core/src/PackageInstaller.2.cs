/*
 * Installs packages fetched from a channel. DownloadVerifiedAsync copies a package into a staging
 * directory and checks its SHA-256. InstallAsync then either extracts a zip and runs the
 * PowerShell script inside it, or runs the downloaded installer directly, under a time limit
 * linked to the caller's token. PrepareSelfUpdateAsync downloads and extracts the launcher the
 * same way, but returns the script path and keeps the staging directory on success. Nonzero exit
 * codes become InstallException with a summary from FailureText, which AppUninstaller also uses
 * when it runs a manifest's uninstall script or exe.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZenreTix.Core;

/// <summary>Phase/percent(0–100)/message for install progress in the UI.</summary>
public sealed record InstallProgress(string Phase, double Percent, string Message);

/// <summary>Synchronous IProgress<T> — unlike Progress<T>, reports run inline on the reporting thread.</summary>
public sealed class SyncProgress<T>(Action<T> handler) : IProgress<T>
{
    /// <summary>
    /// The handler runs before Report returns, on the thread that reports, with no synchronization
    /// context involved.
    /// </summary>
    public void Report(T value) => handler(value);
}

/// <summary>
/// Installer engine: setup.exe (download→verify→execute) + zip+ps1 (download→verify→extract→execute).
/// Execution happens in a per-task %TEMP% staging directory that is removed afterwards.
/// </summary>
public sealed class PackageInstaller
{
    private readonly IChannel _channel;
    private readonly IScriptRunner _runner;
    private readonly string _tempRoot;

    /// <summary>
    /// Used only to run the script of a zip-install package.
    /// </summary>
    public string PowerShellExe { get; init; } = "powershell.exe";
    /// <summary>Process execution time limit (guards against GUI stalls). Default 30 min. On timeout → failure.</summary>
    public TimeSpan InstallTimeout { get; init; } = TimeSpan.FromMinutes(30);

    public PackageInstaller(IChannel channel, IScriptRunner runner, string? tempRoot = null)
    {
        _channel = channel;
        _runner = runner;
        _tempRoot = tempRoot ?? Path.Combine(Path.GetTempPath(), "ZenreTix");
    }

    public static string Sha256Of(string path)
    {
        using var fs = File.OpenRead(path);
        // Gives 64 lowercase hex characters; the comparison in DownloadVerifiedAsync ignores case
        // anyway.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    public async Task<string> DownloadVerifiedAsync(PackageInfo pkg, string dir, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // Both checks run before anything is downloaded, so a bad entry costs no network traffic.
        if (!ChannelPath.IsSafe(pkg.File)) throw new InstallException(Loc.T("install.unsafePkg"));
        if (string.IsNullOrWhiteSpace(pkg.Sha256)) throw new InstallException(Loc.T("install.noSha"));

        Directory.CreateDirectory(dir);
        // GetFileName drops any folders, so for example "apps/x/setup.exe" lands at dir/setup.exe
        // and the file stays inside dir.
        var dest = Path.Combine(dir, Path.GetFileName(pkg.File));

        progress?.Report(new InstallProgress("download", 0, Loc.T("install.downloading")));
        // The download value is scaled by 0.7, so 100 maps to 70, below the 72 used for verify and
        // the 80 used for install. Progress<double> delivers its callbacks asynchronously, unlike
        // SyncProgress.
        var dlProgress = new Progress<double>(p => progress?.Report(new InstallProgress("download", p * 0.7, Loc.T("install.downloading"))));
        await _channel.DownloadAsync(pkg.File, dest, dlProgress, ct).ConfigureAwait(false);

        progress?.Report(new InstallProgress("verify", 72, Loc.T("install.verifying")));
        // Hashing runs on the thread pool; the token only stops it if it has not started yet.
        var actual = await Task.Run(() => Sha256Of(dest), ct).ConfigureAwait(false);
        // The expected hash is trimmed and compared ignoring case, so " ABC…" in the catalog
        // matches "abc…".
        if (!string.Equals(actual, pkg.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // Removes the mismatched file so it cannot be run later; a failed delete is ignored
            // and the mismatch is still thrown.
            try { File.Delete(dest); } catch { }
            throw new ShaMismatchException();
        }
        return dest;
    }

    /// <summary>Zip extraction into dir/pkg, rejecting entries that would land outside it.</summary>
    public static string Extract(string zipPath, string dir)
    {
        var outDir = Path.Combine(dir, "pkg");
        // Clears a pkg folder left by an earlier extraction, so stale files cannot mix with the
        // new ones.
        if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        Directory.CreateDirectory(outDir);
        // The trailing separator stops a sibling such as ".../pkg2/x" from passing the prefix test
        // against ".../pkg".
        var full = Path.GetFullPath(outDir + Path.DirectorySeparatorChar);
        using (var za = ZipFile.OpenRead(zipPath))
        {
            // Zip-slip guard
            foreach (var e in za.Entries)
            {
                // Every entry is checked before any is written, so a rejected zip leaves pkg
                // empty.
                var target = Path.GetFullPath(Path.Combine(outDir, e.FullName));
                if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                    throw new InstallException(Loc.T("install.zipSlip"));
            }
        }
        ZipFile.ExtractToDirectory(zipPath, outDir, overwriteFiles: true);
        return outDir;
    }

    /// <summary>Per-task unique staging — parallel installs and leftovers from earlier runs must not conflict.</summary>
    private string NewWorkDir(string id, string version)
    {
        // The name takes the form id-version plus eight hex characters from a fresh Guid, so
        // repeated installs of the same version get different folders.
        var dir = Path.Combine(_tempRoot, $"{id}-{version}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public async Task InstallAsync(string id, string version, PackageInfo pkg, InstallInfo? install, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        var dir = NewWorkDir(id, version); // per-task — no conflicts with parallel installs
        try
        {
            var file = await DownloadVerifiedAsync(pkg, dir, progress, ct).ConfigureAwait(false);

            progress?.Report(new InstallProgress("install", 80, Loc.T("install.running")));
            RunResult result;
            // The run ends on either the caller's cancellation or InstallTimeout, whichever comes
            // first.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(InstallTimeout);
            try
            {
                if (pkg.Type == "zip-install")
                {
                    var extracted = Extract(file, dir);
                    // The script defaults to install.ps1 and must resolve inside the extracted
                    // folder, so a value like "..\x.ps1" is rejected.
                    var scriptPath = Path.GetFullPath(Path.Combine(extracted, install?.Script ?? "install.ps1"));
                    if (!scriptPath.StartsWith(Path.GetFullPath(extracted + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        throw new InstallException(Loc.T("install.unsafeScript"));
                    if (!File.Exists(scriptPath)) throw new InstallException(Loc.T("install.noScript", install?.Script ?? "install.ps1"));
                    result = await _runner.RunAsync(PowerShellExe, ProcessRunner.PowerShellArgs(scriptPath), extracted, limit.Token).ConfigureAwait(false);
                }
                else if (pkg.Type == "installer")
                {
                    // Runs the verified download itself, with pkg.Args or no arguments, using the
                    // staging directory as its working directory.
                    result = await _runner.RunAsync(file, pkg.Args ?? "", dir, limit.Token).ConfigureAwait(false);
                }
                else throw new InstallException(Loc.T("install.unknownType", pkg.Type));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && limit.IsCancellationRequested)
            {
                // This is reached only when the timeout fired and the caller did not cancel; a
                // caller's cancellation still propagates as OperationCanceledException. Minutes
                // are truncated, so a 90-second limit reports 1.
                throw new InstallException(Loc.T("install.timeout", (int)InstallTimeout.TotalMinutes));
            }

            // Only exit code 0 counts as success; any other code fails with the summarized output.
            if (result.ExitCode != 0)
                throw new InstallException(Loc.T("install.failed", FailureText.Summarize(result.Output)));
            progress?.Report(new InstallProgress("done", 100, Loc.T("install.done")));
        }
        finally
        {
            // Runs on success, failure, timeout and cancellation alike; a delete error, for
            // example a file still in use, is swallowed.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// Self-update staging: download/verify/unpack and return the script path — shutdown and script launch are the caller's (UI) responsibility.
    /// </summary>
    public async Task<string> PrepareSelfUpdateAsync(LauncherEntry l, IProgress<InstallProgress>? progress, CancellationToken ct)
    {
        // The launcher may only be updated from a zip-install package.
        if (l.Package == null || l.Package.Type != "zip-install")
            throw new InstallException(Loc.T("install.launcherPkgType"));
        var dir = NewWorkDir("launcher", l.Version);
        try
        {
            var zip = await DownloadVerifiedAsync(l.Package, dir, progress, ct).ConfigureAwait(false);
            progress?.Report(new InstallProgress("install", 80, Loc.T("install.unpacking")));
            var extracted = Extract(zip, dir);
            var script = Path.GetFullPath(Path.Combine(extracted, l.Install?.Script ?? "install.ps1"));
            // An unsafe path and a missing script share one error message.
            if (!script.StartsWith(Path.GetFullPath(extracted + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) || !File.Exists(script))
                throw new InstallException(Loc.T("install.launcherNoScript"));
            return script;
        }
        catch
        {
            // Cleanup happens only on failure; on success the folder must survive so the caller
            // can run the returned script.
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
    }
}

/// <summary>Summarize installer/script output for dialog display — strip wizard noise (caption lines mentioning "this window"), prefer error-like lines, then the last lines.</summary>
public static class FailureText
{
    /// <summary>
    /// Only the first matching prefix is removed from a line.
    /// </summary>
    private static readonly string[] Prefixes = { "설치 실패: ", "설치하지 못했어요: ", "설치하지 못했습니다: ", "제거 실패: ", "Install failed: ", "Uninstall failed: " };
    private static readonly System.Text.RegularExpressions.Regex Cause = new(@"못했습니다|실패|오류|다릅니다|없습니다|Exception|error|failed", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static string Summarize(string output)
    {
        // Splitting on '\n' and trimming also drops a trailing '\r', and blank lines disappear.
        var lines = (output ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        // Wizard title lines like "이 창을 사진으로 공유하지 마세요" are not the cause
        var wiz = lines.Where(l => !l.Contains("이 창") && !l.Contains("사진으로")).ToList();
        // Returned when the output is empty or holds only wizard title lines.
        if (wiz.Count == 0) return Loc.T("failure.noOutput");
        // Takes the last two lines that look like errors. For lines [a, "error x", b, "failed y",
        // c], that gives "error x" and "failed y", and c is appended next.
        var cause = wiz.Where(l => Cause.IsMatch(l)).TakeLast(2).ToList();
        var pick = cause.Count > 0 ? cause : wiz.TakeLast(2).ToList();
        // The final output line is always shown, added once at the end unless it is already
        // picked.
        if (!pick.Contains(wiz[^1])) pick.Add(wiz[^1]);
        return string.Join(" / ", pick.Select(Clean));
    }

    private static string Clean(string l)
    {
        foreach (var p in Prefixes) if (l.StartsWith(p, StringComparison.Ordinal)) { l = l[p.Length..]; break; }
        // Caps each line at 220 characters plus an ellipsis, so long paths or stack traces do not
        // flood the dialog.
        return l.Length <= 220 ? l : l[..220] + "…";
    }
}

/// <summary>manifest.uninstall runner — script (ps1, exit-code contract) takes precedence over exe (+ args).</summary>
public static class AppUninstaller
{
    public static async Task RunAsync(UninstallInfo? u, IScriptRunner runner, CancellationToken ct, string powershell = "powershell.exe")
    {
        // A manifest without an uninstall section cannot be uninstalled.
        if (u == null) throw new InstallException(Loc.T("uninstall.notSupported"));
        RunResult r;
        // When both Script and Exe are set, only the script runs.
        if (!string.IsNullOrWhiteSpace(u.Script))
        {
            var path = Environment.ExpandEnvironmentVariables(u.Script);
            if (!File.Exists(path)) throw new InstallException(Loc.T("uninstall.noScript", path));
            // The script runs with its own folder as the working directory, or "." when the path
            // has no folder part.
            r = await runner.RunAsync(powershell, ProcessRunner.PowerShellArgs(path), Path.GetDirectoryName(path) ?? ".", ct).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(u.Exe))
        {
            var path = Environment.ExpandEnvironmentVariables(u.Exe);
            if (!File.Exists(path)) throw new InstallException(Loc.T("uninstall.noExe", path));
            // envs expanded in args too — e.g. profile redirection like Postman's --profile-path=%AZURE_CONFIG_DIR%
            var args = u.Args == null ? "" : Environment.ExpandEnvironmentVariables(u.Args);
            r = await runner.RunAsync(path, args, Path.GetDirectoryName(path) ?? ".", ct).ConfigureAwait(false);
        }
        else throw new InstallException(Loc.T("uninstall.noMethod"));
        // A nonzero exit fails the uninstall with the same kind of output summary as a failed
        // install.
        if (r.ExitCode != 0) throw new InstallException(Loc.T("uninstall.failed", FailureText.Summarize(r.Output)));
    }

}

/// <summary>Checks whether a process with the given name is running; any failure counts as not running.</summary>
public sealed class SystemProcessProbe : IProcessProbe
{
    public bool IsRunning(string name)
    {
        try
        {
            var procs = Process.GetProcessesByName(name);
            var running = procs.Length != 0;
            // Only the count matters, so every Process object is disposed at once to release its
            // handle.
            foreach (var p in procs) p.Dispose();
            return running;
        }
        catch { return false; }
    }
}
