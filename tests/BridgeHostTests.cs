/*
 * Sends launcher commands through a Bridge helper built on a Sandbox and reads each reply either
 * as data or as an error text, which is compared with Texts.En. Most tests write a catalog into
 * the channel with Catalog, send getState so the catalog is loaded and cached, then send the
 * command under test. They check the returned state, the events collected in Events, or the calls
 * recorded by Shell. Consent, blocked links and the feedback address are set per test, and
 * refusals are expected as reply errors rather than exceptions.
 */
using System.Text.Json;
using ZenreTix.Core;

namespace ZenreTix.Tests;

/// <summary>The launcher commands through BridgeHost over a folder channel, as the main window joins them.</summary>
public class BridgeHostTests
{
    /// <summary>
    /// Doubles each backslash so that a Windows path stays a valid string inside the JSON text.
    /// </summary>
    private static string J(string path) => path.Replace("\\", "\\\\");

    /// <summary>
    /// Builds two apps: viewer has detect, launch, uninstall, shortcut, default-app and English
    /// name data, and editor is an installer with none of these. extra is pasted after editor
    /// inside the apps array, so it must start with a comma; launcher is raw JSON and defaults to
    /// null.
    /// </summary>
    private static string Catalog(Sandbox sb, string sha, string appVersion = "1.0.0", string extra = "", string launcher = "null") => $$"""
        {
          "catalogVersion": 1,
          "launcher": {{launcher}},
          "apps": [
            { "id": "viewer", "name": "Viewer", "desc": "Views", "version": "{{appVersion}}",
              "package": { "type": "zip-install", "file": "pkg/viewer.zip", "sha256": "{{sha}}" },
              "detect": { "versionFile": "{{J(Path.Combine(sb.Root, "apps", "viewer.txt"))}}" },
              "launch": { "exe": "{{J(Path.Combine(sb.Root, "apps", "viewer.exe"))}}" },
              "uninstall": { "script": "{{J(Path.Combine(sb.Root, "apps", "uninstall.ps1"))}}" },
              "shortcut": { "remove": [ { "where": "desktop", "name": "Viewer" } ] },
              "defaultApps": { "settingsUri": "ms-settings:defaultapps" },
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
        // Saved with a byte-order mark, as Windows editors do.
        File.WriteAllText(Path.Combine(sb.Channel, "catalog.json"),
            Catalog(sb, new string('b', 64), extra: """, { "id": "Bad Id", "name": "x", "version": "1" }"""), new System.Text.UTF8Encoding(true));
        var b = new Bridge(sb);

        var state = Bridge.Data(await b.Send("getState"));

        // The byte-order mark does not stop the catalog from loading.
        Assert.False(state.GetProperty("offline").GetBoolean());
        Assert.Equal(sb.Channel, state.GetProperty("channel").GetString());
        var apps = state.GetProperty("apps").EnumerateArray().ToList();
        // The app whose id contains a space is left out of apps and named in warnings.
        Assert.Equal(["viewer", "editor"], apps.Select(a => a.GetProperty("id").GetString()));
        // The name comes from the catalog's en entry; the status is notInstalled because the
        // version file does not exist.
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
        // This first load leaves a cached copy for the refresh below.
        Bridge.Data(await b.Send("getState"));

        Directory.Delete(sb.Channel, true);
        var state = Bridge.Data(await b.Send("refresh"));

        // Refresh still answers while offline: the error names the missing channel, and both apps
        // come from the cache.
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
        // ZipPackage returns the hash of the package it writes; after install, the version file is
        // expected to hold 1.0.0, which is what makes detection report upToDate.
        var sha = sb.ZipPackage("pkg/viewer.zip", "1.0.0", versionFile);
        sb.Write("catalog.json", Catalog(sb, sha));
        var b = new Bridge(sb);
        Bridge.Data(await b.Send("getState"));

        var state = Bridge.Data(await b.Send("install", new { id = "viewer" }));

        Assert.Equal("1.0.0", File.ReadAllText(versionFile).Trim());
        var viewer = state.GetProperty("apps")[0];
        Assert.Equal("upToDate", viewer.GetProperty("status").GetString());
        var progress = b.Events.Where(e => e.GetProperty("event").GetString() == "progress").ToList();
        // Distinct keeps the order in which values first appear, so the phases must arrive in this
        // sequence, and the last progress event must report 100 percent.
        Assert.Equal(["download", "verify", "install", "done"], progress.Select(e => e.GetProperty("phase").GetString()).Distinct());
        Assert.Equal(100, progress.Last().GetProperty("percent").GetDouble());
        // The shortcut step after the install reports that the program file is not there.
        var notice = Assert.Single(b.Events, e => e.GetProperty("event").GetString() == "notice");
        Assert.Equal(("warn", "NoTarget"), (notice.GetProperty("kind").GetString(), notice.GetProperty("result").GetString()));

        // A newer catalog version turns the installed app into an update.
        sb.Write("catalog.json", Catalog(sb, sha, appVersion: "1.1.0"));
        // Catalog version 1.1.0 is newer than the installed 1.0.0, which turns the status into
        // updateAvailable.
        state = Bridge.Data(await b.Send("refresh"));
        Assert.Equal("updateAvailable", state.GetProperty("apps")[0].GetProperty("status").GetString());

        // Uninstall runs the catalog's script and the app reads as not installed again.
        File.WriteAllText(Path.Combine(sb.Root, "apps", "uninstall.ps1"), $"Remove-Item -Force '{versionFile}'\n");
        state = Bridge.Data(await b.Send("uninstall", new { id = "viewer" }));
        Assert.False(File.Exists(versionFile));
        Assert.Equal("notInstalled", state.GetProperty("apps")[0].GetProperty("status").GetString());
    }

    [Fact]
    public async Task Run_default_apps_and_shortcuts_reply_with_their_refusals_off_Windows()
    {
        using var sb = new Sandbox();
        Directory.CreateDirectory(Path.Combine(sb.Root, "apps"));
        File.WriteAllText(Path.Combine(sb.Root, "apps", "viewer.txt"), "1.0.0");
        sb.Write("catalog.json", Catalog(sb, new string('b', 64)));
        var b = new Bridge(sb);
        var viewer = Bridge.Data(await b.Send("getState")).GetProperty("apps")[0];
        // The version file alone makes viewer installed, which is enough for canShortcut even
        // though viewer.exe is absent.
        Assert.True(viewer.GetProperty("canShortcut").GetBoolean());

        // run and defaultApps are refused; the shortcut error names the missing program file, and
        // removeShortcuts with nothing to remove replies with a message as data.
        Assert.Equal(Texts.En("run.outside"), Bridge.Error(await b.Send("run", new { id = "viewer" })));
        Assert.Equal(Texts.En("run.defaultsFailed", "Viewer"), Bridge.Error(await b.Send("defaultApps", new { id = "viewer" })));
        Assert.Equal(Texts.En("shortcut.noTargetFile", Path.Combine(sb.Root, "apps", "viewer.exe")),
            Bridge.Error(await b.Send("shortcut", new { id = "viewer" })));
        Assert.Equal(Texts.En("shortcut.removeNone"), Bridge.Data(await b.Send("removeShortcuts", new { id = "viewer" })).GetProperty("message").GetString());
        // editor has no detect data, so it reads as not installed and cannot get a shortcut.
        Assert.Equal(Texts.En("shortcut.notInstalled"), Bridge.Error(await b.Send("shortcut", new { id = "editor" })));
    }

    [Fact]
    public async Task Launcher_update_needs_consent_and_a_newer_version_then_hands_the_script_to_the_shell()
    {
        using var sb = new Sandbox();
        var launcherSha = sb.ZipPackage("pkg/launcher.zip", "9.0.0", Path.Combine(sb.Root, "launcher.txt"));
        // Every launcher entry points at the same zip; 9.0.0 counts as newer than AppInfo.Version,
        // so getState reports an update as available.
        string Launcher(string v) => $$"""{ "version": "{{v}}", "package": { "type": "zip-install", "file": "pkg/launcher.zip", "sha256": "{{launcherSha}}" } }""";
        sb.Write("catalog.json", Catalog(sb, new string('b', 64), launcher: Launcher("9.0.0")));
        var b = new Bridge(sb);
        var consent = false;
        b.Host.HasConsent = () => consent;
        Assert.True(Bridge.Data(await b.Send("getState")).GetProperty("launcherUpdate").GetProperty("available").GetBoolean());

        // Without consent, both the launcher update and an ordinary install are refused.
        Assert.Equal(Texts.En("ad.consentRequired"), Bridge.Error(await b.Send("launcherUpdate")));
        Assert.Equal(Texts.En("ad.consentRequired"), Bridge.Error(await b.Send("install", new { id = "viewer" })));
        consent = true;
        Bridge.Data(await b.Send("launcherUpdate"));

        // The launcher script is not run here: the shell receives exactly one call, selfUpdate
        // followed by the path of the unpacked install.ps1, and every event names the launcher.
        var call = Assert.Single(b.Shell.Calls);
        var script = call["selfUpdate ".Length..];
        Assert.Equal("install.ps1", Path.GetFileName(script));
        Assert.True(File.Exists(script));
        Assert.Equal("launcher", b.Events.Select(e => e.GetProperty("app").GetString()).Distinct().Single());

        // When the catalog version equals the running one, the update is refused as already the
        // latest.
        sb.Write("catalog.json", Catalog(sb, new string('b', 64), launcher: Launcher(AppInfo.Version)));
        Bridge.Data(await b.Send("refresh"));
        Assert.Equal(Texts.En("bridge.alreadyLatest"), Bridge.Error(await b.Send("launcherUpdate")));
    }

    [Fact]
    public async Task Install_refuses_a_package_whose_hash_differs_and_a_failing_script()
    {
        using var sb = new Sandbox();
        sb.ZipPackage("pkg/viewer.zip", "1.0.0", Path.Combine(sb.Root, "apps", "viewer.txt"));
        sb.Write("catalog.json", Catalog(sb, new string('c', 64)));
        var b = new Bridge(sb);
        Bridge.Data(await b.Send("getState"));
        // The zip exists, but the catalog lists a different hash, so the install stops at
        // verification.
        Assert.Equal(Texts.En("install.sha"), Bridge.Error(await b.Send("install", new { id = "viewer" })));

        // A script that fails is summarized from its output.
        using (var ms = new MemoryStream())
        {
            // leaveOpen true keeps ms usable after the archive is disposed, and disposing the
            // archive first writes the complete zip before ms.ToArray reads it.
            using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("install.ps1").Open()))
                w.Write("Write-Output 'step one'\nWrite-Output '  Install failed: disk full  '\nexit 4\n");
            sb.WriteBytes("pkg/viewer.zip", ms.ToArray());
            sb.Write("catalog.json", Catalog(sb, Sandbox.Sha(ms.ToArray())));
        }
        Bridge.Data(await b.Send("refresh"));
        // The script prints two lines and exits 4; the reply quotes the text after "Install
        // failed:" in the output, with the spaces around it trimmed.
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

        // Spaces around the channel are trimmed; ftp is rejected as a bad spec and plain http as
        // needing https, and neither rejected value replaces the saved channel.
        var state = Bridge.Data(await b.Send("setChannel", new { channel = "  " + other + "  " }));
        Assert.Equal(other, state.GetProperty("channel").GetString());
        Assert.Equal(Texts.En("channel.badSpec"), Bridge.Error(await b.Send("setChannel", new { channel = "ftp://example.org/x" })));
        Assert.Equal(Texts.En("channel.needHttps"), Bridge.Error(await b.Send("setChannel", new { channel = "http://example.org/x" })));
        Assert.Equal(other, b.Store.Load().Channel);

        state = Bridge.Data(await b.Send("setLang", new { lang = "ko" }));
        Assert.Equal("ko", state.GetProperty("lang").GetString());
        // setTheme replies with null data and stores the theme trimmed and lowercased.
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
        // Links that the bridge refuses are collected here instead of being opened.
        b.Host.BlockedLink = blocked.Add;
        Bridge.Data(await b.Send("getState"));

        Bridge.Data(await b.Send("openLink", new { id = "mobile" }));
        Bridge.Data(await b.Send("openUrl", new { url = "https://evil.example/x" }));
        // Only the catalog's link reaches the shell, as "url" followed by its address; an
        // arbitrary URL goes to BlockedLink.
        Assert.Equal(["url https://play.google.com/store/apps/details?id=com.example.game"], b.Shell.Calls);
        Assert.Equal(["https://evil.example/x"], blocked);

        Bridge.Data(await b.Send("showAbout"));
        Bridge.Data(await b.Send("openManual"));
        // About and manual are also handed to the shell, after the earlier url call.
        Assert.Equal(["about", "manual"], b.Shell.Calls.Skip(1));
        // An unknown link id and an unknown command each come back as an error that names them.
        Assert.Equal(Texts.En("bridge.noLink", "gone"), Bridge.Error(await b.Send("openLink", new { id = "gone" })));

        var reply = await b.Send("fly", new { });
        Assert.Equal(Texts.En("bridge.unknownCmd", "fly"), Bridge.Error(reply));
    }

    [Fact]
    public async Task Feedback_goes_to_the_relay_and_its_answers_become_replies()
    {
        using var sb = new Sandbox();
        // A listener on a random local port in 20000 to 59999 plays the relay.
        var port = new Random().Next(20000, 60000);
        using var relay = new System.Net.HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{port}/fb/");
        relay.Start();
        var bodies = new List<string>();
        _ = Task.Run(async () =>
        {
            // Records each body; the first request gets 200 with ok true, and every later one gets
            // 429 with daily_limit.
            for (var n = 0; ; n++)
            {
                var ctx = await relay.GetContextAsync();
                using (var rd = new StreamReader(ctx.Request.InputStream)) bodies.Add(rd.ReadToEnd());
                ctx.Response.StatusCode = n == 0 ? 200 : 429;
                var answer = System.Text.Encoding.UTF8.GetBytes(n == 0 ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"daily_limit\"}");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        });
        var b = new Bridge(sb, $"http://127.0.0.1:{port}/fb/");

        var meta = Bridge.Data(await b.Send("feedbackInfo"));
        Assert.Equal(AppInfo.Version, meta.GetProperty("launcherVersion").GetString());
        // Blank text is refused before any request is made, which is why no body has been recorded
        // yet.
        Assert.Equal(Texts.En("bridge.fbEmpty"), Bridge.Error(await b.Send("sendFeedback", new { kind = "bug", text = "  " })));
        Assert.Empty(bodies);
        Assert.Equal(Texts.En("bridge.fbDone"), Bridge.Data(await b.Send("sendFeedback", new { kind = "bug", text = "It flickers" })).GetProperty("message").GetString());
        // The second send meets the 429 answer, which the bridge turns into the daily-limit error.
        Assert.Equal(Texts.En("bridge.fbDailyLimit"), Bridge.Error(await b.Send("sendFeedback", new { kind = "feature", text = "More" })));
        // The first recorded body carries the kind and text exactly as they were sent.
        using var sent = JsonDocument.Parse(bodies[0]);
        Assert.Equal(("bug", "It flickers"), (sent.RootElement.GetProperty("kind").GetString(), sent.RootElement.GetProperty("text").GetString()));
    }
}
