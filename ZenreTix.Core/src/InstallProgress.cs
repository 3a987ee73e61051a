/*
 * Carries install progress as a phase, a percent and a message, and offers an IProgress that runs
 * each report inline on the reporting thread.
 */
namespace ZenreTix.Core;

public sealed record InstallProgress(string Phase, double Percent, string Message);

/// <summary>
/// IProgress&lt;T&gt; whose Report runs the handler synchronously on the
/// calling thread instead of posting through the SynchronizationContext
/// that the framework's Progress&lt;T&gt; captures in its constructor.
/// </summary>
public sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    public SyncProgress(Action<T> handler) => _handler = handler;
    public void Report(T value) => _handler(value);
}
