/*
 * Lays the embedded resources out in the folder shape install.ps1 expects under workDir/pkg and
 * returns that path for InstallAsync. It copies both scripts and writes VERSION.txt. It then
 * unpacks the UI zip into app/ui with a path-containment check, requires ui/index.html, and copies
 * the running exe in as the launcher. Any missing resource throws InstallException.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ZenreTix.Core;

/// <summary>覆盖安装的材料（install.ps1/uninstall.ps1/ui 包/启动器 EXE）名字的单一事实来源。</summary>
public static class SetupBundle
{
    public const string ResInstall = "install.ps1";
    public const string ResUninstall = "uninstall.ps1";
    public const string ResUi = "ui-payload.zip";

    /// <summary>把内嵌材料摆成 install.ps1 期望的结构：{Root}/install.ps1、uninstall.ps1、VERSION.txt、app/{ZenreTix.exe,ui/}，返回材料目录。</summary>
    public static string Build(string workDir, string version, string selfExe, Func<string, Stream?> openResource)
    {
        var pkg = Path.Combine(workDir, "pkg");
        var appDir = Path.Combine(pkg, "app");
        Directory.CreateDirectory(appDir);
        foreach (var name in new[] { ResInstall, ResUninstall })
        {
            using var src = openResource(name) ?? throw new InstallException(Loc.T("setup.noPayload", name));
            using var dst = File.Create(Path.Combine(pkg, name));
            src.CopyTo(dst);
        }
        File.WriteAllText(Path.Combine(pkg, "VERSION.txt"), version + "\n");
        // ZipArchive takes ownership of the resource stream and closes it on dispose.
        using (var z = new ZipArchive(openResource(ResUi) ?? throw new InstallException(Loc.T("setup.noPayload", ResUi)), ZipArchiveMode.Read))
        {
            var uiRoot = Path.Combine(appDir, "ui");
            // Each entry must resolve inside this prefix; an entry like "../x.txt" resolves to
            // app\x.txt, so extraction stops with an error at that entry, though earlier entries
            // may already be written.
            var prefix = Path.GetFullPath(uiRoot + Path.DirectorySeparatorChar);
            foreach (var e in z.Entries)
            {
                var target = Path.GetFullPath(Path.Combine(uiRoot, e.FullName));
                if (!target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new InstallException(Loc.T("install.zipSlip"));
                // Entries ending in a slash are folders: they are created, and nothing is
                // extracted for them.
                if (e.FullName.EndsWith('/') || e.FullName.EndsWith('\\')) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                e.ExtractToFile(target, overwrite: true);
            }
        }
        // Checked only after extraction, so a zip without this file fails here rather than at
        // install time.
        if (!File.Exists(Path.Combine(appDir, "ui", "index.html")))
            throw new InstallException(Loc.T("setup.noPayload", "ui/index.html"));
        File.Copy(selfExe, Path.Combine(appDir, SetupPaths.ExeName), overwrite: true);
        return pkg;
    }
}
