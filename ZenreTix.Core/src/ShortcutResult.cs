/*
 * Outcome codes of EnsureAsync, each returned with a localised message.
 */
namespace ZenreTix.Core;

public enum ShortcutResult
{
    Created, AlreadyExists, NoTarget, Failed,
    MadeByInstall   // 같은 이름이 이미 서 있음(설치가 만듦) - 그대로
}
