namespace ZenreTix.Core;

/** 광고 스케줄 판정 시점의 상황(시각, 에이전트 시작 시각, 사용자 상태). */
public sealed record AdContext(DateTime Now, DateTime AgentStartedAt, bool UserBusy, bool Locked, bool Remote)
{
    /// <summary>No input for a while (set by the agent).</summary>
    public bool Away { get; init; }
}
