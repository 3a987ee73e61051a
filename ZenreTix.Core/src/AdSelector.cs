/*
 * Chooses one item by weighted random draw and avoids the last shown id when another candidate
 * exists. PickWeighted drops nonpositive weights, while Pick keeps only ads active on the given
 * day.
 */
namespace ZenreTix.Core;

public static class AdSelector
{
    // pool: (Id, Weight, Payload). Weight<=0 제외.
    // lastId: 방금 본 것 제외(하나뿐이면 생략, 결정적). rand01: [0,1).
    public static T? PickWeighted<T>(IReadOnlyList<(string Id, int Weight, T Item)> pool, string? lastId,
        Func<double> rand01) where T : class
    {
        var candidates = pool.Where(x => x.Weight > 0).ToList();
        if (candidates.Count == 0) return null;
        if (candidates.Count > 1 && lastId != null)
        {
            var filtered = candidates.Where(x => x.Id != lastId).ToList();
            // If every candidate has lastId, the unfiltered list is kept.
            if (filtered.Count > 0) candidates = filtered;
        }
        double total = candidates.Sum(x => x.Weight);
        // The draw is clamped below 1, so r stays under total. For weights 1 and 3, a draw of 0.5
        // gives r=2; subtracting 1 leaves 1, then subtracting 3 leaves -2, which picks the second.
        double r = Math.Min(Math.Max(rand01(), 0), 0.999999999) * total;
        foreach (var c in candidates)
        {
            r -= c.Weight;
            if (r < 0) return c.Item;
        }
        // Fallback for when rounding leaves r non-negative after every subtraction.
        return candidates[^1].Item;
    }

    // 목록의 Ad 를 바로 고른다.
    public static Ad? Pick(IEnumerable<Ad> candidates, DateOnly today, string? lastId, Func<double> rand01)
    {
        var active = candidates.Where(a => a.IsActiveOn(today)).ToList();
        if (active.Count == 0) return null;
        if (active.Count > 1 && lastId != null)
            active = active.Where(a => a.Id != lastId).ToList();
        double total = active.Sum(a => a.Weight);
        double r = Math.Min(Math.Max(rand01(), 0), 0.999999999) * total;
        foreach (var a in active)
        {
            r -= a.Weight;
            if (r < 0) return a;
        }
        return active[^1];
    }
}
