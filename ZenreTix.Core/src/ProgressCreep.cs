/*
 * Eases a displayed bar value toward the next promised stage and never moves it backwards. Each
 * tick first jumps to the confirmed value, then advances a sixtieth of the remaining gap, at least
 * a quarter point, and stops just short of the stage end. Follow only catches up to confirmed
 * progress, and Finish pins the bar at 100.
 */
using System;

namespace ZenreTix.Core;

/// <summary>Pure display value for one install phase.</summary>
public sealed class ProgressCreep
{
    public const int TickMs = 120;
    public const double Divisor = 60.0;
    public const double EndMargin = 0.01;
    public const double MinStep = 0.25;

    /// <summary>What is drawn. Starts at 0, mutated only by <see cref="Tick"/>.</summary>
    public double Shown { get; private set; }

    /// <summary>One timer tick. Returns the new bar value.</summary>
    public double Tick(double done, double next)
    {
        done = Math.Clamp(double.IsNaN(done) ? 0 : done, 0, 100);
        next = Math.Clamp(double.IsNaN(next) ? 0 : next, 0, 100);
        if (next < done)
            next = done; // never move the bar backwards

        // Example: with done 20 and next 30 the target is 29.99. From Shown 20 the step is
        // max(9.99/60, 0.25), which is 0.25, so Shown becomes 20.25.
        var target = Math.Max(done, next - EndMargin);
        if (Shown < done)
            Shown = done;
        if (Shown < target)
            Shown = Math.Min(Shown + Math.Max((target - Shown) / Divisor, MinStep), target);
        return Shown;
    }

    /// <summary>Reconcile to a report that did NOT promise a stage ahead (resync).</summary>
    public double Follow(double done)
    {
        done = Math.Clamp(double.IsNaN(done) ? 0 : done, 0, 100);
        if (Shown < done)
            Shown = done;
        return Shown;
    }

    /// <summary>The terminal "done" step.</summary>
    public void Finish() => Shown = 100;
}
