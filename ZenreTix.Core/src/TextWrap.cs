/*
 * Splits text into lines no wider than a caller-supplied measure: first into paragraphs at
 * newlines, then greedily word by word, cutting a single over-wide word into character chunks.
 * Tokens and FitPrefix keep opening brackets from being stranded at a line end, and the final trim
 * to maxLines does the same before the ellipsis. Widths are in whatever units measure returns.
 */
namespace ZenreTix.Core;

/// 긴 말을 줄 너비에 맞춰 여러 줄로 나눈다 - 폭은 재는 쪽(Func)이 정한다.
public static class TextWrap
{
    /// <summary>
    /// Opening brackets and quotes that must stay attached to what follows them.
    /// </summary>
    private const string Openers = "「『(［（[{<“‘";

    private static bool IsOpener(char c) => Openers.Contains(c);

    /// text를 width 이내로 줄바꿈. measure(line)=그 줄의 폭.
    /// 단어 단위로 채우고, 한 단어가 그대로 넘치면 글자 단위로 쪼갠다.
    /// maxLines보다 많이 넘치면 잘라 말줄임(…)을 붙인다.
    public static List<string> Wrap(string text, Func<string, double> measure, double width,
                                    int maxLines = int.MaxValue)
    {
        var outLines = new List<string>();

        // CRLF is normalised first; every paragraph adds at least one line, so an empty paragraph
        // gives an empty line.
        foreach (var para in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            string cur = "";
            foreach (var word in Tokens(para))
            {
                string cand = cur.Length == 0 ? word : cur + " " + word;
                if (measure(cand) <= width)
                {
                    cur = cand;
                    continue;
                }
                // A word that doesn't fit flushes the current line and starts a new one.
                if (cur.Length > 0)
                {
                    outLines.Add(cur);
                    cur = "";
                }
                var w = word;
                // Over-wide words are cut into the longest fitting prefixes, and the leftover
                // starts the next line. If three letters fit, "abcdefg" yields "abc" and "def" and
                // leaves "g" in cur. The loop stops at one character, so one over-wide glyph still
                // forms a line.
                while (w.Length > 1 && measure(w) > width)
                {
                    int n = FitPrefix(w, measure, width);
                    outLines.Add(w.Substring(0, n));
                    w = w[n..];
                }
                cur = w;
            }
            outLines.Add(cur);
        }

        // A maxLines of zero or less disables the limit.
        if (outLines.Count > maxLines && maxLines > 0)
        {
            var head = outLines.Take(maxLines).ToList();
            var last = head[^1].TrimEnd();
            // Characters are dropped from the end of the last kept line until the line plus the
            // ellipsis fits and doesn't end in an opener; if nothing is left, the line is just the
            // ellipsis.
            while (last.Length > 0 && (measure(last + "…") > width || IsOpener(last[^1])))
                last = last[..^1].TrimEnd();
            head[^1] = last + "…";
            return head;
        }
        return outLines;
    }

    /// 글자만으로 된 여는 괄호 토큰('「' 따위)은 뒤 토큰에 붙여 한 덩어리로 친다.
    /// 줄 맨 끝에 괄호만 남는 것을 막는다.
    private static List<string> Tokens(string para)
    {
        // Splitting on spaces drops empty tokens. Opener-only tokens are glued without a space to
        // the next word, e.g. "(" and "hello)" become "(hello)"; an opener-only final token stays
        // alone.
        var words = para.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var tokens = new List<string>();
        for (int k = 0; k < words.Length; k++)
            if (words[k].All(IsOpener) && k + 1 < words.Length) words[k + 1] = words[k] + words[k + 1];
            else tokens.Add(words[k]);
        return tokens;
    }

    private static int FitPrefix(string s, Func<string, double> measure, double width)
    {
        // Starting at one character guarantees progress. The prefix grows while the next one still
        // fits, then backs off by one if the cut would end on an opener.
        int n = 1;
        while (n < s.Length && measure(s[..(n + 1)]) <= width) n++;
        if (n > 1 && IsOpener(s[n - 1])) n--;   // 여는 괄호에서 끊어 두지 않는다
        return n;
    }
}
