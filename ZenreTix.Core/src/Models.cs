/*
 * Settable property classes that describe the launcher catalog and each app's package, install,
 * launch, detection, shortcut, uninstall, default-apps and per-language text data. BridgeHost
 * reads CatalogDoc's Apps, Links and Launcher and passes an AppEntry's Package, Install, Detect
 * and Uninstall on to the installer, detector and uninstaller. The lists on CatalogDoc and the
 * strings on PackageInfo start as empty values rather than null, while the other optional members
 * start as null.
 */
namespace ZenreTix.Core;

public sealed class CatalogDoc
{
    public int CatalogVersion { get; set; }
    /// <summary>
    /// When null, launcherUpdate replies with bridge.noLauncherEntry.
    /// </summary>
    public LauncherEntry? Launcher { get; set; }
    /// <summary>
    /// Starts empty, so an app lookup on a catalog without apps fails with noApp instead of a null
    /// error.
    /// </summary>
    public List<AppEntry> Apps { get; set; } = new();
    public List<ProjectEntry> Projects { get; set; } = new();
    /// <summary>
    /// openLink searches this list by exact Id.
    /// </summary>
    public List<LinkEntry> Links { get; set; } = new();
}

public sealed class PackageInfo
{
    public string Type { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// Empty until set; the installer receives the whole PackageInfo.
    /// </summary>
    public string Sha256 { get; set; } = "";
    public string? Args { get; set; } // Extra installer arguments
}

public sealed class InstallInfo
{
    /// <summary>Install script for the app.</summary>
    public string? Script { get; set; }
}

public sealed class LaunchInfo
{
    // How to start the installed app: exe (relative to the install folder), lnk (a .lnk path relative to the
    // install folder) or uri.
    public string? Exe { get; set; }
    public string? Lnk { get; set; }
    public string? Uri { get; set; }
    public string? Args { get; set; }
}

public sealed class DetectInfo
{
    public string? VersionFile { get; set; }
    public string? Registry { get; set; } // for Registry detection
}

/// <summary>A Start-menu / Desktop shortcut the app created — a place to look for it and its name.</summary>
public sealed class ShortcutRef
{
    /// <summary>
    /// Where and Name are both optional strings, and the code here sets no format for Where.
    /// </summary>
    public string? Where { get; set; }
    public string? Name { get; set; }
}

/// <summary>The app's Desktop / Start-menu shortcut. <see cref="Remove"/> is the optional list of shortcuts to look for
/// when removing them.</summary>
public sealed class ShortcutInfo
{
    /// <summary>The shortcut's display name.</summary>
    public string? Name { get; set; }
    public string? Icon { get; set; } // The shortcut icon image URL
    public List<ShortcutRef>? Remove { get; set; } // Optional extra places to look for this app's shortcuts
}

public sealed class UninstallInfo
{
    /// <summary>
    /// The uninstall command hands this object to AppUninstaller along with powershell.exe.
    /// </summary>
    public string? Script { get; set; }
    public string? Exe { get; set; }   // Installed uninstaller path (relative to the install folder)
    public string? Args { get; set; }
}

/// <summary>
/// How to change the OS's Default Apps settings for the app — a script and/or a <c>ms-settings:</c> URI.
/// </summary>
public sealed class DefaultAppsInfo
{
    /// <summary>
    /// Script and SettingsUri are both optional and may appear together.
    /// </summary>
    public string? Script { get; set; }
    public string? SettingsUri { get; set; }
}

/// <summary>Per-language text overlay for an app — name/description (+ optional notes/guide).</summary>
public sealed class AppText
{
    public string? Name { get; set; }
    public string? Desc { get; set; }
    public List<string>? Notes { get; set; }
    public List<string>? Guide { get; set; }
}

/// <summary>Per-language text overlay for a project — name/description/category.</summary>
public sealed class ProjectText
{
    public string? Name { get; set; }
    public string? Desc { get; set; }
    public string? Category { get; set; }
}
