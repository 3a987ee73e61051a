/*
 * Installs or updates the launcher in one pass: InstallAsync extracts the bundled tooling into a
 * fresh folder under the temp root, runs install.ps1 through the injected IScriptRunner with
 * arguments from InstallScriptArgs under a time limit, then deletes the folder. A timeout, a
 * non-zero exit or a missing executable afterwards all surface as InstallException. The static
 * helpers read the installed version, detect a ZenreTix process running from AppDir, and start the
 * installed executable.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZenreTix.Core;

/// <summary>
/// 셋업 설치/갱신을 한 곳에서 수행한다 (마법사 본 설치·자가 갱신 공용). 리소스 → 설치 도구 추출 →
/// PowerShell로 install.ps1 실행. 설치된 exe는 ZENRETIX_HOME 없는 기본 경로로 띄운다(샌드박스 셋업 제외).
/// </summary>
public sealed class SelfInstaller
{
    private readonly IScriptRunner _runner;
    private readonly SetupPaths _paths;
    private readonly string _tempRoot;

    /// <summary>설치 상한(기본 10분).</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>install.ps1 실행기 — 기본 powershell.exe.</summary>
    public string PowerShellExe { get; init; } = "powershell.exe";

    public SelfInstaller(IScriptRunner runner, SetupPaths paths, string? tempRoot = null)
    {
        _runner = runner;
        _paths = paths;
        _tempRoot = tempRoot ?? Path.Combine(Path.GetTempPath(),
            AppInfo.Profile.TempDirName + "-setup");
    }

    /// <summary>설치된 버전(version.txt의 x.y.z). 없거나 해석 실패면 null.</summary>
    public static string? InstalledVersion(SetupPaths paths)
    {
        try
        {
            if (!File.Exists(paths.VersionFile)) return null;
            // Takes the first digits.digits.digits run anywhere in the file, so "v1.4.2-beta"
            // gives "1.4.2"; a bare "1.4" does not match and returns null, as does any read error.
            var m = Regex.Match(File.ReadAllText(paths.VersionFile), @"\d+\.\d+\.\d+");
            return m.Success ? m.Value : null;
        }
        catch { return null; }
    }

    /// <summary>설치 대상과 동일 경로(<see cref="SetupPaths.AppDir"/>)의 <c>ZenreTix.exe</c>가 실행 중인지 —
    /// 실행 파일 전체 경로로 판정한다.</summary>
    public static bool IsInstalledLauncherRunning(SetupPaths paths)
    {
        try
        {
            // AppDir is trimmed and given exactly one trailing separator so the prefix test
            // matches only files inside it: for C:\App, a process at C:\App2\ZenreTix.exe does not
            // match.
            var dir = paths.AppDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (var p in Process.GetProcessesByName("ZenreTix"))
            {
                using (p)
                {
                    try
                    {
                        // Reading MainModule can throw for processes that are inaccessible or
                        // exiting; such a process is skipped and the scan goes on to the next one.
                        var exe = p.MainModule?.FileName;
                        if (exe is not null && exe.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { /* 권한/종료 경쟁 — 무시 */ }
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>install.ps1 인자. -Quiet; 설치 위치 관련 값은 지정 시 경로 인자로 넘긴다.</summary>
    public static string InstallScriptArgs(string script, SetupPaths p, bool adConsent = false, bool noAgent = false, string? adMethod = null, FlavorProfile? profile = null)
    {
        var args = ProcessRunner.PowerShellArgs(script, "-Quiet") + (profile ?? AppInfo.Profile).ScriptArg;
        if (adConsent) args += " -AdConsent -AdConsentMethod " + ConsentMethod.Normalize(adMethod);
        if (noAgent) args += " -NoAgent";
        // The key is trimmed of backslashes at both ends and placed under HKCU:, so \Software\X\
        // is passed as "HKCU:\Software\X".
        if (p.AdRegRoot is not null) args += " -AdRegRoot \"HKCU:\\" + p.AdRegRoot.Trim('\\') + "\"";
        // LocalAppData is passed only for sandbox setups, while the other path values are passed
        // whenever they are set.
        if (p.Sandbox) args += " -LocalAppData " + Quote(p.LocalAppData);
        if (p.DesktopDir is not null) args += " -DesktopDir " + Quote(p.DesktopDir);
        if (p.ProgramsDir is not null) args += " -ProgramsDir " + Quote(p.ProgramsDir);
        if (p.UninstallRegRoot is not null) args += " -UninstallRegRoot " + Quote(p.UninstallRegRoot);
        return args;
    }

    /// <summary>명령줄 인자에 따옴표를 씌운다 — 끝 역슬래시는 두 배로 해 닫는 따옴표를 삼키지 않게.</summary>
    private static string Quote(string s)
    {
        // The count of trailing backslashes, e.g. 2 for "C:\dir\\", so the same number is added
        // again before the closing quote.
        var tail = s.Length - s.TrimEnd('\\').Length;
        return "\"" + s + new string('\\', tail) + "\"";
    }

    /// <summary>설치/갱신 1회. 자산 추출 → 설치. 실패는 출력 요약과 함께 InstallException으로 올린다.</summary>
    public async Task InstallAsync(string version, string selfExe, Func<string, Stream> openResource, CancellationToken ct, bool adConsent = false, bool noAgent = false, string? adMethod = null)
    {
        // The folder is named by the first 10 hex characters of a new GUID so repeated runs never
        // share extracted files; the finally block removes it whatever the outcome.
        var work = Path.Combine(_tempRoot, Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(work);
        try
        {
            var tooling = SetupBundle.Build(work, version, selfExe, openResource);
            var script = Path.Combine(tooling, "install.ps1");
            // The linked source ends the script on caller cancel or on Timeout; the timer starts
            // after extraction, so extraction time is not counted against the limit.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(Timeout);
            RunResult r;
            try
            {
                r = await _runner.RunAsync(PowerShellExe,
                    InstallScriptArgs(script, _paths, adConsent, noAgent, adMethod),
                    tooling, limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && limit.IsCancellationRequested)
            {
                // Reached only when the limit fired and the caller did not cancel, so a caller
                // cancel propagates unchanged. Minutes are truncated, so a 90-second Timeout
                // reports 1.
                throw new InstallException(Loc.T("install.timeout", (int)Timeout.TotalMinutes));
            }
            if (r.ExitCode != 0) throw new InstallException(Loc.T("setup.failed", FailureText.Summarize(r.Output)));
            // A zero exit code is not taken as success on its own: the executable must also exist
            // at ExePath.
            if (!File.Exists(_paths.ExePath)) throw new InstallException(Loc.T("setup.failed", _paths.ExePath));
            // A consent given in this setup also leaves its readable copy in the root.
            if (adConsent) ConsentCopy.TryWrite(_paths.Root, DateTimeOffset.Now, ConsentMethod.Normalize(adMethod), AppInfo.Version);
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    /// <summary>설치된 exe를 기본 경로(ZENRETIX_HOME 없음)로 띄운다.</summary>
    public static void Launch(SetupPaths p)
    {
        // With UseShellExecute false the Environment changes apply to the child, which otherwise
        // inherits this process's variables; that is why ZENRETIX_HOME is removed explicitly
        // outside sandbox.
        var psi = new ProcessStartInfo(p.ExePath) { WorkingDirectory = p.AppDir, UseShellExecute = false };
        // 샌드박스 셋업에서만 자식 런처에 격리 루트를 이어준다.
        if (p.Sandbox) psi.Environment["ZENRETIX_HOME"] = p.Root;
        else psi.Environment.Remove("ZENRETIX_HOME");
        Process.Start(psi)?.Dispose();
    }
}
