/*
 * Environment.ProcessPath for this exe. The Polyfill package's version names the running binary,
 * which under Mono is the mono runtime, not ZenreTix.exe; the entry assembly's location is the exe
 * on every runtime.
 */
using System.Reflection;

namespace ZenreTix;

internal static class FrameworkShims
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } p ? p : null;
    }
}
