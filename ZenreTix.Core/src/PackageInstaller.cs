/*
 * Downloads a catalog package into a new temporary work folder and checks its SHA-256 against the
 * catalog value. It then either unpacks a zip and runs its PowerShell script, or runs a downloaded
 * installer directly, always under a time limit. Each operation has one CreepingReporter: download
 * fills 0–70%, verification 70–74% and installation 74–99%, and that reporter must live from
 * download through install so the bar keeps moving. WindowsPrompt decides whether to warn that a
 * Windows confirmation may appear, FailureText shortens script output into a failure reason, and
 * AppUninstaller runs the catalog's uninstall step.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ZenreTix.Core;

// 다운로드→무결성 확인→설치.
// 조작된 설치파일을 실행하지 않도록 SHA-256 검증. 임시 작업 디렉터리.
public sealed class PackageInstaller
{
    private readonly IChannel _channel;
    private readonly IScriptRunner _runner;
    private readonly string _tempRoot;

    // 진행 구간(%): 다운로드 0–70, 검증 70–74, 설치 74–99.
    private const double DownloadEnd = 70, VerifyEnd = 74, InstallStart = 74, InstallEnd = 99;

    /// <summary>크리핑 상한까지 남겨 두는 꼬리.</summary>
    internal const double DownloadLead = 0.09;
    public ITickSource? Ticks { get; init; }
    /// <summary>
    /// Used as the program for zip-install scripts; init lets a caller point at another PowerShell
    /// executable.
    /// </summary>
    public string PowerShellExe { get; init; } = "powershell.exe";

    /// <summary>설치 스크립트 상한. 대화상자에 답하지 않는 스크립트가 화면을 잠그지 않게 한다.</summary>
    public TimeSpan InstallTimeout { get; init; } = TimeSpan.FromMinutes(30);

    public PackageInstaller(IChannel channel, IScriptRunner runner, string? tempRoot = null)
    {
        _channel = channel;
        _runner = runner;
        // Without a temp root, work folders go under the system temp path in a profile-specific
        // subfolder, and every NewWorkDir call makes a uniquely named child of it.
        _tempRoot = tempRoot
            ?? Path.Combine(Path.GetTempPath(), AppInfo.Profile.TempDirName);
    }

    /// <summary>
    /// Hashes the whole file as a stream and returns 64 lowercase hex characters; the later
    /// comparison ignores case, so catalog hashes in either case match.
    /// </summary>
    public static string Sha256Of(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>패키지를 받아 내용을 검증하고 dir 에 둔다. 받은 파일 경로를 돌린다.</summary>
    public async Task<string> DownloadVerifiedAsync(PackageInfo pkg, string dir,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // The reporter is disposed when this method returns, which suits a plain download;
        // InstallAsync creates its own reporter so creeping continues into the install stage.
        using var rep = new CreepingReporter(progress, Ticks);
        return await DownloadVerifiedCoreAsync(pkg, dir, rep, ct).ConfigureAwait(false);
    }

    /// <summary>rep 은 받는 쪽(InstallAsync 등)이 소유한다. 거기서 끝나기 전까지 크리핑을 멈추면 안 된다.</summary>
    private async Task<string> DownloadVerifiedCoreAsync(PackageInfo pkg, string dir,
        CreepingReporter rep, CancellationToken ct)
    {
        // Both checks run before anything is written, and a missing hash is rejected rather than
        // skipped, so no package is downloaded without a value to verify it against.
        if (!ChannelPath.IsSafe(pkg.File)) throw new InstallException(Loc.T("install.unsafePkg"));
        if (string.IsNullOrWhiteSpace(pkg.Sha256)) throw new InstallException(Loc.T("install.noSha"));

        Directory.CreateDirectory(dir);
        // Only the file-name part of pkg.File is kept, so the download lands directly in dir
        // whatever folders the channel path contains.
        var dest = Path.Combine(dir, Path.GetFileName(pkg.File));

        rep.Stage("download", 0, DownloadEnd, Loc.T("install.downloading"));
        rep.Lead(DownloadLead);

        // 다시 연결하는 동안에는 그 사실을 문구로 보이고, 연결이 돌아오면 원래 문구로 되돌린다.
        var reconnecting = false;
        // Runs synchronously for each status and maps bytes onto the 0–70 band, e.g. 35 MB
        // received of 50 MB gives 35 * 70 / 50 = 49%. An Attempt above zero means a retry and
        // shows the reconnect text. The first ordinary status after a retry restores the download
        // text, then falls through to the usual update.
        var onStatus = new SyncProgress<DownloadStatus>(s =>
        {
            if (s.Attempt > 0)
            {
                reconnecting = true;
                rep.Real(s.Total > 0 ? s.Received * DownloadEnd / s.Total : 0,
                    Loc.T("install.reconnecting", s.Attempt, HttpChannel.DefaultMaxRetries));
                return;
            }
            if (reconnecting)
            {
                reconnecting = false;
                rep.Real(s.Total > 0 ? s.Received * DownloadEnd / s.Total : 0,
                    Loc.T("install.downloading"));
            }
            if (s.Total > 0)
                rep.Real(s.Received * DownloadEnd / s.Total, null);
            else
            {
                // 총량을 모르면 구간 전체를 경과로 채우고 받은 양을 MB 로 보인다(CreepingReporter 주석).
                rep.Lead(1);
                // With an unknown total, real progress stays at 0 and only the text moves, e.g.
                // 3,670,016 bytes / 1,048,576 = "3.7"; invariant culture keeps the decimal point a
                // dot in every language.
                rep.Real(0, Loc.T("install.downloadingMb", (s.Received / 1048576.0).ToString("F1", CultureInfo.InvariantCulture)));
            }
        });
        await _channel.DownloadWithStatusAsync(pkg.File, dest, onStatus, ct).ConfigureAwait(false);

        rep.Stage("verify", DownloadEnd, VerifyEnd, Loc.T("install.verifying"));
        // Hashing runs on the thread pool so a large package does not block the caller; the token
        // only prevents the hash from starting, not one already running.
        var got = await Task.Run(() => Sha256Of(dest), ct).ConfigureAwait(false);
        // The catalog hash is trimmed first. On mismatch the file is deleted, with delete errors
        // ignored, so a file that failed the check is not left behind.
        if (!string.Equals(got, pkg.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            try { File.Delete(dest); } catch { }
            throw new ShaMismatchException();
        }
        return dest;
    }

    /// <summary>패키지를 임시 폴더(=dir/pkg)에 푼다. 압축 안의 경로가 밖으로 새면 InstallException.</summary>
    public static string Extract(string zipPath, string dir)
    {
        // Any earlier pkg folder is removed first so old files never mix with the new contents.
        var target = Path.Combine(dir, "pkg");
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(target);
        // The trailing separator stops a sibling from passing the prefix test: an entry
        // "..\pkg2\a" resolves to dir\pkg2\a, which starts with dir\pkg but not with dir\pkg\.
        var baseFull = Path.GetFullPath(target + Path.DirectorySeparatorChar);
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            // Every entry is checked before anything is written, so one entry that leaves the
            // folder stops the whole extraction with nothing unpacked.
            foreach (var e in zip.Entries)
            {
                var p = Path.GetFullPath(Path.Combine(target, e.FullName));
                if (!p.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    throw new InstallException(Loc.T("install.zipSlip"));
            }
        }

        ZipFile.ExtractToDirectory(zipPath, target, true);
        return target;
    }

    private string NewWorkDir(string id, string version)
    {
        // The name joins id, version and the first 8 hex digits of a new GUID, e.g.
        // "viewer-1.2.0-3f9a0c1b", so repeated installs of one version never share a folder.
        var dir = Path.Combine(_tempRoot, $"{id}-{version}-{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>다운로드 → 검증 → 전용 경로로 설치. 항상 임시 작업 폴더를 치운다.</summary>
    public async Task InstallAsync(string id, string version, PackageInfo pkg, InstallInfo? install,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // Created before the try, so a failure here leaves nothing to clean up.
        var dir = NewWorkDir(id, version);
        // 이 보고자는 받는 동안에도 진행을 계속 그려야 하므로 설치가 끝날 때까지 살아 있어야 한다.
        using var rep = new CreepingReporter(progress, Ticks);
        try
        {
            var packageFile = await DownloadVerifiedCoreAsync(pkg, dir, rep, ct).ConfigureAwait(false);

            // 설치 스크립트에 쓰는 상한.
            RunResult res;
            // The linked source fires on user cancellation or after InstallTimeout. It only covers
            // the install step; the download above uses ct alone.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(InstallTimeout);
            try
            {
            if (pkg.Type == "zip-install")
            {
                rep.Stage("install", InstallStart, InstallEnd, Loc.T("install.running"));
                var extracted = Extract(packageFile, dir);
                // The script defaults to install.ps1 and is resolved inside the extracted folder;
                // the prefix check rejects a catalog path such as "..\x.ps1" that points outside
                // it.
                var scriptPath = Path.GetFullPath(Path.Combine(extracted, install?.Script ?? "install.ps1"));
                var baseDir = Path.GetFullPath(extracted + Path.DirectorySeparatorChar);
                if (!scriptPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    throw new InstallException(Loc.T("install.unsafeScript"));
                if (!File.Exists(scriptPath))
                    throw new InstallException(Loc.T("install.noScript", install?.Script ?? "install.ps1"));
                // The same range is staged again to replace the message once the unpacked contents
                // show whether a Windows confirmation may appear.
                rep.Stage("install", InstallStart, InstallEnd,
                    Loc.T(WindowsPrompt.MayAsk(extracted) ? "install.runningConfirm" : "install.running"));
                res = await _runner.RunAsync(PowerShellExe,
                    ProcessRunner.PowerShellArgs(scriptPath, ""), extracted, limit.Token).ConfigureAwait(false);
            }
            else if (pkg.Type == "installer")
            {
                rep.Stage("install", InstallStart, InstallEnd, Loc.T("install.runningConfirm"));
                // For "installer" the downloaded file itself runs with the catalog arguments, with
                // the work folder as its working directory.
                res = await _runner.RunAsync(packageFile, pkg.Args ?? "", dir, limit.Token).ConfigureAwait(false);
            }
            else throw new InstallException(Loc.T("install.unknownType", pkg.Type));
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && limit.IsCancellationRequested)
            {
                // 사용자 취소가 아니라 상한에 걸린 경우만 시간 초과로 알린다.
                throw new InstallException(Loc.T("install.timeout", (int)InstallTimeout.TotalMinutes));
            }
            // A nonzero exit code fails with a summary of the output, so Finish is reached only
            // after a successful run.
            if (res.ExitCode != 0) throw new InstallException(Loc.T("install.failed", FailureText.Summarize(res.Output)));
            rep.Finish("done", Loc.T("install.done"));
        }
        finally
        {
            // Runs after success, failure, cancellation or timeout; delete errors are ignored so
            // they never replace the original exception.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>
    /// 런처가 제 실행 파일을 직접 바꿔치기할 수는 없어서(돌리는 중인 파일은 잠긴다), 임시 폴더에 내려받아 풀어 두고
    /// 돌릴 install.ps1 경로만 돌려준다. 실패하면 임시 폴더를 치운다.
    /// </summary>
    public async Task<string> PrepareSelfUpdateAsync(LauncherEntry launcher,
        IProgress<InstallProgress> progress, CancellationToken ct)
    {
        // Only zip-install is accepted because the result must be a script inside an unpacked
        // package.
        if (launcher.Package is null || launcher.Package.Type != "zip-install")
            throw new InstallException(Loc.T("install.launcherPkgType"));
        // Unlike InstallAsync, the folder is kept on success because the returned script lives in
        // it and is run later by the caller.
        var dir = NewWorkDir("launcher", launcher.Version);
        using var rep = new CreepingReporter(progress, Ticks);
        try
        {
            var zip = await DownloadVerifiedCoreAsync(launcher.Package, dir, rep, ct).ConfigureAwait(false);
            rep.Stage("install", InstallStart, InstallEnd, Loc.T("install.unpacking"));
            var extracted = Extract(zip, dir);
            var scriptPath = Path.GetFullPath(Path.Combine(extracted, launcher.Install?.Script ?? "install.ps1"));
            var baseDir = Path.GetFullPath(extracted + Path.DirectorySeparatorChar);
            // The outside-path check and the missing-file check share one condition and one
            // message.
            if (!scriptPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) || !File.Exists(scriptPath))
                throw new InstallException(Loc.T("install.launcherNoScript"));
            // Leaves the bar at the end of the install band without calling Finish, since the
            // script has not run yet.
            rep.Real(InstallEnd, null);
            return scriptPath;
        }
        catch
        {
            // Only failures remove the folder; the exception is rethrown unchanged.
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
    }
}

/// <summary>
/// 풀어 둔 패키지를 살펴 설치 중에 Windows 확인창(UAC)이 뜰 수 있는지 추정한다.
/// .msi 가 있거나, 스크립트(.ps1/.psm1/.cmd/.bat/.vbs)가 너무 크거나 권한 상승·루트 인증서 등록·msiexec
/// 흔적을 담거나, exe 가 권한 상승(requireAdministrator/highestAvailable)을 선언하면 뜰 수 있다고 본다.
/// 추정만 하고 상승을 강요하지는 않는다. 파일을 읽지 못하면 뜰 수 있는 쪽으로 본다.
/// </summary>
public static class WindowsPrompt
{
    /// <summary>
    /// Scripts over 4 MiB count as possibly prompting without being read; exes over 128 MiB are
    /// never scanned and so never count.
    /// </summary>
    private const long MaxScriptBytes = 4L << 20, MaxExeBytes = 128L << 20;
    /// <summary>
    /// Case-insensitive. It matches "runas" or "msiexec" as whole words, and root-store imports
    /// only when the store name follows on the same line.
    /// </summary>
    private static readonly Regex ScriptMarker = new(
        @"\brunas\b|X509Store\b[^\r\n]*\bRoot\b|StoreName\]::Root\b|Import-(?:Pfx)?Certificate\b[^\r\n]*\\Root\b|certutil(?:\.exe)?\b[^\r\n]*-addstore|\bmsiexec\b",
        RegexOptions.IgnoreCase);
    private static readonly string[] ScriptExts = [".ps1", ".psm1", ".cmd", ".bat", ".vbs"];

    public static bool MayAsk(string pkgDir)
    {
        // MSI 는 언제나, 스크립트는 너무 크거나 표식이 있으면, exe 는 매니페스트에 권한 상승을 선언했으면 해당한다.
        try
        {
            // Walks every file in all subfolders and returns on the first hit, so an .msi anywhere
            // ends the search at once.
            foreach (var f in Directory.EnumerateFiles(pkgDir, "*", SearchOption.AllDirectories))
            {
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".msi") return true;
                var len = new FileInfo(f).Length;
                if (Array.IndexOf(ScriptExts, ext) >= 0)
                {
                    // A script is passed over only when it is small enough to read and has no
                    // marker.
                    if (len <= MaxScriptBytes && !ScriptMarker.IsMatch(File.ReadAllText(f)))
                        continue;
                    return true;
                }
                if (ext == ".exe" && len <= MaxExeBytes && ContainsAny(f, ExeMarkers))
                    return true;
            }
            // False only after every file has been checked without a hit; read errors below count
            // as true.
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    private static readonly byte[][] ExeMarkers =
    [
        "requireAdministrator"u8.ToArray(),
        "highestAvailable"u8.ToArray(),
    ];

    private static bool ContainsAny(string path, byte[][] needles)
    {
        // The overlap is the longest needle minus one: "requireAdministrator" is 20 bytes, so 19
        // bytes carry over between reads.
        var overlap = needles.Max(n => n.Length) - 1;
        var buf = new byte[(1 << 20) + overlap];
        using var fs = File.OpenRead(path);
        var fill = 0; int n;
        // Each pass searches the bytes carried over plus the new read, then copies the last
        // overlap bytes to the front. A needle split across two 1 MiB reads is still found, and
        // markers match only as exact ASCII bytes.
        while ((n = fs.Read(buf, fill, buf.Length - fill)) > 0)
        {
            var data = buf.AsSpan(0, fill + n);
            foreach (var needle in needles)
                if (data.IndexOf(needle) >= 0) return true;
            // Min keeps short reads from copying more bytes than exist.
            fill = Math.Min(overlap, data.Length);
            data[^fill..].CopyTo(buf);
        }
        return false;
    }
}

/// <summary>설치·제거 과정에서 나온 출력 꼬리에서 실패 이유의 앞머리를 뽑는다.</summary>
public static class FailureText
{
    private static readonly Regex Cause = new("못했습니다|실패|오류|다릅니다|없습니다|Exception|error|failed", RegexOptions.IgnoreCase);
    // 스크립트가 실패 줄 앞에 붙이는 접두. 요약에서는 떼어 낸다.
    private static readonly string[] Prefixes =
        ["설치 실패: ", "설치하지 못했어요: ", "설치하지 못했습니다: ", "제거 실패: ", "Install failed: ", "Uninstall failed: "];

    public static string Summarize(string output)
    {
        // Splitting on '\n' with trimming also drops '\r', empty lines are removed, and lines
        // containing either filtered phrase are skipped.
        var lines = (output ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(l => !l.Contains("이 창") && !l.Contains("사진으로")).ToList();
        if (lines.Count == 0) return Loc.T("failure.noOutput");
        // Keeps the last two lines that match Cause, or else the last two lines, then adds the
        // final line if it is missing. E.g. A, "error x", B, "failed y", C gives "error x / failed
        // y / C".
        var hits = lines.Where(l => Cause.IsMatch(l)).TakeLast(2).ToList();
        List<string> chosen = hits.Count > 0 ? hits : lines.TakeLast(2).ToList();
        if (!chosen.Contains(lines[^1])) chosen.Add(lines[^1]);
        return string.Join(" / ", chosen.Select(Clean));
    }

    private static string Clean(string l)
    {
        foreach (var p in Prefixes)
            if (l.StartsWith(p, StringComparison.Ordinal)) { l = l[p.Length..]; break; }
        // At most one prefix is removed, the first that matches; lines over 220 characters are cut
        // and marked with an ellipsis.
        return l.Length > 220 ? l[..220] + "…" : l;
    }
}

/// <summary>
/// 카탈로그에 선언된 제거 방식(스크립트 또는 exe)을 실행한다.
/// 경로와 인수의 환경 변수는 펼쳐서 쓴다.
/// </summary>
public static class AppUninstaller
{
    /// <summary>
    /// A script takes priority over an exe. Paths and arguments are expanded from environment
    /// variables and must exist. Each runs in its own folder, or "." when no directory can be
    /// taken, and a nonzero exit fails with a summary of the output.
    /// </summary>
    public static async Task RunAsync(UninstallInfo? uninstall, IScriptRunner runner,
        CancellationToken ct, string powershell = "powershell.exe")
    {
        if (uninstall is null) throw new InstallException(Loc.T("uninstall.notSupported"));
        RunResult res;
        if (!string.IsNullOrWhiteSpace(uninstall.Script))
        {
            var script = Environment.ExpandEnvironmentVariables(uninstall.Script);
            if (!File.Exists(script))
                throw new InstallException(Loc.T("uninstall.noScript", script));
            res = await runner.RunAsync(powershell,
                ProcessRunner.PowerShellArgs(script, ""), Path.GetDirectoryName(script) ?? ".", ct).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(uninstall.Exe))
        {
            var exe = Environment.ExpandEnvironmentVariables(uninstall.Exe);
            if (!File.Exists(exe))
                throw new InstallException(Loc.T("uninstall.noExe", exe));
            res = await runner.RunAsync(exe,
                uninstall.Args is null ? "" : Environment.ExpandEnvironmentVariables(uninstall.Args), Path.GetDirectoryName(exe) ?? ".", ct).ConfigureAwait(false);
        }
        else throw new InstallException(Loc.T("uninstall.noMethod"));
        if (res.ExitCode != 0) throw new InstallException(Loc.T("uninstall.failed", FailureText.Summarize(res.Output)));
    }
}
