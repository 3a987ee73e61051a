/*
 * Runs one ad decision per tick in this order: a consent gate, loading the cached list once,
 * refreshing it when stale, then at most one scheduler evaluation per _nextCheck window. When the
 * result is Show, it picks an ad and records it. State is loaded in the constructor, and every
 * change to it is saved straight away. _nextCheck keeps probes and scheduler runs from happening
 * on every tick.
 */
namespace ZenreTix.Core;

/// <summary>
/// Called on each agent tick: consent -> list refresh -> probe -> AdScheduler -> picking an ad.
/// Independent of Windows API/WPF; clock and probe are injectable for tests.
/// </summary>
public sealed class AdController
{
    private readonly AdEngine _engine;
    private readonly AdStateStore _store;
    private readonly IAdKeyStore _consent;
    private readonly AdOptions _opt;
    private readonly Func<DateTime> _clock;
    private readonly Func<AdContext, AdContext> _probe;

    /// <summary>
    /// Earliest time the scheduler may run again. It starts at StartedAt, so the first tick with
    /// consent evaluates at once.
    /// </summary>
    private DateTime _nextCheck;
    private bool _loadedCache;

    public AdController(AdEngine engine, AdStateStore store, IAdKeyStore consent, AdOptions opt,
                        Func<DateTime> clock, Func<AdContext, AdContext> probe)
    {
        _engine = engine;
        _store = store;
        _consent = consent;
        _opt = opt;
        _clock = clock;
        _probe = probe;
        StartedAt = clock();
        State = store.Load();
        // Only filled when the stored state has no first start, so restarts keep the original
        // value.
        State.FirstStartAt ??= StartedAt;
        _store.Save(State);
        _nextCheck = StartedAt;
    }

    public AdState State { get; }
    public DateTime StartedAt { get; }
    public AdDecision LastDecision { get; private set; } = AdDecision.NoConsent;

    /// <summary>Called every tick. If showable, returns the picked ad pick (the caller opens the popup and calls Clicked on click).</summary>
    public async Task<AdPick?> TickAsync(CancellationToken ct)
    {
        DateTime now = _clock();
        // Without consent nothing is loaded, refreshed or scheduled, and _nextCheck is left
        // unchanged, so consent granted later takes effect on the next tick.
        if (!AdConsent.Has(_consent)) { LastDecision = AdDecision.NoConsent; return null; }

        if (!_loadedCache)
        {
            _engine.LoadCache();               // Cached list as fallback when offline/failing.
            _loadedCache = true;
        }
        if (_engine.NeedsRefresh(_opt.ListRefresh))
        {
            await _engine.RefreshAsync(ct).ConfigureAwait(false);   // Failure swallowed internally -> existing cache used.
        }

        // The list refresh above runs before this gate, so a stale list is refreshed even while
        // the scheduler is waiting.
        if (now < _nextCheck)
        {
            return null;                       // Between scheduler checks -> don't even probe.
        }

        AdListSettings? settings = _engine.Settings;
        if (settings is null)
        {
            LastDecision = AdDecision.Disabled;
            // A missing list counts as disabled and is rechecked after 5 minutes rather than after
            // 1.
            _nextCheck = now + TimeSpan.FromMinutes(5);
            return null;
        }

        AdContext ctx = _probe(new AdContext(now, StartedAt, UserBusy: false, Locked: false, Remote: false));
        (AdDecision decision, DateTime? retryAt) = AdScheduler.Evaluate(State, settings, ctx, consent: true, _opt);
        LastDecision = decision;
        if (decision != AdDecision.Show)
        {
            // Uses the scheduler's retry time when it gives one. Otherwise it waits a minute, so a
            // check at 10:00 with no retry time comes back at 10:01.
            _nextCheck = retryAt ?? now + TimeSpan.FromMinutes(1);
            return null;
        }

        AdPick? pick = _engine.PickNext(State);
        // No pickable ad also backs off for 5 minutes, and nothing is recorded.
        if (pick is null) { LastDecision = AdDecision.Disabled; _nextCheck = now + TimeSpan.FromMinutes(5); return null; }

        State.RecordShown(pick.StatId, now);
        _store.Save(State);                    // In case of sudden quit after display, we write immediately (stability first)
        return pick;
    }

    /// <summary>
    /// Snooze and click changes are saved immediately, like a shown ad.
    /// </summary>
    public void Snooze() { State.Snooze(_clock()); _store.Save(State); }
    public void Clicked(string adId) { State.RecordClick(adId); _store.Save(State); }
    public string? LinkFor(string adId) => _engine.LinkFor(adId);
}
