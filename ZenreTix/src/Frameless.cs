/*
 * Win32 helpers for a form without a system frame. TopBefore reads the proposed window top from
 * WM_NCCALCSIZE before default handling moves it. RestoreTop then writes it back, adding a frame
 * allowance when the window is maximized, so the client area starts at the window's top edge.
 * RefreshFrame makes Windows recompute the frame, and FrameExtra measures what the frame still
 * takes. ApplyDwm and BackColorOf style the window per theme, and TryHandle turns JSON commands
 * from the web title bar into system moves, top-edge resizes and window-state changes.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;

using ZenreTix.Core;

namespace ZenreTix;

/// <summary>
/// 창 틀 없는 창을 위한 Win32 도우미. WM_NCCALCSIZE로 시스템 틀을 클라이언트에서 빼고,
/// 창이 최대화됐을 때는 화면 밖으로 밀려나는 만큼 클라이언트 윗변을 다시 내린다.
/// </summary>
internal static class Frameless
{
    public const int WM_NCCALCSIZE = 0x0083;
    public const int WM_NCLBUTTONDOWN = 0x00A1;

    const int HTCAPTION = 2, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
    const int SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92;

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct NCCALCSIZE_PARAMS { public RECT rgrc0, rgrc1, rgrc2; public nint lppos; }

    [DllImport("user32.dll")] static extern bool IsZoomed(nint h);
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint h, out RECT r);
    [DllImport("user32.dll")] static extern bool GetClientRect(nint h, out RECT r);
    [DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SendMessage(nint h, int msg, nint w, nint l);
    [DllImport("user32.dll")] static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// A non-zero wParam means lParam points to NCCALCSIZE_PARAMS. With zero it is a single RECT,
    /// which TopBefore and RestoreTop would misread.
    /// </summary>
    public static bool IsNcCalcSize(in Message m)
        => m.Msg == WM_NCCALCSIZE && m.WParam != IntPtr.Zero;

    /// <summary>WM_NCCALCSIZE가 클라이언트 윗변을 옮기기 전의 값(창 윗변).</summary>
    public static int TopBefore(in Message m)
        => Marshal.PtrToStructure<NCCALCSIZE_PARAMS>(m.LParam).rgrc0.Top;

    /// <summary>클라이언트 윗변을 창 윗변으로 되돌린다(최대화 때는 시스템 틀만큼 더 내린다).</summary>
    public static void RestoreTop(Form f, ref Message m, int topBefore)
    {
        // The struct is copied out, edited and copied back into the message's buffer.
        var p = Marshal.PtrToStructure<NCCALCSIZE_PARAMS>(m.LParam);
        // DPI is never below 96 for the metric lookups.
        uint dpi = (uint)Math.Max(f.DeviceDpi, 96);
        // A maximized window reaches past the screen by frame plus padded border. If the top is -8
        // and the two metrics add to 8, the client top lands at 0. Otherwise the client top equals
        // the window top, and the form draws its own caption area.
        int extra = IsZoomed(f.Handle)
            ? GetSystemMetricsForDpi(SM_CYFRAME, dpi) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, dpi)
            : 0;   // 최대화 때만 클라이언트가 화면 밖으로 밀려 나온다
        p.rgrc0.Top = topBefore + extra;
        Marshal.StructureToPtr(p, m.LParam, false);
        // Returning 0 makes Windows use the edited rgrc0 as the client rectangle.
        m.Result = IntPtr.Zero;
    }

    /// <summary>SWP_FRAMECHANGED: 틀 치수가 바뀌었으니 창을 다시 계산시킨다.</summary>
    public static void RefreshFrame(Form f)
    {
        // The flags keep position, size, z-order and activation and only force a frame
        // recalculation, so a fresh WM_NCCALCSIZE follows.
        if (f.IsHandleCreated)
            SetWindowPos(f.Handle, 0, 0, 0, 0, 0, 0x0004 | 0x0001 | 0x0002 | 0x0010 | 0x0020);
    }

    /// <summary>창 전체 크기에서 클라이언트 크기를 뺀 값.</summary>
    public static Size FrameExtra(Form f)
    {
        // Returns Empty without a handle or when either rect call fails. For example, an 816×639
        // window around an 800×600 client gives 16×39.
        if (!f.IsHandleCreated) return Size.Empty;
        if (!GetWindowRect(f.Handle, out var w) || !GetClientRect(f.Handle, out var c)) return Size.Empty;
        return new Size((w.Right - w.Left) - (c.Right - c.Left), (w.Bottom - w.Top) - (c.Bottom - c.Top));
    }

    /// <summary>DWM 속성: 경계 보더 색(DWMWA_BORDER_COLOR=34)과 모서리 모양(Windows 11).</summary>
    public static void ApplyDwm(Form f, string theme)
    {
        // Any exception is swallowed, so styling never stops the window from showing.
        try
        {
            int corner = 2;                                   // 둥근 모서리 강제(틀 없음이라 자동 적용 없음)
            var t = ThemeId.Normalize(theme);
            // Themes other than "dark" and "light" get the third color. Values are COLORREF, laid
            // out as 0x00BBGGRR.
            int border = t == "dark"
                ? 0x006E303C               // rgb(60,48,110)
                : t == "light" ? 0x00F5AFBE    // rgb(190,175,245)
                : 0x00E8DBDD;                  // rgb(221,219,232)
            DwmSetWindowAttribute(f.Handle, 33, ref corner, 4);   // DWMWA_WINDOW_CORNER_PREFERENCE
            DwmSetWindowAttribute(f.Handle, 34, ref border, 4);
        }
        catch
        {
        }
    }

    /// <summary>제목바와 같은 색(BackColor).</summary>
    public static Color BackColorOf(string theme) => ThemeId.Normalize(theme) switch
    {
        "light" => Color.FromArgb(243, 240, 255),   // #F3F0FF
        "white" => Color.White,
        _ => Color.FromArgb(7, 6, 13),                       // #07060D
    };

    /// <summary>
    /// 웹 제목바/테두리에서 온 명령을 처리한다.
    /// </summary>
    public static bool TryHandle(Form f, string json, Action adInfo = null)
    {
        // edge stays null when it is absent or not a string, and null maps to no resize.
        string type, edge = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Returns false only for text that isn't JSON, isn't an object or lacks a string
            // "type". Every other type, known or not, returns true even when nothing happens.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("type", out var t)
                || t.ValueKind != JsonValueKind.String) return false;
            type = t.GetString();
            if (doc.RootElement.TryGetProperty("edge", out var e) && e.ValueKind == JsonValueKind.String)
                edge = e.GetString();
        }
        catch
        {
            return false;
        }
        switch (type)
        {
            case "drag":
                // Releasing capture and faking a caption press hands the pointer to Windows' own
                // move loop.
                if (f.IsHandleCreated) { ReleaseCapture(); SendMessage(f.Handle, WM_NCLBUTTONDOWN, HTCAPTION, 0); }
                break;
            case "minimize":
                f.WindowState = FormWindowState.Minimized;
                break;
            case "maximize":
                // Toggles only on forms that allow maximizing.
                if (f.MaximizeBox)
                    f.WindowState = f.WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal : FormWindowState.Maximized;
                break;
            case "close":
                f.Close();
                break;
            case "resize":
                // Only the top edges are handled, and only in the normal state; other edges and
                // other states do nothing.
                if (f.IsHandleCreated && f.WindowState == FormWindowState.Normal)
                {
                    int ht = edge switch
                    {
                        "top" => HTTOP,
                        "topleft" => HTTOPLEFT,
                        "topright" => HTTOPRIGHT,
                        _ => 0,
                    };
                    // Works the same way as drag, but with an edge hit-test code, so Windows
                    // starts a resize from that edge.
                    if (ht != 0) { ReleaseCapture(); SendMessage(f.Handle, WM_NCLBUTTONDOWN, ht, 0); }
                }
                break;
            case "adInfo":
                // Does nothing when no callback was passed.
                adInfo?.Invoke();
                break;
        }
        return true;
    }
}
