/*
 * Drives the creeping bar from install reports. Stage sets a budget from start to end, Lead
 * narrows how far into that budget the bar aims, Real records confirmed progress, and Finish sends
 * the last report. While a sink exists, a tick source calls Step every TickMs, so one lock guards
 * all state shared by timer callbacks and callers. The sink is only told when the rounded value,
 * phase or message changes, or on Finish. After Finish or Dispose nothing moves the bar.
 */
using System;

namespace ZenreTix.Core;

/// <summary>The bar-moving layer over <see cref="ProgressCreep" />.</summary>
public sealed class CreepingReporter : IDisposable
{
    private readonly IDisposable? _timer;
    private readonly object _lock = new();
    private readonly ProgressCreep _creep = new();
    private readonly IProgress<InstallProgress>? _sink;
    private string _phase = "download";
    private string _message = "";
    private double _done;
    private double _next;
    private double _lastEmitted = -1;
    private string? _lastPhase;
    private string? _lastMessage;
    private bool _finished;
    private double _lead = 1.0;

    public CreepingReporter(IProgress<InstallProgress>? sink, ITickSource? ticks = null)
    {
        _sink = sink;
        // Without a sink nothing could be reported, so no timer is started and Emit returns early.
        if (sink != null)
            _timer = (ticks ?? new TimerTickSource()).Start(TimeSpan.FromMilliseconds(ProgressCreep.TickMs), OnTick);
    }

    /// <summary>What the UI currently shows.</summary>
    public double Shown { get { lock (_lock) return _creep.Shown; } }

    /// <summary>Declare a stage. Start &lt; End = a budget; Start == End = the old Report.</summary>
    public void Stage(string phase, double start, double end, string message)
    {
        lock (_lock)
        {
            if (_finished)
                return;
            _phase = phase;
            _message = message;
            // _done only grows, so a stage that starts below earlier progress keeps the higher
            // value. End is raised to _done for the same reason, and lead resets so the new budget
            // is aimed at in full.
            _done = Math.Max(_done, start);
            _next = Math.Max(end, _done);
            _lead = 1.0;
            Step();
        }
    }

    /// <summary>Where inside the current budget the bar aims, 0..1. Not shown as a number.</summary>
    public void Lead(double fraction)
    {
        lock (_lock)
            _lead = double.IsNaN(fraction) ? 1.0 : Math.Clamp(fraction, 0.0, 1.0);
    }

    /// <summary>A real, non-promising progress line carrying the real numbers.</summary>
    public void Real(double done, string? message = null)
    {
        lock (_lock)
        {
            if (_finished)
                return;
            if (message != null)
                _message = message;
            // Real progress is capped at the current stage end. With a budget of 40..60, a report
            // of 75 records 60, and a report of 30 after 45 keeps 45.
            _done = Math.Clamp(Math.Max(_done, Math.Min(done, _next)), 0, 100);
            _creep.Follow(_done);
            Emit(force: false);
        }
    }

    /// <summary>The terminal done/failed report. Overrides every promise.</summary>
    public void Finish(string phase, string message)
    {
        lock (_lock)
        {
            if (_finished)
                return;
            _finished = true; // stop the timer before Emit can touch a stale bar
            _creep.Finish();
            _phase = phase;
            _message = message;
            Emit(force: true);
        }
    }

    private void OnTick()
    {
        try
        {
            lock (_lock)
            {
                if (!_finished)
                    Step();
            }
        }
        catch
        {
            /* never surface */
        }
    }

    private void Step()
    {
        // This is the aim point: with done 40, next 60 and lead 0.5 the creep aims at 50.
        _creep.Tick(_done, _done + ((_next - _done) * _lead));
        Emit(force: false);
    }

    private void Emit(bool force)
    {
        if (_sink == null)
            return;
        var p = _creep.Shown;
        // the "done" report must reach the UI even though the bar value is unchanged; a whole-
        // unit change or a new message does too
        if (!force && Math.Round(p) == Math.Round(_lastEmitted) && _lastEmitted >= 0
            && _phase == _lastPhase && _message == _lastMessage)
            return;
        _lastEmitted = p;
        _lastPhase = _phase;
        _lastMessage = _message;
        _sink.Report(new InstallProgress(_phase, p, _message));
    }

    public void Dispose()
    {
        lock (_lock)
            _finished = true;
        // Setting _finished first makes any tick still in flight skip Step.
        _timer?.Dispose();
    }
}
