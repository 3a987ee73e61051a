/*
 * Colours the tray menu after the saved theme.
 */
using ZenreTix.Core;

namespace ZenreTix;

internal static class MenuColors
{
    public static void ApplyTray(ContextMenuStrip menu)
    {
        // Settings are loaded on every call, so a changed theme shows the next time this runs.
        var pal = VallevelPalette.For(SettingsStore.Default().Load().Theme);
        menu.BackColor = pal.Bar;
        menu.ForeColor = pal.Text;
        // Only items already in the menu get coloured, so call this after adding them.
        foreach (ToolStripItem item in menu.Items)
        {
            item.BackColor = pal.Bar;
            item.ForeColor = pal.Text;
        }
    }
}
