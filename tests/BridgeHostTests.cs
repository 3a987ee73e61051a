using System.Text.Json;
using ZenreTix.Core;

namespace ZenreTix.Tests;

/// <summary>The launcher commands through BridgeHost over a folder channel, as the main window joins them.</summary>
public class BridgeHostTests
{
    private static string Catalog(Sandbox sb, string sha, string appVersion = "1.0.0", string extra = "") => $$"""
        {
          "catalogVersion": 1,
          "apps": [
            { "id": "viewer", "name": "Viewer", "desc": "Views", "version": "{{appVersion}}",
              "package": { "type": "zip-install", "file": "pkg/viewer.zip", "sha256": "{{sha}}" },
              "detect": { "versionFile": "{{Path.Combine(sb.Root, "apps", "viewer.txt").Replace("\\", "\\\\")}}" },
              "i18n": { "en": { "name": "Viewer EN" } } },
            { "id": "editor", "name": "Editor", "version": "2.0",
              "package": { "type": "installer", "file": "pkg/editor.exe", "sha256": "{{new string('a', 64)}}" } }
            {{extra}}
          ],
          "projects": [ { "id": "next", "name": "Next game", "category": "rpg", "status": "dev" } ],
          "links": [ { "id": "mobile", "name": "Mobile", "platform": "android",
                       "url": "https://play.google.com/store/apps/details?id=com.example.game" } ]
        }
        """;

    [Fact]
    public async Task GetState_lists_apps_projects_and_links_from_the_channel()
    {
        using var sb = new Sandbox();
        sb.Write("catalog.json", Catalog(sb, new string('b', 64), extra: """, { "id": "Bad Id", "name": "x", "version": "1" }"""));
        var b = new Bridge(sb);

        var state = Bridge.Data(await b.Send("getState"));

        Assert.False(state.GetProperty("offline").GetBoolean());
        Assert.Equal(sb.Channel, state.GetProperty("channel").GetString());
        var apps = state.GetProperty("apps").EnumerateArray().ToList();
        Assert.Equal(["viewer", "editor"], apps.Select(a => a.GetProperty("id").GetString()));
        Assert.Equal("Viewer EN", apps[0].GetProperty("name").GetString());
        Assert.Equal("notInstalled", apps[0].GetProperty("status").GetString());
        Assert.Equal("rpg", state.GetProperty("projects")[0].GetProperty("category").GetString());
        Assert.Equal("mobile", state.GetProperty("links")[0].GetProperty("id").GetString());
        Assert.Contains("Bad Id", state.GetProperty("warnings")[0].GetString());
    }

    [Fact]
    public async Task GetState_falls_back_to_the_cached_catalog_when_the_channel_is_gone()
    {
        using var sb = new Sandbox();
        sb.Write("catalog.json", Catalog(sb, new string('b', 64)));
        var b = new Bridge(sb);
        Bridge.Data(await b.Send("getState"));

        Directory.Delete(sb.Channel, true);
        var state = Bridge.Data(await b.Send("refresh"));

        Assert.True(state.GetProperty("offline").GetBoolean());
        Assert.Contains(sb.Channel, state.GetProperty("error").GetString());
        Assert.Equal(2, state.GetProperty("apps").GetArrayLength());
        // Offline, an install cannot read the package.
        Assert.Equal(Texts.En("channel.dirMissing", sb.Channel), Bridge.Error(await b.Send("install", new { id = "viewer" })));
    }

    [Fact]
    public async Task Install_runs_the_package_script_reports_progress_and_reloads()
    {
        using var sb = new Sandbox();
        var versionFile = Path.Combine(sb.Root, "apps", "viewer.txt");
        var sha = sb.ZipPackage("pkg/viewer.zip", "1.0.0", versionFile);
        sb.Write("catalog.json", Catalog(sb, sha));
        var b = new Bridge(sb);
        Bridge.Data(await b.Send("getState"));

        var state = Bridge.Data(await b.Send("install", new { id = "viewer" }));

        Assert.Equal("1.0.0", File.ReadAllText(versionFile).Trim());
        var viewer = state.GetProperty("apps")[0];
        Assert.Equal("upToDate", viewer.GetProperty("status").GetString());
        var phases = b.Events.Select(e => e.GetProperty("phase").GetString()).Distinct().ToList();
        Assert.Equal(["download", "verify", "install", "done"], phases);
        Assert.Equal(100, b.Events.Last().GetProperty("percent").GetDouble());

        // A newer catalog version turns the installed app into an update.
        sb.Write("catalog.json", Catalog(sb, sha, appVersion: "1.1.0"));
        state = Bridge.Data(await b.Send("refresh"));
        Assert.Equal("updateAvailable", state.GetProperty("apps")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task Install_refuses_a_package_whose_hash_differs_and_a_failing_script()
    {
        using var sb = new Sandbox();
        sb.ZipPackage("pkg/viewer.zip", "1.0.0", Path.Combine(sb.Root, "apps", "viewer.txt"));
        sb.Write("catalog.json", Catalog(sb, new string('c', 64)));
        var b = new Bridge(sb);
        Bridge.Data(await b.Send("getState"));
        Assert.Equal(Texts.En("install.sha"), Bridge.Error(await b.Send("install", new { id = "viewer" })));

        // A script that fails is summarized from its output.
        using (var ms = new MemoryStream())
        {
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("install.ps1").Open()))
                w.Write("Write-Output 'step one'\nWrite-Output '  Install failed: disk full  '\nexit 4\n");
            sb.WriteBytes("pkg/viewer.zip", ms.ToArray());
            sb.Write("catalog.json", Catalog(sb, Sandbox.Sha(ms.ToArray())));
        }
        Bridge.Data(await b.Send("refresh"));
        Assert.Equal(Texts.En("install.failed", "disk full"), Bridge.Error(await b.Send("install", new { id = "viewer" })));
    }

    [Fact]
    public async Task Channel_language_and_theme_changes_persist()
    {
        using var sb = new Sandbox();
        sb.Write("catalog.json", Catalog(sb, new string('b', 64)));
        var other = Path.Combine(sb.Root, "other");
        Directory.CreateDirectory(other);
        File.Copy(Path.Combine(sb.Channel, "catalog.json"), Path.Combine(other, "catalog.json"));
        var b = new Bridge(sb);

        var state = Bridge.Data(await b.Send("setChannel", new { channel = "  " + other + "  " }));
        Assert.Equal(other, state.GetProperty("channel").GetString());
        Assert.Equal(Texts.En("channel.badSpec"), Bridge.Error(await b.Send("setChannel", new { channel = "ftp://example.org/x" })));
        Assert.Equal(Texts.En("channel.needHttps"), Bridge.Error(await b.Send("setChannel", new { channel = "http://example.org/x" })));
        Assert.Equal(other, b.Store.Load().Channel);

        state = Bridge.Data(await b.Send("setLang", new { lang = "ko" }));
        Assert.Equal("ko", state.GetProperty("lang").GetString());
        Assert.Equal(JsonValueKind.Null, Bridge.Data(await b.Send("setTheme", new { theme = " LIGHT " })).ValueKind);
        var saved = b.Store.Load();
        Assert.Equal(("ko", "light"), (saved.Lang, saved.Theme));
    }

    [Fact]
    public async Task Links_urls_and_unknown_commands()
    {
        using var sb = new Sandbox();
        sb.Write("catalog.json", Catalog(sb, new string('b', 64)));
        var b = new Bridge(sb);
        var blocked = new List<string>();
        b.Host.BlockedLink = blocked.Add;
        Bridge.Data(await b.Send("getState"));

        Bridge.Data(await b.Send("openLink", new { id = "mobile" }));
        Bridge.Data(await b.Send("openUrl", new { url = "https://evil.example/x" }));
        Assert.Equal(["url https://play.google.com/store/apps/details?id=com.example.game"], b.Shell.Calls);
        Assert.Equal(["https://evil.example/x"], blocked);

        var reply = await b.Send("fly", new { });
        Assert.Equal(Texts.En("bridge.unknownCmd", "fly"), Bridge.Error(reply));
    }
}
