/*
 * Wraps one HttpClient rooted at a validated base address and exposes text, byte, size-capped and
 * file reads of paths under it. Every read goes through GetAsync, which bounds the send with the
 * per-request timeout and turns non-200 statuses, timeouts and connection failures into
 * ChannelException flagged NotFound or Transient. Each read method then starts a fresh timer for
 * the body, because GetAsync's timer is disposed once the headers arrive. _base, _http and
 * _timeout are fixed at construction and shared by all calls.
 */
namespace ZenreTix.Core;

/// <summary>배포 채널 HTTP(S) 구현체.</summary>
public sealed partial class HttpChannel : IChannel
{
    private readonly Uri _base;
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;
    private readonly bool _timeoutExplicit;

    public string Spec { get; }

    /// <summary>스트리밍 다운로드의 정지 감시 — 무응답이 이만큼 지속되면 중단한다. null이면 명시한 요청 타임아웃, 그것도 없으면 60초.</summary>
    public TimeSpan? StallTimeout { get; init; }
    /// <summary>
    /// With no StallTimeout, a channel built with a 30 s timeout stalls after 30 s, but one built
    /// with no timeout stalls after 60 s rather than the 15 s request default.
    /// </summary>
    private TimeSpan Stall => StallTimeout ?? (_timeoutExplicit ? _timeout : TimeSpan.FromSeconds(60));

    /// <summary>일시 장애 재시도 횟수.</summary>
    public int MaxRetries { get; init; } = DefaultMaxRetries;
    /// <summary>첫 재시도까지의 대기.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(1);

    public const int DefaultMaxRetries = 3;

    /// <param name="url">https URL.</param>
    /// <param name="timeout">요청당 최대 대기. HttpClient 타임아웃은 해제하고 SendAsync와 본문 읽기에 CancelAfter로만 건다.</param>
    /// <param name="handler">전송 핸들러 — 테스트 주입용. null이면 기본.</param>
    public HttpChannel(string url, TimeSpan? timeout = null, HttpMessageHandler? handler = null)
    {
        // The URL is trimmed before parsing, and a relative or malformed URL throws.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            throw new ChannelException(Loc.T("channel.badUrl"));
        // 평문(https 아님) 채널은 조용히 무시하지 않고 명시 사유로 거부.
        // http://는 로컬 루프백만 허용 — 원격 http 채널은 거부한다.
        // https passes for any host; http passes only when the host is loopback, so a remote http
        // address throws.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new ChannelException(Loc.T("channel.needHttps"));
        // URL에 userinfo(user:pass@) 금지 — 채널 로그·에러 문자열로 비밀이 새지 않게 한다.
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new ChannelException(Loc.T("channel.userInfo"));
        var b = uri.AbsoluteUri;
        // Without the trailing slash, relative resolution would replace the last segment: a base
        // ending in "releases" plus "a.json" would drop "releases".
        if (!b.EndsWith('/')) b += '/';                 // 상대 참조 결합(new Uri(base, rel)) 기준 디렉터리화
        _base = new Uri(b);
        Spec = url.Trim();
        _timeout = timeout ?? TimeSpan.FromSeconds(15);
        // Records whether the caller chose the timeout, which Stall needs to pick between it and
        // 60 s.
        _timeoutExplicit = timeout is not null;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Disabling HttpClient's own timeout (100 s by default) leaves the CancelAfter tokens as
        // the only time limit.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    /// <summary>
    /// The relative path goes through ChannelPath.Normalize before it is resolved against the
    /// directory-style base.
    /// </summary>
    private Uri Url(string rel) => new(_base, ChannelPath.Normalize(rel));

    // CancelAfter로 캔슬된 요청은 OperationCanceledException으로 온다.
    private async Task<HttpResponseMessage> GetAsync(string rel, CancellationToken cancellationToken, bool headersOnly,
        Action<HttpRequestMessage>? tune = null, bool allowPartial = false)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Linking keeps the caller's cancellation effective, while the timer bounds only the wait
        // for response headers.
        cts.CancelAfter(_timeout);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url(rel));
            tune?.Invoke(req);
            // ResponseHeadersRead returns before the body is read, and the caller owns and
            // disposes the returned response.
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // 206 is accepted only on request; otherwise anything other than 200, including 206,
            // throws.
            if (allowPartial && resp.StatusCode == System.Net.HttpStatusCode.PartialContent) return resp;
            if (resp.StatusCode != System.Net.HttpStatusCode.OK)
            {
                var code = (int)resp.StatusCode;
                // Disposed here because the caller never receives a response that failed the
                // status check.
                resp.Dispose();
                throw new ChannelException(Loc.T("channel.httpStatus", code, rel)) { NotFound = code == 404 || code == 410 };
            }
            return resp;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates timeout from the caller's cancellation: the caller's
            // cancellation propagates unchanged, and only the timer's becomes a Transient error.
            throw new ChannelException(Loc.T("channel.noResponse", rel)) { Transient = true };
        }
        catch (HttpRequestException ex)
        {
            // Connection-level failures are also marked Transient, unlike status errors.
            throw new ChannelException(Loc.T("channel.connectFail", ex.Message), ex) { Transient = true };
        }
    }

    public async Task<string> ReadTextAsync(string rel, CancellationToken ct)
    {
        using var r = await GetAsync(rel, ct, true).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A fresh timer gives the body its own full budget, e.g. up to 15 s for headers and
        // another 15 s for the body.
        cts.CancelAfter(_timeout);
        try { return await r.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false); }   // 본문까지 요청 타임아웃 적용
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ChannelException(Loc.T("channel.noResponse", rel)); }
    }

    public async Task<byte[]> ReadBytesAsync(string rel, CancellationToken ct)
    {
        using var r = await GetAsync(rel, ct, true).ConfigureAwait(false);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);
        try { return await r.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new ChannelException(Loc.T("channel.noResponse", rel)); }
    }

    public async Task<byte[]> ReadBytesLimitedAsync(string rel, long maxBytes, CancellationToken ct)
    {
        using var r = await GetAsync(rel, ct, true).ConfigureAwait(false);
        // A declared Content-Length over the cap is rejected before any body is read; without the
        // header the loop's counting enforces the cap.
        if (r.Content.Headers.ContentLength is { } cl && cl > maxBytes)
            throw new ChannelException(Loc.T("channel.tooLarge", rel, maxBytes));
        using var inp = await r.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buf = new byte[32 * 1024];
        while (true)
        {
            using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer is renewed for each chunk, so a slow but steady transfer is never cut off;
            // only a gap longer than _timeout between chunks fails.
            readCts.CancelAfter(_timeout);
            int n;
            try { n = await inp.ReadAsync(buf, readCts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new ChannelException(Loc.T("channel.stalled", rel)); }
            if (n == 0) break;
            // Checked before writing, so the buffer never exceeds maxBytes: with 100 allowed, 80
            // held and 32 read, 112 throws, while exactly 100 is accepted.
            if (ms.Length + n > maxBytes) throw new ChannelException(Loc.T("channel.tooLarge", rel, maxBytes));
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    public async Task DownloadAsync(string rel, string destPath, IProgress<double>? progress,
        CancellationToken ct)
    {
        await DownloadWithStatusAsync(rel, destPath, DownloadAdapter.FromPercent(progress), ct).ConfigureAwait(false);
        // 100 is reported only after the download finished without throwing.
        progress?.Report(100);
    }

    /// <summary>스트리밍 경로에서 본문이 정한 시간(Stall) 넘게 진전이 없음.</summary>
    private sealed class StalledRead : Exception;

    /// <summary>바이트 0부터 다시 시작함.</summary>
    private sealed class RetryFromStart : Exception;
}
