using System.Text.RegularExpressions;

namespace ZenreTix.Core;

/// <summary>
/// "이 창은 앱 X를 향한다"는 한 줄짜리 맥락.<br/>
/// 이 줄은 명령줄(--app)이나 다른 곳에서 온 id로 들어온다 — 형식이 맞고 카탈로그에 실제로 있는 id만 받는다(모르는 id면 뺀다).
/// </summary>
public static class AppFocus
{
    /// <summary>이 실행 파일로 곧장 여는 명령줄의 이름표.</summary>
    public const string Arg = "--app";

    /// <summary>
    /// Lower-case letters, digits, '_' and '-', starting with a letter or digit, 1 to 40
    /// characters; for example "my-app_2" passes and "My" fails.
    /// </summary>
    private static readonly Regex IdRe = new("^[a-z0-9][a-z0-9_-]{0,39}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>카탈로그 id 형식 — 명령줄 등에서 온 것은 이 틀에 맞아야 한다(또는 null).</summary>
    public static bool IsValidId(string? id) => id is not null && IdRe.IsMatch(id);

    /// <summary>명령줄에서 --app 의 인자 하나를 읽는다(없거나 형식이 틀리면 null — 맥락 없이 뜬다).</summary>
    public static string? FromArgs(IReadOnlyList<string> args)
    {
        // A trailing --app with no value is ignored; only the first --app counts, even when its
        // value is invalid.
        for (var i = 0; i + 1 < args.Count; i++)
            if (string.Equals(args[i], Arg, StringComparison.OrdinalIgnoreCase))
                return IsValidId(args[i + 1]) ? args[i + 1] : null;
        return null;
    }

    /// <summary>"알려진 카탈로그 id만" — 적힌 글이 믿을 것이 아니므로 id가 아는 앱의 것인지 확인한다.<br/>
    /// 아는 앱이면 id를 그대로 돌려주고, 모르면 null.</summary>
    public static string? ForKnown(string? id, IEnumerable<string> catalogIds)
        => IsValidId(id) && catalogIds.Contains(id!) ? id : null;
}
