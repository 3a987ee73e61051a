/*
 * Runs the installer mode. It reads the flags, applies the saved language and theme, and takes a
 * setup mutex. It then stops a running agent, refuses while the installed launcher runs and checks
 * for a downgrade. Silent installs run synchronously; otherwise SetupForm gets an install
 * delegate. Exit codes: 4 for another setup, 2 for a running launcher, 3 for a declined downgrade,
 * 1 for a silent failure, 0 for success; otherwise the form's ExitCode.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ZenreTix.Core;

namespace ZenreTix;

internal static class SetupApp
{
    public static int Run(SetupPaths paths, string[] args)
    {
        var silent = SetupPlan.Has(args, "--silent");
        var noLaunch = SetupPlan.Has(args, "--no-launch");
        // Consent is needed when none is stored under the resolved ad keys for this root or
        // sandbox.
        var needConsent = !AdConsent.Has(AdKeys.Resolve(Environment.GetEnvironmentVariable, paths.Root, paths.Sandbox).Consent);
        var consented = SetupPlan.Has(args, "--accept-ads");
        var saved = new SettingsStore(Path.Combine(paths.Root, "settings.json")).Load();
        Loc.SetGlobal(saved.Lang ?? Loc.DetectDefault());
        // Any theme other than "light", null included, gives the dark look.
        var dark = saved.Theme != "light";
        var name = Loc.T("app.name");
        // Only a sandbox appends 12 hex characters of the SHA-256 of the lower-cased root, so
        // separate sandbox roots can install side by side.
        var mutexName = "Local\\ZenreTix.Setup" + (paths.Sandbox
            ? "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(paths.Root.ToLowerInvariant()))).Substring(0, 12)
            : "");
        using var setupMutex = new Mutex(true, mutexName, out var first);
        if (!first)
        {
            if (!silent)
            {
                Notice(Loc.T("setup.already", name));
            }
            return 4;
        }

        // Stop "previous" agent first, then the immediate cleanliness check.
        AgentNames.StopAgent(paths.Root, TimeSpan.FromSeconds(10));
        // This check comes after stopping the agent, so only the launcher can block the install
        // here.
        if (SelfInstaller.IsInstalledLauncherRunning(paths))
        {
            if (!silent)
            {
                Notice(Loc.T("setup.running", name));
            }
            return 2;
        }

        var existing = SelfInstaller.InstalledVersion(paths);
        // Example: with 2.0 installed and this build at 1.9, the install would be a downgrade.
        if (existing != null && Versions.IsNewer(existing, AppInfo.Version))
        {
            if (silent)
            {
                // Silent mode allows a downgrade only with --allow-downgrade. The dialog defaults
                // to No.
                if (!SetupPlan.Has(args, "--allow-downgrade"))
                {
                    return 3;
                }
            }
            else if (MessageBox.Show(Loc.T("setup.older", existing, AppInfo.Version), name,
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return 3;
            }
        }

        if (silent)
        {
            try
            {
                // agreed is true only when consent is missing and --accept-ads was passed.
                InstallAsync(paths, agreed: needConsent && consented, noLaunch).GetAwaiter().GetResult();
                // The install succeeded, so a failed launch still returns 0.
                if (!noLaunch)
                {
                    try { SelfInstaller.Launch(paths); }
                    catch { }
                }
                return 0;
            }
            catch (Exception e)
            {
                LogFailure(paths, e);
                return 1;
            }
        }

        ApplicationConfiguration.Initialize();
        // The form calls the delegate with the user's consent choice, and the install runs at that
        // point.
        var form = new SetupForm(paths, existing, noLaunch, dark, needConsent,
            agreed => InstallAsync(paths, agreed, noLaunch));
        Application.Run(form);
        return form.ExitCode;
    }

    private static Task InstallAsync(SetupPaths paths, bool adConsent, bool noLaunch)
    {
        var asm = typeof(SetupApp).Assembly;
        var installer = new SelfInstaller(new ProcessRunner(), paths);
        // A null ProcessPath throws synchronously while the call is built. In silent mode, that
        // throw is caught, logged and returns 1.
        return installer.InstallAsync(
            AppInfo.Version,
            Environment.ProcessPath ?? throw new InstallException(Loc.T("setup.failed", "ProcessPath")),
            name => asm.GetManifestResourceStream(name),
            CancellationToken.None,
            adConsent: adConsent,
            noLaunch: noLaunch);
    }

    private static void Notice(string text)
    {
        MessageBox.Show(text, Loc.T("app.name"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    public static string FailureMessage(SetupPaths paths, Exception e)
    {
        // InstallException messages are shown as they are. Other exceptions are wrapped in the
        // localized failure text.
        var detail = e is InstallException ? e.Message : Loc.T("setup.failed", e.Message);
        return detail + "\n\n" + Loc.T("setup.logHint", paths.LogFile);
    }

    public static void LogFailure(SetupPaths paths, Exception e)
    {
        try
        {
            // The root may not exist yet if the install failed early, so it is created before
            // appending. Any logging error is swallowed.
            Directory.CreateDirectory(paths.Root);
            File.AppendAllText(Path.Combine(paths.Root, "setup-error.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{AppInfo.Version}\n{e}\n\n");
        }
        catch
        {
        }
    }
}
