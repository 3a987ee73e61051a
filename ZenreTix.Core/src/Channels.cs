/*
 * Where the catalog and packages come from. ChannelFactory turns a channel spec into an IChannel:
 * an https address (http on loopback only) becomes an HttpChannel, a local or UNC folder path a
 * FolderChannel. Paths inside a channel are relative, checked by ChannelPath, and every failure
 * surfaces as a ChannelException with a user-facing text.
 */
namespace ZenreTix.Core;

/// <summary>A channel read failed. NotFound: the file is not there; Transient: worth trying again.</summary>
public sealed class ChannelException : Exception
{
    public ChannelException(string m) : base(m) { }
    public ChannelException(string m, Exception inner) : base(m, inner) { }
    public bool NotFound { get; init; }
    public bool Transient { get; init; }
}

/// <summary>Download state: bytes so far, total (0 or less when unknown), and the retry number (0 = first try).</summary>
public sealed record DownloadStatus(long Received, long Total, int Attempt = 0);

public static class DownloadAdapter
{
    /// <summary>Turns a percent sink into a status sink; statuses of unknown size are not reported.</summary>
    public static IProgress<DownloadStatus>? FromPercent(IProgress<double>? percent) =>
        percent is null ? null : new SyncProgress<DownloadStatus>(s =>
        {
            if (s.Total > 0) percent.Report(s.Received * 100.0 / s.Total);
        });
}

/// <summary>Relative paths inside a channel.</summary>
public static class ChannelPath
{
    /// <summary>
    /// Relative, non-blank, without drive, colon, empty, "." or ".." segments, e.g. "apps/a.zip"
    /// passes and "../a.zip", "/a.zip" or "C:\a.zip" fail.
    /// </summary>
    public static bool IsSafe(string? rel)
    {
        if (string.IsNullOrWhiteSpace(rel) || rel!.IndexOfAny([':', '\0']) >= 0) return false;
        if (rel[0] == '/' || rel[0] == '\\') return false;
        return rel.Split('/', '\\').All(seg => seg.Length > 0 && seg != "." && seg != "..");
    }

    /// <summary>The path with forward slashes; an unsafe path throws.</summary>
    public static string Normalize(string rel) =>
        IsSafe(rel) ? rel.Replace('\\', '/') : throw new ChannelException(Loc.T("channel.unsafePath", rel));
}

public static class ChannelFactory
{
    public static IChannel Create(string? spec)
    {
        spec = (spec ?? "").Trim();
        if (spec.Length == 0) throw new ChannelException(Loc.T("channel.notSet"));
        if (spec.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || spec.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return new HttpChannel(spec);
        if (spec.StartsWith(@"\\", StringComparison.Ordinal) || (Path.IsPathRooted(spec) && !spec.Contains("://")))
            return new FolderChannel(spec);
        throw new ChannelException(Loc.T("channel.badSpec"));
    }
}

/// <summary>A channel on a local or shared (UNC) folder.</summary>
public sealed class FolderChannel : IChannel
{
    private readonly string _root;

    public FolderChannel(string folder)
    {
        Spec = folder;
        _root = Path.GetFullPath(folder);
    }

    public string Spec { get; }

    /// <summary>The full path of rel, which must stay inside the folder.</summary>
    private string PathOf(string rel)
    {
        var norm = ChannelPath.Normalize(rel);
        if (!Directory.Exists(_root)) throw new ChannelException(Loc.T("channel.dirMissing", Spec));
        var baseFull = _root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(_root, norm.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            throw new ChannelException(Loc.T("channel.outside", rel));
        if (!File.Exists(full)) throw new ChannelException(Loc.T("channel.fileMissing", rel)) { NotFound = true };
        return full;
    }

    /// <summary>Runs a file operation, turning IO failures into ChannelException.</summary>
    private static async Task<T> Io<T>(string rel, string failKey, Func<Task<T>> op)
    {
        try { return await op().ConfigureAwait(false); }
        catch (UnauthorizedAccessException) { throw new ChannelException(Loc.T("channel.denied", rel)); }
        catch (FileNotFoundException) { throw new ChannelException(Loc.T("channel.fileMissing", rel)) { NotFound = true }; }
        catch (DirectoryNotFoundException) { throw new ChannelException(Loc.T("channel.fileMissing", rel)) { NotFound = true }; }
        catch (IOException e) { throw new ChannelException(Loc.T(failKey, rel, e.Message), e) { Transient = true }; }
    }

    public Task<string> ReadTextAsync(string rel, CancellationToken ct) =>
        Io(rel, "channel.readFail", async () =>
        {
            // A byte-order mark is taken off, as the HTTP channel's text reads do.
            using var r = new StreamReader(new MemoryStream(await ReadAllAsync(PathOf(rel), long.MaxValue, rel, ct).ConfigureAwait(false)));
            return r.ReadToEnd();
        });

    public Task<byte[]> ReadBytesAsync(string rel, CancellationToken ct) =>
        Io(rel, "channel.readFail", () => ReadAllAsync(PathOf(rel), long.MaxValue, rel, ct));

    public Task<byte[]> ReadBytesLimitedAsync(string rel, long maxBytes, CancellationToken ct) =>
        Io(rel, "channel.readFail", () => ReadAllAsync(PathOf(rel), maxBytes, rel, ct));

    private static async Task<byte[]> ReadAllAsync(string path, long maxBytes, string rel, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        if (fs.Length > maxBytes) throw new ChannelException(Loc.T("channel.tooLarge", rel, maxBytes));
        var buf = new byte[fs.Length];
        var got = 0;
        while (got < buf.Length)
        {
            var n = await fs.ReadAsync(buf, got, buf.Length - got, ct).ConfigureAwait(false);
            if (n == 0) break;
            got += n;
        }
        if (got < buf.Length) Array.Resize(ref buf, got);
        return buf;
    }

    public async Task DownloadAsync(string rel, string destPath, IProgress<double>? progress, CancellationToken ct)
    {
        await DownloadWithStatusAsync(rel, destPath, DownloadAdapter.FromPercent(progress), ct).ConfigureAwait(false);
        progress?.Report(100);
    }

    public Task DownloadWithStatusAsync(string rel, string destPath, IProgress<DownloadStatus>? status, CancellationToken ct) =>
        Io(rel, "channel.downloadFail", async () =>
        {
            using (var src = new FileStream(PathOf(rel), FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            using (var dst = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var total = src.Length;
                long received = 0;
                var buf = new byte[81920];
                status?.Report(new DownloadStatus(0, total));
                int n;
                while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                    received += n;
                    status?.Report(new DownloadStatus(received, total));
                }
            }
            return true;
        });
}
