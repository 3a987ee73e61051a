namespace ZenreTix.Core;

/// <summary>
/// 출판자 키를 놓아 두는 곳의 메모리 판 — 시험·개발용.
/// </summary>
public sealed class MemoryKeyStore : IAdKeyStore
{
    /// <summary>
    /// Not thread-safe; Get on a missing name returns null.
    /// </summary>
    private readonly Dictionary<string, string> _values = [];
    public string? Get(string name) => _values.GetValueOrDefault(name);
    public void Set(string name, string value) => _values[name] = value;
    public void Delete(string name) => _values.Remove(name);
}
