/*
 * Chooses where ad consent is stored and how autostart is registered, and returns both with a mode
 * label. A non-blank test key on Windows wins over everything else. Otherwise sandbox mode or a
 * non-Windows system falls back to a consent file under rootDir with autostart turned off. Only
 * the remaining case writes the real registry keys.
 */
using System.IO;
using System.Text.Json;

namespace ZenreTix.Core;

/// <summary>
/// Consent store and autostart used by the agent. A test registry key can be set with the environment variable
/// VALLEVEL_AD_REG; in sandbox mode or off Windows a consent file is used and autostart is a no-op.
/// </summary>
public sealed record AdKeys(IAdKeyStore Consent, IAutoStart AutoStart, string Mode)
{
    public const string EnvReg = "VALLEVEL_AD_REG";

    /// <summary>Real consent/autostart HKCU (flavored: ConsentRegLeaf / RunValueName shared under VALLEVEL\\).</summary>
    public const string RealConsentKey = @"Software\VALLEVEL\Launcher";
    public const string RealRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Runtime key decision. rootDir = folder that holds the consent file in file mode.</summary>
    public static AdKeys Resolve(Func<string, string?> env, string rootDir, bool sandbox, FlavorProfile? profile = null)
    {
        profile ??= AppInfo.Profile;
        // Spaces and then surrounding backslashes are trimmed, so "\Test\Key\" becomes "Test\Key"
        // and the joins below never double a separator. An unset or blank variable gives an empty
        // string and skips the test branch.
        string testReg = env(EnvReg)?.Trim().Trim('\\') ?? "";
        if (testReg.Length > 0 && OperatingSystem.IsWindows())
        {
            // Integration test key (does not pollute real HKCU).
            return new(new RegistryKeyStore(testReg + "\\" + profile.ConsentRegLeaf),
                       new RunKeyAutoStart(testReg + "\\Run", profile.RunValueName), "registry-test");
        }
        if (sandbox || !OperatingSystem.IsWindows())
        {
            return new(new FileKeyStore(Path.Combine(rootDir, "ad-consent.txt")), new NoAutoStart(), "file");
        }
        return new(new RegistryKeyStore("Software\\VALLEVEL\\" + profile.ConsentRegLeaf),
                   new RunKeyAutoStart(RealRunKey, profile.RunValueName), "registry");
    }
}
