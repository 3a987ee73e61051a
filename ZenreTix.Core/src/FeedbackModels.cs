namespace ZenreTix.Core;

/// <summary>피드백에 붙이는 환경 정보.</summary>
/// <param name="LauncherVersion"><see cref="AppInfo.Version"/>.</param>
/// <param name="Flavor">프로필 Id.</param>
/// <param name="Windows">Windows 버전(Major.Minor.Build).</param>
public sealed record FeedbackMeta(string LauncherVersion, string Flavor, string Windows)
{
    /// <summary>Windows 버전 문자열 — 빌드 번호가 없으면 0.</summary>
    public static string WindowsText(Version v) => $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";

    /// <summary>현재 환경의 정보.</summary>
    public static FeedbackMeta Current(FlavorProfile? profile = null, Version? os = null) => new(
        AppInfo.Version, (profile ?? AppInfo.Profile).Id, WindowsText(os ?? Environment.OSVersion.Version));
}

/// <summary>전송 결과.</summary>
/// <param name="Ok">성공 여부.</param>
/// <param name="Code">결과 코드.</param>
/// <param name="Message">사람이 읽을 메시지.</param>
/// <param name="Status">HTTP 상태 코드(없으면 0).</param>
public sealed record FeedbackOutcome(bool Ok, string Code, string Message, int Status = 0);
