/*
 * Shows the ad consent explanation and the current consent state in a fixed-size dialog, in a dark
 * or light palette. The labels are stacked top to bottom, and UiText.Block measures their text at
 * a 412-pixel width, so the window height follows the text. If consent is already given, a single
 * OK button both accepts and cancels. Otherwise a Yes/No button pair is shown, and the caller
 * reads the choice from the DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenreTix.Core;

namespace ZenreTix;

/// <summary>광고 안내/수신 동의 창.</summary>
internal sealed class AdInfoForm : Form
{
    public AdInfoForm(bool consented, string? consentDate, bool dark)
    {
        // Background, normal text and muted text colors; the muted one is used only for the
        // consent state line.
        var bg = dark ? Color.FromArgb(14, 17, 24) : Color.FromArgb(245, 246, 248);
        var fg = dark ? Color.FromArgb(226, 232, 244) : Color.FromArgb(28, 34, 46);
        var mu = dark ? Color.FromArgb(140, 152, 176) : Color.FromArgb(96, 106, 126);
        Text = Loc.T("ad.infoTitle") + " — " + Loc.T("app.name");
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        var title = new Font("Malgun Gothic", 12, FontStyle.Bold);
        var body = new Font("Malgun Gothic", 10);
        var small = new Font("Malgun Gothic", 9.5f);
        // The measured heights drive every Top below, so longer translations push the state line
        // and buttons down instead of overlapping them.
        var (bodyText, bodyHeight) = UiText.Block(Loc.T("ad.consentBody"), body, 412, int.MaxValue);
        // A missing consent date is shown as "-".
        var (stateText, stateHeight) = UiText.Block(consented ? Loc.T("ad.stateOn", consentDate ?? "-") : Loc.T("ad.stateOff"), small, 412, int.MaxValue);
        var lTitle = new Label { Text = Loc.T("ad.consentTitle"), Font = title, Left = 24, Top = 20, Width = 412, Height = 28, ForeColor = fg, Name = "adInfoTitle" };
        var lBody = new Label { Text = bodyText, Font = body, Left = 24, Top = 56, Width = 412, Height = bodyHeight, ForeColor = fg, Name = "adInfoBody" };
        // The state line sits 8 pixels under the body; with a body height of 60 it starts at 56 +
        // 60 + 8 = 124.
        var lState = new Label { Text = stateText, Font = small, Left = 24, Top = 56 + bodyHeight + 8, Width = 412, Height = stateHeight, ForeColor = mu, Name = "adInfoState" };
        var buttonTop = lState.Bottom + 16;
        StartPosition = FormStartPosition.CenterScreen;
        // The height adds the 34-pixel button row and a 20-pixel bottom margin; for example, a
        // state line ending at 144 gives buttonTop 160 and a client height of 214.
        ClientSize = new Size(460, buttonTop + 34 + 20);
        BackColor = bg;
        ForeColor = fg;
        Controls.AddRange(new Control[] { lTitle, lBody, lState });
        // The title bar can only be themed once a window handle exists, so this waits for
        // HandleCreated.
        HandleCreated += (_, _) => Native.SetDarkTitleBar(Handle, dark);
        if (consented)
        {
            var ok = new Button { Text = Loc.T("about.ok"), Left = 336, Top = buttonTop, Width = 100, Height = 34, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, Name = "adInfoOk" };
            Controls.Add(ok);
            // Both Enter and Escape close the dialog with OK.
            AcceptButton = CancelButton = ok;
        }
        else
        {
            var on = new Button { Text = Loc.T("ad.consentOn"), Left = 24, Top = buttonTop, Width = 210, Height = 34, DialogResult = DialogResult.Yes, FlatStyle = FlatStyle.Flat, Name = "adInfoOn" };
            var later = new Button { Text = Loc.T("ad.consentLater"), Left = 246, Top = buttonTop, Width = 190, Height = 34, DialogResult = DialogResult.No, FlatStyle = FlatStyle.Flat, Name = "adInfoLater" };
            Controls.AddRange(new Control[] { on, later });
            // Escape maps to the later button and returns No; no AcceptButton is set in this
            // branch.
            CancelButton = later;
        }
    }
}
