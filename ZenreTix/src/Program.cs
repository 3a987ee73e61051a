using System.Security.Cryptography;
using System.Text;
using ZenreTix.Core;

namespace ZenreTix;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Paths and mode are resolved before anything else because setup mode runs without the
        // single-instance mutex or the UI.
        var paths = SetupPaths.Resolve(Environment.GetEnvironmentVariable,
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var mode = SetupPlan.Decide(
            Environment.ProcessPath,
            paths,
            Environment.GetEnvironmentVariable("ZENRETIX_HOME"),
            args);

        if (mode == StartMode.Install)
        {
            return SetupApp.Run(paths, args);
        }

        // Ad agent resident (--agent): separate GUI-less process, not the UI app —
        // no single-instance, path cache, or language setup needed.
        if (SetupPlan.Has(args, "--agent"))
        {
            return AgentApp.Run();
        }

        // Before first paint, so the UI doesn't reflash in another language.
        Loc.SetGlobal(SettingsStore.Default().Load().Lang ?? "ko");

        // With ZENRETIX_HOME set, the mutex name gains 12 hex characters of SHA-256 of the
        // lower-cased settings directory. Separate homes can then run side by side, while each
        // home still allows only one copy.
        var mutexName = string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ZENRETIX_HOME"))
            ? "Local\\ZenreTix.SingleInstance"
            : "Local\\ZenreTix.SingleInstance." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SettingsStore.DefaultDir.ToLowerInvariant()))).Substring(0, 12);
        // The mutex must live until Main returns. Disposing it early would let a second copy
        // start.
        using var mutex = new Mutex(true, mutexName, out var firstInstance);
        var open = AppFocus.FromArgs(args);
        if (!firstInstance)
        {
            // The second copy's exit code is 0 whether or not the running window was found.
            Native.BringExistingToFront(open);
            return 0;
        }

        ApplicationConfiguration.Initialize();
        // CatchException sends UI-thread exceptions to ThreadException, which reports them without
        // ending the app.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => ReportCrash(e.Exception, fatal: false);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => ReportCrash(e.ExceptionObject as Exception, fatal: true);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash(e.Exception);
            // Marking the exception observed keeps an unobserved task fault from escalating. It is
            // only logged, with no dialog.
            e.SetObserved();
        };

        var uiDir = Path.Combine(AppContext.BaseDirectory, "ui");
        // Without ui/index.html the WebView has nothing to show, so the app exits with code 1
        // before creating the form.
        if (!File.Exists(Path.Combine(uiDir, "index.html")))
        {
            MessageBox.Show(Loc.T("err.noUi"), Loc.T("app.name"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }

        Application.ApplicationExit += (_, _) => Trace("ApplicationExit");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Trace("ProcessExit");
        Application.Run(new MainForm(uiDir, open));
        Trace("Run 반환");
        return 0;
    }

    public static void Trace(string msg)
    {
        // ZENRETIX_TRACE=1 turns on lifecycle tracing.
        if (Environment.GetEnvironmentVariable("ZENRETIX_TRACE") != "1")
        {
            return;
        }

        try
        {
            // Trace only appends. It never creates the directory, so nothing is written until that
            // directory exists.
            File.AppendAllText(Path.Combine(SettingsStore.DefaultDir, "trace.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {msg}\n");
        }
        catch
        {
        }
    }

    // Blocked external URLs.
    public static void LogBlockedLink(string url)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.DefaultDir);
            // CR and LF are replaced with spaces so each blocked URL stays on one log line.
            File.AppendAllText(Path.Combine(SettingsStore.DefaultDir, "blocked-links.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{AppInfo.Version} {url.Replace('\n', ' ').Replace('\r', ' ')}\n");
        }
        catch
        {
        }
    }

    // error.log is for bug reports.
    private static void LogCrash(Exception? ex)
    {
        try
        {
            Directory.CreateDirectory(SettingsStore.DefaultDir);
            File.AppendAllText(Path.Combine(SettingsStore.DefaultDir, "error.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} v{AppInfo.Version}\n{ex}\n\n");
        }
        catch
        {
        }
    }

    // Never leave the user with a blank window. Fatal crash also shows a visible dialog.
    private static void ReportCrash(Exception? ex, bool fatal)
    {
        // The log is written before the dialog, so a failure to show the dialog still leaves a
        // record.
        LogCrash(ex);
        try
        {
            MessageBox.Show(Loc.T("err.crash", ex?.Message ?? ""), Loc.T("app.name"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
        }
    }
}
