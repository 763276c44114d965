using System.Drawing.Drawing2D;

namespace TaldaRa.Launcher;

// Cores e fontes do launcher: painel escuro com detalhes em dourado.
internal static class Theme
{
    public static readonly Color Panel = Color.FromArgb(18, 20, 28);
    public static readonly Color Navy = Color.FromArgb(20, 30, 56);
    public static readonly Color TextDim = Color.FromArgb(176, 168, 154);
    public static readonly Color Cream = Color.FromArgb(240, 230, 208);
    public static readonly Color Gold = Color.FromArgb(184, 142, 62);
    public static readonly Color GoldBright = Color.FromArgb(236, 196, 104);
    public static readonly Color Success = Color.FromArgb(112, 196, 108);
    public static readonly Color Warning = Color.FromArgb(230, 170, 60);
    public static readonly Color Danger = Color.FromArgb(222, 84, 72);

    // Cada chamada cria uma fonte nova: quem pede e quem descarta.
    public static Font Title(float size, FontStyle style = FontStyle.Regular) => new(FontFamily.GenericSerif, size, style);
    /// <summary>
    /// Like Title, each call returns a new font that the caller must dispose.
    /// </summary>
    public static Font Ui(float size) => new(FontFamily.GenericSansSerif, size);
    public static Font Mono(float size) => new(FontFamily.GenericMonospace, size);

    // Linha dourada que some nas pontas, no topo do painel de comandos.
    public static void DrawGoldRule(Graphics g, int x, int y, int width)
    {
        // A non-positive width would give the gradient brush an empty rectangle.
        if (width <= 0) return;
        // The two transparent colors are replaced by InterpolationColors. Angle 0 makes the
        // gradient horizontal.
        using var brush = new LinearGradientBrush(new Rectangle(x, y, width, 2), Color.Transparent, Color.Transparent, 0f);
        // Alpha is 0 at both ends and full at the middle.
        brush.InterpolationColors = new ColorBlend
        {
            Colors = [Color.FromArgb(0, Gold), GoldBright, Color.FromArgb(0, Gold)],
            Positions = [0f, 0.5f, 1f]
        };
        g.FillRectangle(brush, x, y, width, 2);
    }

    public static void DrawTextWithShadow(Graphics g, string text, Font font, Color color, PointF point,
                                          float shadowOffset, int shadowAlpha)
    {
        // The shadow is drawn first so the text sits on top of it.
        using (var sombra = new SolidBrush(Color.FromArgb(shadowAlpha, 0, 0, 0)))
            g.DrawString(text, font, sombra, point.X + shadowOffset, point.Y + shadowOffset);
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, point);
    }
}
