namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>Left and right column widths and the gutter between them, in device pixels.</summary>
internal readonly record struct ColumnWidths(int Left, int Right, int Gutter);

/// <summary>
/// Window and column geometry. Logical sizes are 96-DPI units; every result is in device pixels.
/// </summary>
internal static class DesktopWindowLayout
{
    /// <summary>Converts 96-DPI units to the given DPI, rounded; a missing DPI counts as 96.</summary>
    internal static int Scale(int logical, int dpi) =>
        (int)Math.Round(logical * (dpi > 0 ? dpi : 96) / 96d, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Splits the available width into two columns with a 14-unit gutter; the left column takes
    /// leftFraction of what remains, and each column keeps at least one pixel.
    /// </summary>
    internal static ColumnWidths Columns(int available, int dpi, double leftFraction)
    {
        var gutter = Math.Min(Scale(14, dpi), Math.Max(0, available - 2));
        var usable = Math.Max(2, available - gutter);
        var left = Math.Clamp((int)Math.Round(usable * leftFraction), 1, usable - 1);
        return new ColumnWidths(left, usable - left, gutter);
    }

    /// <summary>The Manager uses two columns from 960 logical pixels of window width.</summary>
    internal static bool UseManagerColumns(int width, int dpi) => width >= Scale(960, dpi);

    /// <summary>
    /// The minimum, scaled, but never larger than the working area, so a window always fits its screen.
    /// </summary>
    internal static Size MinimumForArea(Rectangle workingArea, int dpi, Size minimum) =>
        new(Math.Min(Scale(minimum.Width, dpi), workingArea.Width),
            Math.Min(Scale(minimum.Height, dpi), workingArea.Height));

    /// <summary>The preferred size, scaled and fitted to the working area, centred in it.</summary>
    internal static Rectangle InitialBounds(Rectangle workingArea, int dpi, Size preferred, Size minimum)
    {
        var least = MinimumForArea(workingArea, dpi, minimum);
        var width = Math.Max(least.Width, Math.Min(Scale(preferred.Width, dpi), workingArea.Width));
        var height = Math.Max(least.Height, Math.Min(Scale(preferred.Height, dpi), workingArea.Height));
        return new Rectangle(
            workingArea.Left + (workingArea.Width - width) / 2,
            workingArea.Top + (workingArea.Height - height) / 2,
            width,
            height);
    }

    /// <summary>
    /// Keeps a window's size between its minimum and the working area, then moves it so that it lies
    /// inside the working area.
    /// </summary>
    internal static Rectangle ClampExistingBounds(Rectangle bounds, Rectangle workingArea, int dpi, Size minimum)
    {
        var least = MinimumForArea(workingArea, dpi, minimum);
        var width = Math.Clamp(bounds.Width, least.Width, workingArea.Width);
        var height = Math.Clamp(bounds.Height, least.Height, workingArea.Height);
        return new Rectangle(
            Math.Clamp(bounds.Left, workingArea.Left, workingArea.Right - width),
            Math.Clamp(bounds.Top, workingArea.Top, workingArea.Bottom - height),
            width,
            height);
    }
}
