/*
 * Defines the message kinds and button styles used by the dialogs.
 */
namespace ZenreTix;

/// <summary>
/// Each kind only picks the icon; the buttons are chosen separately by the caller.
/// </summary>
internal enum VallevelMessageKind { Info, Warning, Error, Question }
internal enum VallevelButtonKind { Primary, Secondary }

/// <summary>The kit's message box.</summary>
internal static class VallevelMessage
{
    public static DialogResult Show(IWin32Window? owner, string text, string caption,
        VallevelMessageKind kind = VallevelMessageKind.Info, MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // Info and any other value fall to the default arm, so they show the information icon.
        var icon = kind switch
        {
            VallevelMessageKind.Warning => MessageBoxIcon.Warning,
            VallevelMessageKind.Error => MessageBoxIcon.Error,
            VallevelMessageKind.Question => MessageBoxIcon.Question,
            _ => MessageBoxIcon.Information,
        };
        // The caller reads the clicked button from the result; Run treats anything but Yes as
        // refusing a downgrade.
        return MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }
}
