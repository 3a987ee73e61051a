/*
 * Resolves every setup location from an environment lookup. A nonblank EnvLocalAppData value
 * replaces the real local app data folder and marks the result as sandboxed, and the root and app
 * directories are derived beneath it. The Desktop, Programs, uninstall-registry and ad-registry
 * overrides are trimmed, or left null when blank. The derived properties build file paths under
 * the root and app directories.
 */
using System;
using System.IO;

namespace ZenreTix.Core;

/// <summary>
/// Every filesystem location the setup/uninstall flow reads or writes, resolved once at startup.
/// The VALLEVEL_SETUP_* overrides redirect them, which is what lets the whole flow run in a
/// throwaway directory. Overriding %LOCALAPPDATA% turns on sandbox mode.
/// </summary>
public sealed record SetupPaths(
    string LocalAppData,
    string Root,
    string AppDir,
    string? DesktopDir,
    string? ProgramsDir,
    string? UninstallRegRoot,
    bool Sandbox,
    string? AdRegRoot = null)
{
    /// <summary>Replaces %LOCALAPPDATA% for every derived path.</summary>
    public const string EnvLocalAppData = "VALLEVEL_SETUP_LOCALAPPDATA";
    /// <summary>Override the Desktop shortcut folder.</summary>
    public const string EnvDesktop = "VALLEVEL_SETUP_DESKTOP";
    /// <summary>Override the Start Menu Programs folder.</summary>
    public const string EnvPrograms = "VALLEVEL_SETUP_PROGRAMS";
    /// <summary>The registry subkey the uninstall entry lands under.</summary>
    public const string EnvUninstallReg = "VALLEVEL_SETUP_UNINSTALL_REG";

    /// <summary>The one process every Vallevel shortcut launches once installed.</summary>
    public const string ExeName = "ZenreTix.exe";

    public string ExePath => Path.Combine(AppDir, ExeName);
    public string VersionFile => Path.Combine(Root, "VERSION.txt");
    public string LogFile => Path.Combine(Root, "install.log");

    /// <summary>The ads directory under Root.</summary>
    public string AdsDir => Path.Combine(Root, "ads");

    public static SetupPaths Resolve(Func<string, string?> env, string realLocalAppData,
        FlavorProfile? profile = null)
    {
        string? Opt(string name)
        {
            var v = env(name);
            return !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        }

        var localOverride = env(EnvLocalAppData);
        // Only the local app data override sets Sandbox; the other overrides redirect single
        // locations without it.
        var sandbox = !string.IsNullOrWhiteSpace(localOverride);
        var local = sandbox
            ? Path.GetFullPath(localOverride!.Trim())
            : realLocalAppData;
        // Root is the profile's RootDirName under local. For example, local C:\t with RootDirName
        // Z gives C:\t\Z and an app dir of C:\t\Z\app. With no profile given, AppInfo.Profile is
        // used.
        var root = Path.Combine(local, (profile ?? AppInfo.Profile).RootDirName);
        return new SetupPaths(
            local,
            root,
            Path.Combine(root, "app"),
            Opt(EnvDesktop),
            Opt(EnvPrograms),
            Opt(EnvUninstallReg),
            sandbox,
            Opt("VALLEVEL_AD_REG"));
    }
}
