/*
 * Launches the target through the shell in the given folder, passes arguments only when non-blank,
 * then releases the process handle.
 */
using System.Diagnostics;

namespace ZenreTix.Core;

public sealed class ShellAppStarter : IAppStarter
{
    public void Start(string target, string? args, string workDir)
    {
        var psi = new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = workDir };
        if (!string.IsNullOrWhiteSpace(args)) psi.Arguments = args!;
        using var _ = Process.Start(psi);
    }
}
