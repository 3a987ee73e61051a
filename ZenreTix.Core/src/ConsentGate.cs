/*
 * Asks for consent only when the store has none, stamps the grant with an injectable clock,
 * records it, then runs an optional callback whose exceptions are swallowed.
 */
namespace ZenreTix.Core;

/// <summary>동의 게이트 — 동의가 없으면 묻고, 동의하면 저장소에 기록한다.</summary>
public sealed class ConsentGate
{
    private readonly IAdKeyStore _store;
    private readonly Func<DateTime> _now;

    public ConsentGate(IAdKeyStore store, Func<DateTime>? now = null)
    {
        _store = store;
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>이미 동의했는지.</summary>
    public bool Has => AdConsent.Has(_store);

    /// <summary>동의가 없으면 사람한테 묻는다. 이미 동의했으면 true, 아니면 기록 후의 동의 여부가 돌아온다.</summary>
    /// <param name="ask">사람한테 묻는 방법 — false면 동의하지 않은 것이다.</param>
    /// <param name="onGranted">방금 동의받고 기록한 뒤 한 번 부른다. 예외는 무시한다.</param>
    public bool Ensure(Func<bool> ask, Action<DateTime>? onGranted = null)
    {
        if (Has) return true;
        if (!ask()) return false;
        var givenAt = _now();
        AdConsent.Grant(_store, givenAt);
        try { onGranted?.Invoke(givenAt); } catch { }
        // Re-reads the store, so a grant that failed to persist returns false.
        return Has;
    }
}
