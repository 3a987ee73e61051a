/*
 * Checks that CatalogParser throws CatalogException for a document that is empty, has an unknown
 * catalogVersion or is not JSON. Inside a usable document it instead drops each app, project or
 * link entry that breaks a rule and records one localized warning for it. App builds a minimal
 * valid app entry so that each case changes only one thing, and Sha supplies a digest that passes
 * the parser's check. Tests that compare message texts switch Loc to English first, so expected
 * and actual texts come from the same dictionary.
 */
using ZenreTix.Core;

namespace ZenreTix.Tests;

public class CatalogParserTests
{
    /// <summary>
    /// A 64-character hex string; entries carrying it pass the digest check, while the shortsha
    /// entry's three-character value is refused as badSha.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// The more text is inserted just before the closing brace, so callers start it with a comma to
    /// add one extra property.
    /// </summary>
    private static string App(string id, string more = "") =>
        $$"""{ "id": "{{id}}", "name": "N", "version": "1.0", "package": { "type": "zip-install", "file": "p/{{id}}.zip", "sha256": "{{Sha}}" }{{more}} }""";

    [Theory]
    [InlineData("", "catalog.empty")]
    [InlineData("null", "catalog.empty")]
    [InlineData("{ \"catalogVersion\": 2 }", "catalog.version")]
    [InlineData("{ not json", "catalog.badJson")]
    public void Unusable_documents_are_refused_whole(string json, string key)
    {
        using var en = Loc.Use("en");
        var e = Assert.Throws<CatalogException>(() => CatalogParser.Parse(json));
        // Only the text before the first placeholder brace is compared, so a message whose
        // template fills in values still matches on its fixed opening.
        Assert.StartsWith(Loc.EnDict[key].Split('{')[0], e.Message);
    }

    [Fact]
    public void Entries_that_break_a_rule_are_skipped_with_a_warning()
    {
        using var en = Loc.Use("en");
        var json = $$"""
            { "catalogVersion": 1, // comments and trailing commas are allowed
              "apps": [
                {{App("good")}},
                {{App("good")}},
                {{App("UPPER")}},
                { "id": "noname", "version": "1", "package": { "type": "zip-install", "file": "a.zip", "sha256": "{{Sha}}" } },
                { "id": "nopkg", "name": "N", "version": "1" },
                { "id": "badver", "name": "N", "version": "latest", "package": {} },
                { "id": "badtype", "name": "N", "version": "1", "package": { "type": "msi", "file": "a.msi", "sha256": "{{Sha}}" } },
                { "id": "escape", "name": "N", "version": "1", "package": { "type": "installer", "file": "../a.exe", "sha256": "{{Sha}}" } },
                { "id": "shortsha", "name": "N", "version": "1", "package": { "type": "installer", "file": "a.exe", "sha256": "abc" } },
                {{App("badicon", ", \"icon\": \"C:/x.png\"")}},
                {{App("badproc", ", \"processes\": [\"a/b\"]")}},
                null,
              ],
              "projects": [ { "id": "p1", "name": "P", "category": "Rpg" }, { "id": "p2", "name": "P", "category": "rpg", "status": "live" } ],
              "links": [ { "id": "l1", "name": "L", "platform": "ios", "url": "https://play.google.com/store/apps/details?id=a.b" },
                         { "id": "l2", "name": "L", "platform": "android", "url": "https://play.google.com.evil/store/apps/details?id=a.b" } ],
              "launcher": { "version": "2.0", "package": { "type": "zip-install", "file": "l.zip", "sha256": "{{Sha}}" } },
            }
            """;

        var r = CatalogParser.Parse(json);

        // Only the first "good" survives; the second is refused as dupId, so a repeated id drops
        // the later entry rather than replacing the earlier one.
        Assert.Equal(["good"], r.Doc.Apps.Select(a => a.Id));
        Assert.Empty(r.Doc.Projects);
        Assert.Empty(r.Doc.Links);
        Assert.Equal("2.0", r.Doc.Launcher!.Version);
        // Warnings are compared as an ordered list: apps in array order, then projects, then
        // links. Each skipped entry gives a single warning; badver has an empty package yet is
        // reported only for its version. The null item has no id and is reported as "?". p1 is
        // refused for its category and p2 for its status.
        Assert.Equal(new[]
        {
            Loc.T("catalog.appSkipped", "good", Loc.T("catalog.dupId")),
            Loc.T("catalog.appSkipped", "UPPER", Loc.T("catalog.badId")),
            Loc.T("catalog.appSkipped", "noname", Loc.T("catalog.noName")),
            Loc.T("catalog.appSkipped", "nopkg", Loc.T("catalog.noPackage")),
            Loc.T("catalog.appSkipped", "badver", Loc.T("catalog.badVersion", "latest")),
            Loc.T("catalog.appSkipped", "badtype", Loc.T("catalog.badType", "msi")),
            Loc.T("catalog.appSkipped", "escape", Loc.T("catalog.unsafeFile")),
            Loc.T("catalog.appSkipped", "shortsha", Loc.T("catalog.badSha")),
            Loc.T("catalog.appSkipped", "badicon", Loc.T("catalog.unsafeIcon")),
            Loc.T("catalog.appSkipped", "badproc", Loc.T("catalog.badProcess")),
            Loc.T("catalog.appSkipped", "?", Loc.T("catalog.emptyItem")),
            Loc.T("catalog.projectSkipped", "p1", Loc.T("catalog.badCategory")),
            Loc.T("catalog.projectSkipped", "p2", Loc.T("catalog.badStatus", "live")),
            Loc.T("catalog.linkSkipped", "l1", Loc.T("catalog.badPlatform", "ios")),
            Loc.T("catalog.linkSkipped", "l2", Loc.T("catalog.badLinkUrl")),
        }, r.Warnings);
    }

    [Fact]
    public void A_broken_launcher_entry_is_dropped_and_texts_fall_back_per_language()
    {
        // The launcher's sha256 is "x", so the launcher is dropped and gives the only warning,
        // while the app with an English-only i18n block is kept.
        var r = CatalogParser.Parse($$"""
            { "catalogVersion": 1, "apps": [ {{App("a", ", \"i18n\": { \"en\": { \"name\": \"A en\" } }")}} ],
              "launcher": { "version": "2.0", "package": { "type": "installer", "file": "l.exe", "sha256": "x" } } }
            """);
        Assert.Null(r.Doc.Launcher);
        Assert.Single(r.Warnings);
        // TextFor looks up the i18n block by language: en finds the block, while ko has none and
        // yields null rather than the English text.
        Assert.Equal("A en", CatalogParser.TextFor(r.Doc.Apps[0].I18n, "en")!.Name);
        Assert.Null(CatalogParser.TextFor(r.Doc.Apps[0].I18n, "ko"));
    }
}
