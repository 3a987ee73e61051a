/*
 * Holds the scheduler's timing values: 3-minute first delay, 10-minute install quiet and busy
 * retry, and 6-hour list refresh by default. An environment lookup can shorten the delays or skip
 * the busy check.
 */
namespace ZenreTix.Core;

/**
 * 광고 스케줄러의 시간값.
 * FromEnv는 환경 변수 우회(VALLEVEL_AD_FAST=1, VALLEVEL_AD_IGNORE_BUSY=1) —
 * 우회해도 영속 스케줄 필드(lastShownAt/snoozeDay)는 건드리지 않는다.
 */
public sealed record AdOptions(
    TimeSpan FirstDelay, TimeSpan InstallQuiet, TimeSpan BusyRetry, TimeSpan ListRefresh, bool IgnoreBusy)
{
    public static AdOptions Default { get; } = new(
        TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10),
        TimeSpan.FromHours(6), false);

    public static AdOptions FromEnv(Func<string, string?> env)
    {
        var o = Default;
        // Each override applies only when the variable is exactly "1".
        if (env("VALLEVEL_AD_FAST") == "1")
            o = o with { FirstDelay = TimeSpan.FromSeconds(2), InstallQuiet = TimeSpan.Zero };
        if (env("VALLEVEL_AD_IGNORE_BUSY") == "1")
            o = o with { IgnoreBusy = true };
        return o;
    }
}
