namespace ZenreTix.Core;

/// <summary>Abstraction over shortcut and shortcut-folder operations.</summary>
public interface IShortcutWriter
{
    string DesktopDir { get; }
    string ProgramsDir { get; }
    bool FolderExists(string path);
    string[] FolderEntries(string path);
    void DeleteFolder(string path);
    bool Exists(string lnkPath);
    void Create(string lnkPath, string target, string args, string workDir, string iconPath, string description);
    /// <summary>Returns (target, args, description), or null if the shortcut cannot be read.</summary>
    (string Target, string Args, string Desc)? Read(string lnkPath);
    void Delete(string lnkPath);
}

/// <summary>
/// Removed counts deleted shortcuts; Skipped and Failed hold the names of entries that were left in
/// place.
/// </summary>
public sealed record ShortcutRemoval(int Removed, List<string> Skipped, List<string> Failed);

public sealed record ShortcutOutcome(ShortcutResult Result, string Message);
