/*
 * Result and state codes for ad display, first-run choice, image format and ad-list status; only
 * the names are defined.
 */
namespace ZenreTix.Core;

public enum AdDecision
{
    Show, NoConsent, Disabled, Snoozed, DailyLimit, TooSoon, Quiet, Busy, Away
}

public enum AdFirstRunAction { StartAgent, AskConsent }

public enum AdImageKind { None, Png, Jpeg }

public enum AdListMode { Unknown, Missing, Invalid, Valid }
