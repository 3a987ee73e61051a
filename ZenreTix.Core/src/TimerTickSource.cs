/*
 * Supplies ticks from a thread-pool timer that first fires after one interval and then repeats
 * until disposed.
 */
using System;
using System.Threading;

namespace ZenreTix.Core;

/// <summary>The real tick source: a <see cref="Timer" />.</summary>
public sealed class TimerTickSource : ITickSource
{
    public IDisposable Start(TimeSpan interval, Action tick) => new Timer(_ => tick(), null, interval, interval);
}
