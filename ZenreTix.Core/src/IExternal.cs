/*
 * Interfaces that keep the core apart from files, processes, the network and the shell, so logic
 * such as ShortcutMaker depends only on these contracts.
 */
namespace ZenreTix.Core;

/// 바깥 세계(파일·프로세스·네트워크·탐색기)와의 경계들.
public interface IAdKeyStore
{
    string Get(string name);
    void Set(string name, string value);
    void Delete(string name);
}

public interface IAppStarter
{
    void Start(string target, string args, string workDir);
}

/// <summary>
/// Reads and downloads by path relative to the channel. ShortcutMaker treats ChannelException,
/// IOException and UnauthorizedAccessException from ReadBytesAsync as a missing icon.
/// </summary>
public interface IChannel
{
    string Spec { get; }
    Task<string> ReadTextAsync(string rel, CancellationToken ct);
    Task<byte[]> ReadBytesAsync(string rel, CancellationToken ct);
    Task<byte[]> ReadBytesLimitedAsync(string rel, long maxBytes, CancellationToken ct);
    Task DownloadAsync(string rel, string destPath, IProgress<double>? progress, CancellationToken ct);
    Task DownloadWithStatusAsync(string rel, string destPath, IProgress<DownloadStatus>? status, CancellationToken ct);
}

public interface IAutoStart
{
    bool IsRegistered { get; }
    void Register(string exePath);
    void Unregister();
}

public interface IFeedbackSender
{
    Task<FeedbackOutcome> SendAsync(string kind, string text, CancellationToken ct);
    FeedbackMeta Meta { get; }
}

public interface IProcessProbe
{
    bool IsRunning(string name);
}

public interface IScriptRunner
{
    Task<RunResult> RunAsync(string fileName, string arguments, string workDir, CancellationToken ct);
}

public interface IShell
{
    void OpenManual();
    void OpenUrl(string url);
    void ShowAbout();
    void SelfUpdate(string installScript);
}

/// <summary>
/// ShortcutMaker builds paths by combining DesktopDir or ProgramsDir with a name. After Delete or
/// DeleteFolder, it re-checks existence to judge success.
/// </summary>
public interface IShortcutWriter
{
    string DesktopDir { get; }
    string ProgramsDir { get; }
    bool Exists(string lnkPath);
    void Create(string lnkPath, string target, string args, string workDir,
                string iconPath, string description);
    (string target, string args, string description)? Read(string lnkPath);
    void Delete(string lnkPath);
    // 시작 메뉴의 폴더
    bool FolderExists(string path);
    /// <summary>
    /// ShortcutMaker tests each entry for a .lnk suffix and adds the count to its removal tally.
    /// </summary>
    string[] FolderEntries(string path);
    void DeleteFolder(string path);
}

public interface ITickSource
{
    IDisposable Start(TimeSpan interval, Action tick);
}
