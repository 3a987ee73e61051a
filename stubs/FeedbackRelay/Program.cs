// Stand-in for the site's feedback relay, which cannot be had here: answers FeedbackClient (core) on 127.0.0.1 and stores accepted items in a JSONL file.
using System.Net;
using System.Text;
using System.Text.Json;

// Limits mirror FeedbackClient: MaxText (trimmed, UTF-16 chars), MaxBodyBytes, FeedbackKinds.
const int MaxText = 2000;
const int MaxBodyBytes = 16 * 1024;
string[] kinds = { "feature", "bug" };
string[] fields = { "kind", "text", "launcherVersion", "flavor", "windows" };

int port = 8787, dailyLimit = 20;
string dataDir = "./feedback-relay-data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": dataDir = args[i + 1]; break;
        case "--daily-limit": dailyLimit = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
Directory.CreateDirectory(dataDir);
string dataFile = Path.Combine(dataDir, "feedback.jsonl");

// The launcher tells users the limit resets at midnight Korea time (UTC+9, no DST).
DateTime KstDay() => DateTime.UtcNow.AddHours(9).Date;
DateTime countDay = KstDay();
int countToday = 0;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"listening on http://127.0.0.1:{port}/api/launcher-feedback (any path; daily limit {dailyLimit}; data {Path.GetFullPath(dataFile)})");

// One request at a time keeps the counter and the file simple.
while (true)
{
    var ctx = listener.GetContext();
    int status;
    try { status = Handle(ctx); }
    catch (Exception ex)
    {
        // e.g. the client hung up mid-body; Map reads a bare 500 as server_error.
        Console.Error.WriteLine(ex.Message);
        status = 500;
        try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
    }
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {ctx.Request.Url?.AbsolutePath} -> {status}");
}

int Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;

    // Map: 405 -> "method".
    if (req.HttpMethod != "POST")
    {
        ctx.Response.AddHeader("Allow", "POST");
        return Reply(ctx, 405, "method_not_allowed");
    }

    // Map: 413 -> "too_large". Read at most one byte past the cap.
    if (req.ContentLength64 > MaxBodyBytes) return Reply(ctx, 413, "payload_too_large");
    var buf = new byte[MaxBodyBytes + 1];
    int n = 0, r;
    while (n < buf.Length && (r = req.InputStream.Read(buf, n, buf.Length - n)) > 0) n += r;
    if (n > MaxBodyBytes) return Reply(ctx, 413, "payload_too_large");

    // Map: 400 -> "bad_request" for anything BuildBody would not have produced.
    var item = Validate(buf.AsSpan(0, n).ToArray());
    if (item == null) return Reply(ctx, 400, "bad_request");

    // Map: 429 -> "daily_limit".
    if (KstDay() != countDay) { countDay = KstDay(); countToday = 0; }
    if (countToday >= dailyLimit) return Reply(ctx, 429, "daily_limit");

    // Storing stands in for passing the item on; Map: 502 -> "relay_failed".
    item["receivedAt"] = DateTime.UtcNow.ToString("o");
    try { File.AppendAllText(dataFile, JsonSerializer.Serialize(item) + "\n"); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        Console.Error.WriteLine(ex.Message);
        return Reply(ctx, 502, "relay_failed");
    }
    countToday++;
    return Reply(ctx, 200, null);
}

// A JSON object whose five fields are strings, kind is known, and trimmed text is 1..MaxText chars.
Dictionary<string, string>? Validate(byte[] body)
{
    try
    {
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        var item = new Dictionary<string, string>();
        foreach (var f in fields)
        {
            if (!doc.RootElement.TryGetProperty(f, out var v) || v.ValueKind != JsonValueKind.String) return null;
            item[f] = v.GetString()!;
        }
        var text = item["text"].Trim();
        if (!kinds.Contains(item["kind"]) || text.Length == 0 || text.Length > MaxText) return null;
        return item;
    }
    catch (JsonException) { return null; }
}

// Map reads only "ok" (on 200) and "error" (on statuses it does not know).
int Reply(HttpListenerContext ctx, int status, string? error)
{
    var json = error == null ? "{\"ok\":true}" : JsonSerializer.Serialize(new { ok = false, error });
    var bytes = Encoding.UTF8.GetBytes(json);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
    return status;
}
