/*
 * Runs ordered gates (consent, disabled, snooze, daily cap, quiet window, gap, busy) and returns
 * the first blocking decision with its retry time, or Show.
 */
namespace ZenreTix.Core;

/** 지금 광고를 띄워도 되는지 판정하고, 안 되면 다음에 다시 볼 시각을 함께 돌려준다. */
public static class AdScheduler
{
    public static (AdDecision, DateTime?) Evaluate(AdState s, AdListSettings cfg, AdContext c, bool consent, AdOptions o)
    {
        if (!consent) return (AdDecision.NoConsent, null);
        if (cfg.MaxPerDay <= 0) return (AdDecision.Disabled, null);

        // Mutates s, so on a new day ShownToday is reset before the cap check below.
        s.RollDay(c.Now);
        DateTime nextDay = c.Now.Date.AddDays(1);
        if (s.SnoozeDay == AdState.DayKey(c.Now)) return (AdDecision.Snoozed, nextDay);
        // 하루 한도는 설정값과 무관하게 최대 4회.
        if (s.ShownToday >= Math.Min(cfg.MaxPerDay, AdLimits.MaxPerDayCap)) return (AdDecision.DailyLimit, nextDay);

        DateTime afterStart = c.AgentStartedAt + o.FirstDelay;
        DateTime afterInstall = (s.FirstStartAt ?? c.AgentStartedAt) + o.InstallQuiet;
        // Quiet lasts until the later of the two times. For example, agent start 09:00 and first
        // start 08:55 give max(09:03, 09:05) = 09:05.
        DateTime quietUntil = afterStart > afterInstall ? afterStart : afterInstall;
        if (c.Now < quietUntil) return (AdDecision.Quiet, quietUntil);

        // A LastShownAt later than now is ignored, so the gap check cannot block on it.
        if (s.LastShownAt is { } last && last <= c.Now)
        {
            DateTime next = last + TimeSpan.FromMinutes(cfg.MinGapMinutes);
            if (c.Now < next) return (AdDecision.TooSoon, next);
        }

        if (!o.IgnoreBusy && (c.UserBusy || c.Locked || c.Remote))
            return (AdDecision.Busy, c.Now + o.BusyRetry);

        return (AdDecision.Show, null);
    }
}
