/*
 * Draws the group box by hand. The caption sits at x=10, and a grey one-pixel frame runs around
 * the box with a gap in the top line from x=7 to 24 pixels past the caption's right end.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

internal sealed class CleanGroupBox : GroupBox
{
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        var label = TextRenderer.MeasureText(e.Graphics, Text, Font, new(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        const int left = 10;
        var textRight = left + label.Width;
        var labelGap = textRight + 24;
        // The top line sits at half the caption height, but never above y=7. Example: a 22-pixel
        // caption gives y=11.
        var center = Math.Max(7, label.Height / 2);
        using var pen = new Pen(Color.FromArgb(120, 120, 120), 1f);
        e.Graphics.DrawLine(pen, 0, center, Math.Max(0, left - 3), center);
        e.Graphics.DrawLine(pen, Math.Min(Width - 1, labelGap), center, Width - 1, center);
        e.Graphics.DrawLine(pen, 0, center, 0, Height - 1);
        e.Graphics.DrawLine(pen, Width - 1, center, Width - 1, Height - 1);
        e.Graphics.DrawLine(pen, 0, Height - 1, Width - 1, Height - 1);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Point(left, 0), ForeColor, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
