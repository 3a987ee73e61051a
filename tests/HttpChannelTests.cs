/*
 * Runs HttpChannel against an HttpListener on a random loopback port, started by the constructor
 * for each test instance and stopped by Dispose. The server answers catalog.json with a fixed body
 * and serves a 200,000-byte pattern as pkg/big.bin, honouring a Range header of the form bytes=N-.
 * Every other path gets 404. The first big.bin request sends half the body and then stalls until
 * Dispose releases it. That lets the download test see a stalled read, a resumed range request and
 * the retry status it reports. Each request's Range header is logged in _ranges for the resume
 * assertions.
 */
using System.Net;
using ZenreTix.Core;

namespace ZenreTix.Tests;

/// <summary>HttpChannel against a loopback server.</summary>
public sealed class HttpChannelTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _base;
    private readonly ManualResetEventSlim _release = new();
    private readonly List<string> _ranges = [];
    /// <summary>
    /// Byte i is (i * 7) mod 256, so byte 37 is 3, which gives varied content to compare the
    /// resumed file against.
    /// </summary>
    private readonly byte[] _big = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
    /// <summary>
    /// Cleared by the handler, so only the first big.bin request stalls.
    /// </summary>
    private bool _stallOnce = true;

    public HttpChannelTests()
    {
        var port = new Random().Next(20000, 60000);
        _base = $"http://127.0.0.1:{port}/chan/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is closed, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Each request runs on its own task so the stalled response does not block the retry
            // request.
            _ = Task.Run(() => Serve(ctx));
        }
    }

    private void Serve(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            switch (ctx.Request.Url!.AbsolutePath)
            {
                case "/chan/catalog.json":
                    var text = System.Text.Encoding.UTF8.GetBytes("{\"catalogVersion\":1}");
                    res.OutputStream.Write(text, 0, text.Length);
                    break;
                case "/chan/pkg/big.bin":
                    var range = ctx.Request.Headers["Range"];
                    lock (_ranges) _ranges.Add(range ?? "");
                    // Substring(6) drops "bytes=" and the trailing dash is trimmed, so
                    // "bytes=100000-" gives 100000.
                    long from = range is null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
                    // A start above zero answers 206 with Content-Range; no header or a start of
                    // zero gets a full 200.
                    if (from > 0)
                    {
                        res.StatusCode = 206;
                        res.AddHeader("Content-Range", $"bytes {from}-{_big.Length - 1}/{_big.Length}");
                    }
                    // The declared length is the remaining bytes: 200000 on the stalled first
                    // reply, though only 100000 are written, and 100000 on the resume.
                    res.ContentLength64 = _big.Length - from;
                    if (_stallOnce)
                    {
                        // Half the body, then silence until the test ends.
                        _stallOnce = false;
                        res.OutputStream.Write(_big, 0, _big.Length / 2);
                        res.OutputStream.Flush();
                        // Keeps the connection open without data until Dispose sets _release or 30
                        // s pass, so the client has to give up through its own StallTimeout.
                        _release.Wait(TimeSpan.FromSeconds(30));
                        res.Abort();
                        return;
                    }
                    res.OutputStream.Write(_big, (int)from, (int)(_big.Length - from));
                    break;
                default:
                    res.StatusCode = 404;
                    break;
            }
            res.Close();
        }
        catch { try { res.Abort(); } catch { } }
    }

    public void Dispose()
    {
        // Releasing first lets a stalled handler finish before the listener closes.
        _release.Set();
        _listener.Close();
    }

    [Fact]
    public async Task Reads_text_and_reports_missing_files_as_not_found()
    {
        var ch = ChannelFactory.Create(_base);
        Assert.IsType<HttpChannel>(ch);
        Assert.Equal("{\"catalogVersion\":1}", await ch.ReadTextAsync("catalog.json", default));
        var e = await Assert.ThrowsAsync<ChannelException>(() => ch.ReadBytesAsync("nope.json", default));
        Assert.True(e.NotFound);
        Assert.False(e.Transient);
        // A path that climbs out of the base with .. is refused.
        await Assert.ThrowsAsync<ChannelException>(() => ch.ReadTextAsync("../escape.json", default));
    }

    [Fact]
    public async Task Download_resumes_after_a_stalled_read_and_reports_the_retry()
    {
        // The 500 ms StallTimeout ends the stalled read well inside the server's 30 s wait, and
        // the 10 ms RetryDelay keeps the retry fast.
        var ch = new HttpChannel(_base) { StallTimeout = TimeSpan.FromMilliseconds(500), RetryDelay = TimeSpan.FromMilliseconds(10) };
        var dest = Path.Combine(Path.GetTempPath(), "zt-dl-" + Guid.NewGuid().ToString("N"));
        var statuses = new List<DownloadStatus>();
        try
        {
            await ch.DownloadWithStatusAsync("pkg/big.bin", dest, new SyncProgress<DownloadStatus>(statuses.Add), default);

            Assert.Equal(_big, File.ReadAllBytes(dest));
            // The first request had no Range header, logged as empty, and the retry asked from
            // 100000, the bytes already received.
            Assert.Equal(["", $"bytes={_big.Length / 2}-"], _ranges);
            // Exactly one status reports a retry: attempt 1, with the 100000 bytes kept from the
            // first try.
            var retry = Assert.Single(statuses, s => s.Attempt > 0);
            Assert.Equal((_big.Length / 2, 1), (retry.Received, retry.Attempt));
            Assert.Equal(_big.Length, statuses.Last().Received);
            Assert.Equal(_big.Length, statuses.Last().Total);
            Assert.False(File.Exists(dest + ".part"));
        }
        finally { File.Delete(dest); }
    }

    [Fact]
    public async Task Download_of_a_missing_file_fails_at_once_without_retry()
    {
        // A 30 s RetryDelay would show any retry as a slow test, so a quick failure shows that a
        // 404 is not retried.
        var ch = new HttpChannel(_base) { RetryDelay = TimeSpan.FromSeconds(30) };
        var dest = Path.Combine(Path.GetTempPath(), "zt-dl-" + Guid.NewGuid().ToString("N"));
        var e = await Assert.ThrowsAsync<ChannelException>(() => ch.DownloadWithStatusAsync("pkg/none.bin", dest, null, default));
        Assert.True(e.NotFound);
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void Factory_refuses_specs_it_cannot_serve()
    {
        using var en = Loc.Use("en");
        // Blank specs, relative paths, plain http to a non-loopback host and URLs with user info
        // are each refused with their own message. The loopback http base above was accepted, and
        // an existing folder yields a FolderChannel.
        Assert.Equal(Loc.T("channel.notSet"), Assert.Throws<ChannelException>(() => ChannelFactory.Create(" ")).Message);
        Assert.Equal(Loc.T("channel.badSpec"), Assert.Throws<ChannelException>(() => ChannelFactory.Create("games/folder")).Message);
        Assert.Equal(Loc.T("channel.needHttps"), Assert.Throws<ChannelException>(() => ChannelFactory.Create("http://example.org/x")).Message);
        Assert.Equal(Loc.T("channel.userInfo"), Assert.Throws<ChannelException>(() => ChannelFactory.Create("https://u:p@example.org/")).Message);
        Assert.IsType<FolderChannel>(ChannelFactory.Create(Path.GetTempPath()));
    }
}
