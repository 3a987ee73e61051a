/*
 * Wraps Win32 calls from user32, shell32 and dwmapi in static helpers that catch interop failures
 * and return a neutral fallback. The helpers cover notification state, input-desktop access,
 * system DPI scale, the dark title bar and idle time. Handing off to a running instance takes two
 * sides. A second process calls BringExistingToFront, which finds the running window by its title
 * and, for a valid app id, sends the id as a WM_COPYDATA payload tagged with OpenAppMarker. The
 * running window passes that lParam to ReadOpenApp, which checks the tag and size and validates
 * the id again.
 */
using System.Runtime.InteropServices;
using ZenreTix.Core;

namespace ZenreTix;

internal static class Native
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindow(string cls, string title);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint h, int n);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint h);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    [DllImport("user32.dll")]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint h);

    public static int UserNotificationState()
    {
        try
        {
            // A failed query is treated the same as a user who accepts notifications.
            return SHQueryUserNotificationState(out var s) == 0 ? s : 5; // QUNS_ACCEPTS_NOTIFICATIONS
        }
        catch
        {
            return 5;
        }
    }

    /// <summary>
    /// Because failures report 5, an API error never counts as busy.
    /// </summary>
    public static bool UserBusyForNotifications() => UserNotificationState() != 5;

    /// <summary>Lock/UAC/window-switch input desktop. False when the API itself fails.</summary>
    public static bool InputDesktopUnavailable()
    {
        try
        {
            const uint DESKTOP_SWITCHDESKTOP = 0x0100;
            // Only whether the open succeeds matters, so a handle that opens is closed straight
            // away.
            var h = OpenInputDesktop(0, false, DESKTOP_SWITCHDESKTOP);
            if (h == IntPtr.Zero)
            {
                return true;
            }
            CloseDesktop(h);
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>System DPI scale at startup. Falls back to 1 on misreading.</summary>
    public static float SystemScale()
    {
        try
        {
            var dpi = GetDpiForSystem();
            // Example: 144 DPI gives 1.5. A reading below 96 gives 1, and so does 0.
            return dpi >= 96 ? dpi / 96f : 1f;
        }
        catch
        {
            return 1f;
        }
    }

    public const int WM_COPYDATA = 0x4A;
    public static readonly nint OpenAppMarker = (nint)0x4D4C4150;

    [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
    private static extern nint SendCopyData(nint h, int msg, nint w, ref COPYDATASTRUCT l);

    // Second startup → focus the running instance; with an appId, also open that product.
    public static bool BringExistingToFront(string? appId = null)
    {
        // The window is matched by title alone, with no class name.
        var hwnd = FindWindow(null, MainForm.WindowTitleBase());
        if (hwnd == IntPtr.Zero)
        {
            return false;
        }
        if (AppFocus.IsValidId(appId))
        {
            var buf = Marshal.StringToHGlobalUni(appId!);
            try
            {
                // cbData counts the terminating null, so "abc" is sent as 8 bytes of UTF-16.
                var data = new COPYDATASTRUCT { dwData = OpenAppMarker, cbData = (appId!.Length + 1) * 2, lpData = buf };
                // SendMessage returns only after the receiver has handled the message, so the
                // buffer can be freed in the finally block. An invalid or missing id skips the
                // send but still focuses the window.
                SendCopyData(hwnd, WM_COPYDATA, IntPtr.Zero, ref data);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        ShowWindow(hwnd, 9);
        SetForegroundWindow(hwnd);
        return true;
    }

    /// <summary>
    /// Field order and sizes must match the native COPYDATASTRUCT, because the system reads it
    /// through the ref parameter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        public nint dwData;
        public int cbData;
        public nint lpData;
    }

    public static string? ReadOpenApp(nint lParam)
    {
        try
        {
            var data = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
            // The range of 4 to 200 bytes allows 1 to 99 characters plus the null.
            if (data.dwData != OpenAppMarker || data.cbData < 4 || data.cbData > 200 || data.lpData == IntPtr.Zero)
            {
                return null;
            }
            // Halving the byte count and subtracting 1 drops the terminator: 8 bytes give 3
            // characters.
            var s = Marshal.PtrToStringUni(data.lpData, data.cbData / 2 - 1);
            return AppFocus.IsValidId(s) ? s : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Force dark title bar even under light Windows theme (real OS buttons: min/max/close kept).</summary>
    public static void SetDarkTitleBar(nint hwnd, bool dark)
    {
        int v = dark ? 1 : 0;
        try
        {
            // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE (Win10 2004+), older 19.
            if (DwmSetWindowAttribute(hwnd, 20, ref v, 4) != 0)
            {
                // The first call returned a failure code, so the older attribute id is tried with
                // the same value.
                DwmSetWindowAttribute(hwnd, 19, ref v, 4);
            }
        }
        catch
        {
            // No dwmapi (older Windows, other systems): the default title bar stays.
        }
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    /// <summary>Time since the last keyboard or mouse input. Zero (not idle) when the API fails.</summary>
    public static TimeSpan IdleFor()
    {
        try
        {
            // cbSize must be set before the call or GetLastInputInfo fails.
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // Both tick counts are 32-bit milliseconds, and the unchecked uint subtraction
            // survives wrap-around. With tick 5 and dwTime 0xFFFFFFFB, the result is 10 ms.
            return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime)) : TimeSpan.Zero;
        }
        catch
        {
            return TimeSpan.Zero;
        }
    }
}
