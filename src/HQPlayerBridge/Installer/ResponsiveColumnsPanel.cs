/*
 * Lays out two controls in a table, side by side when the useColumns callback returns true at
 * layout time and one above the other otherwise. Each layout pass asks the callback again,
 * rebuilds rows, columns and cells only when the answer has changed, and then sizes both children
 * through ResponsiveControlWidth. In the side-by-side case, the widths and the gutter come from
 * DesktopWindowLayout.Columns, given the current width, DPI and left fraction.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>Uses columns from their real min/max width or falls back cleanly.</summary>
internal sealed class ResponsiveColumnsPanel : TableLayoutPanel
{
    private readonly Control? left;
    private readonly Control? right;
    private readonly double leftFraction;
    private readonly Func<bool> useColumns;
    /// <summary>
    /// Null until the first layout, so the first pass always builds the grid.
    /// </summary>
    private bool? columns;
    private bool arranging;

    internal ResponsiveColumnsPanel(Control left, Control right,
        double leftFraction, Func<bool> useColumns)
    {
        this.left = left;
        this.right = right;
        this.leftFraction = leftFraction;
        this.useColumns = useColumns;
        SuspendLayout();
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = Padding.Empty;
        Dock = DockStyle.Top;
        Controls.Add(left);
        Controls.Add(right);
        ResumeLayout(false);
    }

    protected override void OnLayout(LayoutEventArgs? e)
    {
        if (arranging) return;
        if (left == null || right == null || !Controls.Contains(left) || !Controls.Contains(right))
        {
            base.OnLayout(e);
            return;
        }
        // Changing margins, styles and widths below can request layout again; this flag makes
        // those nested calls return at once.
        arranging = true;
        try
        {
            bool wide = useColumns();
            int available = Math.Max(2, ClientSize.Width - Padding.Horizontal);
            if (columns != wide)
            {
                columns = wide;
                ColumnStyles.Clear();
                RowStyles.Clear();
                // Growing the new dimension before moving the children, and shrinking the old one
                // only afterwards, keeps each child's cell inside the grid at every step.
                if (wide) ColumnCount = 2; else RowCount = 2;
                SetCellPosition(left, new TableLayoutPanelCellPosition(0, 0));
                SetCellPosition(right, new TableLayoutPanelCellPosition(wide ? 1 : 0, wide ? 0 : 1));
                if (wide) RowCount = 1; else ColumnCount = 1;
                ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
                if (wide) ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
                RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (!wide) RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            if (wide)
            {
                var columnsWidths = DesktopWindowLayout.Columns(available, DeviceDpi, leftFraction);
                left.Margin = new Padding(0, 0, columnsWidths.Gutter, 0);
                right.Margin = Padding.Empty;
                // The left column includes the gutter, which is held as the left child's right
                // margin, and ResponsiveControlWidth subtracts that margin again: with Left 300
                // and Gutter 16 the column is 316 wide and the child 300.
                ColumnStyles[0].Width = columnsWidths.Left + columnsWidths.Gutter;
                ColumnStyles[1].Width = columnsWidths.Right;
                ResponsiveControlWidth.Set(left, columnsWidths.Left + columnsWidths.Gutter, true);
                ResponsiveControlWidth.Set(right, columnsWidths.Right, true);
            }
            else
            {
                left.Margin = right.Margin = Padding.Empty;
                ColumnStyles[0].Width = available;
                ResponsiveControlWidth.Set(left, available, true);
                ResponsiveControlWidth.Set(right, available, true);
            }
            left.Anchor = right.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            base.OnLayout(e);
        }
        finally { arranging = false; }
    }
}
