/*
 * Holds five string fields as an immutable record with value equality.
 */
namespace ZenreTix.Core;

public sealed record AppAdItem(string Id, string Name, string Desc, string Status, string IconPath);
