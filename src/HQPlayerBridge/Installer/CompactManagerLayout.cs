/*
 * Sizes and positions the controls of a WinForms installer manager window. CompactManagerSection
 * keeps an ordered list of control rows inside one GroupBox and hooks each control's change events
 * so the shared surface is told when the section needs measuring again. Measure then stacks the
 * visible rows from top to bottom, places every control through the surface, and records the
 * section's Height. CompactManagerGeometry holds pure calculations for splitting the window into
 * columns, placing the six panels, wrapping flow rows and building a device caption. Rows must be
 * added before Measure is called with a width, and Height is only current once Measure has cleared
 * Dirty.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

internal sealed class CompactManagerSection
{
    private readonly CompactManagerSurface surface;
    private readonly GroupBox group;
    private readonly Font contentFont;
    /// <summary>
    /// Rows are laid out in the order they were added, so the order of calls to Flow, Text, Field,
    /// Status and Progress sets the vertical order.
    /// </summary>
    private readonly List<CompactRow> rows = [];
    /// <summary>
    /// Starts true and is set again by Add; only Measure clears it, so a section with new rows
    /// reads as needing measurement.
    /// </summary>
    internal bool Dirty = true;
    /// <summary>
    /// Covers the caption offset, all visible rows with their gaps, and the bottom padding; only
    /// meaningful after Measure.
    /// </summary>
    internal int Height;

    public CompactManagerSection(
        CompactManagerSurface surface,
        GroupBox group,
        Font contentFont)
    {
        this.surface = surface;
        this.group = group;
        this.contentFont = contentFont;
    }

    internal GroupBox Group => group;

    internal void Flow(params Control[] controls) => Add(
        new CompactRow(CompactRowKind.Flow, controls));

    internal void Text(Label label, bool hideWhenEmpty = false) => Add(
        new CompactRow(CompactRowKind.Text, [label], hideWhenEmpty));

    internal void Field(Label caption, Control field) => Add(
        new CompactRow(CompactRowKind.Field, [caption, field]));

    /// <summary>
    /// ArrangeRow reads the controls as two groups of four at column * 4 + line, so each array
    /// needs at least four labels.
    /// </summary>
    internal void Status(Label[] bridge, Label[] hqp) => Add(
        new CompactRow(
            CompactRowKind.Status,
            bridge.Cast<Control>().Concat(hqp).ToArray()));

    internal void Progress(Control control) => Add(
        new CompactRow(CompactRowKind.Progress, [control]));

    private void Add(CompactRow row)
    {
        rows.Add(row);
        foreach (var control in row.Controls)
        {
            // Labels in a status row keep their own font; every other control, including a
            // non-label in a status row, takes contentFont.
            if (control is not Label ||
                row.Kind != CompactRowKind.Status)
                control.Font = contentFont;
            CompactManagerSurface.Prepare(control);
            group.Controls.Add(control);
            control.TextChanged += (_, _) => surface.Changed(this);
            control.FontChanged += (_, _) => surface.Changed(this);
            // Only progress rows watch visibility, because Measure decides whether a progress row
            // takes space from its control's Visible flag.
            if (row.Kind == CompactRowKind.Progress)
                control.VisibleChanged += (_, _) => surface.Changed(this);
        }
        Dirty = true;
    }

    internal void Measure(int width)
    {
        var inset = surface.S(16);
        var availableWidth = Math.Max(1, width - inset * 2);
        var gap = surface.S(6);
        // Leaves room for the group caption: at least S(26), or the group font height plus S(10)
        // if that is taller.
        var y = Math.Max(surface.S(26), group.Font.Height + surface.S(10));
        var first = true;
        foreach (var row in rows)
        {
            var visible = row.Kind != CompactRowKind.Progress ||
                row.Controls[0].Visible;
            // For these rows the text decides visibility, and the result is written back, so a
            // label holding only whitespace is hidden and takes no space.
            if (row.HideWhenEmpty)
            {
                visible = !string.IsNullOrWhiteSpace(row.Controls[0].Text);
                row.Controls[0].Visible = visible;
            }
            if (!visible) continue;
            // The gap goes only between visible rows, so hidden rows leave no extra spacing.
            if (!first) y += gap;
            var height = ArrangeRow(
                row,
                new Point(inset, y),
                availableWidth,
                gap);
            y += height;
            first = false;
        }
        // If S returns its input and the group font is at most 16 high, a single text row 20 high
        // gives y = 26 + 20 = 46 and Height = 58.
        Height = y + surface.S(12);
        Dirty = false;
    }

    private int ArrangeRow(
        CompactRow row,
        Point origin,
        int width,
        int gap)
    {
        // The placed rectangle is at least 1 by 1, but the requested h is returned unchanged so
        // the row height is not inflated.
        int Place(Control control, int x, int y, int w, int h)
        {
            CompactManagerSurface.Place(
                control,
                new Rectangle(
                    origin.X + x,
                    origin.Y + y,
                    Math.Max(1, w),
                    Math.Max(1, h)));
            return h;
        }

        switch (row.Kind)
        {
            case CompactRowKind.Flow:
            {
                var sizes = row.Controls
                    .Select(control => surface.ControlSize(control, width))
                    .ToArray();
                var placement = CompactManagerGeometry.Flow(width, sizes, gap);
                for (var index = 0; index < row.Controls.Length; index++)
                {
                    var bounds = placement.Bounds[index];
                    Place(row.Controls[index], bounds.X, bounds.Y, bounds.Width, bounds.Height);
                }
                return placement.Height;
            }
            case CompactRowKind.Field:
            {
                var caption = row.Controls[0];
                var field = row.Controls[1];
                var fieldHeight = Math.Max(surface.S(26), field.PreferredSize.Height);
                // Below S(480) the caption sits above the field at full width. At width 600 with S
                // returning its input, the caption gets min(170, 200) = 170 and the field starts
                // at 176 with width 424.
                var stacked = width < surface.S(480);
                var captionWidth = stacked
                    ? width
                    : Math.Min(surface.S(170), width / 3);
                var captionHeight = Math.Max(
                    surface.S(20),
                    surface.TextSize(caption, captionWidth).Height);
                Place(
                    caption,
                    0,
                    stacked ? 0 : Math.Max(0, (fieldHeight - captionHeight) / 2),
                    captionWidth,
                    captionHeight);
                Place(
                    field,
                    stacked ? 0 : captionWidth + gap,
                    stacked ? captionHeight + gap : 0,
                    stacked ? width : width - captionWidth - gap,
                    fieldHeight);
                return stacked
                    ? captionHeight + gap + fieldHeight
                    : Math.Max(captionHeight, fieldHeight);
            }
            case CompactRowKind.Status:
            {
                // At S(560) or more the bridge and HQPlayer labels form two columns with an S(18)
                // gutter. Otherwise the second group is stacked below the first with S(10) between
                // them.
                var paired = width >= surface.S(560);
                var columnWidth = paired ? (width - surface.S(18)) / 2 : width;
                var height = 0;
                var bottom = 0;
                for (var column = 0; column < 2; column++)
                {
                    var x = paired ? column * (columnWidth + surface.S(18)) : 0;
                    var cy = paired || column == 0
                        ? 0
                        : bottom + surface.S(10);
                    for (var line = 0; line < 4; line++)
                    {
                        var label = row.Controls[column * 4 + line];
                        var labelHeight = Math.Max(
                            surface.S(line == 1 ? 22 : 18),
                            surface.TextSize(label, columnWidth).Height);
                        Place(label, x, cy, columnWidth, labelHeight);
                        // The second line of each group gets a taller minimum height and S(3) of
                        // space after it.
                        cy += labelHeight + (line == 1 ? surface.S(3) : 0);
                    }
                    // When stacked, the second group's cy already includes the first group, so the
                    // maximum is simply the second group's bottom.
                    height = Math.Max(height, cy);
                    bottom = cy;
                }
                return height;
            }
            default:
            {
                var control = row.Controls[0];
                // Progress rows have a fixed S(16) height; text rows grow to fit their measured
                // text.
                var controlHeight = row.Kind == CompactRowKind.Progress
                    ? surface.S(16)
                    : Math.Max(
                        surface.S(20),
                        surface.TextSize(control, width).Height);
                return Place(control, 0, 0, width, controlHeight);
            }
        }
    }

    private enum CompactRowKind { Flow, Text, Field, Status, Progress }
    private sealed record CompactRow(
        CompactRowKind Kind,
        Control[] Controls,
        bool HideWhenEmpty = false);
}

internal static class CompactManagerGeometry
{
    internal const int PreferredWidth = 1320;
    internal const int PreferredHeight = 680;

    /// <summary>
    /// Narrow windows get one column in which Left and Right are both the full content width. Wide
    /// windows split the content through DesktopWindowLayout.Columns.
    /// </summary>
    internal static ManagerColumns ColumnWidths(int width, int dpi)
    {
        var margin = DesktopWindowLayout.Scale(20, dpi);
        var content = Math.Max(1, width - 2 * margin);
        if (!DesktopWindowLayout.UseManagerColumns(width, dpi))
            return new ManagerColumns(false, margin, content, content,
                DesktopWindowLayout.Scale(14, dpi));
        var (left, right, gap) = DesktopWindowLayout.Columns(content, dpi, 0.58);
        return new ManagerColumns(true, margin, left, right, gap);
    }

    /// <summary>
    /// The header spans the full width. Status and administration stack in the left column, while
    /// inspector, legal and actions stack in the right column. That column starts beside status
    /// when wide, or below administration when narrow.
    /// </summary>
    internal static ManagerFrame Arrange(
        int width,
        int dpi,
        int headerHeight,
        int statusHeight,
        int adminHeight,
        int inspectorHeight,
        int legalHeight,
        int actionsHeight)
    {
        var columns = ColumnWidths(width, dpi);
        var betweenRows = DesktopWindowLayout.Scale(14, dpi);
        var between = DesktopWindowLayout.Scale(14, dpi);
        var header = new Rectangle(
            columns.Margin,
            betweenRows,
            Math.Max(1, width - 2 * columns.Margin),
            headerHeight);
        var top = header.Bottom + between;
        var status = new Rectangle(columns.Margin, top, columns.Left, statusHeight);
        var administration = new Rectangle(
            columns.Margin,
            status.Bottom + between,
            columns.Left,
            adminHeight);
        var x = columns.Wide
            ? status.Right + columns.Gap
            : columns.Margin;
        var y = columns.Wide ? top : administration.Bottom + between;
        var inspector = new Rectangle(x, y, columns.Right, inspectorHeight);
        var legal = new Rectangle(
            x,
            inspector.Bottom + between,
            columns.Right,
            legalHeight);
        var actions = new Rectangle(
            x,
            legal.Bottom + between,
            columns.Right,
            actionsHeight);
        return new ManagerFrame(
            header,
            status,
            administration,
            inspector,
            legal,
            actions,
            Math.Max(administration.Bottom, actions.Bottom) + betweenRows,
            columns.Wide);
    }

    /// <summary>
    /// Pure, bounded line wrapping used by this compact desktop surface.
    /// </summary>
    internal static FlowPlacement Flow(
        int availableWidth,
        IReadOnlyList<Size> sizes,
        int gap)
    {
        // Wraps greedily. With width 100, gap 6 and widths 60, 50, 30, the second item wraps to a
        // new line at x 0, and the third fits after it at x 56.
        var bounds = new Rectangle[sizes.Count];
        var x = 0;
        var y = 0;
        var lineHeight = 0;
        for (var index = 0; index < sizes.Count; index++)
        {
            var size = sizes[index];
            // A width is clamped to the available width, so an oversized item fills a line by
            // itself rather than overflowing it.
            var width = Math.Clamp(size.Width, 1, Math.Max(1, availableWidth));
            // The x > 0 test stops an item from wrapping when it is already first on its line,
            // which avoids an empty line.
            if (x > 0 && x + width > availableWidth)
            {
                y += lineHeight + gap;
                x = 0;
                lineHeight = 0;
            }
            bounds[index] = new Rectangle(
                x,
                y,
                width,
                Math.Max(1, size.Height));
            lineHeight = Math.Max(lineHeight, size.Height);
            x += width + gap;
        }
        // An empty list gives height 0; otherwise the height is the last line's top plus its
        // tallest item.
        return new FlowPlacement(bounds, sizes.Count == 0 ? 0 : y + lineHeight);
    }

    /// <summary>
    /// The address is trimmed, so it must not be null. An empty address with local set shows as
    /// localhost, and a blank name falls back to HQPlayer, giving "HQPlayer · localhost".
    /// </summary>
    internal static string DeviceText(
        string name,
        string address,
        bool local)
    {
        var host = address.Trim();
        if (host.Length == 0 && local) host = "localhost";
        var device = string.IsNullOrWhiteSpace(name) ? "HQPlayer" : name.Trim();
        return host.Length == 0 ? device : device + " · " + host;
    }
}

/// <summary>
/// When Wide is false, Left and Right are both the full content width and Gap is unused by Arrange.
/// </summary>
internal readonly record struct ManagerColumns(
    bool Wide,
    int Margin,
    int Left,
    int Right,
    int Gap);

internal sealed record ManagerFrame(
    Rectangle Header,
    Rectangle Status,
    Rectangle Administration,
    Rectangle Inspector,
    Rectangle Legal,
    Rectangle Actions,
    int ContentHeight,
    bool Wide);

/// <summary>
/// Bounds line up with the input sizes by index and are relative to the row origin; Height is the
/// total height of the wrapped lines.
/// </summary>
internal sealed record FlowPlacement(
    Rectangle[] Bounds,
    int Height);
