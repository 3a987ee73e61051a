/*
 * The stored ad consent and the places it is kept. The consent is the value AdConsent =
 * "1;<yyyy-MM-dd HH:mm>" (install.ps1 may add ";<method>"), kept in the registry on Windows and
 * in the ad-consent.txt file ("name=value" lines) in sandbox mode or off Windows.
 */
using System.Text;
using Microsoft.Win32;

namespace ZenreTix.Core;

public static class AdConsent
{
    public const string Name = "AdConsent";

    public static bool Has(IAdKeyStore store)
    {
        try { return (store.Get(Name) ?? "").Split(';')[0] == "1"; }
        catch { return false; }
    }

    public static void Grant(IAdKeyStore store, DateTime givenAt) =>
        store.Set(Name, "1;" + givenAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
}

/// <summary>Keys as "name=value" lines of one UTF-8 file.</summary>
public sealed class FileKeyStore(string path) : IAdKeyStore
{
    private Dictionary<string, string> Read()
    {
        var d = new Dictionary<string, string>();
        if (!File.Exists(path)) return d;
        foreach (var line in File.ReadAllLines(path))
        {
            var i = line.IndexOf('=');
            if (i > 0) d[line[..i].Trim()] = line[(i + 1)..].Trim();
        }
        return d;
    }

    private void Write(Dictionary<string, string> d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllLines(path, d.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
    }

    public string Get(string name) => Read().GetValueOrDefault(name)!;

    public void Set(string name, string value)
    {
        var d = Read();
        d[name] = value;
        Write(d);
    }

    public void Delete(string name)
    {
        var d = Read();
        if (d.Remove(name)) Write(d);
    }
}

/// <summary>String values under one HKCU key.</summary>
public sealed class RegistryKeyStore(string subKey) : IAdKeyStore
{
    public string Get(string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(subKey);
        return (k?.GetValue(name) as string)!;
    }

    public void Set(string name, string value)
    {
        using var k = Registry.CurrentUser.CreateSubKey(subKey);
        k.SetValue(name, value);
    }

    public void Delete(string name)
    {
        using var k = Registry.CurrentUser.OpenSubKey(subKey, true);
        k?.DeleteValue(name, false);
    }
}

/// <summary>Starts the agent with Windows through a value of an HKCU Run key.</summary>
public sealed class RunKeyAutoStart(string runKey, string valueName) : IAutoStart
{
    public bool IsRegistered
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(runKey);
            return k?.GetValue(valueName) is not null;
        }
    }

    public void Register(string exePath)
    {
        using var k = Registry.CurrentUser.CreateSubKey(runKey);
        k.SetValue(valueName, "\"" + exePath + "\" --agent");
    }

    public void Unregister()
    {
        using var k = Registry.CurrentUser.OpenSubKey(runKey, true);
        k?.DeleteValue(valueName, false);
    }
}

/// <summary>No autostart: sandbox mode and systems other than Windows.</summary>
public sealed class NoAutoStart : IAutoStart
{
    public bool IsRegistered => false;
    public void Register(string exePath) { }
    public void Unregister() { }
}
