/*
 * Keeps per-day ad counters and timing in AdState and persists them as indented JSON through
 * AdStateStore. The daily count resets lazily when RollDay, called by RecordShown and the
 * scheduler, sees a new day key. RollDay does not touch the per-ad Shown and Clicked totals. Load
 * falls back to a fresh state on any failure.
 */
using System.Globalization;
using System.Text.Json;

namespace ZenreTix.Core;

/** 광고 로컬 상태. 같은 날이면 카운터는 이어지고, 다음 날 첫 접촉에서 reset된다. */
public sealed class AdState
{
    public string? Day { get; set; }
    public Dictionary<string, int> Shown { get; set; } = new();
    public Dictionary<string, int> Clicked { get; set; } = new();
    public int ShownToday { get; set; }
    public DateTime? LastShownAt { get; set; }
    public string? SnoozeDay { get; set; }
    public string? LastAdId { get; set; }
    public DateTime? FirstStartAt { get; set; }

    // 달력일 키(yyyy-MM-dd).
    public static string DayKey(DateTime now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public void RollDay(DateTime now)
    {
        string t = DayKey(now);
        // Only ShownToday resets. LastShownAt and SnoozeDay persist, and SnoozeDay simply stops
        // matching the new key.
        if (Day != t) { Day = t; ShownToday = 0; }
    }

    public void RecordShown(string adId, DateTime now)
    {
        RollDay(now);
        ShownToday += 1;
        LastShownAt = now;
        LastAdId = adId;
        Shown[adId] = Shown.GetValueOrDefault(adId) + 1;
    }

    public void RecordClick(string adId)
    {
        Clicked[adId] = Clicked.GetValueOrDefault(adId) + 1;
    }

    /// <summary>
    /// Blocks showing for the rest of that calendar day only.
    /// </summary>
    public void Snooze(DateTime now) => SnoozeDay = DayKey(now);
}

/**
 * 광고 로컬 상태 파일 I/O. pretty JSON·UTF-8(BOM 없음)·.tmp→덮어쓰기 이동으로 쓴다.
 * - Load는 파일이 없거나 에러면 빈 상태.
 * - Save는 에러를 삼킨다.
 */
public sealed class AdStateStore
{
    private readonly string _path;

    private static readonly JsonSerializerOptions Opt = new() { WriteIndented = true };

    public AdStateStore(string path) => _path = path;

    /** 로드 — 파일이 없거나 에러면 빈 상태. */
    public AdState Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<AdState>(File.ReadAllText(_path)) ?? new AdState()
                : new AdState();
        }
        catch { return new AdState(); }
    }

    public void Save(AdState s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string tmp = _path + ".tmp";
            // Writing to a side file first means a failed write leaves the previous state file in
            // place.
            File.WriteAllText(tmp, JsonSerializer.Serialize(s, Opt), new System.Text.UTF8Encoding(false));
            File.Move(tmp, _path, true);
        }
        catch { }
    }
}
