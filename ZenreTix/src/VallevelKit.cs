/*
 * The window kit the setup and consent screens build on: a themed form with a drawn top bar and
 * logical-unit layout helpers, and plain WinForms controls styled for it. Sizes are logical units:
 * P scales them by S, the screen's DPI over 96.
 */
using System.Drawing;
using System.Windows.Forms;
using ZenreTix.Core;

namespace ZenreTix;

/// <summary>Colours of one theme.</summary>
internal sealed record VallevelPalette(Color Back, Color Bar, Color Card, Color Text, Color Muted, Color Soft, Color Accent)
{
    public static readonly VallevelPalette Dark = new(Color.FromArgb(14, 17, 24), Color.FromArgb(22, 26, 36), Color.FromArgb(28, 33, 45),
        Color.FromArgb(226, 232, 244), Color.FromArgb(140, 152, 176), Color.FromArgb(110, 120, 142), Color.FromArgb(64, 132, 255));
    public static readonly VallevelPalette Light = new(Color.FromArgb(245, 246, 248), Color.FromArgb(232, 235, 240), Color.White,
        Color.FromArgb(28, 34, 46), Color.FromArgb(96, 106, 126), Color.FromArgb(130, 138, 152), Color.FromArgb(36, 104, 232));

    public static VallevelPalette For(string? theme) => ThemeId.Normalize(theme) == ThemeId.Dark ? Dark : Light;
}

/// <summary>Theme and icon shared by the kit's windows.</summary>
internal static class VallevelChrome
{
    /// <summary>The theme every kit window uses; null follows the saved settings.</summary>
    public static string? FixedTheme { get; set; }
    private static VallevelPalette? _pal;

    public static VallevelPalette Pal => _pal ?? EnsureInit();

    public static VallevelPalette EnsureInit() =>
        _pal ??= VallevelPalette.For(FixedTheme ?? SettingsStore.Default().Load().Theme);

    /// <summary>The large app icon from the embedded zenretix.ico, or null.</summary>
    public static Icon? BigIcon()
    {
        try
        {
            using var s = typeof(VallevelChrome).Assembly.GetManifestResourceStream("zenretix.ico");
            return s is null ? null : new Icon(s, 256, 256);
        }
        catch { return null; }
    }
}

/// <summary>Fonts and the current theme's text colours.</summary>
internal static class VallevelText
{
    public static Font F(float px, bool bold = false) =>
        new("Malgun Gothic", Math.Max(1f, px), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);

    public static Color Text => VallevelChrome.Pal.Text;
    public static Color Muted => VallevelChrome.Pal.Muted;
}

/// <summary>Wraps text to a pixel width with the core's TextWrap.</summary>
internal static class UiText
{
    public static (string Text, int Height) Block(string text, Font font, int width, int maxHeight)
    {
        // Measured, since a fallback font (e.g. for Hangul) can need more than Font.Height.
        int lineH = Math.Max(font.Height, TextRenderer.MeasureText("가Ag", font).Height);
        int maxLines = maxHeight == int.MaxValue ? int.MaxValue : Math.Max(1, maxHeight / lineH);
        var lines = TextWrap.Wrap(text, l => TextRenderer.MeasureText(l, font).Width, width, maxLines);
        return (string.Join("\n", lines), lines.Count * lineH);
    }
}

internal class VallevelForm : Form
{
    public float S { get; }
    public VallevelPalette Pal { get; }

    public VallevelForm(string title, bool topBar, string theme)
    {
        S = ScreenScale();
        Pal = VallevelPalette.For(theme);
        Text = title;
        BackColor = Pal.Back;
        ForeColor = Pal.Text;
        AutoScaleMode = AutoScaleMode.None;
        if (!topBar) return;
        FormBorderStyle = FormBorderStyle.None;
        var bar = new Panel { Dock = DockStyle.Top, Height = P(44f), BackColor = Pal.Bar, Name = "topBar" };
        var caption = new VallevelLabel(title, VallevelText.F(13f * S), Pal.Muted) { Left = P(16f), Top = P(13f), Width = P(360f), Height = P(20f) };
        var close = new Label
        {
            Text = "✕", Font = VallevelText.F(15f * S), ForeColor = Pal.Muted, TextAlign = ContentAlignment.MiddleCenter,
            Width = P(44f), Height = P(44f), Dock = DockStyle.Right, Name = "topBarClose", Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => Close();
        // Dragging the bar moves the window.
        Point? grab = null;
        foreach (var c in new Control[] { bar, caption })
        {
            c.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) grab = e.Location; };
            c.MouseUp += (_, _) => grab = null;
            c.MouseMove += (_, e) => { if (grab is { } g) Location = new Point(Left + e.X - g.X, Top + e.Y - g.Y); };
        }
        bar.Controls.Add(caption);
        bar.Controls.Add(close);
        Controls.Add(bar);
    }

    private static float ScreenScale()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return g.DpiX > 0 ? g.DpiX / 96f : 1f;
        }
        catch { return 1f; }
    }

    /// <summary>Logical units to pixels.</summary>
    public int P(float v) => (int)Math.Round(v * S);

    /// <summary>A label at a logical position with a font of the given pixel size.</summary>
    public VallevelLabel Lbl(string text, float size, Color color, int left, int top, int width, int height, bool bold, string name) =>
        new(text, VallevelText.F(size * S, bold), color) { Left = P(left), Top = P(top), Width = P(width), Height = P(height), Name = name };
}

internal class VallevelLabel : Label
{
    public VallevelLabel(string text, Font font, Color color)
    {
        Text = text;
        Font = font;
        ForeColor = color;
        BackColor = Color.Transparent;
        AutoSize = false;
        UseMnemonic = false;
    }

    /// <summary>The height text needs when wrapped to width.</summary>
    public static int Measure(string text, Font font, int width) =>
        TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height;
}

/// <summary>Text on a raised panel with an inset on every side.</summary>
internal sealed class VallevelCard : Panel
{
    public VallevelCard(string text, Font font, Color color, float s, int inset)
    {
        int pad = (int)Math.Round(inset * s);
        Padding = new Padding(pad);
        BackColor = VallevelChrome.Pal.Card;
        Controls.Add(new VallevelLabel(text, font, color) { Dock = DockStyle.Fill, Name = "cardText" });
    }

    public static int HeightFor(string text, Font font, int width, float s, int inset)
    {
        int pad = (int)Math.Round(inset * s);
        return VallevelLabel.Measure(text, font, width - 2 * pad) + 2 * pad;
    }
}

internal sealed class VallevelCheck : CheckBox
{
    public VallevelCheck(float s)
    {
        FlatStyle = FlatStyle.Flat;
        BackColor = Color.Transparent;
    }
}

internal sealed class VallevelButton : Button
{
    public VallevelButton(float s, VallevelButtonKind kind)
    {
        var pal = VallevelChrome.Pal;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = kind == VallevelButtonKind.Primary ? 0 : 1;
        FlatAppearance.BorderColor = pal.Soft;
        BackColor = kind == VallevelButtonKind.Primary ? pal.Accent : pal.Card;
        ForeColor = kind == VallevelButtonKind.Primary ? Color.White : pal.Text;
        Cursor = Cursors.Hand;
        UseMnemonic = false;
    }
}

internal sealed class VallevelProgress : ProgressBar
{
    public VallevelProgress(float s) => MarqueeAnimationSpeed = 28;
}

internal sealed class VallevelLogo : PictureBox
{
    public VallevelLogo(Image? image)
    {
        Image = image;
        SizeMode = PictureBoxSizeMode.Zoom;
        BackColor = Color.Transparent;
    }
}
