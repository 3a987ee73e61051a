/*
 * Validates a feedback kind and text, wraps them with the launcher's metadata into a JSON body,
 * posts it, and turns every result into a FeedbackOutcome holding a code, a localized message and
 * the HTTP status. SendAsync checks the input before it takes the single-slot gate, so rejected
 * input never holds up a later send. BuildBody, the HTTP call and Map all run while the gate is
 * held. Fail is the one place where a code becomes a localized message, through KeyFor.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZenreTix.Core;

/// <summary>
/// Posts one feedback message to the site relay.  The body is
/// { kind, text, launcherVersion, flavor, windows }.
/// </summary>
public sealed class FeedbackClient : IFeedbackSender
{
    /// <summary>Production feedback endpoint.</summary>
    public const string DefaultUrl = "https://game.example/api/launcher-feedback";

    /// <summary>Override for local testing.  Honoured only for an http(s) URL on
    /// 127.0.0.1 without user info; anything else falls back to DefaultUrl.</summary>
    public const string EnvUrl = "VALLEVEL_FEEDBACK_URL";

    /// <summary>An over-long send is refused here, in the user's language,
    /// before it leaves the machine.</summary>
    public const int MaxText = 2000;

    /// <summary>Cap on the whole body, including the kind/version metadata
    /// wrapped around the text.</summary>
    public const int MaxBodyBytes = 16 * 1024;

    /// <summary>Default request timeout; the constructor's timeout overrides it.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Built once and reused for every send. Its own Timeout is infinite, so the linked token in
    /// SendAsync is the only time limit.
    /// </summary>
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    // Allows one send in flight at a time.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string Url { get; }
    public FeedbackMeta Meta { get; }

    public FeedbackClient(
        FeedbackMeta? meta = null,
        string? url = null,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        Meta = meta ?? FeedbackMeta.Current();
        // An explicit url is used exactly as given and skips ResolveUrl's loopback check. Only the
        // environment value is filtered.
        Url = url ?? ResolveUrl(Environment.GetEnvironmentVariable(EnvUrl));
        _timeout = timeout ?? DefaultTimeout;

        // Don't follow redirects: the site redirects bad methods to a 200 HTML
        // page, and chasing that would hide a real failure as success.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseProxy = true };

        // No global timeout — see SendAsync.
        _http = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    public static string ResolveUrl(string? overrideValue)
    {
        var trimmed = overrideValue?.Trim();
        if (!string.IsNullOrEmpty(trimmed)
            && Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal)   // loopback-only override
            && string.IsNullOrEmpty(uri.UserInfo))
        {
            return uri.AbsoluteUri;
        }
        return DefaultUrl;
    }

    public static string BuildBody(string kind, string text, FeedbackMeta m) =>
        JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["kind"] = kind,
            ["text"] = text,
            ["launcherVersion"] = m.LauncherVersion,
            ["flavor"] = m.Flavor,
            ["windows"] = m.Windows,
        });

    /// <summary>
    /// One in-flight send at a time — a second POST was a second email.  The
    /// button is disabled too; this is the backstop.
    /// </summary>
    public async Task<FeedbackOutcome> SendAsync(string kind, string text, CancellationToken ct)
    {
        // These local checks return with status 0. MaxText applies to the trimmed text, counted in
        // UTF-16 characters.
        if (!FeedbackKinds.IsValid(kind)) return Fail("bad_kind");
        var t = (text ?? "").Trim();
        if (t.Length == 0) return Fail("empty");
        if (t.Length > MaxText) return Fail("too_long");

        // A zero wait makes a second concurrent send return busy at once instead of queuing.
        if (!await _gate.WaitAsync(0, ct).ConfigureAwait(false)) return Fail("busy");
        try
        {
            // Example: 2000 non-ASCII characters pass MaxText but escape to about 12000 bytes, and
            // the metadata is added on top. Only the byte check below bounds that total.
            var body = BuildBody(kind, t, Meta);

            // Measure the full body — the metadata fields and their keys
            // ride along with the text.
            if (Encoding.UTF8.GetByteCount(body) > MaxBodyBytes) return Fail("too_large");
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, Url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                // Linking keeps the caller's cancellation working while CancelAfter adds the
                // timeout. With ResponseContentRead, the limit covers both the headers and the
                // full body read.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(_timeout);
                try
                {
                    using var resp = await _http.SendAsync(
                        req, HttpCompletionOption.ResponseContentRead, limit.Token).ConfigureAwait(false);
                    var raw = await resp.Content.ReadAsStringAsync(limit.Token).ConfigureAwait(false);
                    return Map((int)resp.StatusCode, raw);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Reached only when the linked timer fired. If the caller's own token was
                    // cancelled, the filter lets the OperationCanceledException propagate.
                    return Fail("timeout");
                }
                catch (HttpRequestException) { return Fail("network"); }
                catch (IOException) { return Fail("network"); }
            }
        }
        finally { _gate.Release(); }
    }

    // Request-side failures name their cause.  server_error is the one
    // message that wants its status code in it, so its key takes an argument.
    // Unknown codes fall back to the generic server-error message.
    private static string KeyFor(string code) => code switch
    {
        "bad_kind" => "bridge.fbBadKind",
        "empty" => "bridge.fbEmpty",
        "too_long" => "bridge.fbTooLong",
        "busy" => "bridge.fbBusy",
        "bad_request" => "bridge.fbBadRequest",
        "method" => "bridge.fbMethod",
        "too_large" => "bridge.fbTooLarge",
        "daily_limit" => "bridge.fbDailyLimit",
        "relay_failed" => "bridge.fbRelayFailed",
        "not_configured" => "bridge.fbNotConfigured",
        "server_error" => "bridge.fbServerError",
        "network" => "bridge.fbNetwork",
        "timeout" => "bridge.fbTimeout",
        "bad_response" => "bridge.fbBadResponse",
        _ => "bridge.fbServerError",
    };

    /// <summary>
    /// Only server_error gets the status inserted into its message. Other codes keep the status
    /// only in the outcome.
    /// </summary>
    private static FeedbackOutcome Fail(string code, int status = 0) =>
        new(false, code,
            code == "server_error" ? Loc.T(KeyFor(code), status) : Loc.T(KeyFor(code)),
            status);

    /// <summary>
    /// Worked cases: 200 with {"ok":true} succeeds. 200 with an HTML page fails to parse, leaves ok
    /// null and gives bad_response. 500 with {"error":"daily_limit"} maps to server_error, then
    /// becomes daily_limit. 404 with no body stays server_error, with 404 in the message.
    /// </summary>
    public static FeedbackOutcome Map(int status, string body)
    {
        string? code = null;
        bool? ok = null;
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("ok", out var o)
                    && o.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    ok = o.GetBoolean();
                }
                if (doc.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                {
                    code = e.GetString();
                }
            }
        }
        catch (JsonException) { }   // a non-JSON body falls through to the status code

        if (status == 200)
        {
            // A 200 that isn't {"ok": true} — an HTML error page, a proxy's
            // response — is a failure, not a success.
            return ok == true
                ? new FeedbackOutcome(true, "ok", Loc.T("bridge.fbDone"), 200)
                : Fail("bad_response", 200);
        }

        var mapped = status switch
        {
            400 => "bad_request",
            405 => "method",
            413 => "too_large",
            429 => "daily_limit",
            502 => "relay_failed",
            503 => "not_configured",
            _ => "server_error",
        };
        // The error field is consulted only when the status was not recognised, so a known status
        // such as 429 wins over any error string.
        if (mapped == "server_error")
        {
            mapped = code switch
            {
                "method_not_allowed" => "method",
                "payload_too_large" => "too_large",
                "daily_limit" => "daily_limit",
                "relay_failed" => "relay_failed",
                "not_configured" => "not_configured",
                "bad_request" => "bad_request",
                _ => "server_error",
            };
        }
        return Fail(mapped, status);
    }
}
