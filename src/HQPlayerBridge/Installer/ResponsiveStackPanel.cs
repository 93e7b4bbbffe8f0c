/*
 * Stacks children in one full-width column that adds rows as children arrive. On every layout pass
 * it sets each child's minimum, maximum and actual width to the usable client width less that
 * child's margin. A flag stops the nested layout this causes.
 */
namespace LanlaRia.HQPlayerBridge.Installer;

/// <summary>A vertical panel whose stretched children always fit the client width.</summary>
internal sealed class ResponsiveStackPanel : TableLayoutPanel
{
    private bool arranging;

    internal ResponsiveStackPanel()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        GrowStyle = TableLayoutPanelGrowStyle.AddRows;
        Margin = Padding.Empty;
        Dock = DockStyle.Top;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (arranging) return;
        arranging = true;
        try
        {
            int available = Math.Max(1, ClientSize.Width - Padding.Horizontal);
            foreach (Control child in Controls) ResponsiveControlWidth.Set(child, available, true);
            base.OnLayout(e);
        }
        finally { arranging = false; }
    }
}
