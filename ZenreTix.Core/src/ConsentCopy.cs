/*
 * Builds a readable Korean copy of the consent text for a profile and writes it as a BOM-less
 * UTF-8 file under a root directory. The body hash is taken after turning CRLF into LF, so the
 * same text hashes the same whatever line endings it was stored with. Build and BodySha256For use
 * one profile, so the copy and the hash it states always describe the same body.
 */
using System.Text;

namespace ZenreTix.Core;

/// <summary>동의서의 사람이 읽는 사본(겉파일) 작성. DB·네트워크 전송은 없다.</summary>
public static class ConsentCopy
{
    /// <summary>설치 루트에 두는 겉파일 이름.</summary>
    public const string FileName = "install-consent.txt";

    /// <summary>현재 프로필의 한국어 동의 본문.</summary>
    public static string BodyKo => BodyKoFor(AppInfo.Profile);

    /// <summary>지정한 프로필의 한국어 동의 본문.</summary>
    public static string BodyKoFor(FlavorProfile profile) =>
        Loc.KoDict[profile.ConsentBodyKey];

    /// <summary>본문 SHA-256(개행은 LF로 정규화한 뒤 계산).</summary>
    public static string BodySha256() => BodySha256For(AppInfo.Profile);

    /// <summary>지정한 프로필의 본문 SHA-256.</summary>
    public static string BodySha256For(FlavorProfile profile) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(BodyKoFor(profile).Replace("\r\n", "\n")))).ToLowerInvariant();

    /// <summary>겉파일 본문 — 제목·동의서 버전·제공자 뒤에 본문과 동의 시각·방법·런처 버전·본문 해시를 덧붙인다(CRLF 줄바꿈).</summary>
    public static string Build(DateTimeOffset now, string method, string launcherVersion,
        FlavorProfile? profile = null)
    {
        // A null profile falls back to the current one, for both the body and the hash.
        profile ??= AppInfo.Profile;
        var lines = new List<string> { Loc.KoDict["ad.consentTitle"], "동의서 버전: 3",
            "제공: 몬스타주식회사(VALLEVEL CORP.)", "" };
        lines.AddRange(BodyKoFor(profile).Split('\n'));
        lines.Add("");
        // The fixed format with invariant culture includes the UTC offset and ignores the user's
        // locale settings.
        lines.Add("동의한 때: " + now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
        lines.Add($"동의한 방법: {method}");
        lines.Add($"런처 버전: {launcherVersion}");
        lines.Add($"본문 SHA-256: {BodySha256For(profile)}");
        // The trailing CRLF makes the file end with a line break.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>루트에 겉파일을 쓴다(BOM 없는 UTF-8). 실패하면 false.</summary>
    public static bool TryWrite(string root, DateTimeOffset now, string method, string launcherVersion)
    {
        // Any exception from creating the directory or writing the file yields false rather than
        // propagating.
        try
        {
            Directory.CreateDirectory(root);
            // Build gets no profile here, so the written copy always uses the current profile.
            File.WriteAllText(Path.Combine(root, FileName), Build(now, method, launcherVersion), new UTF8Encoding(false));
            return true;
        }
        catch { return false; }
    }
}
