using System.Drawing.Drawing2D;

namespace TaldaRa.Launcher;

internal enum ButtonKind { Primary, Secondary }

// Botao desenhado pelo proprio launcher: o principal dourado, os outros escuros com
// borda dourada. Desabilitado, fica apagado.
internal sealed class ThemedButton : Button
{
    private bool _sobre;

    public ButtonKind Kind { get; set; } = ButtonKind.Secondary;

    public ThemedButton()
    {
        // With UserPaint, AllPaintingInWmPaint and double buffering, OnPaint draws everything with
        // no separate background erase.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Invalidate makes the hover colors repaint right away.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _sobre = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _sobre = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One pixel is taken off each side so the border drawn by DrawRectangle stays inside the
        // control.
        var r = new Rectangle(0, 0, Width - 1, Height - 1);

        Color topo, baixo, borda, texto;
        // The disabled look wins over both Kind and hover.
        if (!Enabled)
        {
            topo = Color.FromArgb(52, 52, 56); baixo = Color.FromArgb(38, 38, 42);
            borda = Color.FromArgb(70, 70, 74); texto = Color.FromArgb(120, 118, 112);
        }
        else if (Kind == ButtonKind.Primary)
        {
            topo = _sobre ? Theme.Cream : Theme.GoldBright; baixo = Theme.Gold;
            borda = Theme.GoldBright; texto = Theme.Panel;
        }
        else
        {
            topo = _sobre ? Theme.Navy : Color.FromArgb(34, 36, 46); baixo = Theme.Panel;
            borda = _sobre ? Theme.GoldBright : Theme.Gold; texto = Theme.Cream;
        }

        // The corners are filled with the panel color first, so antialiased edges blend into the
        // panel.
        using (var fundo = new SolidBrush(Theme.Panel)) g.FillRectangle(fundo, ClientRectangle);
        // At 90 degrees, "topo" is at the top and "baixo" at the bottom.
        using (var brush = new LinearGradientBrush(ClientRectangle, topo, baixo, 90f)) g.FillRectangle(brush, r);
        using (var pen = new Pen(borda)) g.DrawRectangle(pen, r);

        TextRenderer.DrawText(g, Text, Font, ClientRectangle, texto,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
