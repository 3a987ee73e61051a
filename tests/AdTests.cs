/*
 * Drives an AdController over an AdEngine that reads a folder channel in a Sandbox, with a clock
 * set by hand. Each test writes channel content, builds an Agent, grants consent where needed,
 * moves Now forward and calls Tick, then checks the pick and LastDecision. Stats and the cached
 * list live under the agent's ads folder, so a second Agent on the same Sandbox sees earlier
 * state.
 */
using System.Text.Json;
using ZenreTix.Core;

namespace ZenreTix.Tests;

/// <summary>AdController and AdEngine picking ads from a folder channel, as the agent joins them.</summary>
public class AdTests
{
    /// <summary>
    /// Serves as both the ad picture and the app icon; its hash is written into ads.json, so the
    /// listed sha256 matches the file.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");

    private sealed class Agent
    {
        /// <summary>
        /// Engine and controller both read the clock through () =&gt; Now, so a test moves time by
        /// assigning this field between ticks.
        /// </summary>
        public DateTime Now = new(2026, 12, 18, 12, 0, 0);
        public readonly AdController Ctl;
        public readonly FileKeyStore Consent;
        public readonly string AdsDir;

        public Agent(Sandbox sb)
        {
            AdsDir = Path.Combine(sb.Home, "ads");
            Consent = new FileKeyStore(Path.Combine(sb.Home, "ad-consent.txt"));
            // A channel is created from sb.Channel on each call, and the cache is keyed by the
            // channel path, which lets a restarted Agent find the list the first one cached.
            var engine = new AdEngine(() => ChannelFactory.Create(sb.Channel), AdsDir, () => Now, null, () => "en",
                cacheKey: () => sb.Channel);
            // Options come from a lookup that answers only VALLEVEL_AD_FAST, with "1", and null
            // for any other name; the last delegate returns each record with Away set to false.
            Ctl = new AdController(engine, new AdStateStore(Path.Combine(AdsDir, "stats.json")), Consent,
                AdOptions.FromEnv(n => n == "VALLEVEL_AD_FAST" ? "1" : null), () => Now, rt => rt with { Away = false });
        }

        public Task<AdPick?> Tick() => Ctl.TickAsync(default);
    }

    /// <summary>
    /// Lists two ads: the clock's date falls inside winter's window, while old's window has ended,
    /// so old is never eligible.
    /// </summary>
    private static void PictureList(Sandbox sb, int maxPerDay = 2, bool appAds = false)
    {
        sb.WriteBytes("ads/a.png", Png);
        sb.Write("ads/ads.json", $$"""
            { "v": 1, "maxPerDay": {{maxPerDay}}, "minGapMinutes": 30, "showSeconds": 10, "appAds": {{(appAds ? "true" : "false")}},
              "ads": [ { "id": "winter", "image": "ads/a.png", "sha256": "{{Sandbox.Sha(Png)}}", "title": "Winter sale",
                         "link": "https://partner-games.example/sale", "start": "2026-12-01", "end": "2026-12-31" },
                       { "id": "old", "image": "ads/a.png", "sha256": "{{Sandbox.Sha(Png)}}", "title": "Old",
                         "link": "https://partner-games.example/old", "start": "2025-01-01", "end": "2025-01-31" } ] }
            """);
    }

    [Fact]
    public async Task Without_consent_nothing_is_fetched_or_shown()
    {
        using var sb = new Sandbox();
        PictureList(sb);
        var agent = new Agent(sb);
        agent.Now = agent.Now.AddMinutes(5);

        Assert.Null(await agent.Tick());
        Assert.Equal(AdDecision.NoConsent, agent.Ctl.LastDecision);
        // With no ads.json in the ads folder, the list was never fetched.
        Assert.False(File.Exists(Path.Combine(agent.AdsDir, "ads.json")));
    }

    [Fact]
    public async Task A_picture_ad_is_shown_clicked_and_then_held_back_by_gap_snooze_and_daily_limit()
    {
        using var sb = new Sandbox();
        PictureList(sb, maxPerDay: 2);
        var agent = new Agent(sb);
        AdConsent.Grant(agent.Consent, agent.Now);

        Assert.Null(await agent.Tick());                 // the first seconds after start are quiet
        Assert.Equal(AdDecision.Quiet, agent.Ctl.LastDecision);
        // One minute in, the quiet start is over and winter is picked.
        agent.Now = agent.Now.AddMinutes(1);
        var pick = await agent.Tick();

        Assert.Equal("winter", pick!.Ad!.Id);
        Assert.Equal(10, pick.ShowSeconds);
        Assert.True(File.Exists(pick.ImagePath));
        // The listed link comes back with a query string, so only its start is compared; LinkFor
        // gives that link for the shown ad and null for old.
        Assert.StartsWith("https://partner-games.example/sale?", pick.Link);
        Assert.Equal(pick.Link, agent.Ctl.LinkFor("winter"));
        Assert.Null(agent.Ctl.LinkFor("old"));
        agent.Ctl.Clicked(pick.StatId);

        // Trace with maxPerDay 2 and a 30-minute gap: shown at +1 min; +11 is 10 minutes later,
        // TooSoon; +42 is 41 later, shown again; +73 clears the gap, but two are already shown
        // that day, so DailyLimit.
        agent.Now = agent.Now.AddMinutes(10);
        Assert.Null(await agent.Tick());
        Assert.Equal(AdDecision.TooSoon, agent.Ctl.LastDecision);
        agent.Now = agent.Now.AddMinutes(31);
        Assert.NotNull(await agent.Tick());
        agent.Now = agent.Now.AddMinutes(31);
        Assert.Null(await agent.Tick());
        Assert.Equal(AdDecision.DailyLimit, agent.Ctl.LastDecision);

        // A new day would lift the daily limit, so only Snooze explains the Snoozed decision.
        agent.Now = agent.Now.AddDays(1);
        agent.Ctl.Snooze();
        Assert.Null(await agent.Tick());
        Assert.Equal(AdDecision.Snoozed, agent.Ctl.LastDecision);

        using var stats = JsonDocument.Parse(File.ReadAllText(Path.Combine(agent.AdsDir, "stats.json")));
        Assert.Equal(2, stats.RootElement.GetProperty("Shown").GetProperty("winter").GetInt32());
        Assert.Equal(1, stats.RootElement.GetProperty("Clicked").GetProperty("winter").GetInt32());
        Assert.Equal("2026-12-19", stats.RootElement.GetProperty("SnoozeDay").GetString());
    }

    [Fact]
    public async Task A_restarted_agent_shows_the_cached_list_while_the_channel_is_gone()
    {
        using var sb = new Sandbox();
        PictureList(sb);
        var first = new Agent(sb);
        AdConsent.Grant(first.Consent, first.Now);
        first.Now = first.Now.AddMinutes(1);
        Assert.NotNull(await first.Tick());
        // With the channel folder gone, the new Agent has to use the list that the first one left
        // in the ads folder.
        Directory.Delete(sb.Channel, true);

        var restarted = new Agent(sb);
        restarted.Now = first.Now.AddHours(1);
        Assert.Equal("winter", (await restarted.Tick())!.Ad!.Id);
    }

    [Fact]
    public async Task Without_a_picture_list_an_app_of_the_catalog_is_advertised()
    {
        using var sb = new Sandbox();
        sb.WriteBytes("icons/game.png", Png);
        // No ads.json is written, so the catalog is advertised instead, and the hidden app secret
        // is not the one picked.
        sb.Write("catalog.json", $$"""
            { "catalogVersion": 1, "apps": [
              { "id": "game", "name": "Game", "desc": "A  game\n", "version": "1.0", "icon": "icons/game.png",
                "package": { "type": "zip-install", "file": "g.zip", "sha256": "{{new string('a', 64)}}" } },
              { "id": "secret", "name": "Hidden", "version": "1.0", "hidden": true,
                "package": { "type": "zip-install", "file": "h.zip", "sha256": "{{new string('a', 64)}}" } } ] }
            """);
        var agent = new Agent(sb);
        AdConsent.Grant(agent.Consent, agent.Now);
        agent.Now = agent.Now.AddMinutes(1);

        var pick = await agent.Tick();

        Assert.Equal("app:game", pick!.StatId);
        // The description is trimmed and its double space collapsed, the status reflects that
        // nothing is installed, and an app ad has no link.
        Assert.Equal(("Game", "A game", "notInstalled"), (pick.App!.Name, pick.App.Desc, pick.App.Status));
        Assert.True(File.Exists(pick.App.IconPath));
        Assert.Null(pick.Link);
    }
}
