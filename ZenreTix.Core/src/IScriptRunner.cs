/*
 * Runs a helper process with no window and with stdin, stdout and stderr redirected. Both output
 * streams are gathered into one bounded text buffer, and the exit code is returned together with
 * that text. A launch failure becomes InstallException. Cancellation kills the whole process tree,
 * still waits for the exit, then throws OperationCanceledException. PowerShellArgs builds the
 * command line that runs a script file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenreTix.Core;

/// <summary>Outcome of an external process: exit code plus captured output.</summary>
public sealed record RunResult(int ExitCode, string Output);

/// <summary>
/// Executes an external process asynchronously, capturing stdout/stderr.
///
/// The child's stdin is immediately closed (it is a helper script, never an interactive
/// program), so a child that prompts does not wait for input.
/// </summary>
public sealed class ProcessRunner : IScriptRunner
{
    public async Task<RunResult> RunAsync(string fileName, string arguments, string? workDir,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        using var p = new Process { StartInfo = psi };
        var sb = new StringBuilder();
        // Both stream handlers run on background threads, so appends are locked. Once the text
        // passes 8000 characters only the newest 6000 are kept; for example, 8050 characters drop
        // the first 2050.
        void OnData(string? s)
        {
            if (s == null)
                return;
            lock (sb)
            {
                sb.AppendLine(s);
                if (sb.Length > 8000)
                    sb.Remove(0, sb.Length - 6000);
            }
        }
        p.OutputDataReceived += (_, e) => OnData(e.Data);
        p.ErrorDataReceived += (_, e) => OnData(e.Data);
        // Grant foreground-setting rights so windows shown by the child can come to the front.
        AllowForegroundForChildren();
        try
        {
            p.Start();
        }
        catch (Exception ex)
        {
            // The helper could not even be launched (missing file, blocked by policy/AV).
            throw new InstallException(Loc.T("runner.startFail", Path.GetFileName(fileName), ex.Message));
        }
        try
        {
            p.StandardInput.Close();
        }
        catch
        {
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Cancel must also stop the child, not just stop waiting.
        using var _ = ct.Register(() =>
        {
            try
            {
                // Kill(true) ends the entire process tree, so processes started by the script stop
                // too.
                p.Kill(true);
            }
            catch
            {
                /* already exited */
            }
        });
        // Waiting ignores ct, so the method only returns after the child has exited. A cancel then
        // surfaces as OperationCanceledException instead of a result.
        await p.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        return new RunResult(p.ExitCode, sb.ToString());
    }

    /// <summary>Standard arguments for a PowerShell helper script.</summary>
    public static string PowerShellArgs(string scriptPath, string extra = "") =>
        "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"" + (extra.Length > 0 ? " " + extra : "");

    /// <summary>
    /// ASFW_ANY grants the foreground right to any process rather than to one process id.
    /// </summary>
    private const int ASFW_ANY = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>
    /// Best-effort grant so launched helper scripts can surface windows. A no-op on
    /// non-Windows; never throws.
    /// </summary>
    private static void AllowForegroundForChildren()
    {
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            AllowSetForegroundWindow(ASFW_ANY);
        }
        catch
        {
            // User32 missing / restricted — harmless; only focus is lost.
        }
    }
}
