/*
 * Tests setup mode end to end. SelfInstaller runs the real install payload from the test output's
 * payload folder under PowerShell into a sandboxed LocalAppData, and the uninstall script it
 * leaves behind removes the install again. Resource serves payload files by name, except the UI
 * resource, which it builds as a small zip holding only index.html. Other tests check that a
 * missing UI resource stops installation before anything is created. They also check that
 * SetupProtocol parses only known page messages and builds an init message carrying the consent
 * step and the English strings.
 */
using System.IO.Compression;
using System.Text.Json;
using ZenreTix.Core;

namespace ZenreTix.Tests;

/// <summary>Setup mode: SelfInstaller with the real install payload under PowerShell, and the setup page protocol.</summary>
public class SetupTests
{
    private static string Payload(string name) => Path.Combine(AppContext.BaseDirectory, "payload", name);

    /// <summary>
    /// Returns null for a payload file that does not exist; the UI zip is built in memory and
    /// rewound so the reader starts at its first byte.
    /// </summary>
    private static Stream? Resource(string name)
    {
        if (name != SetupBundle.ResUi) return File.Exists(Payload(name)) ? File.OpenRead(Payload(name)) : null;
        var ms = new MemoryStream();
        // leaveOpen is true, so disposing the archive writes its directory into ms without closing
        // the stream.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("index.html").Open()))
            w.Write("<html></html>");
        ms.Position = 0;
        return ms;
    }

    [Fact]
    public async Task Install_script_lays_out_the_sandbox_records_consent_and_uninstall_removes_it()
    {
        using var sb = new Sandbox();
        var env = new Dictionary<string, string> { [SetupPaths.EnvLocalAppData] = Path.Combine(sb.Root, "local") };
        // The lookup supplies only LocalAppData, which points the whole install into the sandbox.
        var paths = SetupPaths.Resolve(n => env.GetValueOrDefault(n), "/nowhere");
        var exe = Path.Combine(sb.Root, "ZenreTix.exe");
        File.WriteAllText(exe, "exe");

        // The agent is left out with noAgent, and consent is granted as given in the setup window,
        // so that method should appear in the records.
        await new SelfInstaller(new ProcessRunner(), paths, Path.Combine(sb.Root, "tmp"))
            .InstallAsync("2.3.4", exe, Resource!, default, adConsent: true, noAgent: true, adMethod: ConsentMethod.SetupWindow);

        Assert.Equal("exe", File.ReadAllText(paths.ExePath));
        Assert.True(File.Exists(Path.Combine(paths.AppDir, "ui", "index.html")));
        Assert.Equal("2.3.4", SelfInstaller.InstalledVersion(paths));
        Assert.True(File.Exists(paths.LogFile));
        var keys = AdKeys.Resolve(n => env.GetValueOrDefault(n), paths.Root, paths.Sandbox);
        Assert.True(AdConsent.Has(keys.Consent));
        // The stored consent value ends with the method as its last ;-separated field, and the
        // consent copy under Root carries it on a line ending in CRLF.
        Assert.EndsWith(";" + ConsentMethod.SetupWindow, keys.Consent.Get(AdConsent.Name));
        Assert.Contains(": " + ConsentMethod.SetupWindow + "\r\n", File.ReadAllText(Path.Combine(paths.Root, ConsentCopy.FileName)));
        // With the installed exe path and an empty list, the plan is to just run.
        Assert.Equal(SetupPlan.Decide(paths.ExePath, paths, null, []), StartMode.Run);

        // The uninstall script gets -Quiet and the same LocalAppData so it finds the sandboxed
        // install. It must exit with 0 and remove the app folder, the version and the consent.
        var r = await new ProcessRunner().RunAsync("powershell.exe",
            ProcessRunner.PowerShellArgs(Path.Combine(paths.Root, "uninstall.ps1"), $"-Quiet -LocalAppData \"{paths.LocalAppData}\""),
            paths.Root, default);
        Assert.Equal(0, r.ExitCode);
        Assert.False(Directory.Exists(paths.AppDir));
        Assert.Null(SelfInstaller.InstalledVersion(paths));
        Assert.False(AdConsent.Has(keys.Consent));
    }

    [Fact]
    public async Task A_payload_without_the_ui_is_refused_before_anything_runs()
    {
        using var sb = new Sandbox();
        var paths = SetupPaths.Resolve(n => n == SetupPaths.EnvLocalAppData ? sb.Root : null, "/nowhere");
        // The UI resource returns null; the refusal must name it, and no AppDir may exist
        // afterwards.
        var e = await Assert.ThrowsAsync<InstallException>(() => new SelfInstaller(new ProcessRunner(), paths, Path.Combine(sb.Root, "tmp"))
            .InstallAsync("1.0.0", Payload("install.ps1"), n => n == SetupBundle.ResUi ? null! : Resource(n)!, default));
        Assert.Contains(SetupBundle.ResUi, e.Message);
        Assert.False(Directory.Exists(paths.AppDir));
    }

    [Fact]
    public void The_page_protocol_accepts_only_known_messages_and_init_carries_the_consent_step()
    {
        // Extra properties are ignored, while an unknown language, a wrongly cased type, a message
        // padded with 5000 characters and non-JSON all yield null.
        Assert.Equal(("agree", null), SetupProtocol.Parse("""{"type":"agree","extra":1}"""));
        Assert.Equal(("lang", "en"), SetupProtocol.Parse("""{"type":"lang","value":"en"}"""));
        Assert.Null(SetupProtocol.Parse("""{"type":"lang","value":"fr"}"""));
        Assert.Null(SetupProtocol.Parse("""{"type":"Ready"}"""));
        Assert.Null(SetupProtocol.Parse("{\"type\":\"ready\",\"pad\":\"" + new string('x', 5000) + "\"}"));
        Assert.Null(SetupProtocol.Parse("not json"));

        var paths = SetupPaths.Resolve(n => n == SetupPaths.EnvLocalAppData ? "/tmp/zt-setup" : null, "/nowhere");
        // TestAuto trims and lowercases " AGREE " to agree when in a sandbox, and init carries the
        // result under test.auto. Outside a sandbox TestAuto gives null and ForceLegacy gives
        // false.
        using var init = JsonDocument.Parse(SetupProtocol.BuildInit(paths, FlavorProfile.PublicProfile, "1.2.0", "1.1.0", "en", "dark",
            needConsent: true, noLaunch: false, testAuto: SetupProtocol.TestAuto(" AGREE ", paths.Sandbox)));
        var root = init.RootElement;
        Assert.Equal(("init", true, "agree"), (root.GetProperty("type").GetString(), root.GetProperty("needConsent").GetBoolean(),
            root.GetProperty("test").GetProperty("auto").GetString()));
        Assert.Equal(Loc.EnDict["ad.consentBody"], root.GetProperty("strings").GetProperty("en").GetProperty("ad.consentBody").GetString());
        Assert.Null(SetupProtocol.TestAuto("agree", sandbox: false));
        Assert.False(SetupProtocol.ForceLegacy("1", sandbox: false));
    }
}
