/*
 * Fits a control to a width budget minus its horizontal margin, never below 1 pixel. The maximum
 * width always becomes that value; with fill, the minimum and actual width do too, and otherwise
 * an existing minimum is only lowered to fit.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>Applies a safe available width to controls that fill their row.</summary>
internal static class ResponsiveControlWidth
{
    internal static void Set(Control control, int available, bool fill)
    {
        int safeWidth = Math.Max(1, available - control.Margin.Horizontal);
        Size minimumSize = new(
            fill ? safeWidth : Math.Min(control.MinimumSize.Width, safeWidth),
            control.MinimumSize.Height);
        if (control.MinimumSize != minimumSize)
            control.MinimumSize = minimumSize;
        Size maximumSize = new(safeWidth, control.MaximumSize.Height);
        if (control.MaximumSize != maximumSize)
            control.MaximumSize = maximumSize;
        if (fill && control.Width != safeWidth)
            control.Width = safeWidth;
    }
}
