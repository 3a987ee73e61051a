/*
 * Reports whether any process with the given name is running, disposing the Process objects it got
 * and treating any lookup error as not running.
 */
using System.Diagnostics;

namespace ZenreTix.Core;

/// <summary>이름으로 실행 중인 프로세스가 있는지 본다. 조회에 실패하면 없는 것으로 본다.</summary>
public sealed class SystemProcessProbe : IProcessProbe
{
    public bool IsRunning(string name)
    {
        try
        {
            var procs = Process.GetProcessesByName(name);
            var running = procs.Length != 0;
            foreach (var p in procs) p.Dispose();
            return running;
        }
        catch
        {
            return false;
        }
    }
}
