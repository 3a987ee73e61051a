/*
 * Records reporting shortcut removal counts with skipped and failed lists, or a result with a
 * message.
 */
namespace ZenreTix.Core;

public sealed record ShortcutRemoval(int Removed, List<string> Skipped, List<string> Failed);

public sealed record ShortcutOutcome(ShortcutResult Result, string Message);
