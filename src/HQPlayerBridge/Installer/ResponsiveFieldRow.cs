/*
 * Places a caption label beside its field, or above it when the usable width falls below 480
 * scaled to the control's DPI. The grid is rebuilt only when that choice flips, but cells and
 * children are resized on every layout pass. A flag makes the layout that this resizing itself
 * requests return at once.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>A caption/value pair that stacks in narrow width.</summary>
internal sealed class ResponsiveFieldRow : TableLayoutPanel
{
    private readonly Label caption;
    private readonly Control field;
    private bool? stacked;
    private bool arranging;

    internal ResponsiveFieldRow(Label caption, Control field)
    {
        this.caption = caption;
        this.field = field;
        SuspendLayout();
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0, 4, 0, 4);
        Controls.Add(caption);
        Controls.Add(field);
        ResumeLayout(false);
    }

    protected override void OnLayout(LayoutEventArgs? e)
    {
        if (arranging) return;
        if (caption == null || field == null || !Controls.Contains(caption) || !Controls.Contains(field))
        {
            base.OnLayout(e);
            return;
        }
        arranging = true;
        try
        {
            int available = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            bool stack = available < DesktopWindowLayout.Scale(480, DeviceDpi);
            if (stacked != stack)
            {
                stacked = stack;
                ColumnStyles.Clear();
                RowStyles.Clear();
                if (stack) RowCount = 2; else ColumnCount = 2;
                SetCellPosition(caption, new TableLayoutPanelCellPosition(0, 0));
                SetCellPosition(field, new TableLayoutPanelCellPosition(stack ? 0 : 1, stack ? 1 : 0));
                // Shrinking the old dimension only after both children sit in their new cells
                // keeps each cell inside the grid.
                if (stack) ColumnCount = 1; else RowCount = 1;
                ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
                if (!stack) ColumnStyles.Add(new ColumnStyle(SizeType.Absolute));
                RowStyles.Add(new RowStyle(SizeType.AutoSize));
                if (stack) RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            // Side by side, the caption gets the smaller of 180 scaled and a third of the width.
            // If 180 scales to 180, a width of 900 gives a 180 caption and a 720 field, while a
            // width of 480 gives 160 and 320.
            int captionWidth = stack
                ? available
                : Math.Min(DesktopWindowLayout.Scale(180, this.DeviceDpi), available / 3);
            ColumnStyles[0].Width = captionWidth;
            if (!stack) ColumnStyles[1].Width = available - captionWidth;
            this.caption.Padding = new Padding(0, stack ? 0 : DesktopWindowLayout.Scale(4, this.DeviceDpi), 0, 0);
            ResponsiveControlWidth.Set(this.caption, captionWidth, true);
            ResponsiveControlWidth.Set(field, stack ? available : available - captionWidth, true);
            base.OnLayout(e);
        }
        finally { arranging = false; }
    }
}
