/*
 * Reads loose version text by taking its first run of one to four dot-separated numbers and
 * parsing that with System.Version; Compare and IsNewer build on TryParse.
 */
using System.Text.RegularExpressions;

namespace ZenreTix.Core;

/// 버전 비교. "v1.0.0"처럼 앞에 글자가 붙은 경우에도 숫자 부분(최대 네 마디)만 뽑아 읽는다.
public static class Versions
{
    /// <summary>
    /// Only the first match counts, so "v1.2.3-beta4" reads as 1.2.3.
    /// </summary>
    private static readonly Regex Re = new(@"\d+(\.\d+){0,3}", RegexOptions.Compiled);

    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;
        var m = Re.Match(text!);
        if (!m.Success) return false;
        var v = m.Value;
        // A lone number such as "7" becomes "7.0" because Version parsing needs at least two
        // parts.
        if (!v.Contains('.')) v += ".0";
        return Version.TryParse(v, out version);
    }

    /// a<b 면 음수, 같으면 0, a>b 면 양수. 읽을 수 없는 쪽은 0.0 으로 친다.
    public static int Compare(string? a, string? b)
    {
        // For blank or digit-free text, TryParse leaves 0.0 in place and that value is compared.
        TryParse(a, out var va);
        TryParse(b, out var vb);
        return va.CompareTo(vb);
    }

    /// latest가 installed보다 새로운가.
    public static bool IsNewer(string? latest, string? installed) =>
        TryParse(latest, out var l) && TryParse(installed, out var i) && l > i;
}
