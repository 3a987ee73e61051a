/*
 * Construction of the WebView2 setup window: the page host fills the frameless window, which
 * stays transparent until the page reports ready (or ShowFallbackMs passes), and the browser's
 * data folder is a fresh temporary one that Cleanup removes once the window has closed.
 */
using ZenreTix.Core;

namespace ZenreTix;

internal sealed partial class SetupWebForm
{
    public SetupWebForm(SetupPaths paths, string? installed, bool noLaunch, string theme, bool needConsent,
        string? testAuto, Func<bool, Task> install)
    {
        _paths = paths;
        _installed = installed;
        _noLaunch = noLaunch;
        _theme = theme;
        _needConsent = needConsent;
        _testAuto = testAuto!;   // null when no test action is set
        _install = install;
        _busy = !needConsent;
        Text = Loc.T("setup.title", AppInfo.Profile.ProductName);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(ClientW, ClientH);
        BackColor = Frameless.BackColorOf(theme);
        Opacity = 0;
        _dataDir = Path.Combine(Path.GetTempPath(), AppInfo.Profile.TempDirName, "setup-web-" + Guid.NewGuid().ToString("N")[..8]);
        _web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
        Controls.Add(_web);
        _showTimer = new System.Windows.Forms.Timer { Interval = ShowFallbackMs };
        _showTimer.Tick += (_, _) => ShowNow();
        FormClosing += OnFormClosing;
        FormClosed += (_, _) => Cleanup();
        Load += async (_, _) => await InitWebAsync();
    }
}
