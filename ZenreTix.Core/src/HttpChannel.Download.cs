/*
 * The streaming download of HttpChannel. The body goes to a ".part" file beside the destination.
 * A read that makes no progress for Stall, a connection failure or a Transient status is retried
 * up to MaxRetries times, waiting RetryDelay, then twice as long each time; each retry is reported
 * with its attempt number and asks for the rest of the file with a Range header. A server that
 * answers the range from another offset makes the download start again from byte 0.
 */
using System.Net.Http.Headers;

namespace ZenreTix.Core;

public sealed partial class HttpChannel
{
    public async Task DownloadWithStatusAsync(string rel, string destPath, IProgress<DownloadStatus>? status,
        CancellationToken ct)
    {
        var part = destPath + ".part";
        long received = 0;
        var delay = RetryDelay;
        var done = false;
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await ReceiveAsync(rel, part, received, status, ct).ConfigureAwait(false);
                    done = true;
                    break;
                }
                catch (Exception e) when (Retryable(e) && attempt < MaxRetries)
                {
                    received = e is RetryFromStart || !File.Exists(part) ? 0 : new FileInfo(part).Length;
                    status?.Report(new DownloadStatus(received, 0, attempt + 1));
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                    delay += delay;
                }
            }
        }
        catch (StalledRead) { throw new ChannelException(Loc.T("channel.stalled", rel)) { Transient = true }; }
        catch (RetryFromStart) { throw new ChannelException(Loc.T("channel.downloadFail", rel, "range")) { Transient = true }; }
        catch (IOException e) { throw new ChannelException(Loc.T("channel.downloadFail", rel, e.Message), e) { Transient = true }; }
        catch (HttpRequestException e) { throw new ChannelException(Loc.T("channel.connectFail", e.Message), e) { Transient = true }; }
        finally
        {
            if (!done) try { File.Delete(part); } catch { }
        }
        if (File.Exists(destPath)) File.Delete(destPath);
        File.Move(part, destPath);
    }

    private static bool Retryable(Exception e) =>
        e is StalledRead or RetryFromStart or IOException or HttpRequestException
        || e is ChannelException { Transient: true };

    /// <summary>One request from offset <paramref name="from"/> to the end of the file.</summary>
    private async Task ReceiveAsync(string rel, string part, long from, IProgress<DownloadStatus>? status,
        CancellationToken ct)
    {
        using var resp = await GetAsync(rel, ct, true,
            from > 0 ? r => r.Headers.Range = new RangeHeaderValue(from, null) : null, allowPartial: from > 0).ConfigureAwait(false);
        var partial = resp.StatusCode == System.Net.HttpStatusCode.PartialContent;
        if (partial && resp.Content.Headers.ContentRange?.From != from) throw new RetryFromStart();
        if (!partial) from = 0;   // the whole body came back
        var total = resp.Content.Headers.ContentLength is { } l ? from + l : 0;
        var received = from;
        using var inp = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var fs = new FileStream(part, from > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write);
        var buf = new byte[64 * 1024];
        status?.Report(new DownloadStatus(received, total));
        while (true)
        {
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readCts.CancelAfter(Stall);
            int n;
            try { n = await ReadAsync(inp, buf, readCts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new StalledRead(); }
            if (n == 0) break;
            await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
            received += n;
            status?.Report(new DownloadStatus(received, total));
        }
        if (total > 0 && received < total) throw new IOException("the body ended early");
    }

    /// <summary>A read that gives up when the token fires, even on streams that ignore it.</summary>
    private static async Task<int> ReadAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        var read = s.ReadAsync(buf, 0, buf.Length, ct);
        var done = await Task.WhenAny(read, Task.Delay(Timeout.Infinite, ct)).ConfigureAwait(false);
        if (done != read)
        {
            _ = read.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new OperationCanceledException(ct);
        }
        return await read.ConfigureAwait(false);
    }
}
