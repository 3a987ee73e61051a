namespace ZenreTix.Core;

/// <summary>피드백 종류.</summary>
public static class FeedbackKinds
{
    /// <summary>기능 제안.</summary>
    public const string Feature = "feature";
    /// <summary>버그 신고.</summary>
    public const string Bug = "bug";

    /// <summary>알려진 종류인지.</summary>
    public static bool IsValid(string k) => k == Feature || k == Bug;
}
