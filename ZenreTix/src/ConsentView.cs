/*
 * Builds, but doesn't add, the controls of the ad consent screen. Each text is wrapped to the
 * column width, measured and stacked downward from top with fixed gaps, and two buttons share one
 * row under the checkbox. Positions are logical units converted by host.P, and fonts scale by
 * host.S. The caller adds All to the host and sizes it from ClientHeight.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenreTix.Core;

namespace ZenreTix;

/// <summary>
/// 광고 동의 화면. 기본은 끔(off): 본문을 읽고 체크해야 동의할 수 있다.
/// </summary>
internal sealed class ConsentView
{
    public VallevelLabel Title { get; }
    public VallevelCard Body { get; }
    public VallevelLabel Note { get; }
    public VallevelLabel Provider { get; }
    public VallevelCheck Check { get; }
    public VallevelButton Agree { get; }
    public VallevelButton Decline { get; }
    public int ClientHeight { get; }
    /// <summary>
    /// Builds a new array on every access.
    /// </summary>
    public Control[] All => new Control[] { Title, Body, Note, Provider, Check, Agree, Decline };

    public ConsentView(VallevelForm host, int top, int width = 432, int left = 24)
    {
        float s = host.S;
        var titleFont = VallevelText.F(19f * s, true);
        var bodyFont = VallevelText.F(13.5f * s);
        var noteFont = VallevelText.F(12.5f * s);
        var provFont = VallevelText.F(12f * s);
        int w = host.P(width);
        int Px(float v) => host.P(v);

        string title = UiText.Block(Loc.T("ad.consentTitle"), titleFont, w, int.MaxValue).Text;
        int titleH = VallevelLabel.Measure(title, titleFont, w);
        const int inset = 14;
        // Body text wraps inside a 14-unit inset on each side: for width 432 at unit scale, 432 -
        // 28 = 404.
        int bodyW = w - 2 * Px(inset);
        string body = UiText.Block(Loc.T(AppInfo.Profile.ConsentBodyKey), bodyFont, bodyW, int.MaxValue).Text;
        int bodyH = VallevelCard.HeightFor(body, bodyFont, w, s, inset);
        string note = UiText.Block(Loc.T("ad.consentNote"), noteFont, w, int.MaxValue).Text;
        int noteH = VallevelLabel.Measure(note, noteFont, w);
        string prov = UiText.Block(Loc.T("ad.consentProvider", 3), provFont, w, int.MaxValue).Text;
        int provH = VallevelLabel.Measure(prov, provFont, w);

        // y is the running top edge. Each control adds its height plus a gap: 12, 12, 4, 16, then
        // 14 after the checkbox.
        int y = Px(top);
        Title = new VallevelLabel(title, titleFont, host.Pal.Text) { Left = Px(left), Top = y, Width = w, Height = titleH, Name = "adConsentTitle" };
        y += titleH + Px(12f);
        Body = new VallevelCard(body, bodyFont, host.Pal.Text, s, inset) { Left = Px(left), Top = y, Width = w, Height = bodyH, Name = "adConsentBody" };
        y += bodyH + Px(12f);
        Note = new VallevelLabel(note, noteFont, host.Pal.Muted) { Left = Px(left), Top = y, Width = w, Height = noteH, Name = "adConsentNote" };
        y += noteH + Px(4f);
        Provider = new VallevelLabel(prov, provFont, host.Pal.Soft) { Left = Px(left), Top = y, Width = w, Height = provH, Name = "adConsentProvider" };
        y += provH + Px(16f);

        Check = new VallevelCheck(s)
        {
            Text = Loc.T("ad.consentCheck"), Font = VallevelText.F(14f * s),
            Left = Px(left), Top = y, Width = w, Height = Px(32f),
            ForeColor = host.Pal.Text, Name = "adConsentCheck",
        };
        y += Px(32f) + Px(14f);

        int btnH = Px(48f);
        // 체크 전에는 [동의하기]가 꺼진 채로 있어 기본 행동이 동의가 되지 않는다.
        int agreeW = 252;
        // Agree takes 252 units on the left, and Decline takes the rest after a 12-unit gap: for
        // width 432, 432 - 252 - 12 = 168.
        int declineW = width - agreeW - 12;
        // Each button starts 3 units left of and above its slot and is 6 units wider.
        Agree = new VallevelButton(s, VallevelButtonKind.Primary)
        {
            Text = Loc.T("ad.consentAgree"), Font = VallevelText.F(14.5f * s, true),
            Left = Px(left) - Px(3f), Top = y - Px(3f),
            Width = Px(agreeW) + Px(6f), Height = btnH, Name = "adConsentAgree", Enabled = false,
        };
        Decline = new VallevelButton(s, VallevelButtonKind.Secondary)
        {
            Text = Loc.T("ad.consentDecline"), Font = VallevelText.F(14.5f * s, true),
            Left = Px(left + agreeW + 12) - Px(3f), Top = y - Px(3f),
            Width = Px(declineW) + Px(6f), Height = btnH, Name = "adConsentDecline",
        };
        // Unchecking turns Agree off again.
        Check.CheckedChanged += (_, _) => Agree.Enabled = Check.Checked;
        // Reserves 42 + 22 units from the button row's top for the buttons and the bottom margin.
        ClientHeight = y + Px(42f) + Px(22f);
    }
}
