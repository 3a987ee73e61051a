/*
 * The few newer framework members the code calls that net48 lacks and the Polyfill package does
 * not give: DateOnly (only the members the ad list calls), ZipFile.ExtractToDirectory with
 * overwrite, StringSplitOptions.TrimEntries and File.OpenHandle.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace System
{
    /// <summary>A calendar day without a time.</summary>
    public readonly record struct DateOnly(DateTime Day) : IComparable<DateOnly>
    {
        public static DateOnly FromDateTime(DateTime t) => new(t.Date);

        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly d)
        {
            var ok = DateTime.TryParseExact(s, format, provider, style, out var t);
            d = new DateOnly(t.Date);
            return ok;
        }

        public string ToString(string format) => Day.ToString(format, CultureInfo.InvariantCulture);
        public int CompareTo(DateOnly other) => Day.CompareTo(other.Day);
        public static bool operator <(DateOnly a, DateOnly b) => a.Day < b.Day;
        public static bool operator >(DateOnly a, DateOnly b) => a.Day > b.Day;
        public static bool operator <=(DateOnly a, DateOnly b) => a.Day <= b.Day;
        public static bool operator >=(DateOnly a, DateOnly b) => a.Day >= b.Day;
    }
}

namespace ZenreTix.Core
{
    internal static class FrameworkShims
    {
        private const StringSplitOptions TrimFlag = (StringSplitOptions)2;

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => TrimFlag;
        }

        /// <summary>Split that also honours TrimEntries (trimmed before empty entries are removed).</summary>
        public static string[] Split(this string s, char separator, StringSplitOptions options)
        {
            var parts = s.Split([separator]).AsEnumerable();
            if ((options & TrimFlag) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        extension(ZipFile)
        {
            public static void ExtractToDirectory(string zipPath, string dir, bool overwriteFiles)
            {
                using var zip = ZipFile.OpenRead(zipPath);
                foreach (var e in zip.Entries)
                {
                    var dest = Path.GetFullPath(Path.Combine(dir, e.FullName));
                    if (e.FullName.EndsWith("/") || e.FullName.EndsWith("\\")) { Directory.CreateDirectory(dest); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    e.ExtractToFile(dest, overwriteFiles);
                }
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, IntPtr security,
            FileMode mode, FileOptions flags, IntPtr template);

        extension(File)
        {
            public static SafeFileHandle OpenHandle(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
            {
                var rights = ((access & FileAccess.Read) != 0 ? 0x80000000u : 0) | ((access & FileAccess.Write) != 0 ? 0x40000000u : 0);
                var h = CreateFileW(path, rights, share, IntPtr.Zero, mode, options, IntPtr.Zero);
                if (h.IsInvalid) throw new IOException("cannot open " + path, Marshal.GetHRForLastWin32Error());
                return h;
            }
        }
    }
}
