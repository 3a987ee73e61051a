using System.Diagnostics;

namespace ZenreTix.Core;

/// <summary>어떤 프로그램을 어떤 인자로 실행하고 끝났을 때 어떻게 됐는지(종료 코드와 출력)를 둘 묶음이에요.</summary>
public sealed record RunResult(int ExitCode, string Output);

/// <summary>실제로 프로세스를 띄우는 부품이에요. 백엔드(엔진) 쪽이라 '표준' 맑은 .NET 을 써요(REQ-101) — Windows 에서만 도는 런처지만 엔진은 머리(화면)와 끝까지 떨어져 있어요.</summary>
public sealed class ProcessRunner : IScriptRunner
{
    private const int ASFW_ANY = -1;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    /// <summary>런처는 사용자가 창을 클릭한 행동(버튼) 동안 실행되니, 자식이 열어 둔 창(설치 프로그램 확인 창)이 앞으로 올라오게 할 수 있어요. Windows 전용(밖에서는 아무 일 없음).</summary>
    private static void AllowForegroundForChildren()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { AllowSetForegroundWindow(ASFW_ANY); } catch { /* 실패해도 실행은 계속해요 */ }
    }

    public async Task<RunResult> RunAsync(string fileName, string arguments, string workDir, CancellationToken ct)
    {
        // Output is redirected, so UseShellExecute must be false; CreateNoWindow keeps the console
        // of a script from appearing.
        var psi = new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,   // 일부 설치 도구가 조용한 설치라도 입력을 기다려요
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,   // PowerShell 스크립트가 UTF-8 로 출력해요
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };

        using var p = new Process { StartInfo = psi };
        var sb = new System.Text.StringBuilder();   // 출력은 두 흐름에서 동시에 들어와요 — 창을 비우거나(Remove) 줄을 붙이는 동안은 lock 으로 번갈아 들어오게 해요
        // The buffer is capped: once it passes 8000 chars it is trimmed to the last 6000, so
        // Output keeps only the tail of long logs where errors usually appear. A null line marks
        // end of stream and is ignored.
        void Capture(string? s) { if (s is null) return; lock (sb) { sb.AppendLine(s); if (sb.Length > 8000) sb.Remove(0, sb.Length - 6000); } }
        p.OutputDataReceived += (_, e) => Capture(e.Data);
        p.ErrorDataReceived += (_, e) => Capture(e.Data);

        // This must run before Start so the child may bring its window to the front.
        AllowForegroundForChildren();
        try { p.Start(); }
        catch (Exception e) { throw new InstallException(Loc.T("runner.startFail", Path.GetFileName(fileName), e.Message)); }
        // Closing stdin right after start gives a tool that reads input an immediate end-of-file
        // instead of a hang.
        try { p.StandardInput.Close(); } catch { /* 표준 입력이 이미 닫혔으면 무시해요 */ }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();

        // Kill(true) ends the whole process tree, so child installers started by a script stop
        // too; the exception if the process has already exited is swallowed.
        using var reg = ct.Register(() => { try { p.Kill(true); } catch { } });
        // WaitForExitAsync is not given the token, so the wait ends only when the killed process
        // actually exits, which also lets the output readers drain before the result is built.
        await p.WaitForExitAsync().ConfigureAwait(false);   // 취소되면 프로세스를 끝내고 OperationCanceled 로 위로 올라감(NAMING §2.3)
        // After a cancel the exit code from the killed process is discarded and
        // OperationCanceledException is raised instead.
        ct.ThrowIfCancellationRequested();
        return new RunResult(p.ExitCode, sb.ToString());
    }

    /// <summary>
    /// The script path is wrapped in quotes so paths with spaces work; extra arguments are appended
    /// after a space only when non-empty.
    /// </summary>
    public static string PowerShellArgs(string scriptPath, string extra = "") =>
        "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"" + (extra.Length > 0 ? " " + extra : "");
}
