/*
 * Defines the messages exchanged between the setup page script and native code. Outgoing messages
 * are built as JSON strings: a one-shot init carrying localised strings for both ko and en, then
 * progress, done or error. Incoming messages pass through Parse, which accepts only the types in
 * PageTypes. The test-automation and forced-legacy switches take effect only in sandbox builds.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenreTix.Core;

/// <summary>
/// 셋업 창의 JS↔.NET 프로토콜 단일 근원 — 메시지 타입/문자열 키/환경 변수 상수/페이로드 조립/파싱.
/// </summary>
public static class SetupProtocol
{
    public const string Ready = "ready";
    public const string Start = "start";
    public const string Agree = "agree";
    public const string Decline = "decline";
    public const string Close = "close";
    public const string Minimize = "minimize";
    public const string Drag = "drag";
    public const string Lang = "lang";
    public const string Launch = "launch";

    /// <summary>계열(sandbox) 빌드 전용 테스트 자동 진행 값(agree/decline).</summary>
    public const string EnvTestAuto = "VALLEVEL_SETUP_TEST_AUTO";

    /// <summary>계열(sandbox) 빌드 전용 — 값이 "1"이면 옛 설치 창 폴백을 강제한다.</summary>
    public const string EnvForceLegacy = "VALLEVEL_SETUP_FORCE_LEGACY";

    /// <summary>init 테스트 조작값: 계열(sandbox) 프로필에서만 인식. agree/decline일 때만 값을 돌려준다.</summary>
    public static string? TestAuto(string? env, bool sandbox)
    {
        // Outside sandbox the value is ignored; inside, " AGREE " yields agree and anything but
        // agree or decline yields null.
        if (!sandbox) return null;
        var v = env?.Trim().ToLowerInvariant();
        return v is Agree or Decline ? v : null;
    }

    /// <summary>폴백 판정: 시작 전이고 웹 실패·거절이 아닐 때만 옛 설치 창으로 폴백한다.</summary>
    public static bool ShouldFallBack(bool started, bool webFailed, bool declined)
        => !started && !webFailed && !declined;

    /// <summary>강제 폴백 판정 — sandbox가 아니면 환경변수 값과 무관하게 false.</summary>
    public static bool ForceLegacy(string? env, bool sandbox)
        => sandbox && env?.Trim() == "1";

    /// <summary>셋업 창에 싣는 문자열 키.</summary>
    public static readonly string[] StringKeys = new[]
    {
        "setup.title", "setup.installing", "setup.updating", "setup.done", "setup.doneNoLaunch", "setup.failed",
        "setup.step.ready", "setup.step.agree", "setup.step.install", "setup.step.done", "setup.preparing",
        "setup.tagline", "setup.location", "setup.devBadge", "setup.launchBtn", "setup.closeBtn", "setup.minimize",
        "ad.consentTitle", "ad.consentNote", "ad.consentProvider", "ad.consentAgree", "ad.consentDecline", "ad.consentCheck", "ad.consentDeclined",
    };

    /// <summary>제품명/버전을 채운 로케일 문자열을 한 번에 싣는다.</summary>
    public static JsonObject Strings(string lang, FlavorProfile profile, string version, string? installed)
    {
        // Lookups run inside the Loc.Use scope for lang, which the using statement disposes when
        // the block ends, including on exception.
        using (Loc.Use(lang))
        {
            var m = new JsonObject();
            // setup.updating gets an empty installed version when none is known, and setup.failed
            // is filled with an empty detail here while BuildError carries its text separately.
            foreach (var k in StringKeys)
                m[k] = k switch
                {
                    "setup.title" => Loc.T(k, profile.ProductName),
                    "setup.installing" => Loc.T(k, profile.ProductName, version),
                    "setup.updating" => Loc.T(k, profile.ProductName, installed ?? "", version),
                    "setup.failed" => Loc.T(k, ""),
                    "ad.consentProvider" => Loc.T(k, 3),
                    _ => Loc.T(k),
                };
            // The consent body is looked up by the profile's own key but always sent under
            // BodyKey, so the page reads one fixed key for every profile.
            m[BodyKey] = Loc.T(profile.ConsentBodyKey);
            return m;
        }
    }

    public static string Product(string lang, FlavorProfile profile)
    {
        using (Loc.Use(lang)) return profile.ProductName;
    }

    /// <summary>네이티브→JS 전문: init(원샷).</summary>
    public static string BuildInit(SetupPaths paths, FlavorProfile profile, string version, string? installed,
        string lang, string theme, bool needConsent, bool noLaunch, string? testAuto)
    {
        // Both language sets are sent in the single init, so the page already holds the strings
        // for either language.
        var strings = new JsonObject { ["ko"] = Strings("ko", profile, version, installed), ["en"] = Strings("en", profile, version, installed) };
        // The lang field falls back to ko when Loc.Normalize returns null for the given language.
        return new JsonObject
        {
            ["type"] = "init",
            ["mode"] = "setup",
            ["product"] = new JsonObject { ["ko"] = Product("ko", profile), ["en"] = Product("en", profile) },
            ["version"] = version,
            ["installed"] = installed,
            ["flavor"] = profile.IsDev ? "dev" : "release",
            [Lang] = Loc.Normalize(lang) ?? "ko",
            ["theme"] = "dark",  // 셋업 창은 항상 dark로 고정한다.
            ["needConsent"] = needConsent,
            ["noLaunch"] = noLaunch,
            ["consentVersion"] = 3,
            ["location"] = paths.Root,
            ["strings"] = strings,
            ["test"] = new JsonObject { ["auto"] = testAuto },
        }.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// NaN becomes 0, then the value is clamped to 0..100 and rounded to one decimal: 42.37 sends
    /// 42.4, -5 sends 0 and 130 sends 100.
    /// </summary>
    public static string BuildProgress(double pct)
        => new JsonObject { ["type"] = "progress", ["pct"] = Math.Round(Math.Clamp(double.IsNaN(pct) ? 0 : pct, 0, 100), 1) }.ToJsonString();

    public static string BuildDone()
        => new JsonObject { ["type"] = "done" }.ToJsonString();

    public static string BuildError(string text, string log)
        => new JsonObject { ["type"] = "error", ["text"] = text, ["log"] = log }.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    /// <summary>동의 본문 키.</summary>
    public const string BodyKey = "ad.consentBody";

    public static readonly string[] PageTypes = { Ready, Start, Agree, Decline, Close, Minimize, Drag, Lang, Launch };

    /// <summary>JS→.NET: {type} — type은 PageTypes에 든 값만 인식한다(알 수 없거나 길이가 4096자를 초과하면 null). lang은 value가 ko/en일 때만 값을 갖는다(value 누락/미지원 = null).</summary>
    public static (string type, string? value)? Parse(string? json)
    {
        // The length check runs before parsing, so oversized input is rejected without building a
        // document.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            if (!doc.RootElement.TryGetProperty("type", out var t) || t.ValueKind != JsonValueKind.String) return null;
            var type = t.GetString()!;
            // Matching is ordinal and case-sensitive, so a type of "Ready" is rejected.
            if (Array.IndexOf(PageTypes, type) < 0) return null;
            string? value = null;
            if (type == Lang)
            {
                // For lang, a missing or non-string value, or any value but ko or en, rejects the
                // whole message: {"type":"lang","value":"fr"} returns null, not a tuple with a
                // null value.
                if (!doc.RootElement.TryGetProperty("value", out var v) || v.ValueKind != JsonValueKind.String) return null;
                value = v.GetString() is "ko" ? "ko" : v.GetString() is "en" ? "en" : null;
                if (value is null) return null;
            }
            // Every other type returns a null value, and any extra properties are ignored.
            return (type, value);
        }
        catch (JsonException) { return null; }
    }
}
