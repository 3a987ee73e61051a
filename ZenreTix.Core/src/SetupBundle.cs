using System;
using System.IO;
using System.IO.Compression;

namespace ZenreTix.Core;

/// <summary>
/// Assembles the install payload from this process's resources: the install and uninstall
/// scripts, a VERSION.txt, the extracted UI tree under `app\ui` and the launcher executable.
/// </summary>
public static class SetupBundle
{
    /// <summary>Install script bundled in the payload.</summary>
    public const string ResInstall = "install.ps1";
    /// <summary>Uninstall script bundled in the payload.</summary>
    public const string ResUninstall = "uninstall.ps1";
    /// <summary>The zip of the UI tree inside the payload.</summary>
    public const string ResUi = "ui-payload.zip";

    /// <summary>
    /// Build a payload directory from this process's resources and return it.
    /// `selfExe` is copied as app/ZenreTix.exe.
    /// </summary>
    public static string Build(string workDir, string version, string selfExe, Func<string, Stream?> openResource)
    {
        var root = Path.Combine(workDir, "pkg");
        var app = Path.Combine(root, "app");
        Directory.CreateDirectory(app);
        foreach (var name in new[] { ResInstall, ResUninstall })
        {
            using var src = openResource(name) ?? throw new InstallException(Loc.T("setup.noPayload", name));
            using var dst = File.Create(Path.Combine(root, name));
            src.CopyTo(dst);
        }
        File.WriteAllText(Path.Combine(root, "VERSION.txt"), version + "\n");

        using (var z = openResource(ResUi) ?? throw new InstallException(Loc.T("setup.noPayload", ResUi)))
        using (var archive = new ZipArchive(z, ZipArchiveMode.Read))
        {
            var ui = Path.Combine(app, "ui");
            // The trailing separator makes the prefix check match only paths inside ui, so a
            // sibling such as ui2 fails it.
            var uiFull = Path.GetFullPath(ui + Path.DirectorySeparatorChar);
            foreach (var entry in archive.Entries)
            {
                var full = Path.GetFullPath(Path.Combine(ui, entry.FullName));
                // An entry such as ..\x resolves outside ui and aborts the build before anything
                // is written for it.
                if (!full.StartsWith(uiFull, StringComparison.OrdinalIgnoreCase))
                    throw new InstallException(Loc.T("install.zipSlip"));
                // Names ending in a separator are directory entries, which have no data to
                // extract.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(full);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                // Existing files are overwritten, so rebuilding into the same workDir replaces
                // earlier contents.
                entry.ExtractToFile(full, true);
            }
        }

        // install.ps1 looks for exactly this file.
        if (!File.Exists(Path.Combine(app, "ui", "index.html")))
            throw new InstallException(Loc.T("setup.noPayload", "ui/index.html"));
        File.Copy(selfExe, Path.Combine(app, "ZenreTix.exe"), true);
        return root;
    }
}
