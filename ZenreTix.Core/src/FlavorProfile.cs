/*
 * Defines the two launcher editions as fixed profiles and picks one from a string id or from
 * assembly metadata. Every name shared across processes differs between the two profiles:
 * directories, mutexes, registry keys, shortcut and autostart names. This lets both editions be
 * installed and run side by side. Title, Label and ProductName are looked up through Loc on each
 * read. ScriptArg carries a leading space for appending to a command line and is empty for public.
 */
using System.Reflection;

namespace ZenreTix.Core;

/// <summary>
/// Everything about a launcher that isn't its build artefact choice: which
/// endpoint it talks to, which install tree and registry entries are its own,
/// and what it calls itself.
///
/// The public and dev builds must be safe on one machine at the same time,
/// so each uses its own directories, mutexes and registry names.
/// </summary>
public sealed record FlavorProfile(
    string Id,
    bool IsDev,
    string RootDirName,     // install root dir name
    string TempDirName,     // rollback-staging dir name
    string SingleInstanceMutex,
    string SetupMutex,
    string InstallMutex,
    string UninstallKeyName,
    string ShortcutFileName,
    string RunValueName,
    string ConsentRegLeaf,    // consent record registry leaf
    string SetupExeName,      // setup exe file name
    string DefaultChannel,    // default appPath
    string[] LegacyDefaultChannels,   // earlier default appPaths of this flavor
    string TitleKey,              // Loc key for Title
    string LabelKey)              // Loc key for Label
{
    /// <summary>
    /// For trims an id and compares it case-insensitively against Dev. Any other string, including
    /// null, selects the public profile.
    /// </summary>
    public const string Public = "public";
    public const string Dev = "dev";

    /// <summary>Default channel of the dev flavor.</summary>
    public const string DevDefaultChannel = "https://apptest.example/dev-channel/";
    /// <summary>
    /// Referenced here only as the dev profile's legacy channel.
    /// </summary>
    public const string DevLegacyChannel = @"\\192.168.0.142\VallevelApps\dev";   // retired share, kept as a legacy channel

    /// <summary>
    /// Public names carry no suffix, and each dev counterpart below adds Dev to the same base.
    /// LegacyDefaultChannels lists this edition's earlier defaults.
    /// </summary>
    public static readonly FlavorProfile PublicProfile = new(
        Id: Public,
        IsDev: false,
        RootDirName: "VallevelGameLauncher",
        TempDirName: "VallevelGameLauncher",
        SingleInstanceMutex: @"Local\VallevelGameLauncher.SingleInstance",
        SetupMutex: @"Local\VallevelGameLauncher.Setup",
        InstallMutex: @"Local\VallevelGameLauncherInstall",
        UninstallKeyName: "VallevelGameLauncher",
        ShortcutFileName: "몬스타게임 런처.lnk",
        RunValueName: "VALLEVELGAME Launcher",
        ConsentRegLeaf: "GameLauncher",
        SetupExeName: "VALLEVELGAME-Launcher-Setup.exe",
        DefaultChannel: "https://game.example/games/",
        LegacyDefaultChannels: new[] { @"\\192.168.0.142\VallevelOffice", @"\\192.168.0.142\VallevelApps" },
        TitleKey: "app.titlePublic",
        LabelKey: "app.flavorPublic");

    /// <summary>
    /// As in the public profile, TempDirName equals RootDirName, so each edition's rollback staging
    /// stays inside its own tree.
    /// </summary>
    public static readonly FlavorProfile DevProfile = new(
        Id: Dev,
        IsDev: true,
        RootDirName: "VallevelGameLauncherDev",
        TempDirName: "VallevelGameLauncherDev",   // rollback staging lives with the rest of this tree
        SingleInstanceMutex: @"Local\VallevelGameLauncherDev.SingleInstance",
        SetupMutex: @"Local\VallevelGameLauncherDev.Setup",
        InstallMutex: @"Local\VallevelGameLauncherDevInstall",
        UninstallKeyName: "VallevelGameLauncherDev",
        ShortcutFileName: "몬스타게임 런처 개발버전.lnk",
        RunValueName: "VALLEVELGAME Launcher Dev",
        ConsentRegLeaf: "GameLauncherDev",
        SetupExeName: "VALLEVELGAME-Launcher-Dev-Setup.exe",
        DefaultChannel: DevDefaultChannel,
        LegacyDefaultChannels: new[] { DevLegacyChannel },
        TitleKey: "app.titleDev",
        LabelKey: "app.flavorDev");

    /// <summary>Script argument selecting the dev flavor; empty for public.</summary>
    public string ScriptArg => IsDev ? " -Flavor dev" : "";

    /// <summary>Anything other than "dev" resolves to the public profile.</summary>
    public static FlavorProfile For(string? id) =>
        string.Equals(id?.Trim(), Dev, StringComparison.OrdinalIgnoreCase) ? DevProfile : PublicProfile;

    /// <summary>Resolved on each read so it follows the current language.</summary>
    public string Title => Loc.T(TitleKey);
    /// <summary>Resolved on each read so it follows the current language.</summary>
    public string Label => Loc.T(LabelKey);

    /// <summary>Loc key of the consent dialog's body; dev has its own text.</summary>
    public string ConsentBodyKey => IsDev ? "ad.consentBodyDev" : "ad.consentBody";

    /// <summary>
    /// Localized product name; the dev flavor shows its title instead.
    /// </summary>
    public string ProductName => IsDev ? Title : Loc.T("app.name");

    /// <summary>
    /// Reads the flavor from the assembly's LauncherFlavor metadata attribute;
    /// an assembly without it is public.
    /// </summary>
    internal static FlavorProfile FromAssembly(Assembly asm)
    {
        // Only attributes whose key matches LauncherFlavor exactly (ordinal, case-sensitive)
        // count. The first one found decides, and its value goes through For, so an unrecognised
        // value also gives public.
        foreach (var attr in asm.GetCustomAttributes<AssemblyMetadataAttribute>()
                     .Where(a => string.Equals(a.Key, "LauncherFlavor", StringComparison.Ordinal)))
        {
            return For(attr.Value);
        }
        // Reached when no matching attribute exists.
        return PublicProfile;
    }
}
