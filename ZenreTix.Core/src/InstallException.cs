/*
 * Install failures share the InstallException base, so one catch handles them all, while the
 * subclasses let a caller single out a running game or a hash mismatch.
 */
namespace ZenreTix.Core;

public class InstallException : Exception
{
    public InstallException(string m) : base(m) { }
}

/// <summary>Told apart so the UI can say "quit VALLEVELGAME first"
/// instead of a generic message — the game running is the normal way to be
/// blocked, not a fault.
/// </summary>
public sealed class AppRunningException : InstallException
{
    public AppRunningException(string m) : base(m) { }
}

/// <summary>
/// Thrown when the installed payload's hash does not match the expected one.
/// </summary>
public sealed class ShaMismatchException : InstallException
{
    public ShaMismatchException()
        : base(Loc.T("install.sha")) { }
}
