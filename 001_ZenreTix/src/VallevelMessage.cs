/*
 * Defines the message kinds and button styles used by the dialogs.
 */
namespace ZenreTix;

internal enum VallevelMessageKind { Info, Warning, Error, Question }
internal enum VallevelButtonKind { Primary, Secondary }
