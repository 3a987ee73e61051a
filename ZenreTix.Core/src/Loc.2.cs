/*
 * Picks which of two languages, ko or en, user-facing text is written in, and turns message keys
 * into finished sentences. There is a process-wide default set by SetGlobal. Any asynchronous flow
 * can override it with Use, and the handle Use returns puts the earlier override back when
 * disposed. T reads Lang, picks the matching table, falls back to the Korean table and then to the
 * key itself, and fills placeholders with the invariant culture. Every incoming language string
 * passes through Normalize before it is stored, so Lang only ever yields Ko or En. DetectDefault
 * only reports a value, so a caller has to hand it to SetGlobal for it to take effect.
 */
using System.Globalization;

namespace ZenreTix.Core;

/// <summary>
/// 임베드 설정 언어 해석(REQ-110·PRINCIPLES §2.6): 런처가 보여 주는 문장을 쓰는 언어를
/// 고른다. 붙잡는 곳은 하나(`Lang`)뿐이에요 — `Use()` 로 감싼 흐름 안에서 부르면 그 언어를,
/// 그 밖에서는 `SetGlobal()` 로 정해 둔 언어를 따라요. `Use()` 의 언어는 같은 비동기 흐름을
/// 따라 내려가요 — 같은 작업 안에서 오고 가는 문장이 한 언어로 나오게 하려는 거예요.
/// 두 언어(ko·en) 밖의 값은 받지 않아요.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Canonical code for Korean. Normalize also uses it as a prefix: any value starting with "ko-"
    /// maps here.
    /// </summary>
    public const string Ko = "ko";
    /// <summary>
    /// Canonical code for English. T compares Lang against this constant to choose EnDict, so any
    /// other value would select KoDict.
    /// </summary>
    public const string En = "en";

    /// <summary>
    /// Process-wide default used when no Use scope is active. It starts as Ko and is written only
    /// by SetGlobal, which stores either a normalized code or Ko. It is a plain static, so a change
    /// is seen at once by every flow that has no scope of its own.
    /// </summary>
    private static string _global = Ko;
    /// <summary>
    /// Per-flow override. AsyncLocal gives each asynchronous flow its own copy, and tasks started
    /// after a Use call inherit the value set at that moment. Null means no Use scope is in effect,
    /// and Lang then falls back to _global.
    /// </summary>
    private static readonly AsyncLocal<string?> _scope = new();

    /// <summary>
    /// 지금 문장을 쓰는 언어: `Use()` 로 감싸 둔 언어가 있으면 그것,
    /// 없으면 `SetGlobal()` 로 정해 둔 언어예요.
    /// </summary>
    public static string Lang => _scope.Value ?? _global;

    /// <summary>기본 언어를 정해요 — 해석할 수 없는 값이면 ko 예요.</summary>
    public static void SetGlobal(string lang) => _global = Normalize(lang) ?? Ko;

    /// <summary>값을 ko·en 으로 맞춰요. "ko-KR" 같은 지역 꼬리말도 받아요. 해석할 수 없으면 null.</summary>
    public static string? Normalize(string? s)
    {
        // Null, empty and whitespace-only input are all treated as unknown. Callers then apply
        // their own fallback: Ko in SetGlobal, the current Lang in Use.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Trimming and invariant lowercasing make case and surrounding spaces irrelevant. For
        // example, "  EN-us " becomes "en-us" before the prefix tests below.
        var v = s.Trim().ToLowerInvariant();
        // Either an exact match or a region tail after a hyphen is accepted. "ko" and "ko-kr" both
        // give Ko. "korean" is rejected because it neither equals "ko" nor starts with "ko-", and
        // "ko_KR" is rejected because of the underscore.
        if (v == Ko || v.StartsWith(Ko + "-")) return Ko;
        // Same rule for English. "en-gb" gives En, while "eng" or "en_US" fall through to null.
        if (v == En || v.StartsWith(En + "-")) return En;
        // Null signals that the value could not be read, which lets each caller decide what to
        // fall back to instead of this method guessing.
        return null;
    }

    /// <summary>자동 언어: OS 표시 언어가 한국어면 ko, 그 외는 en(영어 = 기본).</summary>
    public static string DetectDefault() =>
        string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, Ko,
            StringComparison.OrdinalIgnoreCase)
            ? Ko
            : En;

    /// <summary>안에서 부르는 `T()` 가 쓸 언어를 잠깐 정하고(null/모름 → 지금 언어), 풀면 되돌려요.</summary>
    public static IDisposable Use(string? lang)
    {
        // The previous scope value is kept before it is overwritten, so the returned handle can
        // restore exactly what was there. That may be null, meaning no outer scope existed.
        var prev = _scope.Value;
        // An unknown or null language keeps the current Lang, but pins it into the scope. If no
        // scope was active and _global is en, the scope now holds en explicitly. A later
        // SetGlobal("ko") therefore does not change text produced inside this scope. Because Use
        // is not an async method, the value it sets stays visible to its caller after it returns.
        _scope.Value = Normalize(lang) ?? Lang;
        // Nesting works by each handle restoring its own saved value. Use("en") followed by
        // Use("ko") gives ko. Disposing the inner handle goes back to en, and disposing the outer
        // one goes back to null, so Lang reads _global again.
        return new Scope(prev);
    }

    /// <summary>키로 찾아 `string.Format(args)` — 표가 없거나 모르는 키면 그 키를 그대로 돌려줘요.</summary>
    public static string T(string key, params object[] args)
    {
        // Any value other than En selects the Korean table. Since Lang is always Ko or En, this is
        // effectively a two-way choice.
        var dict = Lang == En ? EnDict : KoDict;
        // Lookup is done in three steps. First the table for the current language, then the Korean
        // table, then the key text itself. So an English session asking for a key that only exists
        // in KoDict gets the Korean sentence, and a key in neither table, such as "x.unknown",
        // comes back as "x.unknown". That fallback never throws.
        if (!dict.TryGetValue(key, out var fmt) && !KoDict.TryGetValue(key, out fmt)) fmt = key;
        // With no arguments the template is returned untouched, so a "{0}" in it stays literal
        // text. With arguments, string.Format uses the invariant culture, so numbers do not pick
        // up local separators. In English, T("install.timeout", 30) gives "...(over 30
        // minutes)...". A template whose placeholder index is larger than the number of arguments
        // passed makes string.Format throw FormatException.
        return args.Length == 0 ? fmt : string.Format(CultureInfo.InvariantCulture, fmt, args);
    }

    /// <summary>
    /// The Korean table is both the ko text and the fallback for every lookup, so a key added here
    /// is found in either language. Keys are area-dot-name. Numbered placeholders such as {0} and
    /// {1} are filled in order by T's arguments. The %LOCALAPPDATA% in err.crash is literal text,
    /// because T does not expand environment variables.
    /// </summary>
    public static IReadOnlyDictionary<string, string> KoDict { get; } = new Dictionary<string, string>
    {
        ["app.name"] = "VALLEVEL 런처",
        ["app.developer"] = "melnorex SW 개발팀",
        ["app.company"] = "VALLEVEL CORP. (몬스타주식회사)",
        // --- 다리(wwwroot/js/app.js 가 부르는 cmd) ---
        ["bridge.failed"] = "처리하지 못했어요: {0}",
        ["bridge.noApp"] = "목록에 없는 앱이에요: {0}",
        ["bridge.noChannel"] = "받는 곳을 읽지 못해 설치할 수 없어요. 새로 고침을 눌러 주세요",
        ["bridge.noLauncherEntry"] = "받는 곳에 런처 새 버전 정보가 없어요",
        ["bridge.alreadyLatest"] = "이미 최신 런처예요",
        ["bridge.unknownCmd"] = "알 수 없는 명령: {0}",
        ["bridge.busy"] = "다른 작업이 끝난 뒤에 해 주세요",
        // --- 카탈로그(src/Catalog.cs) ---
        ["catalog.badJson"] = "catalog.json 형식이 올바르지 않아요: {0}",
        ["catalog.empty"] = "catalog.json 이 비어 있어요",
        ["catalog.version"] = "지원하지 않는 catalogVersion: {0} (이 런처는 1)",
        ["catalog.appSkipped"] = "앱 「{0}」 건너뜀: {1}",
        ["catalog.launcherSkipped"] = "런처 항목 건너뜀: {0}",
        ["catalog.noPackage"] = "package 없음",
        ["catalog.badType"] = "알 수 없는 package.type: {0}",
        ["catalog.noFile"] = "package.file 없음",
        ["catalog.unsafeFile"] = "package.file 경로가 안전하지 않음",
        ["catalog.badSha"] = "package.sha256 이 64자리 16진수가 아님",
        ["catalog.emptyItem"] = "항목이 비어 있음",
        ["catalog.badId"] = "id 형식 오류(영소문자·숫자·-_)",
        ["catalog.dupId"] = "id 중복",
        ["catalog.noName"] = "name 없음",
        ["catalog.badVersion"] = "version 형식 오류: {0}",
        ["catalog.unsafeIcon"] = "icon 경로가 안전하지 않음",
        // 프로젝트 소개
        ["catalog.projectSkipped"] = "프로젝트 소개 「{0}」 건너뜀: {1}",
        ["catalog.badCategory"] = "category 형식 오류(영소문자·숫자·-_)",
        ["catalog.badStatus"] = "알 수 없는 status: {0} (지금은 dev 만)",
        // --- 받는 곳(src/ChannelStore.cs) ---
        ["channel.unsafePath"] = "채널 안 경로가 안전하지 않아요: {0}",
        ["channel.notSet"] = "받는 곳(채널)이 설정되지 않았어요",
        ["channel.badSpec"] = "지원하지 않는 주소 형식이에요(폴더 경로나 https:// 만 써요)",
        ["channel.outside"] = "채널 밖 경로 접근 거부: {0}",
        ["channel.noResponse"] = "받는 곳 응답 없음({0})",
        ["channel.fileMissing"] = "받는 곳에 파일이 없어요: {0}",
        ["channel.dirMissing"] = "받는 곳 폴더를 찾을 수 없어요: {0}",
        ["channel.readFail"] = "받는 곳 읽기 실패({0}): {1}",
        ["channel.denied"] = "받는 곳 접근 권한 없음({0})",
        ["channel.downloadFail"] = "내려받기 실패({0}): {1}",
        ["channel.badUrl"] = "채널 주소 형식이 올바르지 않아요",
        ["channel.needHttps"] = "채널 주소는 https:// 여야 해요(시험용 127.0.0.1 만 http 를 허용해요)",
        ["channel.userInfo"] = "채널 주소에 아이디·비밀번호를 넣을 수 없어요",
        ["channel.httpStatus"] = "받는 곳 응답 {0}: {1}",
        ["channel.connectFail"] = "받는 곳에 연결하지 못했어요: {0}",
        ["channel.stalled"] = "내려받는 중 응답이 멈췄어요({0})",
        ["channel.tooLarge"] = "받는 곳 파일이 너무 커요({0} · 한도 {1}바이트)",
        // --- 바탕화면 바로가기(src/ShortcutService.cs) — 실행에 필수가 아닌 부가 동작 ---
        ["shortcut.created"] = "바탕화면에 「{0}」 바로가기를 만들었어요",
        ["shortcut.exists"] = "바탕화면에 「{0}」 바로가기가 이미 있어서 그대로 뒀어요",
        ["shortcut.failed"] = "바탕화면 바로가기를 만들지 못했어요: {0}",
        ["shortcut.noTarget"] = "이 앱은 바탕화면 바로가기를 만들 수 없어요(실행 파일 정보가 없어요)",
        ["shortcut.noTargetFile"] = "바탕화면 바로가기를 만들지 못했어요. 실행 파일을 찾을 수 없어요: {0}",
        ["shortcut.notInstalled"] = "설치한 뒤에 바로가기를 만들 수 있어요",
        ["shortcut.unavailable"] = "이 환경에서는 바탕화면 바로가기를 만들 수 없어요",
        ["catalog.badShortcut"] = "바로가기 이름이 올바르지 않아요",
        ["install.appRunning"] = "{0} 이(가) 열려 있어요. 열린 문서를 저장하고 프로그램을 닫은 뒤 다시 눌러 주세요. 런처는 프로그램을 강제로 닫지 않아요.",
        ["shortcut.removed"] = "바로가기 {0}개를 지웠어요(프로그램·문서·설정은 그대로예요)",
        ["shortcut.removeNone"] = "지울 바로가기가 없어요(이미 지워져 있어요)",
        ["shortcut.removeNoList"] = "이 앱은 지울 바로가기 목록이 정해져 있지 않아요",
        ["shortcut.removeFail"] = "바로가기를 지우지 못했어요: {0}",
        ["shortcut.removeSkipped"] = "(바로가기가 아닌 파일이 든 폴더는 그대로 뒀어요: {0})",
        // --- 프로그램 실행(run) ---
        ["catalog.badProcess"] = "프로세스 이름이 올바르지 않아요",
        ["runner.startFail"] = "실행하지 못했어요({0}): {1}",
        // --- 설치·제거(installer/catalog/channel/process) 오류 문장(REQ-114·USER-SCENARIOS-V2 §17.8-B:
        // 뜰 때마다 다르면 사용자가 의미를 파악할 수 없어 표 키로 고정한다) ---
        ["install.sha"] = "파일 확인값(SHA256)이 달라 설치하지 않음",
        ["install.unsafePkg"] = "패키지 경로가 안전하지 않아요",
        ["install.noSha"] = "확인값(SHA256)이 없는 패키지는 설치하지 않아요",
        ["install.downloading"] = "내려받는 중",
        ["install.verifying"] = "파일 확인(SHA256) 중",
        ["install.zipSlip"] = "zip 안에 경로를 벗어나는 항목이 있어 설치하지 않음",
        ["install.running"] = "설치 중이에요. Windows 확인 창이 뜨면 [예]를 누르세요(작업 표시줄에서 깜빡이면 눌러서 여세요)",
        ["install.unsafeScript"] = "설치 스크립트 경로가 안전하지 않아요",
        ["install.noScript"] = "패키지 안에 설치 스크립트가 없어요: {0}",
        ["install.unknownType"] = "알 수 없는 설치 형식: {0}",
        ["install.timeout"] = "설치가 너무 오래 걸려서 멈췄어요({0}분 넘음). 다시 시도하거나 관리자에게 알려 주세요.",
        ["install.failed"] = "설치 실패: {0}",
        ["install.done"] = "설치 완료",
        ["install.launcherPkgType"] = "런처 패키지는 zip-install 이어야 해요",
        ["install.unpacking"] = "새 버전 풀기",
        ["install.launcherNoScript"] = "런처 패키지에 설치 스크립트가 없어요",
        ["failure.noOutput"] = "(출력 없음)",
        ["uninstall.notSupported"] = "이 앱은 런처에서 제거할 수 없어요",
        ["uninstall.noScript"] = "제거 스크립트를 찾을 수 없어요: {0}",
        ["uninstall.noExe"] = "제거 프로그램을 찾을 수 없어요: {0}",
        ["uninstall.noMethod"] = "제거 방법이 정해져 있지 않아요",
        ["uninstall.failed"] = "제거 실패: {0}",
        ["service.cached"] = " — 마지막으로 받은 목록을 보여 줘요",
        // --- 화면(메뉴·대화상자) ---
        ["menu.file"] = "파일(&F)",
        ["menu.refresh"] = "앱 목록 새로 고침",
        ["menu.settings"] = "받는 곳(채널) 설정…",
        ["menu.exit"] = "종료",
        ["menu.update"] = "업데이트(&U)",
        ["menu.launcherCheck"] = "런처 새 버전 확인…",
        ["menu.appsCheck"] = "앱 새 버전 확인(목록 새로 고침)",
        ["menu.view"] = "보기(&V)",
        ["menu.dark"] = "어두운 화면",
        ["menu.light"] = "밝은 화면",
        ["menu.language"] = "언어",
        ["menu.help"] = "도움말(&H)",
        ["menu.manual"] = "사용설명서",
        ["menu.about"] = "정보 — {0}",
        ["menu.adInfo"] = "광고 안내…",
        ["about.title"] = "정보 — {0}",
        ["about.version"] = "버전 {0}",
        ["about.developer"] = "개발자: {0}",
        ["about.note"] = "melnorex 앱을 한 곳에서 설치하고 업데이트해요.",
        ["about.ok"] = "확인",
        ["manual.title"] = "사용설명서 — {0} v{1}",
        ["err.webview"] = "화면 표시 부품을 시작하지 못했어요.\n\n{0}\n\n관리자에게 알려 주세요.",
        ["err.noUi"] = "화면 파일(ui 폴더)이 없어요. 런처를 다시 설치해 주세요.",
        // --- 설치 화면(dotnet/Setup.Program.cs, REQ-112~114) ---
        ["setup.title"] = "{0} 설치",
        ["setup.installing"] = "{0} v{1} 을(를) 설치하고 있어요…",
        ["setup.updating"] = "{0} 을(를) v{1} → v{2} 로 업데이트하고 있어요…",
        ["setup.done"] = "설치가 끝났어요. 런처를 열어요…",
        ["setup.failed"] = "설치하지 못했어요: {0}",
        ["setup.logHint"] = "자세한 내용: {0}",
        ["setup.running"] = "{0} 이(가) 열려 있어요. 런처를 닫은 뒤 이 파일을 다시 실행해 주세요.",
        ["setup.already"] = "이미 다른 창에서 {0} 설치가 진행 중이에요. 그 창이 끝난 뒤 다시 실행해 주세요.",
        ["setup.older"] = "이 PC 에는 더 새 버전(v{0})이 이미 설치되어 있어요. 이 설치 파일은 v{1} 이에요.\n\n그래도 덮어쓸까요?",
        ["setup.noPayload"] = "설치 파일 안의 부품({0})을 찾지 못했어요. 설치 파일을 다시 내려받아 주세요.",
        // --- 광고(dotnet/wwwroot/index.html 광고 창, REQ-120~127) ---
        ["ad.label"] = "광고",
        ["ad.snooze"] = "오늘 그만 보기",
        ["ad.appInstall"] = "설치",
        ["ad.appOpen"] = "열기",
        ["ad.appUpdate"] = "업데이트",
        ["ad.infoTitle"] = "광고 안내",
        // 동의 화면(AdConsent) — 설치(REQ-122)와 안내창(REQ-126)이 같은 문장을 보여요.
        ["ad.consentTitle"] = "무료 사용과 광고",
        ["ad.consentBody"] = "VALLEVEL 런처와 여기서 받는 앱은 무료예요. 대신 화면 오른쪽 아래에 광고 창이 하루 몇 번 떠요. 런처는 윈도우를 켤 때 함께 시작해요. 지우려면 「설정 > 앱 > 설치된 앱 > VALLEVEL 런처 > 제거」를 누르세요. 제거하면 광고도 함께 없어져요.",
        ["ad.consentAgree"] = "동의하고 설치",
        ["ad.consentDecline"] = "설치하지 않음",
        ["ad.consentOn"] = "동의하고 광고 켜기",
        ["ad.consentLater"] = "나중에",
        ["ad.stateOn"] = "지금 광고 창이 켜져 있어요(동의한 날: {0}).",
        ["ad.stateOff"] = "지금은 광고 창이 꺼져 있어요(동의하지 않았어요).",
        // --- 트레이 아이콘(Launcher.TrayIcon, REQ-125) ---
        ["ad.trayTip"] = "VALLEVEL 런처",
        ["ad.trayOpen"] = "VALLEVEL 런처 열기",
        ["ad.trayInfo"] = "광고 안내",
        ["ad.trayExit"] = "끝내기",
        // 시작 실패
        ["err.crash"] = "예상하지 못한 오류가 났어요.\n\n{0}\n\n자세한 내용: %LOCALAPPDATA%\\ZenreTix\\error.log",
    };

    /// <summary>
    /// English table, consulted only when Lang is En. A key missing here is not an error, because T
    /// then serves the KoDict entry. A placeholder index used in a template must stay within the
    /// argument count callers pass for that key, or formatting fails.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EnDict { get; } = new Dictionary<string, string>
    {
        ["app.name"] = "ZenreTix",
        ["app.developer"] = "VALLEVEL SW Dev Team",
        ["app.company"] = "VALLEVEL CORP.",
        // --- dev-app JS (js/app.js 가 부르는 cmd) ---
        ["bridge.failed"] = "Could not process the request: {0}",
        ["bridge.noApp"] = "App not in the list: {0}",
        ["bridge.noChannel"] = "Cannot install because the source could not be read — refresh and try again",
        ["bridge.noLauncherEntry"] = "The source has no new launcher version information",
        ["bridge.alreadyLatest"] = "The launcher is already up to date",
        ["bridge.unknownCmd"] = "Unknown command: {0}",
        ["bridge.busy"] = "Please wait until the other task has finished",
        // --- dev-app host (Catalog.cs) ---
        ["catalog.badJson"] = "catalog.json is not valid: {0}",
        ["catalog.empty"] = "catalog.json is empty",
        ["catalog.version"] = "Unsupported catalogVersion: {0} (this launcher supports 1)",
        ["catalog.appSkipped"] = "App \"{0}\" skipped: {1}",
        ["catalog.launcherSkipped"] = "Launcher entry skipped: {0}",
        ["catalog.noPackage"] = "package is missing",
        ["catalog.badType"] = "Unknown package.type: {0}",
        ["catalog.noFile"] = "package.file is missing",
        ["catalog.unsafeFile"] = "package.file path is unsafe",
        ["catalog.badSha"] = "package.sha256 is not 64 hex digits",
        ["catalog.emptyItem"] = "the entry is empty",
        ["catalog.badId"] = "invalid id (lowercase letters, digits, - and _ only)",
        ["catalog.dupId"] = "duplicate id",
        ["catalog.noName"] = "name is missing",
        ["catalog.badVersion"] = "invalid version: {0}",
        ["catalog.unsafeIcon"] = "icon path is unsafe",
        // project intros
        ["catalog.projectSkipped"] = "Project intro \"{0}\" skipped: {1}",
        ["catalog.badCategory"] = "category format is invalid (lowercase letters, digits, - and _)",
        ["catalog.badStatus"] = "Unknown status: {0} (only dev for now)",
        // --- dev-app host (channel) ---
        ["channel.unsafePath"] = "Path inside the source is unsafe: {0}",
        ["channel.notSet"] = "The source (channel) is not set",
        ["channel.badSpec"] = "Unsupported address format (use a folder path or https:// only)",
        ["channel.outside"] = "Access to a path outside the source was refused: {0}",
        ["channel.noResponse"] = "The source did not respond ({0})",
        ["channel.fileMissing"] = "File not found in the source: {0}",
        ["channel.dirMissing"] = "Source folder not found: {0}",
        ["channel.readFail"] = "Could not read the source ({0}): {1}",
        ["channel.denied"] = "No permission to access the source ({0})",
        ["channel.downloadFail"] = "Download failed ({0}): {1}",
        ["channel.badUrl"] = "The channel address is not valid",
        ["channel.needHttps"] = "The channel address must be https:// (only 127.0.0.1 may use http, for testing)",
        ["channel.userInfo"] = "The channel address must not contain a user name or password",
        ["channel.httpStatus"] = "The source answered {0}: {1}",
        ["channel.connectFail"] = "Could not connect to the source: {0}",
        ["channel.stalled"] = "The download stalled ({0})",
        ["channel.tooLarge"] = "The file from the source is too large ({0} · limit {1} bytes)",
        // --- dev-app host (desktop shortcut) — optional action, not needed to run ---
        ["shortcut.created"] = "Created the \"{0}\" shortcut on the desktop",
        ["shortcut.exists"] = "A \"{0}\" shortcut already exists on the desktop, so it was left as is",
        ["shortcut.failed"] = "Could not create the desktop shortcut: {0}",
        ["shortcut.noTarget"] = "This app cannot have a desktop shortcut (no program file information)",
        ["shortcut.noTargetFile"] = "Could not create the desktop shortcut - program file not found: {0}",
        ["shortcut.notInstalled"] = "The shortcut can be created after the app is installed",
        ["shortcut.unavailable"] = "Desktop shortcuts are not available in this environment",
        ["catalog.badShortcut"] = "The shortcut name is not valid",
        ["install.appRunning"] = "{0} is open. Save your open documents, close the program and press the button again (the launcher never force-closes programs).",
        ["shortcut.removed"] = "Removed {0} shortcut(s) (the program, documents and settings are untouched)",
        ["shortcut.removeNone"] = "There are no shortcuts to remove (already gone)",
        ["shortcut.removeNoList"] = "No list of shortcuts to remove is defined for this app",
        ["shortcut.removeFail"] = "Could not remove the shortcuts: {0}",
        ["shortcut.removeSkipped"] = "(A folder holding non-shortcut files was left as is: {0})",
        // --- dev-app host (process run) ---
        ["catalog.badProcess"] = "The process name is not valid",
        ["runner.startFail"] = "Could not run {0}: {1}",
        // --- installer / catalog / channel / process strings — a fixed English wording
        // so the same sentence is used every time on an English install (REQ-114) ---
        ["install.sha"] = "File checksum (SHA256) does not match — not installed",
        ["install.unsafePkg"] = "The package path is unsafe",
        ["install.noSha"] = "Packages without a checksum (SHA256) are not installed",
        ["install.downloading"] = "Downloading",
        ["install.verifying"] = "Checking file (SHA256)",
        ["install.zipSlip"] = "The zip contains an entry outside its folder — not installed",
        ["install.running"] = "Installing — if a Windows confirmation window appears, click Yes (if it blinks on the taskbar, click it to open)",
        ["install.unsafeScript"] = "The install script path is unsafe",
        ["install.noScript"] = "The package has no install script: {0}",
        ["install.unknownType"] = "Unknown install type: {0}",
        ["install.timeout"] = "The installation took too long and was stopped (over {0} minutes). Try again or tell your administrator.",
        ["install.failed"] = "Install failed: {0}",
        ["install.done"] = "Installed",
        ["install.launcherPkgType"] = "The launcher package must be zip-install",
        ["install.unpacking"] = "Unpacking the new version",
        ["install.launcherNoScript"] = "The launcher package has no install script",
        ["failure.noOutput"] = "(no output)",
        ["uninstall.notSupported"] = "This app cannot be removed from the launcher",
        ["uninstall.noScript"] = "Uninstall script not found: {0}",
        ["uninstall.noExe"] = "Uninstall program not found: {0}",
        ["uninstall.noMethod"] = "No uninstall method is defined",
        ["uninstall.failed"] = "Uninstall failed: {0}",
        ["service.cached"] = " — showing the last list received",
        // --- Window (chrome menu/title + on-screen errors/about/manual) ---
        ["menu.file"] = "&File",
        ["menu.refresh"] = "Refresh app list",
        ["menu.settings"] = "Source (channel) settings…",
        ["menu.exit"] = "Exit",
        ["menu.update"] = "&Update",
        ["menu.launcherCheck"] = "Check for a new launcher version…",
        ["menu.appsCheck"] = "Check for new app versions (refresh list)",
        ["menu.view"] = "&View",
        ["menu.dark"] = "Dark theme",
        ["menu.light"] = "Light theme",
        ["menu.language"] = "Language",
        ["menu.help"] = "&Help",
        ["menu.manual"] = "User guide",
        ["menu.about"] = "About — {0}",
        ["menu.adInfo"] = "About ads…",
        ["about.title"] = "About — {0}",
        ["about.version"] = "Version {0}",
        ["about.developer"] = "Developer: {0}",
        ["about.note"] = "Install and update VALLEVEL apps from one place.",
        ["about.ok"] = "OK",
        ["manual.title"] = "User Guide — {0} v{1}",
        ["err.webview"] = "Could not start the display component.\n\n{0}\n\nPlease contact your administrator.",
        ["err.noUi"] = "The display files (ui folder) are missing. Please reinstall the launcher.",
        // --- installer window (dev-app SetupHost.cs, REQ-112~114) ---
        ["setup.title"] = "{0} Setup",
        ["setup.installing"] = "Installing {0} v{1}…",
        ["setup.updating"] = "Updating {0} from v{1} to v{2}…",
        ["setup.done"] = "Installation finished. Opening the launcher…",
        ["setup.failed"] = "Could not install: {0}",
        ["setup.logHint"] = "Details: {0}",
        ["setup.running"] = "{0} is open. Close the launcher and run this file again.",
        ["setup.already"] = "Another window is already installing {0}. Run this file again after it finishes.",
        ["setup.older"] = "A newer version (v{0}) is already installed on this PC. This setup file is v{1}.\n\nOverwrite it anyway?",
        ["setup.noPayload"] = "A part ({0}) is missing from this setup file. Please download the setup file again.",
        // --- ads (dev-app wwwroot/index.html ad window, REQ-120~127) ---
        ["ad.label"] = "Ad",
        ["ad.snooze"] = "Hide for today",
        ["ad.appInstall"] = "Install",
        ["ad.appOpen"] = "Open",
        ["ad.appUpdate"] = "Update",
        ["ad.infoTitle"] = "About ads",
        // consent wording (AdConsent) — shown in both the installer (REQ-122) and the about window (REQ-126)
        ["ad.consentTitle"] = "Free to use, with ads",
        ["ad.consentBody"] = "ZenreTix and the apps you get from it are free. In return, an ad window appears at the bottom right of your screen a few times a day. The launcher starts together with Windows. To remove it, open \"Settings > Apps > Installed apps > ZenreTix > Uninstall\". Uninstalling it removes the ads too.",
        ["ad.consentAgree"] = "Agree and install",
        ["ad.consentDecline"] = "Do not install",
        ["ad.consentOn"] = "Agree and turn ads on",
        ["ad.consentLater"] = "Later",
        ["ad.stateOn"] = "The ad window is on (agreed on: {0}).",
        ["ad.stateOff"] = "The ad window is off (you have not agreed).",
        // --- tray icon (Launcher.TrayIcon, REQ-125) ---
        ["ad.trayTip"] = "ZenreTix",
        ["ad.trayOpen"] = "Open ZenreTix",
        ["ad.trayInfo"] = "About ads",
        ["ad.trayExit"] = "Exit",
        // startup failure
        ["err.crash"] = "An unexpected error occurred.\n\n{0}\n\nDetails: %LOCALAPPDATA%\\ZenreTix\\error.log",
    };

    /// <summary>`Use()` 가 돌려주는 되돌리기 — 한 번만 앞의 언어로 되돌려요.</summary>
    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// Scope value captured by Use before its change. It is restored verbatim on Dispose, and
        /// null is a valid value meaning no enclosing scope.
        /// </summary>
        private readonly string? _prev;
        /// <summary>
        /// Guards against a second Dispose. Without it, disposing the same handle again would
        /// overwrite any scope value set after the first Dispose.
        /// </summary>
        private bool _done;

        /// <summary>
        /// Only remembers the value, because Use has already applied the new language before
        /// constructing this handle.
        /// </summary>
        public Scope(string? prev) => _prev = prev;

        /// <summary>
        /// Meant to be called through a using statement around the code that should speak the
        /// chosen language, so the restore also happens when that code throws.
        /// </summary>
        public void Dispose()
        {
            // Repeated calls return early, which makes disposing twice harmless.
            if (_done) return;
            // The flag is set before restoring, so each handle restores at most once.
            _done = true;
            // Writes back the saved value rather than clearing it. Ending an inner scope therefore
            // returns to the outer scope's language, not straight to _global.
            _scope.Value = _prev;
        }
    }
}
