/*
 * Holds the product's fixed branding strings, channel defaults and the flavor profile read once
 * from this assembly, and builds the version and About text from them. Flavor and IsDev only
 * forward to Profile.
 */
using System.Reflection;

namespace ZenreTix.Core;

/// <summary>
/// Branding info, centralized here for reuse by flavor profiles. UI is currently Korean.
/// </summary>
public static class AppInfo
{
    public const string ProductName = "몬스타게임 런처";
    public const string Developer = "melnorex SW 개발팀 HKT";
    // Corporate info shown in About.
    public const string Company = "VALLEVEL CORP.";
    public const string CompanyKo = "몬스타주식회사";

    // Former LAN-share default channels. Existing users are migrated once to the public default.
    public static readonly string[] LegacyDefaultChannels =
    {
        @"\\203.0.113.10\VallevelOffice",
        @"\\203.0.113.10\VallevelApps",
    };

    /// <summary>Current runtime flavor id.</summary>
    public static string Flavor => Profile.Id;
    public static bool IsDev => Profile.IsDev;

    /// <summary>Default channel URL when none is configured.</summary>
    public const string DefaultChannel = "https://games-portal.example/games/";

    /// <summary>
    /// Public installer download URL.
    /// </summary>
    public const string PublicDownloadUrl = "https://games-portal.example/games/launcher/TORRAVO-Launcher-Setup.exe";

    /// <summary>Flavor profile read from this assembly.</summary>
    public static readonly FlavorProfile Profile = FlavorProfile.FromAssembly(typeof(AppInfo).Assembly);

    public static string Version
    {
        get
        {
            Version v = typeof(AppInfo).Assembly.GetName().Version ?? new Version(0, 0, 0);
            // Shows three parts only. Build is -1 when the assembly version has two parts, so it
            // is clamped to 0 and 2.3 becomes "2.3.0".
            return $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        }
    }

    public static string AboutText =>
        $"{Profile.Title} v{Version}\n{Loc.T("app.company")}\n{Loc.T("about.developer", Loc.T("app.developer"))}";
}
