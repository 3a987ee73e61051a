/*
 * Derives per-folder names for the agent's single-instance mutex, quit event and PID file, and
 * uses them to detect the agent, ask it to stop and, as a last resort, kill it. The mutex is the
 * liveness signal: StopAgent checks it, and RequestQuit sets the quit event and polls for the
 * mutex to vanish. ForceStop depends on the file that WritePid leaves, so the agent must call
 * WritePid before a forced stop can work.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace ZenreTix.Core;

/// <summary>Shared rule for naming the agent "singleton object". Avoids two instances by isolating with the rootDir hash.</summary>
public static class AgentNames
{
    public static string Hash(string rootDir)
    {
        // Normalizing before hashing makes "C:\Games\" and "c:\games" give the same names, so two
        // spellings of one folder can't start two agents.
        string norm = Path.GetFullPath(rootDir).TrimEnd('\\', '/').ToLowerInvariant();
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(norm));
        // Keeps the first 12 hex characters, which is 48 bits of the digest, so the object names
        // stay short.
        return Convert.ToHexString(hash)[..12];
    }
    public static string Mutex(string rootDir) => "Local\\ZenreTix.Agent." + Hash(rootDir);
    public static string QuitEvent(string rootDir) => "Local\\ZenreTix.AgentQuit." + Hash(rootDir);

    // Process id + creation time are recorded so a hung agent can be force-stopped without hitting a reused PID.
    public static string PidFile(string rootDir) => Path.Combine(rootDir, "agent.pid");
    public static void WritePid(string rootDir)
    {
        try
        {
            using Process p = Process.GetCurrentProcess();
            Directory.CreateDirectory(rootDir);
            // Written as "pid;ticks" with the start time in UTC ticks, which is the exact format
            // ForceStop parses back.
            File.WriteAllText(PidFile(rootDir), $"{p.Id};{p.StartTime.ToUniversalTime().Ticks}");
        }
        catch { }
    }
    public static void DeletePid(string rootDir) { try { File.Delete(PidFile(rootDir)); } catch { } }

    /// <summary>Quick check for whether the agent is alive (doesn't disturb it, so a dev run won't touch it).</summary>
    public static bool IsRunning(string rootDir)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Opening the mutex only tests whether it exists; the handle is disposed at once, so
            // this check never keeps the name alive.
            if (System.Threading.Mutex.TryOpenExisting(Mutex(rootDir), out System.Threading.Mutex? m))
            {
                m.Dispose();
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Force-kills the process only when the PID file and process creation time match the pair, so another process reusing the same PID is not killed.</summary>
    /// <param name="processName">Killed only when the process name matches (defends against PID reuse).</param>
    public static bool ForceStop(string rootDir, string processName = "ZenreTix")
    {
        try
        {
            string pidFile = PidFile(rootDir);
            if (!File.Exists(pidFile)) return false;
            string[] parts = File.ReadAllText(pidFile).Trim().Split(';');
            // Any content that is not exactly two parsable fields counts as nothing to kill.
            if (parts.Length != 2 || !int.TryParse(parts[0], out int pid) || !long.TryParse(parts[1], out long ticks)) return false;
            using Process p = Process.GetProcessById(pid);
            // If the process is already gone, GetProcessById throws and the catch returns false.
            if (!string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)) return false;
            if (Math.Abs(p.StartTime.ToUniversalTime().Ticks - ticks) > TimeSpan.FromSeconds(2).Ticks) return false;  // Reject if the start time differs by more than 2s.
            p.Kill();
            return p.WaitForExit(5000);
        }
        catch { return false; }
    }

    /// <summary>Stops the agent: asks it to quit gracefully, and if its mutex still remains, force-stops it after verifying the PID file/creation time
    /// and waits up to 3s more. Returns true once no agent holds the mutex.</summary>
    public static bool StopAgent(string rootDir, TimeSpan wait)
    {
        if (!IsRunning(rootDir)) { return true; }  // Already gone = no-op.
        RequestQuit(rootDir, wait);
        if (IsRunning(rootDir))
        {
            ForceStop(rootDir);
            // After the kill, polls every 100 ms for up to 3 seconds so the final check sees the
            // mutex released.
            DateTime grace = DateTime.UtcNow + TimeSpan.FromSeconds(3);
            while (IsRunning(rootDir) && DateTime.UtcNow < grace) Thread.Sleep(100);
        }
        return !IsRunning(rootDir);
    }

    /// <summary>
    /// Signals the agent to quit and waits for the same rootDir mutex to disappear. Used to prevent two agent instances sharing the HKCU Run key from racing.
    /// </summary>
    public static bool RequestQuit(string rootDir, TimeSpan wait)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            if (!System.Threading.Mutex.TryOpenExisting(Mutex(rootDir), out System.Threading.Mutex? existing))
            {
                return false;
            }

            existing.Dispose();

            if (EventWaitHandle.TryOpenExisting(QuitEvent(rootDir), out EventWaitHandle? ev))
            {
                // When the agent never created the quit event, nothing is signalled but the wait
                // below still runs, so it costs the full wait.
                using (ev) ev.Set();
            }

            DateTime until = DateTime.UtcNow + wait;
            while (DateTime.UtcNow < until)
            {
                // Each poll reopens the mutex by name, and its absence means the agent has exited.
                // A 2 second wait with 150 ms sleeps gives about 13 polls before returning false.
                if (!System.Threading.Mutex.TryOpenExisting(Mutex(rootDir), out System.Threading.Mutex? next))
                {
                    return true;
                }
                next.Dispose();
                Thread.Sleep(150);
            }
        }
        catch { }

        return false;
    }
}
