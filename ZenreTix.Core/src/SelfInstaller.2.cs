/*
 * Installs the app from resources embedded in the running executable, then starts it. InstallAsync
 * makes a unique work folder under the temp root and has SetupBundle.Build lay out the package
 * there. It runs install.ps1 through PowerShell with switches from InstallScriptArgs, under a
 * linked timeout, and requires a zero exit code and an installed exe at ExePath. The work folder
 * is then deleted whatever the outcome. InstalledVersion and IsInstalledLauncherRunning are static
 * pre-checks, and Launch starts the result; all of them read the same SetupPaths, whose sandbox
 * overrides must reach both the script and the launched process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ZenreTix.Core;

/// <summary>第一个 EXE 执行的全部逻辑：材料投放 + 跑 install.ps1 + 拉起首启。</summary>
public sealed class SelfInstaller
{
    private readonly IScriptRunner _runner;
    private readonly SetupPaths _paths;
    /// <summary>
    /// Defaults to a fixed folder under the system temp path; each install run gets its own
    /// subfolder beneath it.
    /// </summary>
    private readonly string _tempRoot;

    public string PowerShellExe { get; init; } = "powershell.exe";
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(10);

    public SelfInstaller(IScriptRunner runner, SetupPaths paths, string? tempRoot = null)
    {
        _runner = runner;
        _paths = paths;
        _tempRoot = tempRoot ?? Path.Combine(Path.GetTempPath(), "ZenreTix-setup");
    }

    /// <summary>已装版本（VERSION.txt 开头的语义版本）；没装/读不了→null。仅用于「是否覆盖」判断。</summary>
    public static string? InstalledVersion(SetupPaths paths)
    {
        try
        {
            if (!File.Exists(paths.VersionFile)) return null;
            // Takes the first three-part dotted number anywhere in the file, so "v1.4.2-beta"
            // yields "1.4.2" and any suffix is dropped.
            var m = Regex.Match(File.ReadAllText(paths.VersionFile), @"\d+\.\d+\.\d+");
            return m.Success ? m.Value : null;
        }
        catch { return null; }
    }

    /// <summary>已装的启动器有没有在跑。</summary>
    public static bool IsInstalledLauncherRunning(SetupPaths paths)
    {
        try
        {
            // The appended separator keeps a sibling folder from matching: for AppDir "C:\x\app",
            // a process in "C:\x\app-old\" fails the prefix test.
            var dir = paths.AppDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (var p in Process.GetProcessesByName("ZenreTix"))
            {
                using (p)
                {
                    try
                    {
                        // Reading MainModule can throw for processes the caller cannot inspect;
                        // the inner catch skips that process and keeps scanning the rest.
                        var path = p.MainModule?.FileName;
                        if (path != null && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { /* 看不到就当没有 */ }
                }
            }
        }
        catch { /* 枚举失败不影响安装 */ }
        return false;
    }

    /// <summary>场景覆盖（GUI 真环 + 沙盒）确定性地传给 install.ps1。</summary>
    public static string InstallScriptArgs(string script, SetupPaths p, bool adConsent = false, bool noAgent = false)
    {
        // Switches are appended in a fixed order, so the same inputs always give the same command
        // line.
        var a = ProcessRunner.PowerShellArgs(script, "-Quiet");
        // 广告授权已同意 → 传给 install.ps1
        if (adConsent) a += " -AdConsent";
        // 不起 Agent
        if (noAgent) a += " -NoAgent";
        // 广告注册表根目录覆盖
        if (p.AdRegRoot != null) a += " -AdRegRoot " + Quote("HKCU:\\" + p.AdRegRoot.Trim('\\'));
        // 沙盒：目录全部可覆盖，不碰真用户环境。
        if (p.Sandbox) a += " -LocalAppData " + Quote(p.LocalAppData);
        // These three overrides are passed whenever they are set, even when Sandbox is false.
        if (p.DesktopDir != null) a += " -DesktopDir " + Quote(p.DesktopDir);
        if (p.ProgramsDir != null) a += " -ProgramsDir " + Quote(p.ProgramsDir);
        if (p.UninstallRegRoot != null) a += " -UninstallRegRoot " + Quote(p.UninstallRegRoot);
        return a;
    }

    /// <summary>给命令行参数加引号：去掉内嵌引号，末尾反斜杠加倍以免吞掉收尾引号。</summary>
    private static string Quote(string v)
    {
        // Example: `C:\a "b"\` becomes `C:\a b\` with one trailing backslash, giving `"C:\a b\\"`;
        // an odd backslash run would otherwise escape the closing quote.
        var s = v.Replace("\"", "");
        var tail = s.Length - s.TrimEnd('\\').Length;
        return "\"" + s + new string('\\', tail) + "\"";
    }

    /// <summary>用内嵌材料覆盖安装本机。</summary>
    /// <param name="selfExe">本 EXE 自己的路径（即打包进来的启动器本体）。</param>
    /// <param name="openResource">内嵌资源按名取流。</param>
    public async Task InstallAsync(string version, string selfExe, Func<string, Stream?> openResource, CancellationToken ct,
        bool adConsent = false, bool noAgent = false)
    {
        // Ten hex characters of a new GUID keep concurrent or repeated runs from sharing a folder.
        var work = Path.Combine(_tempRoot, Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(work);
        try
        {
            var pkg = SetupBundle.Build(work, version, selfExe, openResource);
            var script = Path.Combine(pkg, SetupBundle.ResInstall);
            // The linked token fires on caller cancellation or when Timeout elapses, whichever
            // comes first.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(Timeout);
            RunResult r;
            // The filter rewrites only a timeout into InstallException; a caller cancellation
            // passes through as OperationCanceledException.
            try
            {
                // The package folder is the working directory, so the script can reach its sibling
                // files by relative path.
                r = await _runner.RunAsync(PowerShellExe, InstallScriptArgs(script, _paths, adConsent, noAgent), pkg, limit.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && limit.IsCancellationRequested)
            {
                // 超时（不是调用方取消）；退出时只清理临时材料目录（finally 里删 work）。
                throw new InstallException(Loc.T("install.timeout", (int)Timeout.TotalMinutes));
            }
            if (r.ExitCode != 0)
                throw new InstallException(Loc.T("setup.failed", FailureText.Summarize(r.Output)));
            // A zero exit code alone is not treated as success; the launcher exe must also be
            // present.
            if (!File.Exists(_paths.ExePath))
                throw new InstallException(Loc.T("setup.failed", _paths.ExePath));
        }
        finally
        {
            // Runs after success, failure, timeout and cancellation alike.
            try { Directory.Delete(work, true); } catch { /* 临时目录清理失败不影响结论 */ }
        }
    }

    /// <summary>装完直接拉起首启；沙盒时带 Root 覆盖。</summary>
    public static void Launch(SetupPaths p)
    {
        var psi = new ProcessStartInfo(p.ExePath)
        {
            WorkingDirectory = p.AppDir,
            UseShellExecute = false,
        };
        // ZENRETIX_HOME is the variable SettingsStore.DefaultDir reads. Removing it outside
        // sandbox mode stops an inherited value from redirecting the child; UseShellExecute false
        // is what lets this environment apply.
        if (p.Sandbox) psi.Environment["ZENRETIX_HOME"] = p.Root;
        else psi.Environment.Remove("ZENRETIX_HOME");
        // Only the handle is released; the installer does not wait for the launched process.
        Process.Start(psi)?.Dispose();
    }
}
