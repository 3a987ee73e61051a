/*
 * Defines the consent method labels, the command-line flags and the install-or-run decision.
 * Normalize keeps three of the known labels and maps everything else to AcceptAds, including null
 * and LauncherWindow. Decide checks its conditions in order, and the first match returns Run. Only
 * a readable process path outside the app directory, with no run flag and no home variable, yields
 * Install.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenreTix.Core;

/// <summary>Consent methods recorded in the uninstall entry.</summary>
public static class ConsentMethod
{
    /// <summary>The setup window shown this run.</summary>
    public const string SetupWindow = "setup-window";
    /// <summary>A console session that showed install.ps1's notice.</summary>
    public const string Console = "console";
    /// <summary>The install.ps1 -AcceptAds path.</summary>
    public const string AcceptAds = "accept-ads";
    /// <summary>The launcher main window's in-app consent page.</summary>
    public const string LauncherWindow = "launcher-window";

    /// <summary>SetupWindow, Console and AcceptAds pass through; anything else becomes AcceptAds.</summary>
    public static string Normalize(string? v) =>
        v is SetupWindow or Console or AcceptAds ? v! : AcceptAds;
}

/// <summary>
/// Pure start-mode decision for the shared launcher binary.
///
/// A running Vallevel process sets ZENRETIX_HOME; when it is present the binary runs
/// instead of installing.
/// </summary>
public static class SetupPlan
{
    public const string RunHere = "--run-here";
    public const string Silent = "--silent";
    public const string NoLaunch = "--no-launch";
    public const string AllowDowngrade = "--allow-downgrade";
    public const string Agent = "--agent";
    /// <summary>Setup-only: consent was already given by the remote bootstrap (install.ps1
    /// -AcceptAds). Skips the visible setup window and records consentMethod=accept-ads.</summary>
    public const string AcceptAds = "--accept-ads";
    public const string AppArg = "--app";

    /// <summary>
    /// Flags match a whole argument and ignore case, so --SILENT counts but --silent=1 does not.
    /// </summary>
    public static bool Has(IEnumerable<string> args, string flag) =>
        args.Any(a => string.Equals(a, flag, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Decide Install vs Run. Run (enter the app) when any of:
    /// --run-here or --agent is given;
    /// ZENRETIX_HOME already set (we are already inside a Vallevel process);
    /// process path could not be read; or the exe lives in the install directory.
    /// Everything else is Install.
    /// </summary>
    public static StartMode Decide(string? processPath, SetupPaths paths, string? launcherHomeEnv,
        IEnumerable<string> args)
    {
        if (Has(args, RunHere) || Has(args, Agent))
            return StartMode.Run;
        // A whitespace-only value counts as unset.
        if (!string.IsNullOrWhiteSpace(launcherHomeEnv))
            return StartMode.Run;
        if (string.IsNullOrWhiteSpace(processPath))
            return StartMode.Run;
        // Trailing separators are stripped from both sides, so C:\x\app\ and C:\x\app compare
        // equal, ignoring case.
        var dir = Path.GetDirectoryName(Path.GetFullPath(processPath!))?.TrimEnd('\\', '/');
        // dir is null only for a root path, which falls through to Install.
        if (dir != null && string.Equals(dir, paths.AppDir.TrimEnd('\\', '/'), System.StringComparison.OrdinalIgnoreCase))
            return StartMode.Run;
        return StartMode.Install;
    }
}
