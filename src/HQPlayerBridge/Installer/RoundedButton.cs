/*
 * Paints a flat button itself: a rounded path filled with BackColor and outlined with BorderColor,
 * with the text centred over it. When the button is disabled, fixed greys replace all three
 * colours. The overrides repaint on Enabled, BackColor and ForeColor changes, because OnPaint
 * reads these values directly.
 */
using System.Drawing.Drawing2D;

namespace LanlaRia.HQPlayerBridge.Installer;

internal sealed class RoundedButton : Button
{
    /// <summary>
    /// These are plain fields, so a change shows only at the next repaint. WrapText picks word
    /// wrapping over a single line.
    /// </summary>
    public bool WrapText;
    public int CornerRadius = 9;
    public Color BorderColor = Color.FromArgb(66, 56, 30);

    public RoundedButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        UseVisualStyleBackColor = false;
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs pevent)
    {
        pevent.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var rect = ClientRectangle;
        // The rectangle shrinks by one so that the outline's right and bottom pixels stay inside
        // the control.
        rect.Width -= 1;
        rect.Height -= 1;
        using var path = RoundedRect(rect, CornerRadius);
        var fill = Enabled ? BackColor : Color.FromArgb(28, 28, 28);
        var text = Enabled ? ForeColor : Color.FromArgb(105, 105, 105);
        var border = Enabled ? BorderColor : Color.FromArgb(58, 58, 58);
        using var fillBrush = new SolidBrush(fill);
        using var borderPen = new Pen(border, 1f);
        pevent.Graphics.FillPath(fillBrush, path);
        pevent.Graphics.DrawPath(borderPen, path);
        TextRenderer.DrawText(
            pevent.Graphics,
            Text,
            Font,
            ClientRectangle,
            text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | (WrapText ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine));
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnBackColorChanged(EventArgs e)
    {
        base.OnBackColorChanged(e);
        Invalidate();
    }

    protected override void OnForeColorChanged(EventArgs e)
    {
        base.OnForeColorChanged(e);
        Invalidate();
    }

    private static GraphicsPath RoundedRect(Rectangle rect, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is twice the radius, capped by the shorter side and never below 2. Example:
        // radius 9 on 100x30 gives 18, and on 100x12 gives 12.
        var diameter = Math.Max(2, Math.Min(radius * 2, Math.Min(rect.Width, rect.Height)));
        var arc = new Rectangle(rect.X, rect.Y, diameter, diameter);
        path.AddArc(arc, 180, 90);
        arc.X = rect.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = rect.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = rect.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
