/*
 * Looks up on-screen text by key in one of two static tables and fills in any placeholders. The
 * language comes from a per-flow override held in an AsyncLocal if one is set, otherwise from a
 * process-wide default. Callers set the default with SetGlobal, often passing the result of
 * DetectDefault, and narrow it for a stretch of work with Use, whose returned object puts the
 * previous override back when disposed. Normalize turns any input into "ko", "en" or null, so the
 * chosen language is always one of those two codes. T reads the chosen table first, then the
 * Korean table, then returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;

namespace ZenreTix.Core;

/// <summary>
/// 런처가 사람에게 보여 주는 문장의 국제화(i18n) 자리. <para/>
/// 모든 표시 문장은 여기로 모아(번역표 = <see cref="KoDict"/>·<see cref="EnDict"/>) 바꾼다.
/// <see cref="T"/> 가 보여 주는 언어에 해당 키가 없으면 <b>한국어 문장을 그대로</b> 내보낸다.
/// </summary>
public static class Loc
{
    /// <summary>한국어 — 기본 언어.</summary>
    public const string Ko = "ko";

    /// <summary>영어.</summary>
    public const string En = "en";

    /// <summary>
    /// A per-flow override wins over the default, and null means no override. Every value written
    /// to either field goes through Normalize with a fallback, or restores an earlier such value.
    /// So Lang is always Ko or En, which lets T test only for En. AsyncLocal values flow into
    /// awaited continuations and tasks started after the set. A value set inside an awaited async
    /// method does not flow back to its caller once that method returns.
    /// </summary>
    public static string Lang => _scope.Value ?? _global;

    /// <summary>
    /// This default is shared by every thread and async flow that has no override. It starts as
    /// Korean, so T serves Korean text until SetGlobal is called. DetectDefault only reports a
    /// language and does not change this field; its result must be passed to SetGlobal to take
    /// effect.
    /// </summary>
    private static string _global = Ko;
    /// <summary>
    /// Each async flow sees its own copy of this value, and null means the flow has no override.
    /// Only Use and Scope.Dispose write it.
    /// </summary>
    private static readonly AsyncLocal<string?> _scope = new();

    /// <summary>기본 언어를 정한다. 모르거나 비어 있으면 한국어.</summary>
    public static void SetGlobal(string? lang) => _global = Normalize(lang) ?? Ko;

    /// <summary>알려진 언어 코드로만 다듬는다. 모르면 <c>null</c>.</summary>
    public static string? Normalize(string? s)
    {
        // Null, empty or whitespace-only input gives null. SetGlobal then falls back to Korean,
        // and Use keeps the current language.
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Trimming and invariant lower-casing make the checks below insensitive to case and
        // padding, so " EN-us " becomes "en-us". Invariant casing also keeps the result the same
        // whatever the PC's culture is.
        var t = s.Trim().ToLowerInvariant();
        // This accepts the bare code or a region-tagged form such as "ko-kr". The prefix includes
        // the hyphen, so "korean" and "ko_kr" both fall through: "ko_kr" is not "ko" and does not
        // start with "ko-", so it ends as null.
        if (t == Ko || t.StartsWith("ko-", StringComparison.Ordinal)) return Ko;
        // English works the same way, so "en-GB" becomes "en-gb" and matches through the "en-"
        // prefix. A bare "en" matches exactly.
        if (t == En || t.StartsWith("en-", StringComparison.Ordinal)) return En;
        // Any other code, such as "ja" or "zh-cn", gives null rather than a guess. Each caller
        // decides its own fallback: Korean for SetGlobal, the current language for Use.
        return null;
    }

    /// <summary>이 PC 의 표시 언어에서 기본 언어를 정한다 — 한국어 PC 만 한국어고 나머지는 영어.</summary>
    public static string DetectDefault() =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
            .Equals(Ko, StringComparison.OrdinalIgnoreCase) ? Ko : En;

    /// <summary>돌려받은 것을 닫을 때까지 현재 비동기 흐름의 언어를 바꾼다. 모르는 언어면 지금 언어를 그대로 쓴다.</summary>
    public static IDisposable Use(string? lang)
    {
        // The raw scope value is saved here, possibly null, rather than Lang. Disposing then
        // returns the flow to having no override, and a later SetGlobal change becomes visible to
        // it again. Saving Lang instead would pin the old default in place after the scope ends.
        var prev = _scope.Value;
        // An unknown code still sets an override, fixed to whatever Lang is now. For example, with
        // the default at "en", Use("fr") stores "en". A SetGlobal(Ko) made while the scope is open
        // then does not change this flow until the scope is disposed.
        _scope.Value = Normalize(lang) ?? Lang;
        // Scopes must be disposed in reverse order and in the same flow that opened them, usually
        // with a using statement. With nested Use("en") then Use("ko"), disposing the inner scope
        // restores "en" and disposing the outer one restores null. Disposing the outer scope first
        // sets null, and the inner scope then puts "en" back, leaving an override in place.
        return new Scope(prev);
    }

    /// <summary>키로 문장을 찾아 끼우기 인수로 다듬는다. 없는 키는 한국어 → 그마저 없으면 키 자체.</summary>
    public static string T(string key, params object?[] args)
    {
        // Lang is read once, so the whole lookup uses one language even if another thread calls
        // SetGlobal meanwhile. Any value other than En selects the Korean table.
        var dict = Lang == En ? EnDict : KoDict;
        // The fallback runs in order: the chosen table, then the Korean table, then the key
        // itself. A key missing from EnDict therefore shows its Korean text under English, and a
        // key missing from both shows as the raw key text rather than throwing. Under Korean the
        // second lookup repeats the first and finds nothing new. A null key throws
        // ArgumentNullException from Dictionary.TryGetValue.
        if (!dict.TryGetValue(key, out var s) && !KoDict.TryGetValue(key, out s))
            s = key;
        // With no extra arguments, params passes an empty array and the text is returned as-is, so
        // braces in it are never read as placeholders. With arguments, the text is formatted under
        // the invariant culture, so numbers print the same on every PC. For example,
        // T("install.timeout", 30) under En fills "{0}" to read "over 30 minutes". Extra arguments
        // are ignored. A placeholder index beyond the argument count throws FormatException, and
        // this also applies when the key itself is used as the text.
        return args.Length == 0 ? s : string.Format(CultureInfo.InvariantCulture, s, args);
    }

    /// <summary>
    /// Each instance is a one-shot restorer created only by Use. It holds the override value that
    /// was in place when Use ran and writes it back on its first Dispose.
    /// </summary>
    private sealed class Scope : IDisposable
    {
        /// <summary>
        /// This is the override captured at Use time, where null means the flow had no override
        /// before the scope.
        /// </summary>
        private readonly string? _prev;
        /// <summary>
        /// This flag makes only the first Dispose take effect. A repeat call cannot then overwrite
        /// an override that a later Use set after this scope ended.
        /// </summary>
        private bool _done;
        /// <summary>
        /// The constructor only stores the value; Use has already written the new override before
        /// building this object.
        /// </summary>
        public Scope(string? prev) => _prev = prev;
        /// <summary>
        /// The write goes to the AsyncLocal of whichever flow calls Dispose. Calling it from a
        /// different flow than the one that called Use leaves that flow's override unchanged.
        /// </summary>
        public void Dispose()
        {
            // Second and later calls return here without touching the shared value.
            if (_done) return;
            // The flag is set before the restore, so every call after the first sees it and
            // returns early.
            _done = true;
            // Putting back the captured value, rather than clearing it, keeps an enclosing Use
            // scope's language in force when this one ends.
            _scope.Value = _prev;
        }
    }

    // ═════════════════════════════════════════════════════════════════════════════
    // 번역표
    // ═════════════════════════════════════════════════════════════════════════════

    /// <summary>한국어 번역표 — 원문.</summary>
    public static IReadOnlyDictionary<string, string> KoDict { get; } = new Dictionary<string, string>
    {
        // — app —
        ["app.name"] = "몬스타게임 런처",
        ["app.developer"] = "melnorex SW 개발팀 ZQX",
        ["app.company"] = "VALLEVEL CORP. (몬스타주식회사)",

        // — bridge —
        ["bridge.failed"] = "처리하지 못했어요: {0}",
        ["bridge.noApp"] = "목록에 없는 앱이에요: {0}",
        ["bridge.noLink"] = "목록에 없는 링크 카드예요: {0}",
        ["bridge.badLink"] = "열 수 없는 주소예요. 이 링크는 열지 않았어요",
        ["bridge.noChannel"] = "받는 곳을 읽지 못해 설치할 수 없어요. 새로 고침을 눌러 주세요",
        ["bridge.noLauncherEntry"] = "받는 곳에 런처 새 버전 정보가 없어요",
        ["bridge.alreadyLatest"] = "이미 최신 런처예요",
        ["bridge.unknownCmd"] = "알 수 없는 명령: {0}",
        ["bridge.busy"] = "다른 작업이 끝난 뒤에 해 주세요",

        // — catalog (catalog.json 검사) —
        ["catalog.badJson"] = "catalog.json 형식이 올바르지 않아요: {0}",
        ["catalog.empty"] = "catalog.json 이 비어 있어요",
        ["catalog.version"] = "지원하지 않는 catalogVersion: {0} (이 런처는 1)",
        ["catalog.appSkipped"] = "앱 「{0}」 건너뜀: {1}",
        ["catalog.launcherSkipped"] = "런처 항목 건너뜀: {0}",
        ["catalog.noPackage"] = "package 없음",
        ["catalog.badType"] = "알 수 없는 package.type: {0}",
        ["catalog.noFile"] = "package.file 없음",
        ["catalog.unsafeFile"] = "package.file 경로가 안전하지 않음",
        ["catalog.badSha"] = "내려받을 파일의 확인 정보가 올바르지 않음",
        ["catalog.emptyItem"] = "항목이 비어 있음",
        ["catalog.badId"] = "id 형식 오류(영소문자·숫자·-_)",
        ["catalog.dupId"] = "id 중복",
        ["catalog.noName"] = "name 없음",
        ["catalog.badVersion"] = "version 형식 오류: {0}",
        ["catalog.unsafeIcon"] = "icon 경로가 안전하지 않음",

        // catalog.projects (프로젝트 소개 카드)
        ["catalog.projectSkipped"] = "프로젝트 소개 「{0}」 건너뜀: {1}",
        ["catalog.badCategory"] = "category 형식 오류(영소문자·숫자·-_)",
        ["catalog.badStatus"] = "알 수 없는 status: {0} (지금은 dev 만)",

        // catalog.links[] (링크 카드)
        ["catalog.linkSkipped"] = "링크 카드 「{0}」 건너뜀: {1}",
        ["catalog.badPlatform"] = "알 수 없는 platform: {0} (지금은 android 만)",
        ["catalog.badLinkUrl"] = "url 이 Play 스토어 앱 주소 꼴이 아님",

        // — channel (받는 곳) —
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

        // — bridge: 바탕화면 바로가기 / 지금 실행 / 받기 —
        ["shortcut.created"] = "바탕화면에 「{0}」 바로가기를 만들었어요",
        ["shortcut.exists"] = "바탕화면에 「{0}」 바로가기가 이미 있어서 그대로 뒀어요",
        ["shortcut.failed"] = "바탕화면 바로가기를 만들지 못했어요: {0}",
        ["shortcut.noTarget"] = "이 앱은 바탕화면 바로가기를 만들 수 없어요(실행 파일 정보가 없어요)",
        ["shortcut.noTargetFile"] = "바탕화면 바로가기를 만들지 못했어요. 실행 파일을 찾을 수 없어요: {0}",
        ["shortcut.notInstalled"] = "설치한 뒤에 바로가기를 만들 수 있어요",
        ["shortcut.unavailable"] = "이 환경에서는 바탕화면 바로가기를 만들 수 없어요",
        ["catalog.badShortcut"] = "바로가기 이름이 올바르지 않아요",

        ["install.appRunning"] = "{0} 게임이 실행 중이에요. 게임을 닫은 뒤 다시 눌러 주세요. 런처는 게임을 강제로 닫지 않아요.",
        ["shortcut.removed"] = "바로가기 {0}개를 지웠어요(프로그램·문서·설정은 그대로예요)",
        ["shortcut.removeNone"] = "지울 바로가기가 없어요(이미 지워져 있어요)",
        ["shortcut.removeNoList"] = "이 앱은 지울 바로가기 목록이 정해져 있지 않아요",
        ["shortcut.removeFail"] = "바로가기를 지우지 못했어요: {0}",
        ["shortcut.removeSkipped"] = "(바로가기가 아닌 파일이 든 폴더는 그대로 뒀어요: {0})",
        ["run.started"] = "「{0}」 실행했어요",
        ["run.defaultsPolicy"] = "관리자 승인 창이 뜨면 [예]를 눌러 주세요. 다시 로그인하면 회사 파일이 열리는 앱이 「{0}」 앱으로 바뀌어요",
        ["run.defaultsHome"] = "윈도우 설정의 「{0}」 화면을 열었어요. 「기본값으로 설정」을 눌러 주세요(이 PC 는 Windows Home 이라 직접 골라야 해요)",
        ["run.defaultsOpened"] = "윈도우 설정의 「{0}」 화면을 열었어요. 「기본값으로 설정」을 눌러 주세요",
        ["run.defaultsFailed"] = "「{0}」 기본 앱 설정을 시작하지 못했어요",
        ["run.defaultsNone"] = "이 앱(「{0}」)에는 기본 앱 설정이 없어요",
        ["run.notInstalled"] = "먼저 설치한 뒤에 실행할 수 있어요",
        ["run.noTarget"] = "이 앱은 바로 실행할 수 없어요(실행 파일 정보가 없어요)",
        ["run.outside"] = "설치 폴더 밖의 파일이라 실행하지 않았어요",
        ["run.fileMissing"] = "「{0}」 실행 파일을 찾을 수 없어요. 다시 설치해 보세요",
        ["run.failed"] = "「{0}」 실행하지 못했어요. 잠시 뒤 다시 눌러 보세요",
        ["run.unavailable"] = "이 환경에서는 앱을 실행할 수 없어요",
        ["catalog.badProcess"] = "프로세스 이름이 올바르지 않아요",
        ["runner.startFail"] = "실행하지 못했어요({0}): {1}",

        // — install (내려받아 설치) —
        ["install.sha"] = "받은 파일이 올린 파일과 달라 설치하지 않음",
        ["install.unsafePkg"] = "패키지 경로가 안전하지 않아요",
        ["install.noSha"] = "파일 확인 정보가 없는 패키지는 설치하지 않아요",
        ["install.downloading"] = "내려받는 중",
        ["install.downloadingMb"] = "내려받는 중 · {0} MB 받았어요",
        ["install.reconnecting"] = "다시 연결하는 중 ({0}/{1})",
        ["install.verifying"] = "파일 확인 중",
        ["install.zipSlip"] = "zip 안에 경로를 벗어나는 항목이 있어 설치하지 않음",
        ["install.running"] = "설치 중이에요",
        ["install.runningConfirm"] = "설치 중이에요. Windows 확인 창이 뜨면 [예]를 누르세요(작업 표시줄에서 깜빡이면 눌러서 여세요)",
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

        // — 제거 —
        ["uninstall.notSupported"] = "이 게임은 런처에서 제거할 수 없어요",
        ["uninstall.noScript"] = "제거 스크립트를 찾을 수 없어요: {0}",
        ["uninstall.noExe"] = "제거 프로그램을 찾을 수 없어요: {0}",
        ["uninstall.noMethod"] = "제거 방법이 정해져 있지 않아요",
        ["uninstall.failed"] = "제거 실패: {0}",

        // — 정보·안내 —
        ["service.cached"] = " — 마지막으로 받은 목록을 보여 줘요",
        ["about.title"] = "정보 — {0}",
        ["about.version"] = "버전 {0}",
        ["about.developer"] = "개발자: {0}",
        ["about.note"] = "melnorex 게임을 한 곳에서 설치하고 업데이트해요.",
        ["about.ok"] = "확인",
        ["manual.title"] = "사용설명서 — {0} v{1}",

        // — 오류 안내 —
        ["err.webview"] = "화면 표시 부품을 시작하지 못했어요.\n\n{0}\n\n관리자에게 알려 주세요.",
        ["err.noUi"] = "화면 파일(ui 폴더)이 없어요. 런처를 다시 설치해 주세요.",

        // — 설치기 —
        ["setup.title"] = "{0} 설치",
        ["setup.installing"] = "{0} v{1} 설치 중",
        ["setup.updating"] = "{0} 업데이트 중 · v{1} → v{2}",
        ["setup.done"] = "설치 완료 · 런처 시작",
        ["setup.failed"] = "설치 실패: {0}",
        ["setup.logHint"] = "상세 기록: {0}",
        ["setup.running"] = "{0} 실행 중 · 런처 종료 후 이 파일 다시 실행",
        ["setup.already"] = "다른 창에서 {0} 설치 진행 중 · 완료 후 다시 실행",
        ["setup.older"] = "이 PC 설치 버전: v{0} (더 최신)\n이 설치 파일: v{1}\n\n덮어쓰기 진행?",
        ["setup.noPayload"] = "설치 파일 손상 · 부품({0}) 없음 · 설치 파일 다시 받기 필요",
        ["setup.doneNoLaunch"] = "설치 완료",
        ["setup.step.ready"] = "준비",
        ["setup.step.agree"] = "동의",
        ["setup.step.install"] = "설치",
        ["setup.step.done"] = "완료",
        ["setup.preparing"] = "설치 준비",
        ["setup.tagline"] = "melnorex 게임 설치 · 업데이트",
        ["setup.location"] = "설치 위치",
        ["setup.devBadge"] = "개발버전",
        ["setup.launchBtn"] = "런처 시작",
        ["setup.closeBtn"] = "닫기",
        ["setup.minimize"] = "최소화",

        // — 광고 —
        ["ad.label"] = "광고",
        ["ad.snooze"] = "오늘 그만 보기",
        ["ad.appInstall"] = "설치",
        ["ad.appOpen"] = "열기",
        ["ad.appUpdate"] = "업데이트",
        ["ad.infoTitle"] = "광고 안내",
        ["ad.infoClose"] = "닫기",
        ["ad.consentTitle"] = "몬스타게임 런처 설치 동의",
        ["ad.consentBody"] = "1. 이용료: 무료 (몬스타게임 런처 · 런처 제공 게임)\n2. 광고: 화면 오른쪽 아래 광고 창 표시\n3. 자동 실행: 윈도우 시작 시 런처 함께 실행 (광고 표시용)\n4. 제거: 설정 > 앱 > 설치된 앱 > 몬스타게임 런처 > 제거 (광고 함께 제거)",
        ["ad.consentBodyDev"] = "1. 이용료: 무료 (몬스타게임 런처 · 런처 제공 게임)\n2. 광고: 화면 오른쪽 아래 광고 창 표시\n3. 자동 실행: 윈도우 시작 시 런처 함께 실행 (광고 표시용)\n4. 제거: 설정 > 앱 > 설치된 앱 > 몬스타게임 런처 개발버전 > 제거 (광고 함께 제거)",
        ["ad.consentNote"] = "동의 기록: 동의 일시 · 동의서 버전, 이 PC 보관",
        ["ad.consentProvider"] = "몬스타주식회사(VALLEVEL CORP.) · 동의서 v{0} · 정보통신망법 제50조의5 고지",
        ["ad.consentAgree"] = "동의 후 설치",
        ["ad.consentDecline"] = "설치 취소",
        ["ad.consentCheck"] = "위 내용 확인 및 동의",
        ["ad.consentDeclined"] = "미동의 · 설치 취소 · 설치 항목 없음",
        ["ad.consentDeclinedLauncher"] = "미동의 · 게임 설치·업데이트 불가 · 런처 종료",
        ["ad.consentRequired"] = "설치 동의 없음 · 게임 설치·업데이트 불가 · 런처 재실행 후 동의서 확인",
        ["setup.silentNoConsent"] = "조용한 설치: 동의 표시(--accept-ads) 필요 · 설치 항목 없음",
        ["ad.stateOn"] = "지금 광고 창이 켜져 있어요(동의한 날: {0}).",
        ["ad.stateOff"] = "지금은 광고 창이 꺼져 있어요. 동의는 설치할 때 받아요.",
        ["ad.consentOn"] = "동의하고 광고 켜기",
        ["ad.consentLater"] = "나중에",
        ["ad.trayTip"] = "몬스타게임 런처",
        ["ad.trayOpen"] = "몬스타게임 런처 열기",
        ["ad.trayInfo"] = "광고 안내",
        ["ad.trayExit"] = "끝내기",

        // — 예상하지 못한 오류 · 창 제목 —
        ["err.crash"] = "예상하지 못한 오류가 났어요.\n\n{0}\n\n자세한 내용: %LOCALAPPDATA%\\{1}\\error.log",
        ["app.titlePublic"] = "몬스타게임 런처 배포버전",
        ["app.titleDev"] = "몬스타게임 런처 개발버전",
        ["app.flavorPublic"] = "배포버전",
        ["app.flavorDev"] = "개발버전",

        // — 의견 보내기 —
        ["bridge.fbDone"] = "의견을 보냈어요. 고마워요.",
        ["bridge.fbUnavailable"] = "이 런처에서는 의견을 보낼 수 없어요.",
        ["bridge.fbBadKind"] = "종류를 골라 주세요(필요한 기능 또는 버그).",
        ["bridge.fbEmpty"] = "내용을 입력해 주세요.",
        ["bridge.fbTooLong"] = "내용이 너무 길어요. 2000자까지 보낼 수 있어요.",
        ["bridge.fbBusy"] = "이미 보내는 중이에요. 잠시만 기다려 주세요.",
        ["bridge.fbBadRequest"] = "보낼 내용이 받아들여지지 않았어요. 내용을 확인하고 다시 보내 주세요.",
        ["bridge.fbMethod"] = "받는 서버가 이 요청을 받지 않아요. 런처를 새 버전으로 업데이트한 뒤 다시 해 보세요.",
        ["bridge.fbTooLarge"] = "보낼 내용이 너무 커요. 줄여서 다시 보내 주세요.",
        ["bridge.fbDailyLimit"] = "오늘 보낼 수 있는 수를 넘었어요. 한국 시간 자정이 지나면 다시 보낼 수 있어요.",
        ["bridge.fbRelayFailed"] = "받는 서버가 개발팀에 전하지 못했어요. 잠시 뒤 다시 보내 주세요. 쓴 내용은 그대로 남아 있어요.",
        ["bridge.fbNotConfigured"] = "의견 받는 곳이 아직 준비되지 않았어요. 나중에 다시 해 주세요.",
        ["bridge.fbServerError"] = "받는 서버에 문제가 있어요(코드 {0}). 잠시 뒤 다시 보내 주세요.",
        ["bridge.fbNetwork"] = "인터넷에 닿지 못해 보내지 못했어요. 연결을 확인하고 다시 보내 주세요. 쓴 내용은 그대로 남아 있어요.",
        ["bridge.fbTimeout"] = "응답이 오지 않아 보내지 못했어요. 잠시 뒤 다시 보내 주세요. 쓴 내용은 그대로 남아 있어요.",
        ["bridge.fbBadResponse"] = "받는 서버의 답을 알아보지 못했어요. 잠시 뒤 다시 보내 주세요.",

        // — 상자 버튼 —
        ["skin.yes"] = "예",
        ["skin.no"] = "아니요",
        ["skin.cancel"] = "취소",
        ["skin.retry"] = "다시 시도",
        ["skin.abort"] = "중단",
        ["skin.ignore"] = "무시",
    };

    /// <summary>영어 번역표.
    /// 키를 빼먹으면 <see cref="T"/> 가 한국어 원문을 보여 준다.</summary>
    public static IReadOnlyDictionary<string, string> EnDict { get; } = new Dictionary<string, string>
    {
        // — app —
        ["app.name"] = "VALLEVELGAME Launcher",
        ["app.developer"] = "VALLEVEL SW Dev Team ZQX",
        ["app.company"] = "VALLEVEL CORP.",

        // — bridge —
        ["bridge.failed"] = "Could not process the request: {0}",
        ["bridge.noApp"] = "App not in the list: {0}",
        ["bridge.noLink"] = "Link card not in the list: {0}",
        ["bridge.badLink"] = "This address cannot be opened, so the link was not opened",
        ["bridge.noChannel"] = "Cannot install because the source could not be read — refresh and try again",
        ["bridge.noLauncherEntry"] = "The source has no new launcher version information",
        ["bridge.alreadyLatest"] = "The launcher is already up to date",
        ["bridge.unknownCmd"] = "Unknown command: {0}",
        ["bridge.busy"] = "Please wait until the other task has finished",

        // — catalog —
        ["catalog.badJson"] = "catalog.json is not valid: {0}",
        ["catalog.empty"] = "catalog.json is empty",
        ["catalog.version"] = "Unsupported catalogVersion: {0} (this launcher supports 1)",
        ["catalog.appSkipped"] = "App \"{0}\" skipped: {1}",
        ["catalog.launcherSkipped"] = "Launcher entry skipped: {0}",
        ["catalog.noPackage"] = "package is missing",
        ["catalog.badType"] = "Unknown package.type: {0}",
        ["catalog.noFile"] = "package.file is missing",
        ["catalog.unsafeFile"] = "package.file path is unsafe",
        ["catalog.badSha"] = "The file check information for the download is not valid",
        ["catalog.emptyItem"] = "the entry is empty",
        ["catalog.badId"] = "invalid id (lowercase letters, digits, - and _ only)",
        ["catalog.dupId"] = "duplicate id",
        ["catalog.noName"] = "name is missing",
        ["catalog.badVersion"] = "invalid version: {0}",
        ["catalog.unsafeIcon"] = "icon path is unsafe",
        ["catalog.projectSkipped"] = "Project intro \"{0}\" skipped: {1}",
        ["catalog.badCategory"] = "category format is invalid (lowercase letters, digits, - and _)",
        ["catalog.badStatus"] = "Unknown status: {0} (only dev for now)",
        ["catalog.linkSkipped"] = "Link card \"{0}\" skipped: {1}",
        ["catalog.badPlatform"] = "Unknown platform: {0} (only android for now)",
        ["catalog.badLinkUrl"] = "url is not a Google Play app address",

        // — channel —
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

        // — bridge: shortcut / run / channel —
        ["shortcut.created"] = "Created the \"{0}\" shortcut on the desktop",
        ["shortcut.exists"] = "A \"{0}\" shortcut already exists on the desktop, so it was left as is",
        ["shortcut.failed"] = "Could not create the desktop shortcut: {0}",
        ["shortcut.noTarget"] = "This app cannot have a desktop shortcut (no program file information)",
        ["shortcut.noTargetFile"] = "Could not create the desktop shortcut - program file not found: {0}",
        ["shortcut.notInstalled"] = "The shortcut can be created after the app is installed",
        ["shortcut.unavailable"] = "Desktop shortcuts are not available in this environment",
        ["catalog.badShortcut"] = "The shortcut name is not valid",
        ["install.appRunning"] = "{0} is running. Close the game and press the button again (the launcher never force-closes games).",
        ["shortcut.removed"] = "Removed {0} shortcut(s) (the program, documents and settings are untouched)",
        ["shortcut.removeNone"] = "There are no shortcuts to remove (already gone)",
        ["shortcut.removeNoList"] = "No list of shortcuts to remove is defined for this app",
        ["shortcut.removeFail"] = "Could not remove the shortcuts: {0}",
        ["shortcut.removeSkipped"] = "(A folder holding non-shortcut files was left as is: {0})",
        ["run.started"] = "Started \"{0}\"",
        ["run.defaultsPolicy"] = "Press [Yes] in the administrator prompt. After you sign in again, company files open in \"{0}\"",
        ["run.defaultsHome"] = "Opened the \"{0}\" page in Windows Settings. Press Set default (this PC runs Windows Home, so you choose it yourself)",
        ["run.defaultsOpened"] = "Opened the \"{0}\" page in Windows Settings. Press Set default",
        ["run.defaultsFailed"] = "Could not start default app setup for \"{0}\"",
        ["run.defaultsNone"] = "\"{0}\" does not support default app setup",
        ["run.notInstalled"] = "Install the app first, then you can run it",
        ["run.noTarget"] = "This app cannot be run directly (no program file information)",
        ["run.outside"] = "Not run - the file is outside the install folder",
        ["run.fileMissing"] = "Could not find the program file of \"{0}\". Try reinstalling",
        ["run.failed"] = "Could not start \"{0}\". Please try again in a moment",
        ["run.unavailable"] = "Apps cannot be run in this environment",
        ["catalog.badProcess"] = "The process name is not valid",
        ["runner.startFail"] = "Could not run {0}: {1}",

        // — install —
        ["install.sha"] = "The downloaded file does not match the published file, so it was not installed",
        ["install.unsafePkg"] = "The package path is unsafe",
        ["install.noSha"] = "Packages without file check information are not installed",
        ["install.downloading"] = "Downloading",
        ["install.downloadingMb"] = "Downloading · {0} MB received",
        ["install.reconnecting"] = "Reconnecting ({0}/{1})",
        ["install.verifying"] = "Checking the file",
        ["install.zipSlip"] = "The zip contains an entry outside its folder — not installed",
        ["install.running"] = "Installing",
        ["install.runningConfirm"] = "Installing — if a Windows confirmation window appears, click Yes (if it blinks on the taskbar, click it to open)",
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

        // — uninstall —
        ["uninstall.notSupported"] = "This game cannot be removed from the launcher",
        ["uninstall.noScript"] = "Uninstall script not found: {0}",
        ["uninstall.noExe"] = "Uninstall program not found: {0}",
        ["uninstall.noMethod"] = "No uninstall method is defined",
        ["uninstall.failed"] = "Uninstall failed: {0}",

        // — about —
        ["service.cached"] = " — showing the last list received",
        ["about.title"] = "About — {0}",
        ["about.version"] = "Version {0}",
        ["about.developer"] = "Developer: {0}",
        ["about.note"] = "Install and update VALLEVEL games from one place.",
        ["about.ok"] = "OK",
        ["manual.title"] = "User Guide — {0} v{1}",

        // — error box —
        ["err.webview"] = "Could not start the display component.\n\n{0}\n\nPlease contact your administrator.",
        ["err.noUi"] = "The display files (ui folder) are missing. Please reinstall the launcher.",

        // — setup —
        ["setup.title"] = "{0} Setup",
        ["setup.installing"] = "Installing {0} v{1}",
        ["setup.updating"] = "Updating {0} · v{1} → v{2}",
        ["setup.done"] = "Setup complete · Opening launcher",
        ["setup.failed"] = "Setup failed: {0}",
        ["setup.logHint"] = "Log: {0}",
        ["setup.running"] = "{0} is running · Close the launcher, then run this file again",
        ["setup.already"] = "{0} setup already running in another window · Run again after it finishes",
        ["setup.older"] = "Installed on this PC: v{0} (newer)\nThis setup file: v{1}\n\nOverwrite?",
        ["setup.noPayload"] = "Setup file damaged · Part ({0}) missing · Download the setup file again",
        ["setup.doneNoLaunch"] = "Setup complete",
        ["setup.step.ready"] = "Ready",
        ["setup.step.agree"] = "Agreement",
        ["setup.step.install"] = "Install",
        ["setup.step.done"] = "Done",
        ["setup.preparing"] = "Preparing setup",
        ["setup.tagline"] = "Install and update VALLEVEL games",
        ["setup.location"] = "Location",
        ["setup.devBadge"] = "DEV",
        ["setup.launchBtn"] = "Open Launcher",
        ["setup.closeBtn"] = "Close",
        ["setup.minimize"] = "Minimize",

        // — ad —
        ["ad.label"] = "Ad",
        ["ad.snooze"] = "Hide for today",
        ["ad.appInstall"] = "Install",
        ["ad.appOpen"] = "Open",
        ["ad.appUpdate"] = "Update",
        ["ad.infoTitle"] = "About ads",
        ["ad.infoClose"] = "Close",
        ["ad.consentTitle"] = "VALLEVELGAME Launcher Install Agreement",
        ["ad.consentBody"] = "1. Price: Free (VALLEVELGAME Launcher · games from the launcher)\n2. Ads: Ad window at the bottom right of the screen\n3. Auto start: Launcher starts with Windows (for ads)\n4. Removal: Settings > Apps > Installed apps > VALLEVELGAME Launcher > Uninstall (ads removed too)",
        ["ad.consentBodyDev"] = "1. Price: Free (VALLEVELGAME Launcher · games from the launcher)\n2. Ads: Ad window at the bottom right of the screen\n3. Auto start: Launcher starts with Windows (for ads)\n4. Removal: Settings > Apps > Installed apps > VALLEVELGAME Launcher Dev Version > Uninstall (ads removed too)",
        ["ad.consentNote"] = "Record: time of agreement · agreement version, kept on this PC",
        ["ad.consentProvider"] = "VALLEVEL CORP. · Agreement v{0} · Notice under Article 50-5 of the Korean Network Act",
        ["ad.consentAgree"] = "Agree & Install",
        ["ad.consentDecline"] = "Cancel",
        ["ad.consentCheck"] = "I have read and agree",
        ["ad.consentDeclined"] = "Not agreed · Setup canceled · Nothing installed",
        ["ad.consentDeclinedLauncher"] = "Not agreed · Games cannot be installed or updated · Launcher closing",
        ["ad.consentRequired"] = "No install agreement · Games cannot be installed or updated · Reopen the launcher to review the agreement",
        ["setup.silentNoConsent"] = "Silent install: agreement flag (--accept-ads) required · Nothing installed",
        ["ad.stateOn"] = "The ad window is on (agreed on: {0}).",
        ["ad.stateOff"] = "The ad window is off. Agreement is asked during setup.",
        ["ad.consentOn"] = "Agree and turn ads on",
        ["ad.consentLater"] = "Later",
        ["ad.trayTip"] = "VALLEVELGAME Launcher",
        ["ad.trayOpen"] = "Open VALLEVELGAME Launcher",
        ["ad.trayInfo"] = "About ads",
        ["ad.trayExit"] = "Exit",

        // — crash · window titles —
        ["err.crash"] = "An unexpected error occurred.\n\n{0}\n\nDetails: %LOCALAPPDATA%\\{1}\\error.log",
        ["app.titlePublic"] = "VALLEVELGAME Launcher Release Version",
        ["app.titleDev"] = "VALLEVELGAME Launcher Dev Version",
        ["app.flavorPublic"] = "Release version",
        ["app.flavorDev"] = "Dev version",

        // — feedback —
        ["bridge.fbDone"] = "Your message was sent. Thank you.",
        ["bridge.fbUnavailable"] = "This launcher cannot send feedback.",
        ["bridge.fbBadKind"] = "Please choose a type (feature request or bug).",
        ["bridge.fbEmpty"] = "Please enter your message.",
        ["bridge.fbTooLong"] = "The message is too long. You can send up to 2000 characters.",
        ["bridge.fbBusy"] = "A message is already being sent. Please wait a moment.",
        ["bridge.fbBadRequest"] = "The message was not accepted. Please check it and try again.",
        ["bridge.fbMethod"] = "The server does not accept this request. Update the launcher to the new version and try again.",
        ["bridge.fbTooLarge"] = "The message is too large. Please shorten it and try again.",
        ["bridge.fbDailyLimit"] = "You have reached today's limit for sending messages. You can send again after midnight Korea time.",
        ["bridge.fbRelayFailed"] = "The server could not pass it on to the dev team. Please try again in a moment. Your text is still here.",
        ["bridge.fbNotConfigured"] = "The place that receives feedback is not ready yet. Please try again later.",
        ["bridge.fbServerError"] = "The server has a problem (code {0}). Please try again in a moment.",
        ["bridge.fbNetwork"] = "Could not reach the internet, so nothing was sent. Check your connection and try again. Your text is still here.",
        ["bridge.fbTimeout"] = "No answer came back, so nothing was sent. Please try again in a moment. Your text is still here.",
        ["bridge.fbBadResponse"] = "The server's answer could not be understood. Please try again in a moment.",

        // — skin buttons —
        ["skin.yes"] = "Yes",
        ["skin.no"] = "No",
        ["skin.cancel"] = "Cancel",
        ["skin.retry"] = "Retry",
        ["skin.abort"] = "Abort",
        ["skin.ignore"] = "Ignore",
    };
}
