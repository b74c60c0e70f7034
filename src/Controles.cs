/*
 * Two hand-painted WinForms controls in the Marca colors: a thin progress bar that fills a gold
 * rectangle across a fraction of its width, and a gold button whose colors depend on Enabled. Both
 * draw everything in OnPaint and call Invalidate when their state changes so the next paint shows
 * it.
 */
namespace MiriNo;

/// <summary>Barra fina de progreso, dorada. <see cref="Valor"/> va de 0 a 1.</summary>
internal class BarraOro : Control
{
    private double _valor;

    public BarraOro()
    {
        DoubleBuffered = true;
        BackColor = Marca.Panel;
    }

    public double Valor
    {
        get => _valor;
        set { _valor = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var oro = new SolidBrush(Marca.Oro);
        // Filled width is Width times Valor, truncated to int: a 200-pixel bar at 0.25 fills 50
        // pixels, and the rest shows the Panel back color set in the constructor.
        e.Graphics.FillRectangle(oro, 0, 0, (int)(Width * _valor), Height);
    }
}

/// <summary>Botón dorado pintado a mano; apagado mientras no se puede usar.</summary>
internal class BotonOro : Control
{
    public BotonOro()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Cursor = Cursors.Hand;
        Font = Marca.Titulo(14, FontStyle.Bold);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Needed because the fill and text colors depend on Enabled, and the control would
        // otherwise keep the old colors until something else repaints it.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var oro = Enabled ? Marca.Oro : Color.FromArgb(96, 84, 46);
        using (var fondo = new SolidBrush(oro))
            e.Graphics.FillRectangle(fondo, ClientRectangle);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle,
            Enabled ? Marca.Fondo : Marca.Tenue,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
