/*
 * Implements IShortcutWriter with System.IO for folder and file queries and the WScript.Shell COM
 * object for .lnk contents. Create and Read each start a fresh shell instance, call CreateShortcut
 * on it, and release both COM objects in finally. The target folders default to the user's desktop
 * and Start menu Programs folders unless the constructor overrides them. The delete methods
 * swallow errors instead of throwing.
 */
using System.Runtime.InteropServices;

namespace ZenreTix.Core;

/// <summary>
/// Writes and reads .lnk shortcuts via the WScript.Shell COM object.
/// The COM calls use dynamic dispatch and are exercised on Windows only.
/// </summary>
public sealed class WshShortcutWriter : IShortcutWriter
{
    private readonly string? _desktop;
    private readonly string? _programs;

    /// <summary>
    /// A null argument keeps the special-folder lookup, which then runs on every property read.
    /// </summary>
    public WshShortcutWriter(string? desktopDir = null, string? programsDir = null)
    {
        _desktop = desktopDir;
        _programs = programsDir;
    }

    public string DesktopDir => _desktop
        ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

    public string ProgramsDir => _programs
        ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);

    public bool FolderExists(string path) => Directory.Exists(path);

    /// <summary>
    /// Returns bare entry names rather than full paths, and a missing folder gives an empty array
    /// instead of an exception.
    /// </summary>
    public string[] FolderEntries(string path)
        => Directory.Exists(path)
            ? Directory.GetFileSystemEntries(path).Select(Path.GetFileName).ToArray()!
            : Array.Empty<string>();

    public void DeleteFolder(string path)
    {
        try { Directory.Delete(path, recursive: true); } catch { /* best-effort; caller reports residuals */ }
    }

    public bool Exists(string lnkPath) => File.Exists(lnkPath);

    private static void ReleaseCom(object? o)
    {
        if (o != null && OperatingSystem.IsWindows()) Marshal.ReleaseComObject(o);
    }

    /// <summary>
    /// Throws PlatformNotSupportedException on non-Windows systems, and InvalidOperationException
    /// when the WScript.Shell ProgID is not registered.
    /// </summary>
    private static object Shell()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        var t = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell");
        return Activator.CreateInstance(t)!;
    }

    public void Create(string lnkPath, string target, string args, string workDir,
        string iconPath, string description)
    {
        // Makes sure the parent folder exists before Save writes the file.
        Directory.CreateDirectory(Path.GetDirectoryName(lnkPath)!);
        dynamic shell = Shell();
        dynamic? sc = null;
        try
        {
            sc = shell.CreateShortcut(lnkPath);
            sc.TargetPath = target;
            // Empty values are not assigned, so the shortcut keeps its defaults for those fields.
            if (!string.IsNullOrEmpty(args)) sc.Arguments = args;
            if (!string.IsNullOrEmpty(workDir)) sc.WorkingDirectory = workDir;
            // The ",0" suffix selects the first icon stored in the icon file.
            if (!string.IsNullOrEmpty(iconPath)) sc.IconLocation = iconPath + ",0";
            if (!string.IsNullOrEmpty(description)) sc.Description = description;
            sc.Save();
        }
        finally
        {
            ReleaseCom(sc);
            ReleaseCom(shell);
        }
    }

    public (string target, string args, string description)? Read(string lnkPath)
    {
        if (!File.Exists(lnkPath)) return null;
        object? shell = null;
        object? sc = null;
        try
        {
            shell = Shell();
            // CreateShortcut on an existing path loads that shortcut's stored properties.
            dynamic o = ((dynamic)shell).CreateShortcut(lnkPath);
            sc = o;
            return ((string)o.TargetPath, (string)o.Arguments, (string)o.Description);
        }
        catch { return null; } // unreadable shortcut → caller treats as absent, no crash
        finally { ReleaseCom(sc); ReleaseCom(shell); }
    }

    public void Delete(string lnkPath)
    {
        try { File.Delete(lnkPath); } catch { /* best-effort */ }
    }
}
