/*
 * Shared test helpers. Sandbox gives each test its own scratch root under the temp folder and
 * writes channel files and zip packages there. FakeShell records shell requests as strings. Bridge
 * wires a BridgeHost to real services over the sandbox's folder channel and sends numbered JSON
 * commands, keeping events apart from replies. Texts renders an English message. Sandbox creates
 * only the channel folder, not Home.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenreTix.Core;

namespace ZenreTix.Tests;

/// <summary>A scratch folder with a folder channel, removed after the test.</summary>
public sealed class Sandbox : IDisposable
{
    /// <summary>
    /// Eight hex characters of a GUID keep the name short while making a clash between tests
    /// unlikely.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zt-test-" + Guid.NewGuid().ToString("N")[..8]);
    public string Channel => Path.Combine(Root, "channel");
    public string Home => Path.Combine(Root, "home");

    public Sandbox() => Directory.CreateDirectory(Channel);

    /// <summary>
    /// rel is relative to Channel; missing parent folders are created and the full path is
    /// returned.
    /// </summary>
    public string Write(string rel, string text)
    {
        var p = Path.Combine(Channel, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    public string WriteBytes(string rel, byte[] data)
    {
        var p = Path.Combine(Channel, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllBytes(p, data);
        return p;
    }

    /// <summary>A zip-install package whose install.ps1 writes version into the file versionFile.</summary>
    public string ZipPackage(string rel, string version, string versionFile)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("install.ps1").Open()))
            w.Write($"New-Item -ItemType Directory -Force -Path '{Path.GetDirectoryName(versionFile)}' | Out-Null\n" +
                    $"Set-Content -Path '{versionFile}' -Value '{version}'\nWrite-Output 'installed'\n");
        // The archive is disposed before ToArray so its directory is complete; the digest covers
        // the same bytes written to the channel, ready for a catalog sha256.
        WriteBytes(rel, ms.ToArray());
        return Sha(ms.ToArray());
    }

    /// <summary>
    /// Lowercase hex without dashes, 64 characters.
    /// </summary>
    public static string Sha(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "").ToLowerInvariant();

    public void Dispose()
    {
        // Deletion errors are swallowed so cleanup cannot fail a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>Records what the bridge asks of the window.</summary>
public sealed class FakeShell : IShell
{
    public List<string> Calls { get; } = [];
    public void OpenManual() => Calls.Add("manual");
    public void OpenUrl(string url) => Calls.Add("url " + url);
    public void ShowAbout() => Calls.Add("about");
    public void SelfUpdate(string installScript) => Calls.Add("selfUpdate " + installScript);
}

/// <summary>The bridge as MainForm joins it, over a folder channel.</summary>
public sealed class Bridge
{
    public BridgeHost Host { get; }
    public FakeShell Shell { get; } = new();
    public SettingsStore Store { get; }
    public List<JsonElement> Events { get; } = [];
    /// <summary>
    /// Incremented for each Send; the reply must echo it.
    /// </summary>
    private int _id;

    /// <summary>Joined as MainForm joins it; feedback goes to feedbackUrl.</summary>
    public Bridge(Sandbox sb, string? feedbackUrl = null)
    {
        Store = new SettingsStore(Path.Combine(sb.Home, "settings.json"));
        // Settings point the launcher at the sandbox channel in English, which Texts.En matches.
        Store.Save(new LauncherSettings { Channel = sb.Channel, Lang = "en", Theme = "dark" });
        Host = new BridgeHost(new LauncherService(Store), new ProcessRunner(), Shell, Path.Combine(sb.Root, "tmp"),
            new WshShortcutWriter(Path.Combine(sb.Root, "desktop"), Path.Combine(sb.Root, "programs")), new SystemProcessProbe(),
            new FeedbackClient(url: feedbackUrl ?? "http://127.0.0.1:1/"))
        {
            AppRunner = new AppRunner(new ShellAppStarter()),
        };
    }

    /// <summary>Sends one command and returns its reply; events go to Events.</summary>
    public async Task<JsonElement> Send(string cmd, object? args = null)
    {
        var id = ++_id;
        var json = JsonSerializer.Serialize(new { id, cmd, args });
        JsonElement? reply = null;
        // The callback may run several times. Messages with an event property are collected as
        // events, and any other becomes the reply, with the last one kept. Clone detaches each
        // element from its document.
        await Host.HandleMessageAsync(json, s =>
        {
            var e = JsonDocument.Parse(s).RootElement.Clone();
            if (e.TryGetProperty("event", out _)) Events.Add(e);
            else reply = e;
        });
        // The reply must echo this command's id; a missing reply fails here.
        Assert.Equal(id, reply!.Value.GetProperty("id").GetInt32());
        return reply.Value;
    }

    public static JsonElement Data(JsonElement reply)
    {
        // Fails the test and shows the whole reply unless ok is true.
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    public static string Error(JsonElement reply)
    {
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("error").GetString()!;
    }
}

public static class Texts
{
    /// <summary>The English text, as the bridge answers with the "en" settings of <see cref="Bridge"/>.</summary>
    public static string En(string key, params object?[] args)
    {
        // English applies only within the scope of this call.
        using var _ = Loc.Use("en");
        return Loc.T(key, args);
    }
}
