/*
 * Checks ad-consent storage in file mode. A ConsentGate over the file store records a grant only
 * when the prompt returns true, and from then on returns true without asking again. A FileKeyStore
 * reads key=value lines with spaces around the equals sign and changes one key while keeping the
 * others.
 */
using ZenreTix.Core;

namespace ZenreTix.Tests;

public class ConsentTests
{
    [Fact]
    public void Off_Windows_consent_lives_in_the_root_file_and_the_gate_records_a_grant_once()
    {
        using var sb = new Sandbox();
        var keys = AdKeys.Resolve(_ => null, sb.Home, sandbox: false);
        Assert.Equal("file", keys.Mode);
        Assert.False(keys.AutoStart.IsRegistered);

        var gate = new ConsentGate(keys.Consent, () => new DateTime(2026, 12, 18, 9, 30, 0));
        // A declined prompt writes nothing, so the consent file is not even created.
        Assert.False(gate.Ensure(() => false));
        Assert.False(File.Exists(Path.Combine(sb.Home, "ad-consent.txt")));
        var granted = new List<DateTime>();
        Assert.True(gate.Ensure(() => true, granted.Add));
        // The throwing prompt shows that a stored grant skips the question.
        Assert.True(gate.Ensure(() => throw new InvalidOperationException("asked twice")));

        Assert.Single(granted);
        Assert.Equal(["AdConsent=1;2026-12-18 09:30"], File.ReadAllLines(Path.Combine(sb.Home, "ad-consent.txt")));
        // The agent shows the second field as the consent date.
        Assert.Equal("2026-12-18 09:30", keys.Consent.Get("AdConsent").Split(';')[1]);
    }

    [Fact]
    public void The_file_store_reads_what_setup_wrote_and_keeps_other_keys()
    {
        using var sb = new Sandbox();
        var path = Path.Combine(sb.Home, "ad-consent.txt");
        Directory.CreateDirectory(sb.Home);
        File.WriteAllText(path, "Other=x\r\nAdConsent = 1;2026-12-01 10:00;setup-window\r\n");
        var store = new FileKeyStore(path);

        Assert.True(AdConsent.Has(store));
        store.Delete("AdConsent");
        Assert.False(AdConsent.Has(store));
        Assert.Equal("x", store.Get("Other"));
        store.Set("AdConsent", "0;2026-12-02 10:00");
        // A value starting with 0 counts as no consent even though the key exists.
        Assert.False(AdConsent.Has(store));
    }
}
