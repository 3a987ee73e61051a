/*
 * Resolves install paths, with environment overrides for testing. Sandbox is true only when the
 * local-app-data override is set. SetupPlan.Decide then chooses between running the launcher and
 * installing it, based on flags, the home override and where the process lives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenreTix.Core;

/// <summary>setup 阶段的路径解析（都可经 VALLEVEL_SETUP_* 覆盖，CI/GUI 真环沙盒用）。</summary>
public sealed record SetupPaths(
    string LocalAppData, string Root, string AppDir, string DesktopDir, string ProgramsDir,
    string UninstallRegRoot, bool Sandbox, string? AdRegRoot = null)
{
    public const string EnvLocalAppData = "VALLEVEL_SETUP_LOCALAPPDATA";
    public const string EnvDesktop = "VALLEVEL_SETUP_DESKTOP";
    public const string EnvPrograms = "VALLEVEL_SETUP_PROGRAMS";
    public const string EnvUninstallReg = "VALLEVEL_SETUP_UNINSTALL_REG";
    public const string ExeName = "ZenreTix.exe";

    public string ExePath => Path.Combine(AppDir, ExeName);
    public string VersionFile => Path.Combine(Root, "VERSION.txt");
    public string LogFile => Path.Combine(Root, "install.log");
    public string AdsDir => Path.Combine(Root, "ads");

    public static SetupPaths Resolve(Func<string, string?> env, string realLocalAppData)
    {
        // Unset or blank variables become null, which InstallScriptArgs treats as no override.
        string? Str(string name) { var v = env(name); return string.IsNullOrWhiteSpace(v) ? null : v.Trim(); }

        // For example, an override of " .\sb " resolves against the current directory and sets
        // Sandbox, putting Root at ...\sb\ZenreTix. The other overrides alone never set Sandbox.
        var (local, sandbox) = env(EnvLocalAppData) is { } s && !string.IsNullOrWhiteSpace(s)
            ? (Path.GetFullPath(s.Trim()), true)
            : (realLocalAppData, false);
        var root = Path.Combine(local, "ZenreTix");
        return new SetupPaths(local, root, Path.Combine(root, "app"),
            Str(EnvDesktop), Str(EnvPrograms), Str(EnvUninstallReg), sandbox, Str("VALLEVEL_AD_REG"));
    }
}

/// <summary>setup 阶段的模式决议：裸启动=安装（双击），带参数/已在 app 目录里=正常启动。</summary>
public static class SetupPlan
{
    public const string RunHere = "--run-here";
    public const string Silent = "--silent";
    public const string NoLaunch = "--no-launch";
    public const string AllowDowngrade = "--allow-downgrade";
    public const string Agent = "--agent";
    public const string AcceptAds = "--accept-ads";
    public const string AppArg = "--app";

    /// <summary>
    /// Only whole arguments match, ignoring case; "--silent=1" does not count as "--silent".
    /// </summary>
    public static bool Has(IEnumerable<string> args, string flag) =>
        args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    public static StartMode Decide(string? processPath, SetupPaths paths, string? launcherHomeEnv,
        IEnumerable<string> args)
    {
        // Checks run in order and the first match wins, so these flags beat every location test.
        if (Has(args, RunHere) || Has(args, Agent)) return StartMode.Run;
        if (!string.IsNullOrWhiteSpace(launcherHomeEnv)) return StartMode.Run; // 显式沙盒 home = 开发/CI 调用，不进向导
        if (string.IsNullOrWhiteSpace(processPath)) return StartMode.Run;
        // Example: a process at "C:\L\ZenreTix\app\ZenreTix.exe" with AppDir "C:\L\ZenreTix\app\"
        // compares equal after trimming and runs; a copy in any other folder installs.
        var dir = Path.GetDirectoryName(Path.GetFullPath(processPath))?.TrimEnd('\\', '/');
        if (dir is not null && string.Equals(dir, paths.AppDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            return StartMode.Run; // 已经在装好的 app 目录 = 正常启动
        return StartMode.Install;
    }
}
